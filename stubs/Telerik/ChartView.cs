// Stand-in for Telerik UI for WPF (see README.md): a cartesian chart that draws its bar series
// (added to Series or made by a ChartSeriesProvider) over a value axis with stripes and lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Controls.ChartView;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// Draws the bar series in Series, one group of bars per category along the horizontal
    /// axis, against the value range of a LinearAxis. EmptyContent shows while there is no point.
    /// Axis labels are drawn as text.
    /// </summary>
    public partial class RadCartesianChart : Control
    {
        private static readonly Brush[] DefaultFills = { Brushes.RoyalBlue, Brushes.SandyBrown, Brushes.MediumSeaGreen, Brushes.Plum, Brushes.Firebrick };

        private readonly ContentPresenter emptyPresenter = new ContentPresenter { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        private CartesianAxis horizontalAxis;
        private CartesianAxis verticalAxis;
        private CartesianChartGrid grid;
        private ChartSeriesProvider seriesProvider;
        private readonly List<CartesianSeries> providedSeries = new List<CartesianSeries>();

        public RadCartesianChart()
        {
            AddVisualChild(emptyPresenter);
            Series.CollectionChanged += Series_CollectionChanged;
        }

        public CartesianAxis HorizontalAxis
        {
            get => horizontalAxis;
            set => horizontalAxis = Attach(horizontalAxis, value);
        }

        public CartesianAxis VerticalAxis
        {
            get => verticalAxis;
            set => verticalAxis = Attach(verticalAxis, value);
        }

        public CartesianChartGrid Grid
        {
            get => grid;
            set => grid = Attach(grid, value);
        }

        public ChartSeriesProvider SeriesProvider
        {
            get => seriesProvider;
            set
            {
                seriesProvider = Attach(seriesProvider, value);
                RebuildProvidedSeries();
            }
        }

        public object EmptyContent
        {
            get => emptyPresenter.Content;
            set => emptyPresenter.Content = value;
        }

        public PresenterCollection<CartesianSeries> Series { get; } = new PresenterCollection<CartesianSeries>();

        /// <summary>Kept for the callers; the stand-in draws no annotation.</summary>
        public PresenterCollection<CartesianChartAnnotation> Annotations { get; } = new PresenterCollection<CartesianChartAnnotation>();

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => emptyPresenter;

        protected override Size MeasureOverride(Size constraint)
        {
            emptyPresenter.Measure(constraint);
            return emptyPresenter.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            emptyPresenter.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        internal void DataChanged()
        {
            emptyPresenter.Visibility = Values().Any() ? Visibility.Collapsed : Visibility.Visible;
            InvalidateVisual();
        }

        /// <summary>The values of every point, for the automatic range of a LinearAxis.</summary>
        internal IEnumerable<double> Values() => Points().Select(p => p.Value).Concat(LineValues());

        /// <summary>The series made from the provider's Source are remade whenever it changes.</summary>
        internal void RebuildProvidedSeries()
        {
            foreach (CartesianSeries old in providedSeries)
                Series.Remove(old);
            providedSeries.Clear();
            if (seriesProvider?.Source is IEnumerable source)
            {
                foreach (object item in source)
                    foreach (ChartSeriesDescriptor descriptor in seriesProvider.SeriesDescriptors)
                        providedSeries.Add(descriptor.CreateSeries(item));
            }
            foreach (CartesianSeries series in providedSeries)
                Series.Add(series);
            DataChanged();
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Only BarSeries are drawn as bars in this stub, unlike Telerik, which draws every
            // series type it supports.
            List<BarSeries> bars = Series.OfType<BarSeries>().ToList();
            List<string> categories = bars.SelectMany(s => s.Points()).Select(p => p.Category).Distinct().ToList();
            LinearAxis valueAxis = verticalAxis as LinearAxis ?? new LinearAxis();
            (double min, double max, double step) = valueAxis.Range(Values());
            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            bool showX = horizontalAxis == null || horizontalAxis.Visibility == Visibility.Visible;
            bool showY = verticalAxis == null || verticalAxis.Visibility == Visibility.Visible;

            List<double> ticks = new List<double>();
            for (int i = 0; min + i * step <= max + step * 1e-9 && i <= 1000; i++)
                ticks.Add(min + i * step);
            List<FormattedText> tickLabels = showY ? ticks.Select(t => Text(t.ToString("0.##", CultureInfo.CurrentCulture), verticalAxis, pixelsPerDip)).ToList() : new List<FormattedText>();
            FormattedText yTitle = showY && verticalAxis?.Title != null ? Text(verticalAxis.Title.ToString(), verticalAxis, pixelsPerDip) : null;
            FormattedText xTitle = showX && horizontalAxis?.Title != null ? Text(horizontalAxis.Title.ToString(), horizontalAxis, pixelsPerDip) : null;
            double labelHeight = showX ? Text("0", horizontalAxis, pixelsPerDip).Height : 0;

            double left = 4 + (tickLabels.Count > 0 ? tickLabels.Max(t => t.Width) + 4 : 0) + (yTitle != null ? yTitle.Height + 4 : 0);
            double bottom = 4 + (showX ? labelHeight + 4 : 0) + (xTitle != null ? xTitle.Height + 4 : 0);
            Rect plot = new Rect(left, 8, Math.Max(0, ActualWidth - left - 8), Math.Max(0, ActualHeight - 8 - bottom));
            if (plot.Width < 1 || plot.Height < 1)
                return;
            double Y(double value) => plot.Bottom - (Math.Clamp(value, min, max) - min) / (max - min) * plot.Height;

            // Only the Y lines and stripes are drawn in this stub; an X flag draws nothing, unlike
            // Telerik, which also draws lines across the categories.
            if (grid != null && grid.Visibility == Visibility.Visible)
            {
                if (grid.StripLinesVisibility.HasFlag(GridLineVisibility.Y) && grid.YStripeBrushes.Count > 0)
                    for (int i = 0; i + 1 < ticks.Count; i++)
                        dc.DrawRectangle(grid.YStripeBrushes[i % grid.YStripeBrushes.Count], null, new Rect(new Point(plot.Left, Y(ticks[i + 1])), new Point(plot.Right, Y(ticks[i]))));
                if (grid.MajorLinesVisibility.HasFlag(GridLineVisibility.Y))
                    foreach (double tick in ticks)
                        dc.DrawLine(new Pen(Brushes.LightGray, 1), new Point(plot.Left, Y(tick)), new Point(plot.Right, Y(tick)));
            }

            if (categories.Count > 0)
            {
                double band = plot.Width / categories.Count;
                double gap = band * Math.Clamp((horizontalAxis as CategoricalAxis)?.GapLength ?? 0.3, 0, 0.95);
                double barWidth = (band - gap) / Math.Max(1, bars.Count);
                double baseline = Y(Math.Clamp(0, min, max));
                for (int k = 0; k < bars.Count; k++)
                {
                    Brush fill = bars[k].ReadLocalValue(ForegroundProperty) is Brush own ? own : DefaultFills[k % DefaultFills.Length];
                    foreach ((string category, double value) in bars[k].Points())
                    {
                        double x = plot.Left + categories.IndexOf(category) * band + gap / 2 + k * barWidth;
                        dc.DrawRectangle(fill, null, new Rect(new Point(x, baseline), new Point(x + barWidth, Y(value))));
                    }
                }
                if (showX)
                {
                    double angle = (horizontalAxis as CategoricalAxis)?.LabelRotationAngle ?? 0;
                    for (int i = 0; i < categories.Count; i++)
                    {
                        FormattedText label = Text(categories[i], horizontalAxis, pixelsPerDip);
                        Point centre = new Point(plot.Left + (i + 0.5) * band, plot.Bottom + 4 + labelHeight / 2);
                        dc.PushTransform(new RotateTransform(angle, centre.X, centre.Y));
                        dc.DrawText(label, new Point(centre.X - label.Width / 2, centre.Y - label.Height / 2));
                        dc.Pop();
                    }
                }
            }

            RenderLines(dc, plot, Y, showX, labelHeight, pixelsPerDip);

            Pen axisPen = new Pen(Brushes.Gray, 1);
            if (showY)
            {
                dc.DrawLine(axisPen, plot.TopLeft, plot.BottomLeft);
                for (int i = 0; i < ticks.Count; i++)
                    dc.DrawText(tickLabels[i], new Point(plot.Left - 4 - tickLabels[i].Width, Y(ticks[i]) - tickLabels[i].Height / 2));
            }
            if (showX)
                dc.DrawLine(axisPen, plot.BottomLeft, plot.BottomRight);
            if (yTitle != null)
            {
                Point at = new Point(4, plot.Top + plot.Height / 2 + yTitle.Width / 2);
                dc.PushTransform(new RotateTransform(-90, at.X, at.Y));
                dc.DrawText(yTitle, at);
                dc.Pop();
            }
            if (xTitle != null)
                dc.DrawText(xTitle, new Point(plot.Left + (plot.Width - xTitle.Width) / 2, ActualHeight - 4 - xTitle.Height));
        }

        private IEnumerable<(string Category, double Value)> Points() => Series.OfType<BarSeries>().SelectMany(s => s.Points());

        private FormattedText Text(string text, Control source, double pixelsPerDip)
        {
            Control font = source ?? this;
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(font.FontFamily, font.FontStyle, font.FontWeight, font.FontStretch),
                font.FontSize, Foreground ?? Brushes.Black, pixelsPerDip);
        }

        private T Attach<T>(T old, T value) where T : class, IChartPart
        {
            if (old != null)
                old.Owner = null;
            if (value != null)
                value.Owner = this;
            DataChanged();
            return value;
        }

        private void Series_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (CartesianSeries series in e.OldItems ?? Array.Empty<CartesianSeries>())
                series.Owner = null;
            foreach (CartesianSeries series in e.NewItems ?? Array.Empty<CartesianSeries>())
                series.Owner = this;
            SeriesChanged(e);
            DataChanged();
        }
    }
}

namespace Telerik.Windows.Controls.ChartView
{
    /// <summary>A part of a chart that tells its chart when it changes.</summary>
    internal interface IChartPart
    {
        RadCartesianChart Owner { get; set; }
    }

    public class PresenterCollection<T> : ObservableCollection<T>
    {
    }

    [Flags]
    public enum GridLineVisibility
    {
        None = 0,
        X = 1,
        Y = 2,
        XY = X | Y
    }

    public abstract partial class CartesianAxis : Control, IChartPart
    {
        private object title;

        internal RadCartesianChart Owner { get; set; }

        RadCartesianChart IChartPart.Owner { get => Owner; set => Owner = value; }

        public object Title
        {
            get => title;
            set
            {
                title = value;
                Owner?.DataChanged();
            }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            Owner?.DataChanged();
        }
    }

    /// <summary>An axis of named categories, spaced evenly.</summary>
    public partial class CategoricalAxis : CartesianAxis
    {
        private double gapLength = 0.3;
        private double labelRotationAngle;

        /// <summary>The share (0 to 1) of each category's width left empty between bar groups.</summary>
        public double GapLength
        {
            get => gapLength;
            set
            {
                gapLength = value;
                Owner?.DataChanged();
            }
        }

        public double LabelRotationAngle
        {
            get => labelRotationAngle;
            set
            {
                labelRotationAngle = value;
                Owner?.DataChanged();
            }
        }

        /// <summary>Kept for the callers; the stand-in draws the labels as text.</summary>
        public DataTemplate LabelTemplate { get; set; }
    }

    /// <summary>
    /// A value axis. Minimum, Maximum and MajorStep left unset (NaN) follow the data, rounded out
    /// to whole steps, and read back as the range in use.
    /// </summary>
    public partial class LinearAxis : CartesianAxis
    {
        private double minimum = double.NaN;
        private double maximum = double.NaN;
        private double majorStep = double.NaN;

        public double Minimum
        {
            get => double.IsNaN(minimum) ? Range(Owner?.Values()).Min : minimum;
            set
            {
                minimum = value;
                Owner?.DataChanged();
            }
        }

        public double Maximum
        {
            get => double.IsNaN(maximum) ? Range(Owner?.Values()).Max : maximum;
            set
            {
                maximum = value;
                Owner?.DataChanged();
            }
        }

        public double MajorStep
        {
            get => double.IsNaN(majorStep) ? Range(Owner?.Values()).Step : majorStep;
            set
            {
                majorStep = value;
                Owner?.DataChanged();
            }
        }

        internal (double Min, double Max, double Step) Range(IEnumerable<double> values)
        {
            List<double> data = (values ?? Enumerable.Empty<double>()).Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).Append(0).ToList();
            double low = double.IsNaN(minimum) ? data.Min() : minimum;
            double high = double.IsNaN(maximum) ? data.Max() : maximum;
            if (high <= low)
                high = low + 1;
            double step = majorStep > 0 ? majorStep : NiceStep((high - low) / 5);
            if (double.IsNaN(minimum))
                low = Math.Floor(low / step) * step;
            if (double.IsNaN(maximum))
                high = Math.Ceiling(high / step) * step;
            if (high <= low)
                high = low + step;
            return (low, high, step);
        }

        private static double NiceStep(double raw)
        {
            double power = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double fraction = raw / power;
            return (fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10) * power;
        }
    }

    /// <summary>Stripes between the value ticks (the brushes taken in turn) and lines at them.</summary>
    public partial class CartesianChartGrid : Control, IChartPart
    {
        private GridLineVisibility majorLinesVisibility;
        private GridLineVisibility stripLinesVisibility;

        public CartesianChartGrid()
        {
            YStripeBrushes.CollectionChanged += (s, e) => Owner?.DataChanged();
        }

        internal RadCartesianChart Owner { get; set; }

        RadCartesianChart IChartPart.Owner { get => Owner; set => Owner = value; }

        public GridLineVisibility MajorLinesVisibility
        {
            get => majorLinesVisibility;
            set
            {
                majorLinesVisibility = value;
                Owner?.DataChanged();
            }
        }

        public GridLineVisibility StripLinesVisibility
        {
            get => stripLinesVisibility;
            set
            {
                stripLinesVisibility = value;
                Owner?.DataChanged();
            }
        }

        public ObservableCollection<Brush> YStripeBrushes { get; } = new ObservableCollection<Brush>();

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            Owner?.DataChanged();
        }
    }

    /// <summary>Makes series from the items of Source, one per item and descriptor.</summary>
    public partial class ChartSeriesProvider : DependencyObject, IChartPart
    {
        private object source;

        public ChartSeriesProvider()
        {
            SeriesDescriptors.CollectionChanged += (s, e) => Owner?.RebuildProvidedSeries();
        }

        internal RadCartesianChart Owner { get; set; }

        RadCartesianChart IChartPart.Owner { get => Owner; set => Owner = value; }

        public object Source
        {
            get => source;
            set
            {
                if (source is INotifyCollectionChanged oldSource)
                    oldSource.CollectionChanged -= Source_CollectionChanged;
                source = value;
                if (source is INotifyCollectionChanged newSource)
                    newSource.CollectionChanged += Source_CollectionChanged;
                Owner?.RebuildProvidedSeries();
            }
        }

        public ObservableCollection<ChartSeriesDescriptor> SeriesDescriptors { get; } = new ObservableCollection<ChartSeriesDescriptor>();

        private void Source_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Owner?.RebuildProvidedSeries();
    }

    public abstract partial class ChartSeriesDescriptor : DependencyObject
    {
        /// <summary>The property of a source item that holds the series' points.</summary>
        public string ItemsSourcePath { get; set; }

        internal abstract CartesianSeries CreateSeries(object item);

        internal static object GetPath(object item, string path) =>
            string.IsNullOrEmpty(path) || item == null ? item : item.GetType().GetProperty(path)?.GetValue(item);
    }

    /// <summary>
    /// Makes a series whose points give their category and value at the given property paths: of
    /// the line series type its Style targets (styled by it, the item as data context), else bars.
    /// </summary>
    public partial class CategoricalSeriesDescriptor : ChartSeriesDescriptor
    {
        public string CategoryPath { get; set; }

        public string ValuePath { get; set; }

        public Style Style { get; set; }

        internal override CartesianSeries CreateSeries(object item)
        {
            if (Style?.TargetType != null && typeof(LineSeries).IsAssignableFrom(Style.TargetType))
            {
                LineSeries line = (LineSeries)Activator.CreateInstance(Style.TargetType);
                line.DataContext = item;
                line.Style = Style;
                line.CategoryBinding = new PropertyNameDataPointBinding { PropertyName = CategoryPath };
                line.ValueBinding = new PropertyNameDataPointBinding { PropertyName = ValuePath };
                line.ItemsSource = GetPath(item, ItemsSourcePath) as IEnumerable;
                return line;
            }
            return new BarSeries
            {
                ItemsSource = GetPath(item, ItemsSourcePath) as IEnumerable,
                CategoryPath = CategoryPath,
                ValuePath = ValuePath,
            };
        }
    }

    public abstract partial class CartesianSeries : Control
    {
        private IEnumerable itemsSource;

        internal RadCartesianChart Owner { get; set; }

        public IEnumerable ItemsSource
        {
            get => itemsSource;
            set
            {
                if (itemsSource is INotifyCollectionChanged oldItems)
                    oldItems.CollectionChanged -= Items_CollectionChanged;
                itemsSource = value;
                if (itemsSource is INotifyCollectionChanged newItems)
                    newItems.CollectionChanged += Items_CollectionChanged;
                Owner?.DataChanged();
            }
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Owner?.DataChanged();
    }

    /// <summary>Bars, filled with the series' Foreground when it is set, one per point.</summary>
    public partial class BarSeries : CartesianSeries
    {
        internal string CategoryPath { get; set; }

        internal string ValuePath { get; set; }

        /// <summary>The points that have a category and a numeric value.</summary>
        internal IEnumerable<(string Category, double Value)> Points()
        {
            foreach (object point in ItemsSource ?? Array.Empty<object>())
            {
                object category = ChartSeriesDescriptor.GetPath(point, CategoryPath);
                object value = ChartSeriesDescriptor.GetPath(point, ValuePath);
                if (category != null && value is IConvertible convertible)
                    yield return (Convert.ToString(category, CultureInfo.CurrentCulture), convertible.ToDouble(CultureInfo.CurrentCulture));
            }
        }
    }

    /// <summary>Kept in a chart's Annotations; the stand-in draws none.</summary>
    public abstract partial class CartesianChartAnnotation : Control
    {
    }
}
