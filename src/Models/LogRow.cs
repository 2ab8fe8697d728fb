/*
 * Holds one parsed log record with the file and line it came from, plus derived trim and
 * wideband-error figures that the histogram tables aggregate per bucket. Numeric channels with no
 * column stay 0, while the optional channels stay null.
 */
using System;

namespace BelteRio.Models
{
    public class LogRow
    {
        public string SourceFile { get; set; } = "";
        public int SourceLine { get; set; }

        public string Timestamp { get; set; } = "";
        public string LoopStatus { get; set; } = "";

        public double RPM { get; set; }
        public double MAF { get; set; }
        public double KnockCounter { get; set; }
        public double ECT { get; set; }
        public double STFT_B1 { get; set; }
        public double LTFT_B1 { get; set; }
        public double STFT_B2 { get; set; }
        public double LTFT_B2 { get; set; }
        public double MAP { get; set; }
        public double Speed { get; set; }
        public double Timing { get; set; }
        public double Throttle { get; set; }
        public double O2_B1S1 { get; set; }
        public double O2_B2S1 { get; set; }
        public double CommandedAfr { get; set; }
        public double KnockRetard { get; set; }
        public double OilTemp { get; set; }

        public double? TpsVolts { get; set; }
        public double? IacSteps { get; set; }
        public double? AdInput1 { get; set; }
        public double? WidebandAfr { get; set; }

        /// <summary>
        /// Substring test on the loop-status text; an empty status, as when the column is missing,
        /// gives false.
        /// </summary>
        public bool IsClosedLoop => LoopStatus.Contains("CL");

        /// <summary>
        /// Only readings strictly between 7 and 22 count, so a null or out-of-range value makes
        /// both wideband error properties return 0.
        /// </summary>
        public bool HasWideband =>
            WidebandAfr.HasValue &&
            WidebandAfr.Value > 7.0 &&
            WidebandAfr.Value < 22.0;

        public double STFT_Avg => (STFT_B1 + STFT_B2) / 2.0;

        public double LTFT_Avg => (LTFT_B1 + LTFT_B2) / 2.0;

        public double Bank1TotalTrim => STFT_B1 + LTFT_B1;

        public double Bank2TotalTrim => STFT_B2 + LTFT_B2;

        public double CombinedTrim => (Bank1TotalTrim + Bank2TotalTrim) / 2.0;

        /// <summary>
        /// Steps the correction by the size of CombinedTrim: e.g. bank totals 3 and 3 give
        /// CombinedTrim 3, strength 0.50 and AppliedTrimCorrection 1.5.
        /// </summary>
        public double TrimCorrectionStrength
        {
            get
            {
                double absTrim = Math.Abs(CombinedTrim);

                if (absTrim < 1.0)
                    return 0.0;

                if (absTrim < 2.0)
                    return 0.25;

                return 0.50;
            }
        }

        public double AppliedTrimCorrection => CombinedTrim * TrimCorrectionStrength;

        public double WidebandAfrError =>
            HasWideband && CommandedAfr > 0
                ? WidebandAfr!.Value - CommandedAfr
                : 0.0;

        /// <summary>
        /// Relative error against CommandedAfr, e.g. wideband 15.0 against commanded 14.7 gives
        /// about +2.04; the CommandedAfr &gt; 0 guard keeps the division from running on zero.
        /// </summary>
        public double WidebandErrorPercent =>
            HasWideband && CommandedAfr > 0
                ? ((WidebandAfr!.Value - CommandedAfr) / CommandedAfr) * 100.0
                : 0.0;
    }
}
