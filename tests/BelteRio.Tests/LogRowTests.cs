/*
 * The LogRow rules that the grids and the corrections rest on.
 */
using BelteRio.Models;
using Xunit;

namespace BelteRio.Tests
{
    public class LogRowTests
    {
        [Theory]
        [InlineData(0.5, 0.0)]
        [InlineData(1.0, 0.25)]
        [InlineData(1.5, 0.25)]
        [InlineData(2.0, 0.5)]
        [InlineData(-2.0, 0.5)]
        public void TrimCorrectionStrength_StepsByTheSizeOfTheCombinedTrim(double combinedTrim, double expected)
        {
            // STFT_B1 and LTFT_B2 at the same value make CombinedTrim that value. The tested
            // points step the strength by size: 0 below 1, 0.25 from 1, and 0.5 from 2. So 2
            // applies 1 and -2 applies -1.
            LogRow row = new() { STFT_B1 = combinedTrim, LTFT_B2 = combinedTrim };

            Assert.Equal(expected, row.TrimCorrectionStrength);
            Assert.Equal(combinedTrim * expected, row.AppliedTrimCorrection);
        }

        [Theory]
        [InlineData(null, false)]
        [InlineData(7.0, false)]
        [InlineData(7.01, true)]
        [InlineData(21.99, true)]
        [InlineData(22.0, false)]
        public void HasWideband_CountsOnlyReadingsStrictlyBetween7And22(double? widebandAfr, bool expected)
        {
            // Both bounds are excluded, so 7.0 and 22.0 fail while 7.01 and 21.99 pass; a missing
            // reading also fails.
            Assert.Equal(expected, new LogRow { WidebandAfr = widebandAfr }.HasWideband);
        }

        [Theory]
        [InlineData(15.0, 12.5, 2.5, 20.0)]
        [InlineData(15.0, 0.0, 0.0, 0.0)]
        [InlineData(25.0, 12.5, 0.0, 0.0)]
        public void WidebandError_NeedsAReadingAndACommandedAfrAboveZero(
            double widebandAfr,
            double commandedAfr,
            double expectedError,
            double expectedPercent)
        {
            LogRow row = new() { WidebandAfr = widebandAfr, CommandedAfr = commandedAfr };

            // The error is reading minus commanded, 15 - 12.5 = 2.5, and its percent of commanded
            // is 20. A commanded 0, or a reading of 25 outside the wideband range, gives 0 for
            // both.
            Assert.Equal(expectedError, row.WidebandAfrError);
            Assert.Equal(expectedPercent, row.WidebandErrorPercent);
        }
    }
}
