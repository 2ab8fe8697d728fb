/*
 * Aggregates LogRows into display tables. BuildRpmMapTable snaps each row to the nearest RPM and
 * MAP zone and shows one statistic per cell, while the two MAF tables bucket rows by the frequency
 * the caller's mafGToHz returns and line those buckets up with the current calibration array, one
 * table row per entry. In the MAF tables an error or trim statistic becomes a damped percentage
 * correction applied to the current g/s value to give a suggested one. Buckets with fewer than
 * minimumHits rows show "-" instead of values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BelteRio.Models;

namespace BelteRio.Services
{
    public static class HistogramBuilder
    {
        /// <summary>
        /// Zone centres used as table row labels; they are not evenly spaced, widening from 200 to
        /// 500 RPM steps above 4000.
        /// </summary>
        private static readonly int[] RpmZones =
        {
            400, 600, 800, 1000, 1200, 1400, 1600, 1800, 2000,
            2200, 2400, 2600, 2800, 3000, 3200, 3400, 3600, 3800, 4000,
            4500, 5000, 5500, 6000, 6500, 7000
        };

        /// <summary>
        /// Column centres; every value, including ones below 20 or above 100, is snapped to one of
        /// these.
        /// </summary>
        private static readonly int[] MapZones =
        {
            20, 25, 30, 35, 40, 45, 50, 55, 60,
            65, 70, 75, 80, 85, 90, 95, 100
        };

        /// <summary>
        /// A null from valueSelector drops the row, which lets callers filter rows and pick a
        /// channel in one step; the table always has every RPM and MAP zone whether or not data
        /// landed there.
        /// </summary>
        public static DataTable BuildRpmMapTable(
            IEnumerable<LogRow> rows,
            Func<LogRow, double?> valueSelector,
            HistogramMode mode,
            int minimumHits = 3)
        {
            var table = new DataTable();

            table.Columns.Add("RPM\\MAP", typeof(string));

            foreach (int map in MapZones)
                table.Columns.Add(map.ToString(), typeof(string));

            var buckets = new Dictionary<(int rpm, int map), List<double>>();

            foreach (var row in rows)
            {
                double? value = valueSelector(row);

                if (!value.HasValue)
                    continue;

                // Nearest-zone snapping, e.g. RPM 1450 goes to 1400, MAP 57 to 55, and MAP 10 to
                // 20.
                int rpmZone = GetClosestZone(row.RPM, RpmZones);
                int mapZone = GetClosestZone(row.MAP, MapZones);

                var key = (rpmZone, mapZone);

                if (!buckets.ContainsKey(key))
                    buckets[key] = new List<double>();

                buckets[key].Add(value.Value);
            }

            foreach (int rpmZone in RpmZones)
            {
                DataRow dataRow = table.NewRow();
                dataRow["RPM\\MAP"] = rpmZone.ToString();

                foreach (int mapZone in MapZones)
                {
                    var key = (rpmZone, mapZone);

                    // Cells with fewer hits than minimumHits show "-" so thin data is not shown as
                    // a value; with the default of 3, a cell with two samples is hidden.
                    if (!buckets.ContainsKey(key) || buckets[key].Count < minimumHits)
                    {
                        dataRow[mapZone.ToString()] = "-";
                        continue;
                    }

                    var values = buckets[key];

                    double cellValue;

                    // HitCount ignores the selected values and shows only how many rows fell in
                    // the cell.
                    if (mode == HistogramMode.HitCount)
                    {
                        cellValue = values.Count;
                        dataRow[mapZone.ToString()] = cellValue.ToString();
                    }
                    else
                    {
                        // Any mode other than Minimum and Maximum, HitCount aside, falls back to
                        // the average.
                        cellValue = mode switch
                        {
                            HistogramMode.Minimum => values.Min(),
                            HistogramMode.Maximum => values.Max(),
                            _ => values.Average()
                        };

                        // The three-part format forces a sign: 1.5 shows as +1.50, -0.2 as -0.20
                        // and zero as 0.00.
                        dataRow[mapZone.ToString()] = cellValue.ToString("+0.00;-0.00;0.00");
                    }
                }

                table.Rows.Add(dataRow);
            }

            return table;
        }

        /// <summary>
        /// Only rows with an in-range wideband reading and positive MAF are used. Table row i is
        /// labelled 1488 + 128 × i, and a bucket appears only if mafGToHz returns exactly that
        /// label, so rows mapped to any other frequency never reach the table.
        /// </summary>
        public static DataTable BuildWidebandMafHzTable(
            IEnumerable<LogRow> rows,
            Func<double, int> mafGToHz,
            double[] mafTransferGperS,
            HistogramMode mode,
            int minimumHits = 3)
        {
            var table = new DataTable();

            table.Columns.Add("MAF Hz", typeof(int));
            table.Columns.Add("Current gmS", typeof(string));
            table.Columns.Add("Avg Logged gmS", typeof(string));
            table.Columns.Add("Commanded AFR", typeof(string));
            table.Columns.Add("Wideband AFR", typeof(string));
            table.Columns.Add("AFR Error", typeof(string));
            table.Columns.Add("Error %", typeof(string));
            table.Columns.Add("Applied Correction", typeof(string));
            table.Columns.Add("Suggested gmS", typeof(string));
            table.Columns.Add("Hits", typeof(int));

            var buckets = new Dictionary<int, List<LogRow>>();

            foreach (var row in rows.Where(r => r.HasWideband && r.MAF > 0))
            {
                int hz = mafGToHz(row.MAF);

                // A non-positive frequency from mafGToHz drops the row.
                if (hz <= 0)
                    continue;

                if (!buckets.ContainsKey(hz))
                    buckets[hz] = new List<LogRow>();

                buckets[hz].Add(row);
            }

            for (int i = 0; i < mafTransferGperS.Length; i++)
            {
                // e.g. i = 0 gives 1488 and i = 2 gives 1744; the label must match the keys
                // produced by mafGToHz.
                int hz = 1488 + (i * 128);
                double currentGperS = mafTransferGperS[i];

                DataRow dataRow = table.NewRow();

                dataRow["MAF Hz"] = hz;
                dataRow["Current gmS"] = currentGperS.ToString("F3");

                if (!buckets.ContainsKey(hz) || buckets[hz].Count < minimumHits)
                {
                    dataRow["Avg Logged gmS"] = "-";
                    dataRow["Commanded AFR"] = "-";
                    dataRow["Wideband AFR"] = "-";
                    dataRow["AFR Error"] = "-";
                    dataRow["Error %"] = "-";
                    dataRow["Applied Correction"] = "-";
                    dataRow["Suggested gmS"] = "-";
                    // Hits still shows the true count below the threshold, so the user can see how
                    // close a row is to being filled.
                    dataRow["Hits"] = buckets.ContainsKey(hz) ? buckets[hz].Count : 0;

                    table.Rows.Add(dataRow);
                    continue;
                }

                var bucketRows = buckets[hz];

                double errorValue;
                double errorPercentValue;

                // Minimum and Maximum take each statistic independently, so AFR Error and Error %
                // may come from different rows of the bucket.
                if (mode == HistogramMode.Minimum)
                {
                    errorValue = bucketRows.Min(r => r.WidebandAfrError);
                    errorPercentValue = bucketRows.Min(r => r.WidebandErrorPercent);
                }
                else if (mode == HistogramMode.Maximum)
                {
                    errorValue = bucketRows.Max(r => r.WidebandAfrError);
                    errorPercentValue = bucketRows.Max(r => r.WidebandErrorPercent);
                }
                else
                {
                    errorValue = bucketRows.Average(r => r.WidebandAfrError);
                    errorPercentValue = bucketRows.Average(r => r.WidebandErrorPercent);
                }

                // Damping happens after aggregation: e.g. an error of +2.04% gets strength 0.50,
                // giving +1.02%, so a current 10.000 g/s becomes 10.102 suggested. Errors under 1%
                // change nothing.
                double correctionStrength = GetSafeCorrectionStrength(errorPercentValue);
                double appliedCorrection = errorPercentValue * correctionStrength;

                double suggestedGperS =
                    currentGperS * (1 + (appliedCorrection / 100.0));

                // These descriptive columns are always averages, whichever mode was chosen.
                dataRow["Avg Logged gmS"] = bucketRows.Average(r => r.MAF).ToString("F3");
                dataRow["Commanded AFR"] = bucketRows.Average(r => r.CommandedAfr).ToString("F2");
                dataRow["Wideband AFR"] = bucketRows.Average(r => r.WidebandAfr!.Value).ToString("F2");
                dataRow["AFR Error"] = errorValue.ToString("+0.00;-0.00;0.00");
                dataRow["Error %"] = errorPercentValue.ToString("+0.00;-0.00;0.00") + "%";
                dataRow["Applied Correction"] =
                    appliedCorrection.ToString("+0.00;-0.00;0.00") + "%";
                dataRow["Suggested gmS"] = suggestedGperS.ToString("F3");
                dataRow["Hits"] = bucketRows.Count;

                table.Rows.Add(dataRow);
            }

            return table;
        }

        /// <summary>
        /// Same layout as the wideband table but driven by fuel trims, so rows need no wideband
        /// reading. Here the damping is applied per row through AppliedTrimCorrection before
        /// aggregation, so an average can mix rows with different strengths.
        /// </summary>
        public static DataTable BuildTrimMafHzTable(
            IEnumerable<LogRow> rows,
            Func<double, int> mafGToHz,
            double[] mafTransferGperS,
            HistogramMode mode,
            int minimumHits = 3)
        {
            var table = new DataTable();

            table.Columns.Add("MAF Hz", typeof(int));
            table.Columns.Add("Current gmS", typeof(string));
            table.Columns.Add("Avg Logged gmS", typeof(string));
            table.Columns.Add("STFT Avg", typeof(string));
            table.Columns.Add("LTFT Avg", typeof(string));
            table.Columns.Add("Combined Trim", typeof(string));
            table.Columns.Add("Applied Correction", typeof(string));
            table.Columns.Add("Suggested gmS", typeof(string));
            table.Columns.Add("Hits", typeof(int));

            var buckets = new Dictionary<int, List<LogRow>>();

            foreach (var row in rows.Where(r => r.MAF > 0))
            {
                int hz = mafGToHz(row.MAF);

                if (hz <= 0)
                    continue;

                if (!buckets.ContainsKey(hz))
                    buckets[hz] = new List<LogRow>();

                buckets[hz].Add(row);
            }

            for (int i = 0; i < mafTransferGperS.Length; i++)
            {
                int hz = 1488 + (i * 128);
                double currentGperS = mafTransferGperS[i];

                DataRow dataRow = table.NewRow();

                dataRow["MAF Hz"] = hz;
                dataRow["Current gmS"] = currentGperS.ToString("F3");

                if (!buckets.ContainsKey(hz) || buckets[hz].Count < minimumHits)
                {
                    dataRow["Avg Logged gmS"] = "-";
                    dataRow["STFT Avg"] = "-";
                    dataRow["LTFT Avg"] = "-";
                    dataRow["Combined Trim"] = "-";
                    dataRow["Applied Correction"] = "-";
                    dataRow["Suggested gmS"] = "-";
                    dataRow["Hits"] = buckets.ContainsKey(hz) ? buckets[hz].Count : 0;

                    table.Rows.Add(dataRow);
                    continue;
                }

                var bucketRows = buckets[hz];

                double stftValue;
                double ltftValue;
                double combinedTrimValue;
                double correctionValue;

                if (mode == HistogramMode.Minimum)
                {
                    stftValue = bucketRows.Min(r => r.STFT_Avg);
                    ltftValue = bucketRows.Min(r => r.LTFT_Avg);
                    combinedTrimValue = bucketRows.Min(r => r.CombinedTrim);
                    // correctionValue is the min, max or average of the per-row damped trims, not
                    // the damped form of combinedTrimValue.
                    correctionValue = bucketRows.Min(r => r.AppliedTrimCorrection);
                }
                else if (mode == HistogramMode.Maximum)
                {
                    stftValue = bucketRows.Max(r => r.STFT_Avg);
                    ltftValue = bucketRows.Max(r => r.LTFT_Avg);
                    combinedTrimValue = bucketRows.Max(r => r.CombinedTrim);
                    correctionValue = bucketRows.Max(r => r.AppliedTrimCorrection);
                }
                else
                {
                    stftValue = bucketRows.Average(r => r.STFT_Avg);
                    ltftValue = bucketRows.Average(r => r.LTFT_Avg);
                    combinedTrimValue = bucketRows.Average(r => r.CombinedTrim);
                    correctionValue = bucketRows.Average(r => r.AppliedTrimCorrection);
                }

                // A positive correction raises the suggested value, e.g. +1.5 on a current 8.000
                // g/s gives 8.120.
                double suggestedGperS =
                    currentGperS * (1 + (correctionValue / 100.0));

                dataRow["Avg Logged gmS"] =
                    bucketRows.Average(r => r.MAF).ToString("F3");

                dataRow["STFT Avg"] =
                    stftValue.ToString("+0.00;-0.00;0.00") + "%";

                dataRow["LTFT Avg"] =
                    ltftValue.ToString("+0.00;-0.00;0.00") + "%";

                dataRow["Combined Trim"] =
                    combinedTrimValue.ToString("+0.00;-0.00;0.00") + "%";

                dataRow["Applied Correction"] =
                    correctionValue.ToString("+0.00;-0.00;0.00") + "%";

                dataRow["Suggested gmS"] =
                    suggestedGperS.ToString("F3");

                dataRow["Hits"] = bucketRows.Count;

                table.Rows.Add(dataRow);
            }

            return table;
        }

        /// <summary>
        /// Uses the same thresholds as LogRow.TrimCorrectionStrength: under 1% gives 0, under 2%
        /// gives 0.25, anything larger 0.50, so the applied correction never exceeds half the
        /// error.
        /// </summary>
        private static double GetSafeCorrectionStrength(double percentError)
        {
            double absError = Math.Abs(percentError);

            if (absError < 1.0)
                return 0.0;

            if (absError < 2.0)
                return 0.25;

            return 0.50;
        }

        /// <summary>
        /// Linear scan; the strict &lt; keeps the earlier zone on a tie, so RPM 1500 goes to 1400,
        /// and zones must not be empty because zones[0] is read first.
        /// </summary>
        private static int GetClosestZone(double value, int[] zones)
        {
            int closest = zones[0];
            double closestDistance = Math.Abs(value - closest);

            foreach (int zone in zones)
            {
                double distance = Math.Abs(value - zone);

                if (distance < closestDistance)
                {
                    closest = zone;
                    closestDistance = distance;
                }
            }

            return closest;
        }
    }
}
