/*
 * Loads small logs that each test writes to a temporary folder of its own, through
 * CsvLogLoader.LoadFiles as the window's Load CSV Logs button calls it.
 */
using System;
using System.IO;
using System.Linq;
using BelteRio.Models;
using BelteRio.Services;
using Xunit;

namespace BelteRio.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so every test writes
    /// into its own fresh folder, and that folder is gone once the test ends.
    /// </summary>
    public sealed class CsvLogLoaderTests : IDisposable
    {
        /// <summary>
        /// The seven columns are in the order every record below fills them: timestamp, RPM, MAP,
        /// the short-term trims of banks 1 and 2, then the long-term trims of banks 1 and 2.
        /// </summary>
        private const string Header =
            "Timestamp,PID $000C RPM,PID $000B MAP,PID $0006 STFT B1,PID $0008 STFT B2," +
            "PID $0007 LTFT B1,PID $0009 LTFT B2";

        private readonly string folder = Directory.CreateTempSubdirectory("BelteRio.Tests").FullName;

        public void Dispose()
        {
            // The delete is recursive because the folder still holds the logs the test wrote.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Writes each string as one line and returns the full path for LoadFiles; with no strings
        /// the file is left zero bytes long.
        /// </summary>
        private string WriteLog(string fileName, params string[] lines)
        {
            string path = Path.Combine(folder, fileName);
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void LoadFiles_AppendsFilesInOrderWithTheSourceOfEachRow()
        {
            string first = WriteLog("first.csv", Header, "00:01,1000,40,0,0,0,0", "00:02,1100,41,0,0,0,0");
            string second = WriteLog("second.csv", Header, "00:03,1200,42,0,0,0,0");

            CsvLoadResult result = CsvLogLoader.LoadFiles(new[] { first, second });

            Assert.Equal(new[] { 1000.0, 1100.0, 1200.0 }, result.Rows.Select(r => r.RPM));
            Assert.Equal(new[] { "first.csv", "first.csv", "second.csv" }, result.Rows.Select(r => r.SourceFile));
            Assert.Equal(new[] { 2, 3, 2 }, result.Rows.Select(r => r.SourceLine));
            Assert.Equal(3, result.RawRows);
            Assert.Equal(0, result.SkippedRows);
        }

        /// <summary>
        /// The bad record stands between two that sit on the accepted bounds, so only it is
        /// skipped and the load goes on past it.
        /// </summary>
        [Theory]
        [InlineData(",1000,40,0,0,0,0")]
        [InlineData("00:02,-1,40,0,0,0,0")]
        [InlineData("00:02,8001,40,0,0,0,0")]
        [InlineData("00:02,1000,-1,0,0,0,0")]
        [InlineData("00:02,1000,121,0,0,0,0")]
        [InlineData("00:02,1000,40,-61,0,0,0")]
        [InlineData("00:02,1000,40,61,0,0,0")]
        [InlineData("00:02,1000,40,0,-61,0,0")]
        [InlineData("00:02,1000,40,0,61,0,0")]
        [InlineData("00:02,1000,40,0,0,-61,0")]
        [InlineData("00:02,1000,40,0,0,61,0")]
        [InlineData("00:02,1000,40,0,0,0,-61")]
        [InlineData("00:02,1000,40,0,0,0,61")]
        [InlineData("\"00:02\"x,1000,40,0,0,0,0")]
        public void LoadFiles_SkipsABadRecordAndGoesOn(string badRecord)
        {
            // The first good record sits on the upper edges (8000 RPM, 120 MAP, trims of 60) and
            // the last on the lower (0, 0, -60). Each bad record either lacks a timestamp, steps
            // one past an edge, or has text after a closing quote.
            string path = WriteLog(
                "log.csv",
                Header,
                "00:01,8000,120,60,60,60,60",
                badRecord,
                "00:03,0,0,-60,-60,-60,-60");

            CsvLoadResult result = CsvLogLoader.LoadFiles(new[] { path });

            Assert.Equal(3, result.RawRows);
            Assert.Equal(1, result.SkippedRows);
            Assert.Equal(new[] { 2, 4 }, result.Rows.Select(r => r.SourceLine));
        }

        [Fact]
        public void LoadFiles_MatchesHeadersByPidTextAndTakesNumbersOutOfText()
        {
            // Headers match on their PID text in any case and anywhere in the name. The first
            // $000C column fills RPM, so the 2500 is ignored, and a "%" or " AFR" after a number
            // is dropped.
            string path = WriteLog(
                "log.csv",
                "TIMESTAMP,engine speed pid $000c,Second PID $000C,stft pid $0006,Wideband AFR",
                "00:01,1500,2500,-3.1%,14.7 AFR");

            LogRow row = Assert.Single(CsvLogLoader.LoadFiles(new[] { path }).Rows);

            Assert.Equal(1500, row.RPM);
            Assert.Equal(-3.1, row.STFT_B1);
            Assert.Equal(14.7, row.WidebandAfr);
            // Columns the log lacks leave MAP at 0 but TpsVolts null.
            Assert.Equal(0, row.MAP);
            Assert.Null(row.TpsVolts);
        }

        [Fact]
        public void LoadFiles_EmptyFileGivesZeroCounts()
        {
            // A zero-byte file, without even a header, gives empty rows and zero counts rather
            // than an error.
            CsvLoadResult result = CsvLogLoader.LoadFiles(new[] { WriteLog("empty.csv") });

            Assert.Empty(result.Rows);
            Assert.Equal(0, result.RawRows);
            Assert.Equal(0, result.SkippedRows);
        }
    }
}
