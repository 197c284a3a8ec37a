using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolvoZo.GUILibrary
{
    /// <summary>
    /// Interaction logic for RangeBar.xaml
    /// </summary>
    public partial class RangeBar : UserControl
    {
        #region Dependency Propertoes

        //returns the minimum pixle in this range
        public double Start
        {
            get { return (double)GetValue(StartProperty); }
            set
            {
                SetValue(StartProperty, value);
            }
        }
        //returns the maximum pixle in this range
        public double End
        {
            get { return (double)GetValue(EndProperty); }
            set
            {
                SetValue(EndProperty, value);
            }
        }

        //returns the Maximum value for this range bar
        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }
        //returns the Minimum value for this range bar
        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }
        //gets or sets the brush to use to paint the range
        public Brush FillBrush
        {
            get { return (Brush)GetValue(FillBrushProperty); }
            set { SetValue(FillBrushProperty, value); }
        }

        private static DependencyProperty StartProperty;
        private static DependencyProperty EndProperty;
        private static DependencyProperty MinimumProperty;
        private static DependencyProperty MaximumProperty;
        private static DependencyProperty FillBrushProperty;
        #endregion

        /// <summary>
        /// static constructor
        /// sets up the meta data for the Dependency properties
        /// </summary>
        static RangeBar()
        {
            // Default Start 20 and End 80 against Minimum 0 and Maximum 100 fill the middle 60% of
            // the width.
            StartProperty = DependencyProperty.Register("Start", typeof(double), typeof(RangeBar), new PropertyMetadata(20.0, new PropertyChangedCallback(Changed)));
            EndProperty = DependencyProperty.Register("End", typeof(double), typeof(RangeBar), new PropertyMetadata(80.0, new PropertyChangedCallback(Changed)));
            MinimumProperty = DependencyProperty.Register("Minimum", typeof(double), typeof(RangeBar), new PropertyMetadata(0.0, new PropertyChangedCallback(Changed)));
            MaximumProperty = DependencyProperty.Register("Maximum", typeof(double), typeof(RangeBar), new PropertyMetadata(100.0, new PropertyChangedCallback(Changed)));
            FillBrushProperty = DependencyProperty.Register("FillBrush", typeof(Brush), typeof(RangeBar), new PropertyMetadata(new PropertyChangedCallback(ChangedBrush)));
        }
        private static void Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // Changes to Minimum never redraw by themselves, and a change of Maximum back to
            // exactly 100 does not redraw either.
            if (e.Property == RangeBar.StartProperty ||
                e.Property == RangeBar.EndProperty)
            {
                //if the Start or end have changed just redraw the range
                ((RangeBar)obj).Redraw();
            }
            // if the Maximum value is changing and it has changed from 100 to some other value
            // we need to redraw the range because we have adjsted from using
            // "percentages" to pixles
            else if (e.Property == RangeBar.MaximumProperty && (double)e.NewValue != 100)
            {
                ((RangeBar)obj).Redraw();
            }
        }
        private static void ChangedBrush(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            //update the resource brush
            ((RangeBar)obj).Resources["FillBrush"] = e.NewValue;
        }
        /// <summary>
        /// Instance Constructor
        /// </summary>
        public RangeBar()
        {
            InitializeComponent();
            // Registered under the same key that the XAML Fill binds with DynamicResource, so
            // swapping it in ChangedBrush repaints.
            this.Resources.Add("FillBrush", Brushes.Green);
        }
        /// <summary>
        /// Positions the filled rectangle with its left and right margins, scaling Start and End by
        /// ActualWidth over (Maximum - Minimum).
        /// </summary>
        public void Redraw()
        {
            try
            {
                // Start and End are measured from Minimum and divided by the span.
                double range = this.Maximum - this.Minimum;
                //change what we show when the Start pixle value changes
                System.Windows.Thickness margin = this.range.Margin;
                // Example: Start 20, range 100, width 200 gives a left margin of 40.
                margin.Left = (this.Start - this.Minimum) / range * this.ActualWidth;
                this.range.Margin = margin;
                //change what we show when the End pixle value changes
                margin = this.range.Margin;
                // Example: End 80, range 100, width 200 gives a right margin of 200 - 160 = 40.
                margin.Right = this.ActualWidth - ((this.End - this.Minimum) / range * this.ActualWidth);
                this.range.Margin = margin;
            }
            catch (ArgumentException)
            {
                return;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Margins are in pixels, so they must be worked out again whenever the width changes.
            this.Redraw();
        }
    }
}
