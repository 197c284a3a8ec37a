// Stand-in for Telerik UI for WPF (see README.md): horizontal pan and zoom of a chart's line
// series (mouse wheel and left-button drag, with a ChartPanAndZoomBehavior), the visible time
// range, the data at a point, and the line series' styled properties.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Charting;
using Telerik.Windows.Controls.ChartView;

namespace Telerik.Charting
{
    public enum AxisLabelFitMode
    {
        None,
        MultiLine,
        Rotate
    }

    public struct ValueRange<T>
    {
        public ValueRange(T minimum, T maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        public T Minimum { get; }

        public T Maximum { get; }
    }

    /// <summary>The horizontal data value (FirstValue) at a point.</summary>
    public class DataTuple
    {
        public object FirstValue { get; set; }
    }
}

namespace Telerik.Windows.Controls
{
    public partial class RadCartesianChart
    {
        /// <summary>Where the line series were last drawn: the plot area, its inset, and the visible horizontal range.</summary>
        private (Rect Plot, double Inset, double First, double Span, bool ByTime) lineFrame;
        private double pan;
        private Point? dragFrom;

        public ObservableCollection<ChartBehavior> Behaviors { get; } = new ObservableCollection<ChartBehavior>();

        /// <summary>Raised after the wheel has changed Zoom.</summary>
        public event EventHandler<ChartZoomChangedEventArgs> ZoomChanged;

        /// <summary>The visible range of the line series' horizontal axis, as last drawn.</summary>
        internal (double First, double Span) VisibleRange => (lineFrame.First, lineFrame.Span);

        /// <summary>The horizontal value (a DateTime on a time axis) at a point of the chart.</summary>
        public DataTuple ConvertPointToData(Point point)
        {
            (Rect plot, double inset, double first, double span, bool byTime) = lineFrame;
            double position = first + (point.X - plot.Left - inset) / Math.Max(1, plot.Width - 2 * inset) * span;
            return new DataTuple
            {
                FirstValue = byTime ? new DateTime((long)Math.Clamp(position, DateTime.MinValue.Ticks, DateTime.MaxValue.Ticks)) : position,
            };
        }

        /// <summary>The part of the data's range (first, span) that the zoom and pan leave in view.</summary>
        private (double First, double Span) VisibleWindow(double first, double span)
        {
            double zoom = Math.Max(1, Zoom.Width);
            pan = Math.Clamp(pan, 0, 1 - 1 / zoom);
            return (first + pan * span, span / zoom);
        }

        private ChartPanAndZoomBehavior Horizontal(Func<ChartPanAndZoomBehavior, ChartPanZoomMode> mode) =>
            Behaviors.OfType<ChartPanAndZoomBehavior>().FirstOrDefault(b => mode(b) == ChartPanZoomMode.Horizontal || mode(b) == ChartPanZoomMode.Both);

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (Horizontal(b => b.ZoomMode) == null || e.Delta == 0)
                return;
            Zoom = new Size(Math.Clamp(Zoom.Width * (e.Delta > 0 ? 1.25 : 0.8), 1, 1000), Zoom.Height);
            InvalidateVisual();
            ZoomChanged?.Invoke(this, new ChartZoomChangedEventArgs());
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (Horizontal(b => b.PanMode) != null && Zoom.Width > 1)
                dragFrom = e.GetPosition(this);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragFrom == null || e.LeftButton != MouseButtonState.Pressed)
            {
                dragFrom = null;
                return;
            }
            Point at = e.GetPosition(this);
            // Dragging right brings earlier data into view.
            pan -= (at.X - dragFrom.Value.X) / Math.Max(1, lineFrame.Plot.Width) / Math.Max(1, Zoom.Width);
            dragFrom = at;
            InvalidateVisual();
        }
    }
}

namespace Telerik.Windows.Controls.ChartView
{
    public enum ChartPanZoomMode
    {
        None,
        Horizontal,
        Vertical,
        Both
    }

    public abstract class ChartBehavior : DependencyObject
    {
    }

    /// <summary>Lets the wheel zoom and a drag pan the chart's line series along the directions its modes name.</summary>
    public class ChartPanAndZoomBehavior : ChartBehavior
    {
        public ChartPanZoomMode ZoomMode { get; set; } = ChartPanZoomMode.Both;

        public ChartPanZoomMode PanMode { get; set; } = ChartPanZoomMode.Both;
    }

    public class ChartZoomChangedEventArgs : EventArgs
    {
    }

    /// <summary>What the legend says of a series.</summary>
    public partial class SeriesLegendSettings : DependencyObject
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(SeriesLegendSettings));

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }
    }

    public partial class LineSeries
    {
        public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
            nameof(StrokeThickness), typeof(double), typeof(LineSeries),
            new PropertyMetadata(2.0, (d, e) => ((LineSeries)d).Owner?.DataChanged()));
        public static readonly DependencyProperty LegendSettingsProperty = DependencyProperty.Register(
            nameof(LegendSettings), typeof(SeriesLegendSettings), typeof(LineSeries));

        public double StrokeThickness
        {
            get => (double)GetValue(StrokeThicknessProperty);
            set => SetValue(StrokeThicknessProperty, value);
        }

        public SeriesLegendSettings LegendSettings
        {
            get => (SeriesLegendSettings)GetValue(LegendSettingsProperty);
            set => SetValue(LegendSettingsProperty, value);
        }
    }

    public partial class DateTimeContinuousAxis
    {
        /// <summary>Kept for the callers: the stand-in draws MaximumTicks labels, which fit without rotating.</summary>
        public AxisLabelFitMode LabelFitMode { get; set; }

        /// <summary>The time range in view, as the chart last drew it.</summary>
        public ValueRange<DateTime> ActualVisibleRange
        {
            get
            {
                (double first, double span) = Owner?.VisibleRange ?? default;
                return new ValueRange<DateTime>(new DateTime((long)first), new DateTime((long)(first + span)));
            }
        }
    }
}
