// Stand-in for Telerik UI for WPF (see README.md): a radial gauge, a dial from 0 to 100 with the
// needles that point at their values.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    /// <summary>Shows its scale, given as content.</summary>
    public partial class RadRadialGauge : ContentControl
    {
    }

    /// <summary>
    /// A dial over 240 degrees, ticked and labelled every 10 from 0 to 100, with each needle of
    /// Indicators pointing at its value (kept on the dial). Ranges are kept for the callers:
    /// without a start and end value a range covers no part of the dial.
    /// </summary>
    public partial class RadialScale : Control
    {
        private const double Min = 0;
        private const double Max = 100;
        private const double Step = 10;

        public RadialScale()
        {
            Ranges.CollectionChanged += (s, e) => InvalidateVisual();
            Indicators.CollectionChanged += Indicators_CollectionChanged;
        }

        public ObservableCollection<GaugeRange> Ranges { get; } = new ObservableCollection<GaugeRange>();

        public ObservableCollection<Needle> Indicators { get; } = new ObservableCollection<Needle>();

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            double radius = Math.Min(ActualWidth, ActualHeight) / 2 - 4;
            if (radius < 10)
                return;
            Point centre = new Point(ActualWidth / 2, ActualHeight / 2);
            Point At(double value, double distance)
            {
                // 0 lies at the lower left, 100 at the lower right, going clockwise over the top.
                double angle = (150 + 240 * (Math.Clamp(value, Min, Max) - Min) / (Max - Min)) * Math.PI / 180;
                return new Point(centre.X + distance * Math.Cos(angle), centre.Y + distance * Math.Sin(angle));
            }

            Brush foreground = Foreground ?? Brushes.Black;
            Pen pen = new Pen(foreground, 1);
            StreamGeometry arc = new StreamGeometry();
            using (StreamGeometryContext context = arc.Open())
            {
                context.BeginFigure(At(Min, radius), false, false);
                context.ArcTo(At(Max, radius), new Size(radius, radius), 0, true, SweepDirection.Clockwise, true, false);
            }
            dc.DrawGeometry(null, pen, arc);

            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            for (double value = Min; value <= Max; value += Step)
            {
                dc.DrawLine(pen, At(value, radius), At(value, radius * 0.9));
                FormattedText label = new FormattedText(value.ToString(CultureInfo.CurrentCulture), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), FontSize, foreground, pixelsPerDip);
                Point at = At(value, radius * 0.9 - Math.Max(label.Width, label.Height));
                dc.DrawText(label, new Point(at.X - label.Width / 2, at.Y - label.Height / 2));
            }

            foreach (Needle needle in Indicators)
            {
                Brush brush = needle.Background ?? foreground;
                dc.DrawLine(new Pen(brush, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, centre, At(needle.Value, radius * 0.85));
                dc.DrawEllipse(brush, null, centre, 5, 5);
            }
        }

        private void Indicators_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (Needle needle in e.OldItems ?? Array.Empty<Needle>())
                needle.Scale = null;
            foreach (Needle needle in e.NewItems ?? Array.Empty<Needle>())
                needle.Scale = this;
            InvalidateVisual();
        }
    }

    /// <summary>A coloured band of a scale.</summary>
    public partial class GaugeRange : Control
    {
    }

    /// <summary>Points at Value on the scale that holds it.</summary>
    public partial class Needle : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double), typeof(Needle),
            new PropertyMetadata(0.0, (d, e) => ((Needle)d).Scale?.InvalidateVisual()));

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        internal RadialScale Scale { get; set; }
    }
}
