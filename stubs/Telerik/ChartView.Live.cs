// Stand-in for Telerik UI for WPF (see README.md): line and step-line series over a date-time
// axis, data point bindings by property name, and the chart's legend items and zoom.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Telerik.Charting;
using Telerik.Windows.Controls.ChartView;
using Telerik.Windows.Controls.Legend;

namespace Telerik.Charting
{
    /// <summary>Whether the first and last points sit on the axis ends or half a step inside them.</summary>
    public enum AxisPlotMode
    {
        BetweenTicks,
        OnTicks
    }
}

namespace Telerik.Windows.Controls
{
    public partial class RadCartesianChart
    {
        /// <summary>
        /// The legend of the chart's series: the code adds an item for each series it wants
        /// listed, and clearing Series empties it.
        /// </summary>
        public LegendItemCollection LegendItems { get; } = new LegendItemCollection();

        /// <summary>How many times the line series' horizontal range is magnified (Width; Height is kept).</summary>
        public Size Zoom { get; set; } = new Size(1, 1);

        private void SeriesChanged(NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
                LegendItems.Clear();
        }

        private IEnumerable<double> LineValues() =>
            Series.OfType<LineSeries>().SelectMany(s => s.Points()).Where(p => p.HasValue).Select(p => p.Value.Value);

        /// <summary>
        /// Draws the line series: by time along a DateTimeContinuousAxis (labelled in its
        /// LabelFormat), else by the order of their categories.
        /// </summary>
        private void RenderLines(DrawingContext dc, Rect plot, Func<double, double> y, bool showX, double labelHeight, double pixelsPerDip)
        {
            List<LineSeries> lines = Series.OfType<LineSeries>().ToList();
            List<object> categories = lines.SelectMany(s => s.Points()).Where(p => p.HasValue).Select(p => p.Value.Category).Distinct().ToList();
            if (categories.Count == 0)
                return;
            DateTimeContinuousAxis timeAxis = horizontalAxis as DateTimeContinuousAxis;
            bool byTime = timeAxis != null && categories.All(c => c is DateTime);
            double Position(object category) => byTime ? ((DateTime)category).Ticks : categories.IndexOf(category);
            double first = categories.Min(Position);
            double last = categories.Max(Position);
            double span = Math.Max(last - first, byTime ? TimeSpan.TicksPerSecond : 1);
            (first, span) = VisibleWindow(first, span);
            double inset = (timeAxis?.PlotMode ?? AxisPlotMode.BetweenTicks) == AxisPlotMode.BetweenTicks ? plot.Width / Math.Max(2, categories.Count) / 2 : 0;
            double X(object category) => plot.Left + inset + (Position(category) - first) / span * (plot.Width - 2 * inset);
            lineFrame = (plot, inset, first, span, byTime);

            dc.PushClip(new RectangleGeometry(plot));
            for (int k = 0; k < lines.Count; k++)
            {
                Pen pen = new Pen(lines[k].Stroke ?? DefaultFills[k % DefaultFills.Length], lines[k].StrokeThickness);
                StreamGeometry geometry = new StreamGeometry();
                using (StreamGeometryContext context = geometry.Open())
                {
                    Point? previous = null;
                    foreach ((object Category, double Value)? point in lines[k].Points())
                    {
                        if (!point.HasValue)
                        {
                            // A missing point breaks the line.
                            previous = null;
                            continue;
                        }
                        Point at = new Point(X(point.Value.Category), y(point.Value.Value));
                        if (previous == null)
                            context.BeginFigure(at, false, false);
                        else if (lines[k] is StepLineSeries)
                            context.LineTo(new Point(at.X, previous.Value.Y), true, false);
                        if (previous != null)
                            context.LineTo(at, true, false);
                        previous = at;
                    }
                }
                dc.DrawGeometry(null, pen, geometry);
            }
            dc.Pop();

            if (!showX)
                return;
            int labels = byTime ? Math.Max(2, timeAxis.MaximumTicks) : categories.Count;
            for (int i = 0; i < labels; i++)
            {
                object category = byTime ? new DateTime((long)(first + span * i / (labels - 1))) : categories[i];
                string text = byTime ? ((DateTime)category).ToString(timeAxis.LabelFormat ?? "T", CultureInfo.CurrentCulture) : Convert.ToString(category, CultureInfo.CurrentCulture);
                FormattedText label = Text(text, horizontalAxis, pixelsPerDip);
                double x = Math.Max(0, Math.Min(X(category) - label.Width / 2, ActualWidth - label.Width));
                dc.DrawText(label, new Point(x, plot.Bottom + 4 + (labelHeight - label.Height) / 2));
            }
        }
    }
}

namespace Telerik.Windows.Controls.ChartView
{
    /// <summary>Reads a data point's category or value from the item's property of that name.</summary>
    public partial class PropertyNameDataPointBinding
    {
        public string PropertyName { get; set; }
    }

    public partial class BarSeries
    {
        public PropertyNameDataPointBinding CategoryBinding
        {
            get => new PropertyNameDataPointBinding { PropertyName = CategoryPath };
            set
            {
                CategoryPath = value?.PropertyName;
                Owner?.DataChanged();
            }
        }

        public PropertyNameDataPointBinding ValueBinding
        {
            get => new PropertyNameDataPointBinding { PropertyName = ValuePath };
            set
            {
                ValuePath = value?.PropertyName;
                Owner?.DataChanged();
            }
        }
    }


    /// <summary>A line through the series' points, drawn with Stroke.</summary>
    public partial class LineSeries : CartesianSeries
    {
        private PropertyNameDataPointBinding categoryBinding;
        private PropertyNameDataPointBinding valueBinding;
        private Brush stroke;

        public PropertyNameDataPointBinding CategoryBinding
        {
            get => categoryBinding;
            set
            {
                categoryBinding = value;
                Owner?.DataChanged();
            }
        }

        public PropertyNameDataPointBinding ValueBinding
        {
            get => valueBinding;
            set
            {
                valueBinding = value;
                Owner?.DataChanged();
            }
        }

        public Brush Stroke
        {
            get => stroke;
            set
            {
                stroke = value;
                Owner?.DataChanged();
            }
        }

        /// <summary>The points in order; null where an item is null or has no category or numeric value.</summary>
        internal IEnumerable<(object Category, double Value)?> Points()
        {
            foreach (object point in ItemsSource ?? Array.Empty<object>())
            {
                object category = ChartSeriesDescriptor.GetPath(point, categoryBinding?.PropertyName);
                object value = ChartSeriesDescriptor.GetPath(point, valueBinding?.PropertyName);
                if (point != null && category != null && value is IConvertible convertible)
                    yield return (category, convertible.ToDouble(CultureInfo.CurrentCulture));
                else
                    yield return null;
            }
        }
    }

    /// <summary>A line that keeps each value until the next point, then steps to the next value.</summary>
    public partial class StepLineSeries : LineSeries
    {
    }

    /// <summary>A horizontal axis of time, MaximumTicks labels in LabelFormat.</summary>
    public partial class DateTimeContinuousAxis : CartesianAxis
    {
        private string labelFormat;
        private AxisPlotMode plotMode;
        private int maximumTicks = 5;

        public int MaximumTicks
        {
            get => maximumTicks;
            set
            {
                maximumTicks = value;
                Owner?.DataChanged();
            }
        }

        public string LabelFormat
        {
            get => labelFormat;
            set
            {
                labelFormat = value;
                Owner?.DataChanged();
            }
        }

        public AxisPlotMode PlotMode
        {
            get => plotMode;
            set
            {
                plotMode = value;
                Owner?.DataChanged();
            }
        }
    }
}
