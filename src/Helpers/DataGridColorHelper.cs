using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace BelteRio.Helpers
{
    public static class DataGridColorHelper
    {
        /// <summary>
        /// A null header is treated as empty text, and columns named in the exclusions are left as
        /// generated.
        /// </summary>
        public static void ApplyLeanRichToAllExcept(DataGridAutoGeneratingColumnEventArgs e, params string[] excludedHeaders)
        {
            string header = e.Column.Header?.ToString() ?? "";

            if (excludedHeaders.Any(x => string.Equals(x, header, StringComparison.OrdinalIgnoreCase)))
                return;

            ReplaceWithLeanRichColumn(e, header);
        }

        /// <summary>
        /// This is the inverse filter: when no headers are passed, no column is coloured.
        /// </summary>
        public static void ApplyLeanRichToOnly(DataGridAutoGeneratingColumnEventArgs e, params string[] includedHeaders)
        {
            string header = e.Column.Header?.ToString() ?? "";

            if (!includedHeaders.Any(x => string.Equals(x, header, StringComparison.OrdinalIgnoreCase)))
                return;

            ReplaceWithLeanRichColumn(e, header);
        }

        /// <summary>
        /// This is the knock counterpart of ApplyLeanRichToAllExcept; there is no include-only
        /// knock variant.
        /// </summary>
        public static void ApplyKnockToAllExcept(DataGridAutoGeneratingColumnEventArgs e, params string[] excludedHeaders)
        {
            string header = e.Column.Header?.ToString() ?? "";

            if (excludedHeaders.Any(x => string.Equals(x, header, StringComparison.OrdinalIgnoreCase)))
                return;

            ReplaceWithKnockColumn(e, header);
        }

        private static void ReplaceWithLeanRichColumn(DataGridAutoGeneratingColumnEventArgs e, string columnName)
        {
            ReplaceWithColoredColumn(
                e,
                columnName,
                new LeanRichBrushConverter());
        }

        private static void ReplaceWithKnockColumn(DataGridAutoGeneratingColumnEventArgs e, string columnName)
        {
            ReplaceWithColoredColumn(
                e,
                columnName,
                new KnockBrushConverter());
        }

        /// <summary>
        /// The header text becomes the indexer key in both binding paths, so it must equal the
        /// underlying column name, as with a DataRowView row.
        /// </summary>
        private static void ReplaceWithColoredColumn(
            DataGridAutoGeneratingColumnEventArgs e,
            string columnName,
            IValueConverter converter)
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.PaddingProperty, new Thickness(0));
            // The converter is stateless, so sharing one instance per column is enough.
            border.SetBinding(
                Border.BackgroundProperty,
                new Binding($"[{columnName}]")
                {
                    Converter = converter
                });

            var textBlock = new FrameworkElementFactory(typeof(TextBlock));
            textBlock.SetValue(TextBlock.PaddingProperty, new Thickness(4, 1, 4, 1));
            textBlock.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Left);
            textBlock.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
            textBlock.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            textBlock.SetBinding(
                TextBlock.TextProperty,
                new Binding($"[{columnName}]"));

            border.AppendChild(textBlock);

            var template = new DataTemplate
            {
                VisualTree = border
            };

            // Without SortMemberPath a template column could not be sorted, because the cell has
            // no single bound path the grid can use.
            e.Column = new DataGridTemplateColumn
            {
                Header = e.Column.Header,
                SortMemberPath = columnName,
                CellTemplate = template,
                IsReadOnly = true,
                Width = DataGridLength.Auto,
                MinWidth = 50,
                MaxWidth = 150
            };
        }

        /// <summary>
        /// Null, blank and the "-" placeholder return false with number left at 0, which gives a
        /// white cell. Every "%" is removed, so "12.5%" parses as 12.5. NumberStyles.Any reads a
        /// comma as a thousands separator, so "1,5" becomes 15.
        /// </summary>
        private static bool TryParseDisplayNumber(object value, out double number)
        {
            number = 0;

            if (value == null)
                return false;

            string text = value.ToString()?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(text))
                return false;

            if (text == "-")
                return false;

            text = text.Replace("%", "").Trim();

            return double.TryParse(
                text,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out number);
        }

        private static Color Interpolate(Color start, Color end, double amount)
        {
            // Out-of-range amounts are clamped to the end colours. The byte cast truncates, so
            // halfway from 230 to 60 gives 230 - 85 = 145.
            amount = Math.Max(0, Math.Min(1, amount));

            byte a = (byte)(start.A + (end.A - start.A) * amount);
            byte r = (byte)(start.R + (end.R - start.R) * amount);
            byte g = (byte)(start.G + (end.G - start.G) * amount);
            byte b = (byte)(start.B + (end.B - start.B) * amount);

            return Color.FromArgb(a, r, g, b);
        }

        private sealed class LeanRichBrushConverter : IValueConverter
        {
            public object Convert(
                object value,
                Type targetType,
                object parameter,
                CultureInfo culture)
            {
                if (!TryParseDisplayNumber(value, out double number))
                    return Brushes.White;

                // Values within 0.0001 of zero count as no deviation.
                if (Math.Abs(number) < 0.0001)
                    return Brushes.White;

                double max = 10;
                // Strength saturates at a magnitude of 10. For example, -4 gives 0.4 and the
                // colour (162, 225, 168), while -15 gives the full (60, 180, 75).
                double strength = Math.Min(Math.Abs(number), max) / max;

                if (number < 0)
                {
                    // 負值：淡綠 → 綠色
                    var start = Color.FromRgb(230, 255, 230);
                    var end = Color.FromRgb(60, 180, 75);

                    return new SolidColorBrush(Interpolate(start, end, strength));
                }
                else
                {
                    // 正值：粉紅 → 紅色
                    var start = Color.FromRgb(255, 230, 235);
                    var end = Color.FromRgb(220, 60, 60);

                    return new SolidColorBrush(Interpolate(start, end, strength));
                }
            }

            public object ConvertBack(
                object value,
                Type targetType,
                object parameter,
                CultureInfo culture)
            {
                // Cells are read-only and the bindings only read, so this is never needed.
                throw new NotSupportedException();
            }
        }

        private sealed class KnockBrushConverter : IValueConverter
        {
            public object Convert(
                object value,
                Type targetType,
                object parameter,
                CultureInfo culture)
            {
                if (!TryParseDisplayNumber(value, out double number))
                    return Brushes.White;

                // Zero, negative and near-zero values all stay white.
                if (number <= 0.001)
                    return Brushes.White;

                // 0折 ~ 1折：白 → 淡黃
                if (number < 1)
                {
                    var start = Colors.White;
                    var end = Color.FromRgb(255, 255, 190);

                    // For example, 0.5 gives (255, 255, 222), because 255 - 65 × 0.5 = 222.5 and
                    // the cast truncates it.
                    double amount = number / 1.0;
                    return new SolidColorBrush(Interpolate(start, end, amount));
                }

                // 1折 ~ 3折：淡黃 → 橘
                if (number < 3)
                {
                    var start = Color.FromRgb(255, 245, 120);
                    var end = Color.FromRgb(255, 170, 60);

                    // The range from 1 to 3 maps onto 0 to 1. For example, 2 gives 0.5 and the
                    // colour (255, 207, 90).
                    double amount = (number - 1.0) / 2.0;
                    return new SolidColorBrush(Interpolate(start, end, amount));
                }

                // 3折以上：橘 → 紅
                double strength = (Math.Min(number, 5) - 3.0) / 2.0;

                var orange = Color.FromRgb(255, 150, 50);
                var red = Color.FromRgb(220, 50, 50);

                return new SolidColorBrush(Interpolate(orange, red, strength));
            }

            public object ConvertBack(
                object value,
                Type targetType,
                object parameter,
                CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
