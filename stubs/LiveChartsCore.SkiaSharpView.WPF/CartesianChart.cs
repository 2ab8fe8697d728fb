/*
 * Stand-in for the LiveChartsCore.SkiaSharpView.WPF package, which is not served here. It holds
 * only the chart members that MainWindow uses and hands them to the served SKCartesianChart, which
 * does the drawing; this element shows the image it renders at the size the window lays it out to.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF
{
    public class CartesianChart : FrameworkElement
    {
        /// <summary>
        /// Measured and drawn only by GetImage in OnRender, on the window's thread, so its own
        /// updates on data changes are turned off.
        /// </summary>
        private readonly SKCartesianChart chart = new() { AutoUpdateEnabled = false };

        /// <summary>
        /// The window changes the point collections and the X axis limits in place during
        /// playback, so the image is redrawn on a short timer instead of on change notifications.
        /// </summary>
        private readonly DispatcherTimer redrawTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };

        public CartesianChart()
        {
            redrawTimer.Tick += (_, _) => InvalidateVisual();
            redrawTimer.Start();
        }

        public IEnumerable<ICartesianAxis> XAxes
        {
            get => chart.XAxes;
            set => chart.XAxes = value;
        }

        public IEnumerable<ICartesianAxis> YAxes
        {
            get => chart.YAxes;
            set => chart.YAxes = value;
        }

        public IEnumerable<ISeries> Series
        {
            get => chart.Series;
            set => chart.Series = value;
        }

        public LegendPosition LegendPosition
        {
            get => chart.LegendPosition;
            set => chart.LegendPosition = value;
        }

        public Paint? LegendTextPaint
        {
            get => chart.LegendTextPaint;
            set => chart.LegendTextPaint = value;
        }

        public TimeSpan AnimationsSpeed
        {
            get => chart.AnimationsSpeed;
            set => chart.AnimationsSpeed = value;
        }

        public TooltipPosition TooltipPosition
        {
            get => chart.TooltipPosition;
            set => chart.TooltipPosition = value;
        }

        /// <summary>
        /// Renders the chart at the element's arranged size and copies its pixels into a bitmap;
        /// before the first layout the size is zero and nothing is drawn.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            int width = (int)ActualWidth;
            int height = (int)ActualHeight;

            if (width <= 0 || height <= 0)
                return;

            chart.Width = width;
            chart.Height = height;

            using SKImage image = chart.GetImage();

            WriteableBitmap bitmap = new(width, height, 96, 96, PixelFormats.Pbgra32, null);
            bitmap.Lock();
            image.ReadPixels(
                new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul),
                bitmap.BackBuffer,
                bitmap.BackBufferStride,
                0,
                0);
            bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
            bitmap.Unlock();

            drawingContext.DrawImage(bitmap, new Rect(0, 0, width, height));
        }
    }
}
