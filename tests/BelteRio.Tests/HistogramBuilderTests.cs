/*
 * Builds the grids from LogRows made in code. The MAF tables get a mafGToHz that puts g/s under 3
 * in the first entry's bucket and the rest in the second, as the window's BinMafGToHz does with a
 * table of 2, 4 and 6 g/s for the values up to 4 g/s used here.
 */
using System;
using System.Data;
using System.Linq;
using BelteRio.Models;
using BelteRio.Services;
using Xunit;

namespace BelteRio.Tests
{
    public class HistogramBuilderTests
    {
        /// <summary>
        /// The MAF tables come out here with three rows, 1488, 1616 and 1744, and MafGToHz never
        /// returns the last one.
        /// </summary>
        private static readonly double[] MafTable = { 2.0, 4.0, 6.0 };

        private static int MafGToHz(double mafG)
        {
            // The split at 3 g/s sends readings of 1.8 to 2.2 g/s to 1488 and 4.0 to 1616. MAF 0
            // would also return 1488, so the hit counts the tests expect there show such rows are
            // dropped before binning.
            return mafG < 3 ? 1488 : 1616;
        }

        private static string Cell(DataTable table, string rpmZone, string mapZone)
        {
            // Single fails the test if the zone label is missing or repeated; cells hold formatted
            // strings, with "-" for an empty or hidden cell.
            return (string)table.Rows.Cast<DataRow>().Single(r => (string)r["RPM\\MAP"] == rpmZone)[mapZone];
        }

        private static LogRow TrimRow(double rpm, double map, double combinedTrim)
        {
            // Both banks get the same STFT and LTFT stays 0, so CombinedTrim equals the given
            // value.
            return new LogRow { RPM = rpm, MAP = map, STFT_B1 = combinedTrim, STFT_B2 = combinedTrim };
        }

        [Fact]
        public void BuildRpmMapTable_SnapsToTheNearestZoneAndKeepsTheEarlierOnATie()
        {
            // 1500 lies midway between zones 1400 and 1600 and goes to 1400. All three rows then
            // share 1400/55 and average (1+2+3)/3 = +2.00, while 1600/55 stays empty.
            LogRow[] rows = { TrimRow(1500, 57, 1), TrimRow(1450, 53, 2), TrimRow(1380, 55, 3) };

            DataTable table = HistogramBuilder.BuildRpmMapTable(rows, r => r.CombinedTrim, HistogramMode.Average);

            Assert.Equal("+2.00", Cell(table, "1400", "55"));
            Assert.Equal("-", Cell(table, "1600", "55"));
        }

        [Theory]
        [InlineData(HistogramMode.Average, "+2.00")]
        [InlineData(HistogramMode.Minimum, "-1.00")]
        [InlineData(HistogramMode.Maximum, "+5.00")]
        [InlineData(HistogramMode.HitCount, "3")]
        public void BuildRpmMapTable_ShowsTheStatisticOfTheMode(HistogramMode mode, string expected)
        {
            // All three rows land in one cell with -1, 2 and 5: average 2, minimum -1, maximum 5,
            // and a hit count of 3 shown without sign or decimals.
            LogRow[] rows = { TrimRow(3000, 80, -1), TrimRow(3000, 80, 2), TrimRow(3000, 80, 5) };

            DataTable table = HistogramBuilder.BuildRpmMapTable(rows, r => r.CombinedTrim, mode);

            Assert.Equal(expected, Cell(table, "3000", "80"));
        }

        [Fact]
        public void BuildRpmMapTable_DropsNullValuesAndHidesCellsUnderMinimumHits()
        {
            LogRow[] rows = { TrimRow(3000, 80, 1), TrimRow(3000, 80, 2), TrimRow(3000, 80, 0) };
            // Mapping 0 to null drops the third row, leaving 2 hits with values 1 and 2. Requiring
            // three hits hides the cell; requiring two shows their average, 1.5.
            Func<LogRow, double?> selector = r => r.CombinedTrim == 0 ? null : r.CombinedTrim;

            Assert.Equal("-", Cell(HistogramBuilder.BuildRpmMapTable(rows, selector, HistogramMode.Average, 3), "3000", "80"));
            Assert.Equal("+1.50", Cell(HistogramBuilder.BuildRpmMapTable(rows, selector, HistogramMode.Average, 2), "3000", "80"));
        }

        /// <summary>
        /// Combined trims 4, 1.2 and -0.5 are damped per row to 2, 0.3 and 0, whose average 0.767
        /// differs from the damped average trim; the MAF 0 row never reaches a bucket.
        /// </summary>
        [Fact]
        public void BuildTrimMafHzTable_AveragesThePerRowDampedTrimPerBucket()
        {
            LogRow[] rows =
            {
                new() { MAF = 2.0, STFT_B1 = 4, STFT_B2 = 4 },
                new() { MAF = 2.2, STFT_B1 = 1.2, LTFT_B2 = 1.2 },
                new() { MAF = 1.8, LTFT_B1 = -0.5, LTFT_B2 = -0.5 },
                new() { MAF = 0, STFT_B1 = 9, STFT_B2 = 9 },
                new() { MAF = 4.0, STFT_B1 = 9, STFT_B2 = 9 },
                new() { MAF = 4.0, STFT_B1 = 9, STFT_B2 = 9 }
            };

            // Combined Trim is the plain average, (4 + 1.2 - 0.5) / 3 = 1.57%. Suggested gmS is
            // the table's 2.0 g/s raised by the applied 0.767%: 2.0 × 1.00767 = 2.015.
            DataTable table = HistogramBuilder.BuildTrimMafHzTable(rows, MafGToHz, MafTable, HistogramMode.Average);

            Assert.Equal(new[] { 1488, 1616, 1744 }, table.Rows.Cast<DataRow>().Select(r => (int)r["MAF Hz"]));
            Assert.Equal("+1.57%", table.Rows[0]["Combined Trim"]);
            Assert.Equal("+0.77%", table.Rows[0]["Applied Correction"]);
            Assert.Equal("2.015", table.Rows[0]["Suggested gmS"]);
            Assert.Equal(3, table.Rows[0]["Hits"]);
            // The two 4.0 g/s rows fill 1616 but stay under the default hit threshold, so no
            // suggestion is shown even though Hits reports 2.
            Assert.Equal("-", table.Rows[1]["Suggested gmS"]);
            Assert.Equal(2, table.Rows[1]["Hits"]);
            // No row maps to 1744, yet it still gets a row, with zero hits.
            Assert.Equal(0, table.Rows[2]["Hits"]);
        }

        /// <summary>
        /// Errors of 2%, 0% and 1% against 12.5 average to 1%, which is damped by a quarter; damping
        /// each row first would give 0.42%. Readings of 7, 22, none, or with MAF 0 are left out, and
        /// the second bucket stays under minimumHits.
        /// </summary>
        [Fact]
        public void BuildWidebandMafHzTable_DampsTheAggregatedErrorOfInRangeReadings()
        {
            LogRow[] rows =
            {
                new() { MAF = 2.0, CommandedAfr = 12.5, WidebandAfr = 12.75 },
                new() { MAF = 2.0, CommandedAfr = 12.5, WidebandAfr = 12.5 },
                new() { MAF = 2.0, CommandedAfr = 12.5, WidebandAfr = 12.625 },
                new() { MAF = 2.0, CommandedAfr = 12.5, WidebandAfr = 7.0 },
                new() { MAF = 2.0, CommandedAfr = 12.5, WidebandAfr = 22.0 },
                new() { MAF = 2.0, CommandedAfr = 12.5 },
                new() { MAF = 0, CommandedAfr = 12.5, WidebandAfr = 12.75 },
                new() { MAF = 4.0, CommandedAfr = 12.5, WidebandAfr = 12.75 },
                new() { MAF = 4.0, CommandedAfr = 12.5, WidebandAfr = 12.75 }
            };

            // The applied 0.25% scales the 2.0 g/s entry to 2.0 × 1.0025 = 2.005.
            DataTable table = HistogramBuilder.BuildWidebandMafHzTable(rows, MafGToHz, MafTable, HistogramMode.Average);

            Assert.Equal(3, table.Rows[0]["Hits"]);
            Assert.Equal("+1.00%", table.Rows[0]["Error %"]);
            Assert.Equal("+0.25%", table.Rows[0]["Applied Correction"]);
            Assert.Equal("2.005", table.Rows[0]["Suggested gmS"]);
            Assert.Equal("-", table.Rows[1]["Error %"]);
            Assert.Equal(2, table.Rows[1]["Hits"]);
        }

        [Theory]
        [InlineData(12.6, "0.00%")]
        [InlineData(12.625, "+0.25%")]
        [InlineData(12.75, "+1.00%")]
        [InlineData(12.25, "-1.00%")]
        public void BuildWidebandMafHzTable_StepsTheDampingByTheSizeOfTheError(double widebandAfr, string expected)
        {
            // Three equal rows make the bucket's error the same as each row's. 12.6 is 0.8% off
            // 12.5 and gets no correction, 12.625 is 1% off and gets a quarter, and 12.75 and
            // 12.25 are ±2% off and get half. A zero result prints without a sign.
            LogRow[] rows = Enumerable.Range(0, 3)
                .Select(_ => new LogRow { MAF = 2.0, CommandedAfr = 12.5, WidebandAfr = widebandAfr })
                .ToArray();

            DataTable table = HistogramBuilder.BuildWidebandMafHzTable(rows, MafGToHz, MafTable, HistogramMode.Average);

            Assert.Equal(expected, table.Rows[0]["Applied Correction"]);
        }
    }
}
