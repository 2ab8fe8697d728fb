/*
 * Ties a calibration image to driving logs. LoadBinaryButton_Click reads the image and its
 * 77-entry MAF table, LoadCsvButton_Click fills loadedRows, and BuildAllHistograms turns the
 * filtered rows into the RPM/MAP, MAF-bucket, spark and knock grids. A DispatcherTimer replays
 * loadedRows into the live readouts and a 20-row sliding chart, with the slider kept in step
 * through playbackIndex. Correct MAF and Correct VE each clone originalBinData, bucket the
 * filtered rows and scale table cells by the averaged error. They then rewrite both checksums and
 * hold the result in correctedBinData until it is saved. UpdateCorrectionButtonState decides which
 * correction is offered, from the image's mode bit, whether logs are loaded and whether a
 * correction is waiting to be saved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelteRio.Models;
using BelteRio.Services;
using BelteRio.Helpers;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using Microsoft.Win32;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using WpfButton = System.Windows.Controls.Button;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfMessageBox = System.Windows.MessageBox;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfDataGrid = System.Windows.Controls.DataGrid;
using WpfButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace BelteRio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared paints for every axis label, grid line and legend text in the live chart; SKColor
        /// built from three components is fully opaque.
        /// </summary>
        private static readonly SKColor LiveChartTextColor = new SKColor(200, 200, 200);
        private static readonly SKColor LiveChartGridColor = new SKColor(60, 60, 60);

        /// <summary>
        /// Number of log rows the live chart shows at once. The trim in AddChartPoint, the window
        /// in RebuildLiveChartWindow and the axis limits in AppendLiveChartPoint all use it.
        /// </summary>
        private const int LiveChartWindowRows = 20;
        /// <summary>
        /// Rows from the last CSV load, feeding the raw grid, histograms, playback and corrections.
        /// It is replaced in place with Clear then AddRange, so the list bound to RawLogGrid stays
        /// the same instance.
        /// </summary>
        private readonly List<LogRow> loadedRows = new();
        /// <summary>
        /// MAF table in g/s, one value per table entry, filled by LoadBinaryButton_Click and read
        /// by BinMafGToHz, the MAF histograms and CorrectMafButton_Click. Its length sets both the
        /// highest bucket key and the loop bound of the MAF correction.
        /// </summary>
        private readonly double[] mafTransferGperS = new double[77];

        /// <summary>
        /// Folders remembered between sessions through LoadLastFolders and SaveLastFolders; an
        /// empty string means the file dialogs get no starting folder.
        /// </summary>
        private string lastBinFolder = "";
        private string lastCsvFolder = "";
        /// <summary>
        /// Statistic for every grid except knock. Knock has its own mode so that a CSV load can
        /// reset it to Maximum without changing the others.
        /// </summary>
        private HistogramMode currentHistogramMode = HistogramMode.Average;
        private HistogramMode currentKnockHistogramMode = HistogramMode.Maximum;

        /// <summary>
        /// Drives replay: each Tick shows one row and advances playbackIndex by GetPlaybackRowStep.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer playbackTimer = new();
        /// <summary>
        /// Next row the timer will show. It can run past the end, which PlaybackTimer_Tick detects
        /// and clamps.
        /// </summary>
        private int playbackIndex = 0;
        /// <summary>
        /// Set around programmatic slider moves in ShowPlaybackRow, so that
        /// PlaybackSlider_ValueChanged ignores them instead of calling ShowPlaybackRow again.
        /// </summary>
        private bool isUpdatingPlaybackSlider = false;

        /// <summary>
        /// Mode read from the image: true when the mode bit is clear, false when it is set, and
        /// null when unknown. It drives the mode label and which correction button is enabled.
        /// </summary>
        private bool? mafEnabledInBin = null;

        /// <summary>
        /// True from a finished correction until the next BIN load; while it is set,
        /// UpdateCorrectionButtonState leaves both correction buttons disabled.
        /// </summary>
        private bool correctionPending = false;

        /// <summary>
        /// One point collection per chart series. The LineSeries built in UpdateLiveChartSeries
        /// hold these same instances, so adding or removing points here updates the chart without
        /// rebuilding the series.
        /// </summary>
        private readonly ObservableCollection<ObservablePoint> liveRpmPoints = new();
        private readonly ObservableCollection<ObservablePoint> liveMapPoints = new();
        private readonly ObservableCollection<ObservablePoint> liveMafPoints = new();
        private readonly ObservableCollection<ObservablePoint> liveStftB1Points = new();
        private readonly ObservableCollection<ObservablePoint> liveStftB2Points = new();
        private readonly ObservableCollection<ObservablePoint> liveLtftB1Points = new();
        private readonly ObservableCollection<ObservablePoint> liveLtftB2Points = new();
        private readonly ObservableCollection<ObservablePoint> liveCommandedAfrPoints = new();
        private readonly ObservableCollection<ObservablePoint> liveWidebandAfrPoints = new();
        private readonly ObservableCollection<ObservablePoint> liveWidebandErrorPoints = new();
        private readonly ObservableCollection<ObservablePoint> liveSparkPoints = new();
        private readonly ObservableCollection<ObservablePoint> liveKnockPoints = new();

        /// <summary>
        /// The image as loaded. Every correction starts from a fresh clone of it, so running a
        /// correction twice never stacks one result on the other.
        /// </summary>
        private byte[]? originalBinData = null;
        /// <summary>
        /// Last corrected image with its checksums already rewritten; null until a correction runs
        /// and again after each BIN load.
        /// </summary>
        private byte[]? correctedBinData = null;

        /// <summary>
        /// Settings file under the user's roaming application data folder, holding one BIN= line
        /// and one CSV= line.
        /// </summary>
        private readonly string folderSettingsPath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LT-FLASH",
                "LogAnalyzer",
                "last_folders.txt");

        /// <summary>
        /// Set once a correctly sized image has been read. While it is false, BinMafGToHz returns 0
        /// and the MAF-bucket grids show a placeholder.
        /// </summary>
        private bool mafBinaryLoaded = false;
        private string loadedBinaryPath = "";

        public MainWindow()
        {
            InitializeComponent();
            LoadLastFolders();
            playbackTimer.Tick += PlaybackTimer_Tick;
            // This is only a starting interval; PlayButton_Click replaces it from the selected
            // speed.
            playbackTimer.Interval = TimeSpan.FromMilliseconds(200);
            // Runs after InitializeComponent because it reads the checkbox states and sets
            // properties on LivePlaybackChart.
            SetupLivePlaybackChart();
        }

        private void FuelTrimGrid_AutoGeneratingColumn(
            object? sender,
            DataGridAutoGeneratingColumnEventArgs e)
        {
            // Colors every trim column lean/rich except the one headed RPM\MAP.
            DataGridColorHelper.ApplyLeanRichToAllExcept(e, new[] { "RPM\\MAP" });
        }

        private void WidebandRpmMapGrid_AutoGeneratingColumn(
            object? sender,
            DataGridAutoGeneratingColumnEventArgs e)
        {
            DataGridColorHelper.ApplyLeanRichToAllExcept(e, new[] { "RPM\\MAP" });
        }

        private void WidebandMafGrid_AutoGeneratingColumn(
            object? sender,
            DataGridAutoGeneratingColumnEventArgs e)
        {
            // Only the listed error and correction columns get lean/rich coloring; every other
            // column keeps the default style.
            DataGridColorHelper.ApplyLeanRichToOnly(
                e,
                new[]
                {
                    "AFR Error",
                    "Error %",
                    "Applied Correction"
                });
        }

        private void TrimMafGrid_AutoGeneratingColumn(
            object? sender,
            DataGridAutoGeneratingColumnEventArgs e)
        {
            DataGridColorHelper.ApplyLeanRichToOnly(
                e,
                new[]
                {
                    "STFT Avg",
                    "LTFT Avg",
                    "Combined Trim",
                    "Applied Correction"
                });
        }

        private void KnockGrid_AutoGeneratingColumn(
            object? sender,
            DataGridAutoGeneratingColumnEventArgs e)
        {
            // In HitCount mode the cells are row counts, so the knock coloring is skipped and
            // columns keep the default style.
            if (currentKnockHistogramMode == HistogramMode.HitCount)
                return;

            DataGridColorHelper.ApplyKnockToAllExcept(e, new[] { "RPM\\MAP" });
        }

        // ---------------------------
        // Load BIN
        // ---------------------------
        private void LoadBinaryButton_Click(object? sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new()
            {
                Title = "Select LT1 196KB binary file",
                Filter = "Binary Files (*.bin)|*.bin|All Files (*.*)|*.*",
                Multiselect = false
            };

            // A remembered folder that has since been removed is ignored, so the dialog opens at
            // its default location.
            if (Directory.Exists(lastBinFolder))
                dlg.InitialDirectory = lastBinFolder;

            if (dlg.ShowDialog() != true)
                return;

            try
            {
                byte[] bin = File.ReadAllBytes(dlg.FileName);

                // Only an image of exactly 200704 bytes is accepted. Every fixed offset used later
                // (MAF table, mode flag, VE tables, checksums) lies inside that size.
                if (bin.Length != 200704)
                {
                    WpfMessageBox.Show(
                        $"Invalid binary size.\n\nExpected: 196 KB / 200704 bytes\nActual: {bin.Length} bytes",
                        "Invalid Binary",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                for (int i = 0; i < mafTransferGperS.Length; i++)
                {
                    int offset = 0x000228C8 + (i * 2);

                    if (offset + 1 >= bin.Length)
                    {
                        WpfMessageBox.Show(
                            "Binary is too short for the expected MAF table.",
                            "MAF Table Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);

                        return;
                    }

                    // Each entry is a big-endian 16-bit value at 0x000228C8 + 2i, scaled by
                    // 0.0078125 (1/128). For example, bytes 0x32 0x00 give raw 12800, which is
                    // 100.0 g/s.
                    ushort raw = (ushort)((bin[offset] << 8) | bin[offset + 1]);
                    mafTransferGperS[i] = raw * 0.0078125;
                }

                // Loading an image discards any unsaved corrected image and clears the pending
                // flag, so corrections can be run again.
                originalBinData = (byte[])bin.Clone();
                correctedBinData = null;
                correctionPending = false;

                mafBinaryLoaded = true;
                loadedBinaryPath = dlg.FileName;

                mafEnabledInBin = ReadMafEnabledFromBin(bin);
                if (SaveCorrectedBinButton != null)
                    SaveCorrectedBinButton.IsEnabled = false;

                lastBinFolder = Path.GetDirectoryName(dlg.FileName) ?? "";
                SaveLastFolders();
                UpdateCorrectionButtonState();

                WpfMessageBox.Show(
                    "Binary loaded successfully.\n\nMAF gmS can now be converted to MAF Hz.",
                    "BIN Loaded",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Grids built before an image was loaded show the BIN-required placeholder on the
                // MAF tabs; rebuilding now fills them with bucket data.
                if (loadedRows.Count > 0)
                    BuildAllHistograms();
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show(
                    "Failed to load binary:\n\n" + ex.Message,
                    "BIN Load Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        // ---------------------------
        // Correction Pipeline
        // ---------------------------

        private void UpdateCorrectionButtonState()
        {
            // A BIN counts as loaded only when both the bytes and the MAF table are present.
            bool binLoaded = originalBinData != null && mafBinaryLoaded;
            bool logsLoaded = loadedRows.Count > 0;

            // Both buttons start disabled, and at most one is enabled at the end, chosen by the
            // mode bit, so VE and MAF corrections are never offered together.
            CorrectVeButton.IsEnabled = false;
            CorrectMafButton.IsEnabled = false;

            if (!binLoaded)
            {
                FuelingModeText.Text = "Fueling Mode: No BIN Loaded";
                return;
            }

            string modeName;

            // An unknown mode leaves both buttons disabled and returns before the pending and log
            // checks.
            if (mafEnabledInBin == true)
            {
                modeName = "Fueling Mode: MAF Enabled";
            }
            else if (mafEnabledInBin == false)
            {
                modeName = "Fueling Mode: VE / Speed Density";
            }
            else
            {
                FuelingModeText.Text = "Fueling Mode: Unknown";
                return;
            }

            // After a correction the label shows the pending state and both buttons stay disabled;
            // only loading a new BIN clears correctionPending.
            if (correctionPending)
            {
                FuelingModeText.Text = modeName + " - Correction Pending Save";
                return;
            }

            FuelingModeText.Text = modeName;

            // With a known mode but no logs, the label is updated and both buttons stay disabled.
            if (!logsLoaded)
                return;

            if (mafEnabledInBin == true)
            {
                CorrectMafButton.IsEnabled = true;
                CorrectVeButton.IsEnabled = false;
            }
            else
            {
                CorrectVeButton.IsEnabled = true;
                CorrectMafButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// The mode is bit 0x02 of the byte at fuelDataFlags: set returns false (VE / speed
        /// density) and clear returns true (MAF). For example, flags 0x03 give false and 0x01 give
        /// true. The null return needs an image shorter than the offset, which the 200704-byte
        /// check in LoadBinaryButton_Click already rules out.
        /// </summary>
        private bool? ReadMafEnabledFromBin(byte[] bin)
        {
            const int fuelDataFlags = 0x00022031;

            if (fuelDataFlags >= bin.Length)
                return null;

            byte flags = bin[fuelDataFlags];

            bool maf2vee = (flags & 0x02) != 0;

            return !maf2vee;
        }

        /// <summary>
        /// Chooses which measured error the correction averages: O2Sensors uses each row's
        /// AppliedTrimCorrection in full, while Wideband uses WidebandErrorPercent scaled by
        /// GetSafeCorrectionStrength.
        /// </summary>
        private enum CorrectionFuelingSource
        {
            O2Sensors,
            Wideband
        }

        /// <summary>
        /// Builds a small modal window in code and returns the chosen source. Each button handler
        /// sets the captured selectedSource before setting DialogResult, which ends ShowDialog.
        /// </summary>
        private CorrectionFuelingSource? ShowCorrectionFuelingSourceDialog(string correctionName)
        {
            CorrectionFuelingSource? selectedSource = null;

            Window dialog = new()
            {
                Title = correctionName + " Correction Source",
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                Background = Brushes.White
            };

            StackPanel panel = new()
            {
                Margin = new Thickness(18),
                Width = 390
            };

            TextBlock title = new()
            {
                Text = "Select which fueling source to correct from:",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            };

            TextBlock subtitle = new()
            {
                Text = correctionName + " correction can be based off O2 fuel trims or wideband AFR error.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16)
            };

            StackPanel buttons = new()
            {
                Orientation = WpfOrientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            WpfButton o2Button = new()
            {
                Content = "O2 Sensors",
                Width = 100,
                Height = 32,
                Margin = new Thickness(0, 0, 8, 0)
            };

            WpfButton widebandButton = new()
            {
                Content = "Wideband",
                Width = 100,
                Height = 32,
                Margin = new Thickness(0, 0, 8, 0)
            };

            WpfButton cancelButton = new()
            {
                Content = "Cancel",
                Width = 80,
                Height = 32
            };

            o2Button.Click += (_, _) =>
            {
                selectedSource = CorrectionFuelingSource.O2Sensors;
                dialog.DialogResult = true;
                dialog.Close();
            };

            widebandButton.Click += (_, _) =>
            {
                selectedSource = CorrectionFuelingSource.Wideband;
                dialog.DialogResult = true;
                dialog.Close();
            };

            cancelButton.Click += (_, _) =>
            {
                selectedSource = null;
                dialog.DialogResult = false;
                dialog.Close();
            };

            buttons.Children.Add(o2Button);
            buttons.Children.Add(widebandButton);
            buttons.Children.Add(cancelButton);

            panel.Children.Add(title);
            panel.Children.Add(subtitle);
            panel.Children.Add(buttons);

            dialog.Content = panel;

            bool? result = dialog.ShowDialog();

            // Closing from the title bar leaves DialogResult null, so only an explicit O2 or
            // Wideband click returns a source.
            if (result == true)
                return selectedSource;

            return null;
        }

        private void LoadCsvButton_Click(object? sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new()
            {
                Title = "Select CSV log files",
                Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                Multiselect = true
            };

            if (Directory.Exists(lastCsvFolder))
                dlg.InitialDirectory = lastCsvFolder;

            if (dlg.ShowDialog() != true)
                return;

            try
            {
                // The loader runs before any state changes, so if it throws, the previous rows,
                // grids and playback stay as they were.
                CsvLoadResult result = CsvLogLoader.LoadFiles(dlg.FileNames);

                // The folder of the first selected file is the one remembered.
                if (dlg.FileNames.Length > 0)
                {
                    lastCsvFolder = Path.GetDirectoryName(dlg.FileNames[0]) ?? "";
                    SaveLastFolders();
                }

                loadedRows.Clear();
                loadedRows.AddRange(result.Rows);

                // ItemsSource is set to null first because the same List instance is assigned
                // again. A plain List raises no change notifications, so the grid would otherwise
                // keep showing the old rows.
                RawLogGrid.ItemsSource = null;
                RawLogGrid.ItemsSource = loadedRows;

                LoadedFilesText.Text = dlg.FileNames.Length.ToString();
                RawRowsText.Text = result.RawRows.ToString("N0");
                ValidRowsText.Text = result.Rows.Count.ToString("N0");
                SkippedRowsText.Text = result.SkippedRows.ToString("N0");

                // Every load puts the knock grid back on Maximum whatever mode button was last
                // used; the other grids keep currentHistogramMode.
                currentKnockHistogramMode = HistogramMode.Maximum;

                // Histograms are built first, then the button state (which depends on
                // loadedRows.Count) is updated, then playback rewinds to row 0 and the slider is
                // resized to the new rows.
                BuildAllHistograms();
                UpdateCorrectionButtonState();
                ResetPlayback();
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show(
                    "Failed to load CSV logs:\n\n" + ex.Message,
                    "CSV Load Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Matches the bank tokens anywhere in the upper-cased status text. For example, "b1 cl, b2
        /// ol" gives a green CL B1 and a red OL B2. Closed loop wins if a bank's text has both
        /// tokens, and a null or unmatched status shows a grey dash.
        /// </summary>
        private void UpdateLoopStatusBoxes(string? loopStatus)
        {
            string status = loopStatus?.ToUpperInvariant() ?? "";

            bool b1Cl = status.Contains("B1 CL");
            bool b1Ol = status.Contains("B1 OL");
            bool b2Cl = status.Contains("B2 CL");
            bool b2Ol = status.Contains("B2 OL");

            // Bank 1
            if (b1Cl)
            {
                LoopStatusB1Text.Text = "CL B1";
                LoopStatusB1Border.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(120, 200, 120));
                LoopStatusB1Text.Foreground = Brushes.Black;
            }
            else if (b1Ol)
            {
                LoopStatusB1Text.Text = "OL B1";
                LoopStatusB1Border.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 100, 100));
                LoopStatusB1Text.Foreground = Brushes.White;
            }
            else
            {
                LoopStatusB1Text.Text = "-";
                LoopStatusB1Border.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(221, 221, 221));
                LoopStatusB1Text.Foreground = Brushes.Black;
            }

            // Bank 2
            if (b2Cl)
            {
                LoopStatusB2Text.Text = "CL B2";
                LoopStatusB2Border.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(120, 200, 120));
                LoopStatusB2Text.Foreground = Brushes.Black;
            }
            else if (b2Ol)
            {
                LoopStatusB2Text.Text = "OL B2";
                LoopStatusB2Border.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 100, 100));
                LoopStatusB2Text.Foreground = Brushes.White;
            }
            else
            {
                LoopStatusB2Text.Text = "-";
                LoopStatusB2Border.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(221, 221, 221));
                LoopStatusB2Text.Foreground = Brushes.Black;
            }
        }

        /// <summary>
        /// Restarts from row 0 when a previous run reached the end. The interval is set from the
        /// speed only here, so a speed change during playback alters the row step at once but the
        /// delay only on the next Play.
        /// </summary>
        private void PlayButton_Click(object? sender, RoutedEventArgs e)
        {
            if (loadedRows.Count == 0)
            {
                WpfMessageBox.Show(
                    "Load CSV logs first.",
                    "No Logs Loaded",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (playbackIndex >= loadedRows.Count)
                playbackIndex = 0;

            playbackTimer.Interval = TimeSpan.FromMilliseconds(GetPlaybackDelayMs());
            playbackTimer.Start();
        }

        private void PauseButton_Click(object? sender, RoutedEventArgs e)
        {
            playbackTimer.Stop();
        }

        private void StopButton_Click(object? sender, RoutedEventArgs e)
        {
            // Stop also rewinds and redraws row 0; because the timer is already stopped, the chart
            // window is rebuilt rather than appended.
            playbackTimer.Stop();
            playbackIndex = 0;
            ShowPlaybackRow(playbackIndex);
        }

        /// <summary>
        /// Shows the current row, then advances; once the index passes the end, the timer stops and
        /// the index is pulled back to the last row. For example, with 10 rows and a step of 4,
        /// rows 0, 4 and 8 are shown, and the next tick sees 12, stops and sets playbackIndex to 9.
        /// </summary>
        private void PlaybackTimer_Tick(object? sender, EventArgs e)
        {
            if (loadedRows.Count == 0)
            {
                playbackTimer.Stop();
                return;
            }

            if (playbackIndex >= loadedRows.Count)
            {
                playbackTimer.Stop();
                playbackIndex = loadedRows.Count - 1;
                return;
            }

            ShowPlaybackRow(playbackIndex);

            playbackIndex += GetPlaybackRowStep();
        }

        /// <summary>
        /// Maps speed to the tick delay: 0.5x gives 400 ms, 1x gives 200 ms, and 2x and above all
        /// give 100 ms. At one row per tick that is 2.5, 5 and 10 rows a second; faster speeds come
        /// from GetPlaybackRowStep instead.
        /// </summary>
        private int GetPlaybackDelayMs()
        {
            double speed = GetPlaybackSpeed();

            if (speed <= 0.5)
                return 400;

            if (speed <= 1)
                return 200;

            if (speed <= 2)
                return 100;

            return 100;
        }

        /// <summary>
        /// Rows advanced per tick: 1 up to 2x, 2 for 4x, and 4 above that. With the 100 ms delay,
        /// 4x shows 20 rows a second and 8x shows 40.
        /// </summary>
        private int GetPlaybackRowStep()
        {
            double speed = GetPlaybackSpeed();

            if (speed <= 2)
                return 1;

            if (speed <= 4)
                return 2;

            return 4;
        }

        /// <summary>
        /// Strips the x from the selected item's text, so "0.5x" becomes 0.5. With no selection the
        /// text stays empty, parsing fails and 1 is used; zero or negative values also fall back to
        /// 1, so the delay and step lookups always get a positive speed.
        /// </summary>
        private double GetPlaybackSpeed()
        {
            string text = "";

            if (PlaybackSpeedComboBox.SelectedItem is WpfComboBoxItem item)
                text = item.Content?.ToString() ?? "1x";

            text = text.Replace("x", "").Trim();

            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double speed))
                speed = 1;

            if (speed <= 0)
                speed = 1;

            return speed;
        }

        /// <summary>
        /// Rewinds to row 0 and sizes the slider to 0..Count-1; with no rows, the readouts are
        /// cleared instead.
        /// </summary>
        private void ResetPlayback()
        {
            playbackTimer.Stop();
            playbackIndex = 0;

            PlaybackSlider.Minimum = 0;
            PlaybackSlider.Maximum = loadedRows.Count > 0 ? loadedRows.Count - 1 : 0;
            PlaybackSlider.Value = 0;

            if (loadedRows.Count > 0)
                ShowPlaybackRow(0);
            else
                ClearPlaybackDisplay();
        }

        /// <summary>
        /// The index is clamped into range, so values past either end show the first or last row.
        /// </summary>
        private void ShowPlaybackRow(int index)
        {
            if (loadedRows.Count == 0)
            {
                ClearPlaybackDisplay();
                return;
            }

            if (index < 0)
                index = 0;

            if (index >= loadedRows.Count)
                index = loadedRows.Count - 1;

            LogRow row = loadedRows[index];

            LiveTimestampText.Text =
                "Timestamp: " + row.Timestamp;

            UpdateLoopStatusBoxes(row.LoopStatus);

            LiveRpmText.Text =
                row.RPM.ToString("F0");

            LiveMapText.Text =
                row.MAP.ToString("F0") + " kPa";

            LiveMafText.Text =
                row.MAF.ToString("F2") + " g/s";

            LiveStftB1Text.Text =
                row.STFT_B1.ToString("+0.00;-0.00;0.00") + "%";

            LiveStftB2Text.Text =
                row.STFT_B2.ToString("+0.00;-0.00;0.00") + "%";

            LiveLtftB1Text.Text =
                row.LTFT_B1.ToString("+0.00;-0.00;0.00") + "%";

            LiveLtftB2Text.Text =
                row.LTFT_B2.ToString("+0.00;-0.00;0.00") + "%";

            LiveCommandedAfrText.Text =
                row.CommandedAfr > 0
                    ? row.CommandedAfr.ToString("F2")
                    : "-";

            // HasWideband guards the nullable WidebandAfr, so Value is read only when a reading
            // exists.
            LiveWidebandAfrText.Text =
                row.HasWideband
                    ? row.WidebandAfr!.Value.ToString("F2")
                    : "-";

            if (row.HasWideband)
            {
                LiveWidebandErrorText.Text =
                    row.WidebandErrorPercent.ToString("+0.00;-0.00;0.00") + "%";
            }
            else
            {
                LiveWidebandErrorText.Text = "-";
            }

            LiveSparkText.Text =
                row.Timing.ToString("F1") + "°";

            LiveKnockText.Text =
                row.KnockRetard.ToString("F1") + "°";

            PlaybackPositionText.Text =
                $"Row: {index + 1:N0} / {loadedRows.Count:N0}";

            // Setting the slider raises ValueChanged; the flag makes that handler return, so
            // showing a row does not call ShowPlaybackRow a second time.
            isUpdatingPlaybackSlider = true;
            PlaybackSlider.Value = index;
            isUpdatingPlaybackSlider = false;

            // While playing, one point per shown row is appended so the chart scrolls. When paused
            // or stopped (slider moves, Stop, reset), the shown row can jump anywhere, so the
            // whole window ending at it is rebuilt.
            if (playbackTimer.IsEnabled)
                AppendLiveChartPoint(index);
            else
                RebuildLiveChartWindow(index);
        }

        /// <summary>
        /// Resets only the text readouts and the loop-status boxes; the chart collections and the
        /// slider are left as they are.
        /// </summary>
        private void ClearPlaybackDisplay()
        {
            LiveTimestampText.Text = "Timestamp: -";
            LoopStatusB1Text.Text = "-";
            LoopStatusB1Border.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(221, 221, 221));
            LoopStatusB1Text.Foreground = Brushes.Black;

            LoopStatusB2Text.Text = "-";
            LoopStatusB2Border.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(221, 221, 221));
            LoopStatusB2Text.Foreground = Brushes.Black;
            LiveRpmText.Text = "-";
            LiveMapText.Text = "-";
            LiveMafText.Text = "-";

            LiveStftB1Text.Text = "-";
            LiveStftB2Text.Text = "-";
            LiveLtftB1Text.Text = "-";
            LiveLtftB2Text.Text = "-";

            LiveCommandedAfrText.Text = "-";
            LiveWidebandAfrText.Text = "-";
            LiveWidebandErrorText.Text = "-";

            LiveSparkText.Text = "-";
            LiveKnockText.Text = "-";

            PlaybackPositionText.Text = "Row: 0 / 0";
        }

        /// <summary>
        /// Refills every series with rows startIndex..currentIndex, at most LiveChartWindowRows of
        /// them. For example, currentIndex 50 gives rows 31..50, plotted at x 32..51 because x is
        /// the 1-based row number shown in the position text.
        /// </summary>
        private void RebuildLiveChartWindow(int currentIndex)
        {
            ClearLiveChart();

            if (loadedRows.Count == 0)
                return;

            if (currentIndex < 0)
                currentIndex = 0;

            if (currentIndex >= loadedRows.Count)
                currentIndex = loadedRows.Count - 1;

            int startIndex = Math.Max(0, currentIndex - LiveChartWindowRows + 1);

            for (int i = startIndex; i <= currentIndex; i++)
            {
                LogRow row = loadedRows[i];
                double x = i + 1;

                liveRpmPoints.Add(new ObservablePoint(x, row.RPM));
                liveMapPoints.Add(new ObservablePoint(x, row.MAP));
                liveMafPoints.Add(new ObservablePoint(x, row.MAF));

                liveStftB1Points.Add(new ObservablePoint(x, row.STFT_B1));
                liveStftB2Points.Add(new ObservablePoint(x, row.STFT_B2));
                liveLtftB1Points.Add(new ObservablePoint(x, row.LTFT_B1));
                liveLtftB2Points.Add(new ObservablePoint(x, row.LTFT_B2));

                // A missing wideband reading, or a commanded AFR not above 0, becomes a null Y, so
                // the line shows a gap rather than a drop to zero.
                liveWidebandAfrPoints.Add(new ObservablePoint(x, row.HasWideband ? row.WidebandAfr!.Value : null));
                liveCommandedAfrPoints.Add(new ObservablePoint(x, row.CommandedAfr > 0 ? row.CommandedAfr : null));

                if (row.HasWideband)
                    liveWidebandErrorPoints.Add(new ObservablePoint(x, row.WidebandErrorPercent));
                else
                    liveWidebandErrorPoints.Add(new ObservablePoint(x, null));

                liveSparkPoints.Add(new ObservablePoint(x, row.Timing));
                liveKnockPoints.Add(new ObservablePoint(x, row.KnockRetard));
            }

            // The X axis follows the rebuilt window, as it does in AppendLiveChartPoint; limits
            // left from an earlier position would show none of these rows.
            var axis = LivePlaybackChart.XAxes?.FirstOrDefault() as Axis;
            if (axis != null)
            {
                axis.MinLimit = startIndex + 1;
                axis.MaxLimit = currentIndex + 1;
            }
        }

        private void ClearLiveChart()
        {
            liveRpmPoints.Clear();
            liveMapPoints.Clear();
            liveMafPoints.Clear();

            liveStftB1Points.Clear();
            liveStftB2Points.Clear();
            liveLtftB1Points.Clear();
            liveLtftB2Points.Clear();

            liveCommandedAfrPoints.Clear();
            liveWidebandAfrPoints.Clear();
            liveWidebandErrorPoints.Clear();

            liveSparkPoints.Clear();
            liveKnockPoints.Clear();
        }

        /// <summary>
        /// Slider moves made by the user jump playback to that row; the cast truncates the value to
        /// a whole row index.
        /// </summary>
        private void PlaybackSlider_ValueChanged(
            object? sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            if (isUpdatingPlaybackSlider)
                return;

            if (loadedRows.Count == 0)
                return;

            playbackIndex = (int)e.NewValue;
            ShowPlaybackRow(playbackIndex);
        }

        /// <summary>
        /// Sets up two Y axes: index 0 on the left for RPM, with a floor of 0, and index 1 on the
        /// right for everything else. ScalesYAt in UpdateLiveChartSeries refers to these positions,
        /// so reordering the array would move series onto the wrong scale.
        /// </summary>
        private void SetupLivePlaybackChart()
        {
            LivePlaybackChart.XAxes = new[]
            {
                new Axis
                {
                    Name = "Log Row",
                    LabelsPaint = new SolidColorPaint(LiveChartTextColor),
                    SeparatorsPaint = new SolidColorPaint(LiveChartGridColor)
                }
            };

            LivePlaybackChart.YAxes = new[]
            {
                new Axis
                {
                    Name = "RPM",
                    MinLimit = 0,
                    LabelsPaint = new SolidColorPaint(LiveChartTextColor),
                    SeparatorsPaint = new SolidColorPaint(LiveChartGridColor)
                },
                new Axis
                {
                    Name = "Data",
                    Position = LiveChartsCore.Measure.AxisPosition.End,
                    LabelsPaint = new SolidColorPaint(LiveChartTextColor),
                    SeparatorsPaint = new SolidColorPaint(LiveChartGridColor)
                }
            };

            LivePlaybackChart.LegendPosition = LiveChartsCore.Measure.LegendPosition.Right;
            LivePlaybackChart.LegendTextPaint = new SolidColorPaint(LiveChartTextColor);

            // Animations are off so each tick's new point appears at once.
            LivePlaybackChart.AnimationsSpeed = TimeSpan.Zero;
            LivePlaybackChart.TooltipPosition = LiveChartsCore.Measure.TooltipPosition.Bottom;

            UpdateLiveChartSeries();
        }

        /// <summary>
        /// Rebuilds the series list from the checkbox states. The point collections are shared, so
        /// ticking or clearing a box keeps the chart's current window of data.
        /// </summary>
        private void UpdateLiveChartSeries()
        {
            List<LiveChartsCore.ISeries> series = new();

            // RPM uses its own left-side scale.
            if (ShowRpmCheckBox.IsChecked == true)
            {
                series.Add(new LineSeries<ObservablePoint>
                {
                    Name = "RPM",
                    Values = liveRpmPoints,
                    GeometrySize = 0,
                    Fill = null,
                    ScalesYAt = 0
                });
            }

            // Everything else uses the right-side data scale.
            if (ShowMapCheckBox.IsChecked == true)
            {
                series.Add(new LineSeries<ObservablePoint>
                {
                    Name = "MAP kPa",
                    Values = liveMapPoints,
                    GeometrySize = 0,
                    Fill = null,
                    ScalesYAt = 1
                });
            }

            if (ShowMafCheckBox.IsChecked == true)
            {
                series.Add(new LineSeries<ObservablePoint>
                {
                    Name = "MAF gmS",
                    Values = liveMafPoints,
                    GeometrySize = 0,
                    Fill = null,
                    ScalesYAt = 1
                });
            }

            if (ShowStftB1CheckBox.IsChecked == true)
            {
                series.Add(new LineSeries<ObservablePoint>
                {
                    Name = "STFT B1",
                    Values = liveStftB1Points,
                    GeometrySize = 0,
                    Fill = null,
                    ScalesYAt = 1
                });
            }

            if (ShowStftB2CheckBox.IsChecked == true)
            {
                series.Add(new LineSeries<ObservablePoint>
                {
                    Name = "STFT B2",
                    Values = liveStftB2Points,
                    GeometrySize = 0,
                    Fill = null,
                    ScalesYAt = 1
                });
            }

            if (ShowLtftB1CheckBox.IsChecked == true)
            {
                series.Add(new LineSeries<ObservablePoint>
                {
                    Name = "LTFT B1",
                    Values = liveLtftB1Points,
                    GeometrySize = 0,
                    Fill = null,
                    ScalesYAt = 1
                });
            }

            if (ShowLtftB2CheckBox.IsChecked == true)
            {
                series.Add(new LineSeries<ObservablePoint>
                {
                    Name = "LTFT B2",
                    Values = liveLtftB2Points,
                    GeometrySize = 0,
                    Fill = null,
                    ScalesYAt = 1
                });
            }

            if (ShowWidebandAfrCheckBox.IsChecked == true)
            {
                series.Add(new LineSeries<ObservablePoint>
                {
                    Name = "WB AFR",
                    Values = liveWidebandAfrPoints,
                    GeometrySize = 0,
                    Fill = null,
                    ScalesYAt = 1
                });
            }

            if (ShowCommandedAfrCheckBox.IsChecked == true)
            {
                series.Add(new LineSeries<ObservablePoint>
                {
                    Name = "Cmd AFR",
                    Values = liveCommandedAfrPoints,
                    GeometrySize = 0,
                    Fill = null,
                    ScalesYAt = 1
                });
            }

            if (ShowWidebandErrorCheckBox.IsChecked == true)
            {
                series.Add(new LineSeries<ObservablePoint>
                {
                    Name = "W/B Error",
                    Values = liveWidebandErrorPoints,
                    GeometrySize = 0,
                    Fill = null,
                    ScalesYAt = 1
                });
            }

            if (ShowSparkCheckBox.IsChecked == true)
            {
                series.Add(new LineSeries<ObservablePoint>
                {
                    Name = "Spark",
                    Values = liveSparkPoints,
                    GeometrySize = 0,
                    Fill = null,
                    ScalesYAt = 1
                });
            }

            if (ShowKnockCheckBox.IsChecked == true)
            {
                series.Add(new LineSeries<ObservablePoint>
                {
                    Name = "Knock",
                    Values = liveKnockPoints,
                    GeometrySize = 0,
                    Fill = null,
                    ScalesYAt = 1
                });
            }

            LivePlaybackChart.Series = series;
        }

        private void LiveChartCheckbox_Changed(object? sender, RoutedEventArgs e)
        {
            // Checked events fire while InitializeComponent applies IsChecked="True", before
            // LivePlaybackChart is assigned. This check skips those early calls, and
            // SetupLivePlaybackChart builds the series afterwards.
            if (LivePlaybackChart == null)
                return;

            UpdateLiveChartSeries();
        }

        /// <summary>
        /// Adds the row to every series and moves the X axis to the last LiveChartWindowRows row
        /// numbers. For example, index 49 (x 50) sets the limits to 31..50; near the start,
        /// Math.Max keeps the minimum at 1.
        /// </summary>
        private void AppendLiveChartPoint(int index)
        {
            if (loadedRows.Count == 0)
                return;

            if (index < 0)
                index = 0;

            if (index >= loadedRows.Count)
                index = loadedRows.Count - 1;

            LogRow row = loadedRows[index];
            double x = index + 1;

            AddChartPoint(liveRpmPoints, x, row.RPM);
            AddChartPoint(liveMapPoints, x, row.MAP);
            AddChartPoint(liveMafPoints, x, row.MAF);

            AddChartPoint(liveStftB1Points, x, row.STFT_B1);
            AddChartPoint(liveStftB2Points, x, row.STFT_B2);
            AddChartPoint(liveLtftB1Points, x, row.LTFT_B1);
            AddChartPoint(liveLtftB2Points, x, row.LTFT_B2);

            AddChartPoint(
                liveWidebandAfrPoints,
                x,
                row.HasWideband ? row.WidebandAfr!.Value : null);

            AddChartPoint(
                liveCommandedAfrPoints,
                x,
                row.CommandedAfr > 0 ? row.CommandedAfr : null);

            AddChartPoint(
                liveWidebandErrorPoints,
                x,
                row.HasWideband ? row.WidebandErrorPercent : null);

            AddChartPoint(liveSparkPoints, x, row.Timing);
            AddChartPoint(liveKnockPoints, x, row.KnockRetard);

            var axis = LivePlaybackChart.XAxes?.FirstOrDefault() as Axis;
            if (axis != null)
            {
                axis.MinLimit = Math.Max(1, x - LiveChartWindowRows + 1);
                axis.MaxLimit = x;
            }
        }

        /// <summary>
        /// Skips a point whose X equals the last one, so showing the same row twice adds nothing.
        /// It then drops the oldest points until at most LiveChartWindowRows remain.
        /// </summary>
        private void AddChartPoint(
            ObservableCollection<ObservablePoint> points,
            double x,
            double? y)
        {
            if (points.Count > 0 && points[points.Count - 1].X == x)
                return;

            points.Add(new ObservablePoint(x, y));

            while (points.Count > LiveChartWindowRows)
                points.RemoveAt(0);
        }

        /// <summary>
        /// Maps logged g/s to a MAF table entry and returns 1488 + 128 × its index, which the
        /// histograms and CorrectMafButton_Click use as the bucket key. Each step compares against
        /// the midpoint of two neighbouring entries: with entries 2.0 and 4.0 the split is 3.0, so
        /// 2.9 returns 1488 and 3.1 moves on. Values above every midpoint land on 1488 + 76 × 128 =
        /// 11216, and with no image loaded it returns 0.
        /// </summary>
        private int BinMafGToHz(double mafG)
        {
            if (!mafBinaryLoaded)
                return 0;

            for (int i = 0; i < mafTransferGperS.Length - 1; i++)
            {
                double low = mafTransferGperS[i];
                double high = mafTransferGperS[i + 1];

                double splitPoint = (low + high) / 2.0;

                if (mafG < splitPoint)
                    return 1488 + (i * 128);
            }

            return 1488 + ((mafTransferGperS.Length - 1) * 128);
        }

        /// <summary>
        /// Selects the rows used by all histograms and both corrections: closed loop, above 400
        /// RPM, ECT at least 70 and MAP above 0. It filters afresh on every call, so the result
        /// always follows loadedRows.
        /// </summary>
        private List<LogRow> GetDefaultFilteredRows()
        {
            return loadedRows
                .Where(r =>
                    r.IsClosedLoop &&
                    r.RPM > 400 &&
                    r.ECT >= 70 &&
                    r.MAP > 0)
                .ToList();
        }

        /// <summary>
        /// Recomputes all six grids from the filtered rows, using the current modes and minimum
        /// hits; the wideband tables use only rows with HasWideband. Spark is tabled by the
        /// magnitude of timing, and knock uses its own mode field.
        /// </summary>
        private void BuildAllHistograms()
        {
            List<LogRow> rows = GetDefaultFilteredRows();

            HistogramMode mode = currentHistogramMode;
            int minimumHits = GetMinimumHits();

            FuelTrimGrid.ItemsSource =
                HistogramBuilder
                    .BuildRpmMapTable(
                        rows,
                        r => r.CombinedTrim,
                        mode,
                        minimumHits)
                    .DefaultView;

            WidebandRpmMapGrid.ItemsSource =
                HistogramBuilder
                    .BuildRpmMapTable(
                        rows.Where(r => r.HasWideband),
                        r => r.WidebandErrorPercent,
                        mode,
                        minimumHits)
                    .DefaultView;

            // The MAF-bucket tables need the image's MAF table for BinMafGToHz, so without an
            // image they show the placeholder instead.
            if (mafBinaryLoaded)
            {
                WidebandMafGrid.ItemsSource =
                    HistogramBuilder
                        .BuildWidebandMafHzTable(
                            rows.Where(r => r.HasWideband),
                            BinMafGToHz,
                            mafTransferGperS,
                            mode,
                            minimumHits)
                        .DefaultView;
            }
            else
            {
                WidebandMafGrid.ItemsSource =
                    BuildMafBinRequiredTable().DefaultView;
            }

            if (mafBinaryLoaded)
            {
                TrimMafGrid.ItemsSource =
                    HistogramBuilder
                        .BuildTrimMafHzTable(
                            rows,
                            BinMafGToHz,
                            mafTransferGperS,
                            mode,
                            minimumHits)
                        .DefaultView;
            }
            else
            {
                TrimMafGrid.ItemsSource =
                    BuildMafBinRequiredTable().DefaultView;
            }

            SparkGrid.ItemsSource =
                HistogramBuilder
                    .BuildRpmMapTable(
                        rows,
                        r => Math.Abs(r.Timing),
                        mode,
                        minimumHits)
                    .DefaultView;

            KnockGrid.ItemsSource =
                HistogramBuilder
                    .BuildRpmMapTable(
                        rows,
                        r => r.KnockRetard,
                        currentKnockHistogramMode,
                        minimumHits)
                    .DefaultView;
        }

        /// <summary>
        /// Single-row, two-column table bound in place of a MAF grid, so the tab tells the user to
        /// load an image instead of showing an empty grid.
        /// </summary>
        private static DataTable BuildMafBinRequiredTable()
        {
            DataTable table = new();
            table.Columns.Add("Status", typeof(string));
            table.Columns.Add("Info", typeof(string));

            DataRow row = table.NewRow();
            row["Status"] = "BIN required";
            row["Info"] =
                "Load a 196KB LT1 binary first so logged MAF g/s can be converted to MAF Hz.";

            table.Rows.Add(row);
            return table;
        }

        /// <summary>
        /// Reads lines of the form BIN=path and CSV=path, with the prefix matched
        /// case-insensitively. Later lines win, folders that no longer exist are dropped, and any
        /// read error leaves both folders empty.
        /// </summary>
        private void LoadLastFolders()
        {
            try
            {
                if (!File.Exists(folderSettingsPath))
                    return;

                string[] lines = File.ReadAllLines(folderSettingsPath);

                foreach (string line in lines)
                {
                    if (line.StartsWith("BIN=", StringComparison.OrdinalIgnoreCase))
                        lastBinFolder = line.Substring(4).Trim();
                    else if (line.StartsWith("CSV=", StringComparison.OrdinalIgnoreCase))
                        lastCsvFolder = line.Substring(4).Trim();
                }

                if (!Directory.Exists(lastBinFolder))
                    lastBinFolder = "";

                if (!Directory.Exists(lastCsvFolder))
                    lastCsvFolder = "";
            }
            catch
            {
                lastBinFolder = "";
                lastCsvFolder = "";
            }
        }

        private void SaveLastFolders()
        {
            try
            {
                // Creates the settings folder on first use, then rewrites both folders together
                // whenever either one changes.
                string? folder = Path.GetDirectoryName(folderSettingsPath);

                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder!);

                File.WriteAllLines(
                    folderSettingsPath,
                    new[]
                    {
                        "BIN=" + lastBinFolder,
                        "CSV=" + lastCsvFolder
                    });
            }
            catch
            {
                // Ignore folder-memory save errors.
            }
        }

        /// <summary>
        /// Any text that is not a positive integer ("", "0", "-2", "abc") falls back to 3, the
        /// box's starting value.
        /// </summary>
        private int GetMinimumHits()
        {
            if (int.TryParse(MinimumHitsTextBox.Text, out int hits)
                && hits > 0)
            {
                return hits;
            }

            return 3;
        }

        private void AverageButton_Click(
            object? sender,
            RoutedEventArgs e)
        {
            // Each mode button sets both the main and the knock mode, then rebuilds only when logs
            // exist.
            currentHistogramMode = HistogramMode.Average;
            currentKnockHistogramMode = HistogramMode.Average;

            if (loadedRows.Count > 0)
                BuildAllHistograms();
        }

        private void MinimumButton_Click(
            object? sender,
            RoutedEventArgs e)
        {
            currentHistogramMode = HistogramMode.Minimum;
            currentKnockHistogramMode = HistogramMode.Minimum;

            if (loadedRows.Count > 0)
                BuildAllHistograms();
        }

        private void MaximumButton_Click(
            object? sender,
            RoutedEventArgs e)
        {
            currentHistogramMode = HistogramMode.Maximum;
            currentKnockHistogramMode = HistogramMode.Maximum;

            if (loadedRows.Count > 0)
                BuildAllHistograms();
        }

        private void HitCountButton_Click(
            object? sender,
            RoutedEventArgs e)
        {
            currentHistogramMode = HistogramMode.HitCount;
            currentKnockHistogramMode = HistogramMode.HitCount;

            if (loadedRows.Count > 0)
                BuildAllHistograms();
        }

        private void RebuildButton_Click(
            object? sender,
            RoutedEventArgs e)
        {
            // Rebuild is how a changed MinimumHitsTextBox value reaches the grids, since the box
            // is read only when histograms or corrections run.
            if (loadedRows.Count > 0)
                BuildAllHistograms();
        }

        private void ClearButton_Click(
            object? sender,
            RoutedEventArgs e)
        {
            // Resets the log rows, playback readouts, every grid and the row counters. The loaded
            // BIN, its mode, any corrected image and the MAF table keep their values, so the mode
            // label and correction buttons are set from them as for a BIN with no logs.
            loadedRows.Clear();

            playbackTimer.Stop();
            playbackIndex = 0;
            ClearPlaybackDisplay();

            RawLogGrid.ItemsSource = null;
            FuelTrimGrid.ItemsSource = null;
            WidebandRpmMapGrid.ItemsSource = null;
            WidebandMafGrid.ItemsSource = null;
            TrimMafGrid.ItemsSource = null;
            SparkGrid.ItemsSource = null;
            KnockGrid.ItemsSource = null;

            LoadedFilesText.Text = "0";
            RawRowsText.Text = "0";
            ValidRowsText.Text = "0";
            SkippedRowsText.Text = "0";

            UpdateCorrectionButtonState();
        }

        /// <summary>
        /// Adds every byte in start..end inclusive, stopping at the array end and skipping
        /// skipStart..skipEnd unless either is -1, and keeps the low 16 bits. For example, bytes
        /// 0xFF, 0xFF, 0x02 give 0x0200, and a sum of 0x12345 gives 0x2345. The int total cannot
        /// overflow: fewer than 0x1E000 bytes of at most 255 stay far below int.MaxValue.
        /// </summary>
        private static ushort CalculateChecksum(
            byte[] bin,
            int start,
            int end,
            int skipStart,
            int skipEnd)
        {
            int total = 0;

            for (int i = start; i <= end && i < bin.Length; i++)
            {
                if (skipStart != -1 &&
                    skipEnd != -1 &&
                    i >= skipStart &&
                    i <= skipEnd)
                {
                    continue;
                }

                total += bin[i];
            }

            return (ushort)total;
        }

        /// <summary>
        /// Computes two checksums and stores each one big-endian: the first sums 0x2018..0x1FFFF
        /// without 0x10000..0x17FFF and goes to 0x2015/0x2016; the second sums 0x22018..0x2FFFF and
        /// goes to 0x22015/0x22016. The stored bytes lie outside the summed ranges, so writing them
        /// does not change either sum. The MAF table and both VE tables lie inside the second
        /// range, so this must run after every table edit.
        /// </summary>
        private static void UpdateChecksums(byte[] bin)
        {
            ushort firstChecksum = CalculateChecksum(
                bin,
                0x00002018,
                0x0001FFFF,
                0x00010000,
                0x00017FFF);

            ushort secondChecksum = CalculateChecksum(
                bin,
                0x00022018,
                0x0002FFFF,
                -1,
                -1);

            bin[0x00002015] = (byte)((firstChecksum >> 8) & 0xFF);
            bin[0x00002016] = (byte)(firstChecksum & 0xFF);

            bin[0x00022015] = (byte)((secondChecksum >> 8) & 0xFF);
            bin[0x00022016] = (byte)(secondChecksum & 0xFF);
        }

        /// <summary>
        /// Writes correctedBinData as it stands, with the checksums updated when the correction
        /// ran. Afterwards the save button is disabled and correctionPending stays true, so no
        /// further correction is offered until a new BIN is loaded.
        /// </summary>
        private void SaveCorrectedBinButton_Click(
            object? sender,
            RoutedEventArgs e)
        {
            if (correctedBinData == null)
            {
                WpfMessageBox.Show(
                    "No corrected BIN is ready to save.",
                    "Nothing to Save",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            SaveFileDialog dlg = new()
            {
                Title = "Save corrected BIN",
                Filter = "Binary Files (*.bin)|*.bin|All Files (*.*)|*.*",
                DefaultExt = ".bin",
                FileName = "corrected.bin"
            };

            if (Directory.Exists(lastBinFolder))
                dlg.InitialDirectory = lastBinFolder;

            if (dlg.ShowDialog() != true)
                return;

            try
            {
                File.WriteAllBytes(dlg.FileName, correctedBinData);
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show(
                    "Failed to save corrected BIN:\n\n" + ex.Message,
                    "BIN Save Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return;
            }

            lastBinFolder = Path.GetDirectoryName(dlg.FileName) ?? "";
            SaveLastFolders();

            WpfMessageBox.Show(
                "Corrected BIN saved successfully.",
                "Saved",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            SaveCorrectedBinButton.IsEnabled = false;
            FuelingModeText.Text += " - Saved. Load a new BIN to correct again.";
        }

        /// <summary>
        /// Scales wideband error down before it is applied: nothing below 1%, a quarter from 1% up
        /// to 2%, and half from 2% up. For example, -1.6% becomes -0.4% and 6% becomes 3%.
        /// </summary>
        private static double GetSafeCorrectionStrength(double percentError)
        {
            double absoluteError = Math.Abs(percentError);

            if (absoluteError < 1.0)
                return 0.0;

            if (absoluteError < 2.0)
                return 0.25;

            return 0.5;
        }

        /// <summary>
        /// Returns the zone nearest to value, and zones must not be empty. On a tie the earlier
        /// zone is kept, because only a strictly smaller distance replaces it, so 700 RPM in the
        /// table 1 zones picks 600 and MAP 22.5 picks 20. Values outside the list snap to its
        /// nearer end, so MAP 110 gives 100.
        /// </summary>
        private static int GetClosestCorrectionZone(double value, int[] zones)
        {
            int closestZone = zones[0];
            double closestDistance = Math.Abs(value - closestZone);

            foreach (int zone in zones)
            {
                double distance = Math.Abs(value - zone);

                if (distance < closestDistance)
                {
                    closestZone = zone;
                    closestDistance = distance;
                }
            }

            return closestZone;
        }

        /// <summary>
        /// Builds a corrected copy of the image by scaling each MAF entry by the average error of
        /// the rows that BinMafGToHz puts in its bucket. The edits go into a clone of
        /// originalBinData, which is kept in correctedBinData only after the checksums are
        /// rewritten.
        /// </summary>
        private void CorrectMafButton_Click(
    object? sender,
    RoutedEventArgs e)
        {
            if (originalBinData == null || !mafBinaryLoaded)
            {
                WpfMessageBox.Show(
                    "Load a valid 196KB BIN first.",
                    "BIN Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (loadedRows.Count == 0)
            {
                WpfMessageBox.Show(
                    "Load CSV logs first.",
                    "CSV Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            CorrectionFuelingSource? selectedSource =
                ShowCorrectionFuelingSourceDialog("MAF");

            if (!selectedSource.HasValue)
                return;

            bool useWideband =
                selectedSource.Value == CorrectionFuelingSource.Wideband;

            int minimumHits = GetMinimumHits();
            List<LogRow> rows = GetDefaultFilteredRows();

            byte[] bin = (byte[])originalBinData.Clone();
            Dictionary<int, List<LogRow>> buckets = new();

            // Rows are grouped by bucket key. Rows with MAF at or below 0 are left out, and so are
            // rows without a wideband reading in wideband mode.
            foreach (LogRow row in rows.Where(r => r.MAF > 0))
            {
                if (useWideband && !row.HasWideband)
                    continue;

                int binMafHz = BinMafGToHz(row.MAF);

                if (!buckets.ContainsKey(binMafHz))
                    buckets[binMafHz] = new List<LogRow>();

                buckets[binMafHz].Add(row);
            }

            int changedCells = 0;

            for (int i = 0; i < mafTransferGperS.Length; i++)
            {
                // The key is rebuilt with the same 1488 + 128 × i formula BinMafGToHz returns, so
                // each bucket lines up with table entry i.
                int targetMafHz = 1488 + (i * 128);

                if (!buckets.TryGetValue(targetMafHz, out List<LogRow>? matchingRows))
                    continue;

                // Entries with fewer rows than the minimum hits are left unchanged, as are entries
                // whose correction is under 0.001%.
                if (matchingRows.Count < minimumHits)
                    continue;

                double correctionPercent;

                if (useWideband)
                {
                    double averageWidebandError =
                        matchingRows.Average(r => r.WidebandErrorPercent);

                    double correctionStrength =
                        GetSafeCorrectionStrength(averageWidebandError);

                    correctionPercent =
                        averageWidebandError * correctionStrength;
                }
                else
                {
                    // O2 mode applies the averaged trim correction in full, with no strength
                    // scaling.
                    correctionPercent =
                        matchingRows.Average(r => r.AppliedTrimCorrection);
                }

                if (Math.Abs(correctionPercent) < 0.001)
                    continue;

                double originalGmS = mafTransferGperS[i];

                // Scales the entry by the percentage, so 100.0 g/s with +3% becomes 103.0. The
                // result is held to 0..511.99 so it fits 16 bits: 511.99 × 128 = 65534.72, which
                // rounds to 65535.
                double correctedGmS =
                    originalGmS * (1.0 + correctionPercent / 100.0);

                correctedGmS = Math.Max(
                    0,
                    Math.Min(511.99, correctedGmS));

                // Uses the same 1/128 scale as loading, so 103.0 g/s becomes raw 13184, written
                // big-endian at the entry's offset.
                ushort raw = (ushort)Math.Round(correctedGmS / 0.0078125);

                int offset = 0x000228C8 + (i * 2);

                if (offset + 1 >= bin.Length)
                    continue;

                bin[offset] = (byte)((raw >> 8) & 0xFF);
                bin[offset + 1] = (byte)(raw & 0xFF);

                changedCells++;
            }

            // The checksums are recomputed after all entry edits and before the image is kept for
            // saving.
            UpdateChecksums(bin);

            correctedBinData = bin;
            correctionPending = true;
            SaveCorrectedBinButton.IsEnabled = true;

            UpdateCorrectionButtonState();

            WpfMessageBox.Show(
                $"MAF correction complete.\n\n" +
                $"Mode: {(useWideband ? "Wideband AFR Error" : "O2 Fuel Trim")}\n" +
                $"Changed MAF cells: {changedCells}\n\n" +
                $"Click 'Save Corrected BIN' to save the corrected file.",
                "MAF Correction Complete",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        /// <summary>
        /// Corrects two RPM-by-MAP tables of single-byte cells: table 1 for rows at or below 2000
        /// RPM and table 2 for rows above, each with 17 MAP columns per RPM row. Like the MAF
        /// correction, it edits a clone of originalBinData, then rewrites the checksums and holds
        /// the result for saving.
        /// </summary>
        private void CorrectVeButton_Click(
            object? sender,
            RoutedEventArgs e)
        {
            if (originalBinData == null || !mafBinaryLoaded)
            {
                WpfMessageBox.Show(
                    "Load a valid 196KB BIN first.",
                    "BIN Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (loadedRows.Count == 0)
            {
                WpfMessageBox.Show(
                    "Load CSV logs first.",
                    "CSV Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            CorrectionFuelingSource? selectedSource =
                ShowCorrectionFuelingSourceDialog("VE");

            if (!selectedSource.HasValue)
                return;

            bool useWideband =
                selectedSource.Value == CorrectionFuelingSource.Wideband;

            int minimumHits = GetMinimumHits();
            List<LogRow> rows = GetDefaultFilteredRows();

            byte[] bin = (byte[])originalBinData.Clone();

            // The zone lists give the RPM and MAP value of each row and column. Their order is the
            // cell order in the image, so a zone's index, not its value, sets the cell address.
            int[] table1RpmZones =
            {
                400, 600, 800, 1000, 1200, 1400, 1600, 1800, 2000
            };

            int[] table2RpmZones =
            {
                2000, 2200, 2400, 2600, 2800, 3000, 3200,
                3400, 3600, 3800, 4000, 4500, 5000,
                5500, 6000, 6500, 7000
            };

            int[] mapZones =
            {
                20, 25, 30, 35, 40, 45, 50, 55, 60,
                65, 70, 75, 80, 85, 90, 95, 100
            };

            // The key is (table, nearest RPM zone, nearest MAP zone).
            Dictionary<(int Table, int Rpm, int Map), List<LogRow>> buckets = new();

            foreach (LogRow row in rows)
            {
                if (useWideband && !row.HasWideband)
                    continue;

                int mapZone =
                    GetClosestCorrectionZone(row.MAP, mapZones);

                // A row at exactly 2000 RPM goes to table 1's 2000 zone. Table 2's 2000 zone
                // collects only rows above 2000 that are up to 2100, since the tie at 2100 keeps
                // the earlier zone.
                if (row.RPM <= 2000)
                {
                    int rpmZone =
                        GetClosestCorrectionZone(row.RPM, table1RpmZones);

                    var key = (1, rpmZone, mapZone);

                    if (!buckets.ContainsKey(key))
                        buckets[key] = new List<LogRow>();

                    buckets[key].Add(row);
                }
                else
                {
                    int rpmZone =
                        GetClosestCorrectionZone(row.RPM, table2RpmZones);

                    var key = (2, rpmZone, mapZone);

                    if (!buckets.ContainsKey(key))
                        buckets[key] = new List<LogRow>();

                    buckets[key].Add(row);
                }
            }

            int changedCells = 0;

            // Local function shared by both tables. It captures buckets, mapZones, minimumHits,
            // useWideband, bin and changedCells from the enclosing method.
            void CorrectTable(
                int tableNumber,
                int baseAddress,
                int[] rpmZones)
            {
                for (int rpmIndex = 0; rpmIndex < rpmZones.Length; rpmIndex++)
                {
                    int rpmZone = rpmZones[rpmIndex];

                    for (int mapIndex = 0; mapIndex < mapZones.Length; mapIndex++)
                    {
                        int mapZone = mapZones[mapIndex];

                        var key = (tableNumber, rpmZone, mapZone);

                        if (!buckets.TryGetValue(key, out List<LogRow>? matchingRows))
                            continue;

                        if (matchingRows.Count < minimumHits)
                            continue;

                        double correctionPercent;

                        if (useWideband)
                        {
                            double averageWidebandError =
                                matchingRows.Average(r => r.WidebandErrorPercent);

                            double correctionStrength =
                                GetSafeCorrectionStrength(averageWidebandError);

                            correctionPercent =
                                averageWidebandError * correctionStrength;
                        }
                        else
                        {
                            correctionPercent =
                                matchingRows.Average(r => r.AppliedTrimCorrection);
                        }

                        if (Math.Abs(correctionPercent) < 0.001)
                            continue;

                        // Cells run row by row, one byte per MAP zone, so 17 bytes per RPM row.
                        // For example, rpmIndex 2 and mapIndex 5 in table 1 address 0x00023171 +
                        // 34 + 5.
                        int address =
                            baseAddress +
                            (rpmIndex * mapZones.Length) +
                            mapIndex;

                        if (address >= bin.Length)
                            continue;

                        // Cell bytes scale by 0.390625 (100/256), so byte 128 is 50.0%. With +4%
                        // it becomes 52.0%, and 52.0 / 0.390625 = 133.12 rounds to 133; results
                        // are clamped to one byte, 0..255.
                        double originalPercent =
                            bin[address] * 0.390625;

                        double correctedPercent =
                            originalPercent * (1.0 + correctionPercent / 100.0);

                        int raw = (int)Math.Round(correctedPercent / 0.390625);

                        raw = Math.Max(0, Math.Min(255, raw));

                        bin[address] = (byte)raw;

                        changedCells++;
                    }
                }
            }

            // Table 1 is corrected before table 2, and the row copy below runs after both.
            CorrectTable(1, 0x00023171, table1RpmZones);
            CorrectTable(2, 0x0002320D, table2RpmZones);
            // mapAddress1 is table 1's base plus 8 × 17, the start of its last (2000 RPM) row, and
            // mapAddress2 equals table 2's base, its first (also 2000 RPM) row. The loop copies
            // those 17 bytes, so table 2's first row ends up equal to table 1's last row,
            // replacing whatever CorrectTable wrote there.
            const int mapAddress1 = 0x000231F9;
            const int mapAddress2 = 0x0002320D;

            for (int i = 0; i < mapZones.Length; i++)
            {
                if (mapAddress1 + i < bin.Length &&
                    mapAddress2 + i < bin.Length)
                {
                    bin[mapAddress2 + i] = bin[mapAddress1 + i];
                }
            }

            // Runs after the row copy, so the checksum covers the final bytes.
            UpdateChecksums(bin);

            correctedBinData = bin;
            correctionPending = true;
            SaveCorrectedBinButton.IsEnabled = true;

            UpdateCorrectionButtonState();

            WpfMessageBox.Show(
                $"VE correction complete.\n\n" +
                $"Mode: {(useWideband ? "Wideband AFR Error" : "O2 Fuel Trim")}\n" +
                $"Changed VE cells: {changedCells}\n\n" +
                $"Click 'Save Corrected BIN' to save the corrected file.",
                "VE Correction Complete",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
}
