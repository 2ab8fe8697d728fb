/*
 * Reads one or more CSV logs into LogRow objects and counts what was read and dropped. Each file's
 * header line becomes a map from internal channel names to column indexes, and every later record
 * is looked up through that map, parsed to numbers and range-checked. Records that fail to parse,
 * lack a timestamp or fall outside the accepted ranges are counted as skipped rather than stopping
 * the load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.FileIO;
using BelteRio.Models;

namespace BelteRio.Services
{
    /// <summary>
    /// RawRows counts every record after the header, so RawRows minus SkippedRows equals
    /// Rows.Count, both for a single file and for the merged result.
    /// </summary>
    public class CsvLoadResult
    {
        public List<LogRow> Rows { get; set; } = new();
        public int RawRows { get; set; }
        public int SkippedRows { get; set; }
    }

    public static class CsvLogLoader
    {
        /// <summary>
        /// Files are loaded in the given order and their rows appended, so each file's rows keep
        /// their order and carry their own SourceFile and SourceLine.
        /// </summary>
        public static CsvLoadResult LoadFiles(IEnumerable<string> filePaths)
        {
            var result = new CsvLoadResult();

            foreach (string filePath in filePaths)
            {
                var fileResult = LoadFile(filePath);

                result.Rows.AddRange(fileResult.Rows);
                result.RawRows += fileResult.RawRows;
                result.SkippedRows += fileResult.SkippedRows;
            }

            return result;
        }

        private static CsvLoadResult LoadFile(string path)
        {
            var result = new CsvLoadResult();

            using var parser = new TextFieldParser(path);

            parser.SetDelimiters(",");
            parser.HasFieldsEnclosedInQuotes = true;

            // An empty file yields zero counts and no rows.
            if (parser.EndOfData)
                return result;

            // The first record is always treated as the header, whatever it contains.
            string[] headers = parser.ReadFields() ?? Array.Empty<string>();
            var headerMap = BuildHeaderMap(headers);

            // Starts at 1 for the header so the first data record is numbered 2; it is incremented
            // once per record read.
            int sourceLine = 1;

            while (!parser.EndOfData)
            {
                sourceLine++;
                result.RawRows++;

                string[] fields;

                // A record the parser cannot split, such as a malformed quoted field, throws; it
                // is counted as raw and skipped, and the loop goes on to the next record.
                try
                {
                    fields = parser.ReadFields() ?? Array.Empty<string>();
                }
                catch
                {
                    result.SkippedRows++;
                    continue;
                }

                LogRow? row = TryBuildLogRow(fields, headerMap, path, sourceLine);

                if (row == null)
                {
                    result.SkippedRows++;
                    continue;
                }

                result.Rows.Add(row);
            }

            return result;
        }

        /// <summary>
        /// Headers are matched case-insensitively; when two columns map to the same internal name
        /// the leftmost one wins, and columns with blank or unrecognised headers are left out.
        /// </summary>
        private static Dictionary<string, int> BuildHeaderMap(string[] headers)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < headers.Length; i++)
            {
                string header = headers[i].Trim();

                if (string.IsNullOrWhiteSpace(header))
                    continue;

                string internalName = GetInternalName(header);

                if (!string.IsNullOrWhiteSpace(internalName) && !map.ContainsKey(internalName))
                    map.Add(internalName, i);
            }

            return map;
        }

        /// <summary>
        /// Each check is a substring match on the upper-cased header, run in order with the first
        /// hit winning, so the wording around the identifier does not matter. An empty result marks
        /// the column as unused.
        /// </summary>
        private static string GetInternalName(string header)
        {
            string h = header.ToUpperInvariant();

            if (h.Contains("TIMESTAMP")) return "Timestamp";
            if (h.Contains("PID $0003")) return "LoopStatus";
            if (h.Contains("PID $000C")) return "RPM";
            if (h.Contains("PID $0010")) return "MAF";
            if (h.Contains("PID $125E")) return "KnockCounter";
            if (h.Contains("PID $0005")) return "ECT";
            if (h.Contains("PID $0006")) return "STFT_B1";
            if (h.Contains("PID $0007")) return "LTFT_B1";
            if (h.Contains("PID $0008")) return "STFT_B2";
            if (h.Contains("PID $0009")) return "LTFT_B2";
            if (h.Contains("PID $000B")) return "MAP";
            if (h.Contains("PID $000D")) return "Speed";
            if (h.Contains("PID $000E")) return "Timing";
            if (h.Contains("PID $0011")) return "Throttle";
            if (h.Contains("PID $1145")) return "O2_B1S1";
            if (h.Contains("PID $1148")) return "O2_B2S1";
            if (h.Contains("PID $119E")) return "CommandedAfr";
            if (h.Contains("PID $125D")) return "KnockRetard";
            if (h.Contains("PID $1602")) return "OilTemp";

            if (h.Contains("PID $1143")) return "TpsVolts";
            if (h.Contains("PID $1179")) return "IacSteps";
            if (h.Contains("A/D INPUT 1")) return "AdInput1";
            if (h.Contains("WIDEBAND")) return "WidebandAfr";

            return "";
        }

        /// <summary>
        /// Builds a row only when the Timestamp column has text; the range checks then reject
        /// implausible RPM, MAP and trim values by returning null, which the caller counts as
        /// skipped.
        /// </summary>
        private static LogRow? TryBuildLogRow(
            string[] fields,
            Dictionary<string, int> map,
            string sourceFile,
            int sourceLine)
        {
            string timestamp = GetText(fields, map, "Timestamp");

            if (string.IsNullOrWhiteSpace(timestamp))
                return null;

            var row = new LogRow
            {
                SourceFile = Path.GetFileName(sourceFile),
                SourceLine = sourceLine,
                Timestamp = timestamp,
                LoopStatus = GetText(fields, map, "LoopStatus"),

                RPM = GetNumber(fields, map, "RPM"),
                MAF = GetNumber(fields, map, "MAF"),
                KnockCounter = GetNumber(fields, map, "KnockCounter"),
                ECT = GetNumber(fields, map, "ECT"),
                STFT_B1 = GetNumber(fields, map, "STFT_B1"),
                LTFT_B1 = GetNumber(fields, map, "LTFT_B1"),
                STFT_B2 = GetNumber(fields, map, "STFT_B2"),
                LTFT_B2 = GetNumber(fields, map, "LTFT_B2"),
                MAP = GetNumber(fields, map, "MAP"),
                Speed = GetNumber(fields, map, "Speed"),
                Timing = GetNumber(fields, map, "Timing"),
                Throttle = GetNumber(fields, map, "Throttle"),
                O2_B1S1 = GetNumber(fields, map, "O2_B1S1"),
                O2_B2S1 = GetNumber(fields, map, "O2_B2S1"),
                CommandedAfr = GetNumber(fields, map, "CommandedAfr"),
                KnockRetard = GetNumber(fields, map, "KnockRetard"),
                OilTemp = GetNumber(fields, map, "OilTemp"),

                TpsVolts = GetNullableNumber(fields, map, "TpsVolts"),
                IacSteps = GetNullableNumber(fields, map, "IacSteps"),
                AdInput1 = GetNullableNumber(fields, map, "AdInput1"),
                WidebandAfr = GetNullableNumber(fields, map, "WidebandAfr")
            };

            // A channel with no column reads as 0, which passes these checks, so a log without RPM
            // or MAP columns still loads with zeros there.
            if (row.RPM < 0 || row.RPM > 8000) return null;
            if (row.MAP < 0 || row.MAP > 120) return null;

            if (row.STFT_B1 < -60 || row.STFT_B1 > 60) return null;
            if (row.STFT_B2 < -60 || row.STFT_B2 > 60) return null;
            if (row.LTFT_B1 < -60 || row.LTFT_B1 > 60) return null;
            if (row.LTFT_B2 < -60 || row.LTFT_B2 > 60) return null;

            return row;
        }

        private static string GetText(
            string[] fields,
            Dictionary<string, int> map,
            string key)
        {
            // A missing key or a record shorter than the header gives an empty string rather than
            // an exception.
            if (!map.TryGetValue(key, out int index))
                return "";

            if (index < 0 || index >= fields.Length)
                return "";

            return fields[index]?.Trim() ?? "";
        }

        private static double GetNumber(
            string[] fields,
            Dictionary<string, int> map,
            string key)
        {
            // Collapses a missing or unparseable value to 0.0; only the optional channels keep
            // null.
            return GetNullableNumber(fields, map, key) ?? 0.0;
        }

        private static double? GetNullableNumber(
            string[] fields,
            Dictionary<string, int> map,
            string key)
        {
            string value = GetText(fields, map, key);

            if (string.IsNullOrWhiteSpace(value))
                return null;

            // Takes the first signed number in the text, so units or symbols around it are
            // ignored: "-3.1%" gives -3.1 and "14.7 AFR" gives 14.7.
            var match = Regex.Match(value, @"[-+]?\d+(?:\.\d+)?");

            if (!match.Success)
                return null;

            // The matched text is parsed with the invariant culture, so a dot is read as the
            // decimal separator whatever the system locale.
            if (double.TryParse(
                    match.Value,
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out double d))
            {
                return d;
            }

            return null;
        }
    }
}
