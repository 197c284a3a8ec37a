/*
 * A WPF user control that wraps a Telerik cartesian chart, a bar-series provider, a legend, two
 * axes and a no-data text. Callers configure it through mostly write-only properties that pass
 * values straight to the named XAML parts, and they feed bars by assigning an item collection to
 * Data. Legend placement is recomputed by ChangeLegendPosition whenever LegendPosition or
 * ShowLegend is set, and again on Loaded. It moves the legend and the chart between cells of a
 * three-by-three layout grid. Destroy tears down the data and nulls the named parts, so the
 * control is unusable afterwards.
 */
using SolvoZo.GUILibrary.Helper;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ChartView;
using Telerik.Windows.Controls.Legend;

namespace SolvoZo.GUILibrary.Graphs {
    public partial class BarGraph : UserControl {
        #region variables

        #region Colors

        /// <summary>
        /// The octave and third-octave palettes differ only in the Z colour; the A and C colours
        /// are the same in both sets.
        /// </summary>
        private static readonly Color OctaveBarColor_Z = Colors.CornflowerBlue;
        private static readonly Color OctaveBarColor_A = Colors.SandyBrown;
        private static readonly Color OctaveBarColor_C = Colors.Plum;
        private static readonly Color ThirdOctaveBarColor_Z = Colors.LimeGreen;
        private static readonly Color ThirdOctaveBarColor_A = Colors.SandyBrown;
        private static readonly Color ThirdOctaveBarColor_C = Colors.Plum;
        private static readonly Color NRBarColor = Colors.LightSkyBlue;
        private static readonly Color NCBarColor = Colors.LightSkyBlue;
        private static readonly Color CompareBarColor_A = Colors.CornflowerBlue;
        private static readonly Color CompareBarColor_B = Colors.Firebrick;
        private static readonly Color BarStrokeColor = Colors.DimGray;
        private static readonly Color BarStrokeColor_Highest = Colors.OrangeRed;
        private static readonly Color BarStrokeColor_Tone = Colors.DodgerBlue;
        /// <summary>
        /// These brushes are static, so one brush object is shared by every BarGraph instance
        /// rather than created per chart.
        /// </summary>
        public static readonly Brush BarStroke = new SolidColorBrush(BarStrokeColor);
        public static readonly Brush BarStroke_Highest = new SolidColorBrush(BarStrokeColor_Highest);
        public static readonly Brush BarStroke_Tone = new SolidColorBrush(BarStrokeColor_Tone);
        /// <summary>
        /// The angle argument of 0 gives a left-to-right gradient. It is solid highest-colour up to
        /// 0.3, blends to the tone colour by 0.7, and is solid tone colour after that, so one
        /// stroke can mark a bar that is both highest and tone.
        /// </summary>
        public static readonly Brush BarStroke_Tone_Highest = new LinearGradientBrush(new GradientStopCollection {
            new GradientStop {
                Color = BarStrokeColor_Highest,
                Offset = 0.3
            },
            new GradientStop {
                Color = BarStrokeColor_Tone,
                Offset = 0.7
            }
    }, 0);

        public static readonly Brush OctaveBarBrush_Z = new SolidColorBrush(OctaveBarColor_Z);
        public static readonly Brush OctaveBarBrush_A = new SolidColorBrush(OctaveBarColor_A);
        public static readonly Brush OctaveBarBrush_C = new SolidColorBrush(OctaveBarColor_C);
        public static readonly Brush ThirdOctaveBarBrush_Z = new SolidColorBrush(ThirdOctaveBarColor_Z);
        public static readonly Brush ThirdOctaveBarBrush_A = new SolidColorBrush(ThirdOctaveBarColor_A);
        public static readonly Brush ThirdOctaveBarBrush_C = new SolidColorBrush(ThirdOctaveBarColor_C);
        public static readonly Brush NRBarBrush = new SolidColorBrush(NRBarColor);
        public static readonly Brush NCBarBrush = new SolidColorBrush(NCBarColor);
        public static readonly Brush CompareBarBrush_A = new SolidColorBrush(CompareBarColor_A);
        public static readonly Brush CompareBarBrush_B = new SolidColorBrush(CompareBarColor_B);
        /// <summary>
        /// This is the framework's shared black brush, not a new instance.
        /// </summary>
        public static readonly SolidColorBrush LegendMarkerStroke = Brushes.Black;
        /// <summary>
        /// The legend brushes are separate instances built from the same colours as the bar
        /// brushes, so legend markers match their bars without sharing the brush objects.
        /// </summary>
        public static readonly Brush OctaveLegendBrush_Z = new SolidColorBrush(OctaveBarColor_Z);
        public static readonly Brush OctaveLegendBrush_A = new SolidColorBrush(OctaveBarColor_A);
        public static readonly Brush OctaveLegendBrush_C = new SolidColorBrush(OctaveBarColor_C);
        public static readonly Brush ThirdOctaveLegendBrush_Z = new SolidColorBrush(ThirdOctaveBarColor_Z);
        public static readonly Brush ThirdOctaveLegendBrush_A = new SolidColorBrush(ThirdOctaveBarColor_A);
        public static readonly Brush ThirdOctaveLegendBrush_C = new SolidColorBrush(ThirdOctaveBarColor_C);
        public static readonly Brush NRLegendBrush = new SolidColorBrush(NRBarColor);
        public static readonly Brush NCLegendBrush = new SolidColorBrush(NRBarColor);
        public static readonly Brush CompareLegendBrush_A = new SolidColorBrush(CompareBarColor_A);
        public static readonly Brush CompareLegendBrush_B = new SolidColorBrush(CompareBarColor_B);

        #endregion Colors

        /// <summary>
        /// ChangeLegendPosition sets this to Horizontal for Top and Bottom and to Vertical in every
        /// other case. The default is Vertical.
        /// </summary>
        internal static readonly DependencyProperty LegendOrientationProperty =
            DependencyProperty.Register("LegendOrientation", typeof(Orientation),
            typeof(BarGraph), new FrameworkPropertyMetadata(Orientation.Vertical));

        internal Orientation LegendOrientation {
            get { return (Orientation)GetValue(LegendOrientationProperty); }
            set { SetValue(LegendOrientationProperty, value); }
        }

        #endregion variables

        #region Properties
        /// <summary>
        /// None collapses the legend even when ShowLegend is true.
        /// </summary>
        public enum LegendPositionEnum {
            None = 0,
            Right = 1,
            Left = 2,
            Top = 3,
            Bottom = 4
        }

        /// <summary>
        /// Like most of the setters below, this has no backing field, so the value cannot be read
        /// back from the control.
        /// </summary>
        public string XAxisTitle {
            set { axisHor.Title = value; }
        }

        public string YAxisTitle {
            set { axisVert.Title = value; }
        }

        public string NoDataText {
            set { this.txtNoData.Text = value; }
        }

        public DataTemplate LabelTemplate {
            set { axisHor.LabelTemplate = value; }
        }

        /// <summary>
        /// The series provider builds the chart series from these items. This is the same
        /// collection instance that Destroy later empties.
        /// </summary>
        public ObservableCollection<NameValueTypeSeriesItem> Data {
            set {
                seriesProvider.Source = value;
            }
        }

        private LegendPositionEnum _legendPosition;
        /// <summary>
        /// The setter relays out at once, using the current ShowLegend. Both fields default to None
        /// and false, so the legend starts collapsed.
        /// </summary>
        public LegendPositionEnum LegendPosition {
            private get { return _legendPosition; }
            set {
                _legendPosition = value;
                this.ChangeLegendPosition(LegendPosition, ShowLegend);
            }
        }

        private bool _showLegend;
        public bool ShowLegend {
            private get { return _showLegend; }
            set {
                _showLegend = value;
                this.ChangeLegendPosition(LegendPosition, ShowLegend);
            }
        }

        /// <summary>
        /// Series already on the chart count first. Otherwise the source is counted only if it
        /// implements ICollection. For example, an ObservableCollection with two items whose series
        /// are not generated yet gives true, while a source that is only an IEnumerable gives
        /// false.
        /// </summary>
        public bool HasData {
            get {
                if (graph.Series.Count > 0)
                    return true;

                if (seriesProvider.Source != null) {
                    ICollection dataCollection = seriesProvider.Source as ICollection;
                    if (dataCollection != null)
                        return dataCollection.Count > 0;
                }
                return false;
            }
        }

        /// <summary>
        /// The constructor assigns a fresh collection, so callers get that live collection and can
        /// add items to it directly.
        /// </summary>
        public LegendItemCollection Legend {
            get { return legend.Items; }
        }

        public PresenterCollection<CartesianChartAnnotation> Annotations {
            get { return graph.Annotations; }
        }

        /// <summary>
        /// Maximum and Minimum read and write the vertical axis range, so bars outside it are
        /// clipped by the axis.
        /// </summary>
        public double Maximum {
            get { return axisVert.Maximum; }
            set { axisVert.Maximum = value; }
        }

        public double Minimum {
            get { return axisVert.Minimum; }
            set { axisVert.Minimum = value; }
        }

        public double MajorStep {
            set { axisVert.MajorStep = value; }
        }

        public double BarGapLength {
            set { axisHor.GapLength = value; }
        }

        public double AxisFontSize {
            set {
                axisHor.FontSize = value;
                axisVert.FontSize = value;
            }
        }

        public double LabelAngle {
            set { axisHor.LabelRotationAngle = value; }
        }

        public RadCartesianChart Chart {
            get { return graph; }
        }
        #endregion Properties

        public BarGraph() {
            InitializeComponent();

            // In the dark theme, the first Y stripe brush is replaced with a dark one. RemoveAt(0)
            // requires the stripe collection defined in XAML to hold at least one brush, otherwise
            // it throws.
            if (ThemeHelper.IsDarkTheme()) {
                this.Chart.Grid.YStripeBrushes.RemoveAt(0);
                this.Chart.Grid.YStripeBrushes.Insert(0, new SolidColorBrush(Color.FromArgb(255, 0, 21, 41)));
            }

            // This runs after InitializeComponent, because the legend part only exists once the
            // XAML is loaded.
            legend.Items = new LegendItemCollection();
        }
        #region User Methods
        /// <summary>
        /// This reapplies the stored position so the layout is set even if neither legend property
        /// was ever assigned.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            this.ChangeLegendPosition(LegendPosition, ShowLegend);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e) {
        }

        //Used when the Control should be displayed in its minimum size (e.g. when used in a Grid)
        public void CollapseDecoration() {
            axisHor.Visibility = Visibility.Collapsed;
            axisVert.Visibility = Visibility.Collapsed;
            chartGrid.Visibility = Visibility.Collapsed;
        }

        //Opposite to CollapseDecoration
        public void ShowDecoration() {
            axisHor.Visibility = Visibility.Visible;
            axisVert.Visibility = Visibility.Visible;
            chartGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The teardown order is: each item's point list is cleared and then nulled, the items are
        /// removed, and then the provider is emptied and dropped. After this, any member that
        /// touches the nulled parts, or a second Destroy call, throws a NullReferenceException.
        /// </summary>
        public void Destroy() {
            ObservableCollection<NameValueTypeSeriesItem> data = seriesProvider.Source as ObservableCollection<NameValueTypeSeriesItem>;
            if (data != null) {
                foreach (NameValueTypeSeriesItem item in data) {
                    item.DataPoints.Clear();
                    item.DataPoints = null;
                }
                data.Clear();
            }
            seriesProvider.SeriesDescriptors.Clear();
            seriesProvider.Source = null;
            seriesProvider = null;
            legend.Items.Clear();
            graph.Annotations.Clear();
            axisHor = null;
            axisVert = null;
            legend = null;
            graph = null;
        }
        #endregion User Methods

        #region Event Handler Methods


        //Change the position/visibility of the legend: There are two block-positions (hor/ver), that can be used to place the legend.
        private void ChangeLegendPosition(LegendPositionEnum pos, bool showLegend) {
            // Visibility is set first from showLegend; the None case below overrides it to
            // collapsed.
            if (showLegend) {
                this.legend.Visibility = Visibility.Visible;
            } else {
                this.legend.Visibility = Visibility.Collapsed;
            }

            // The layout grid has row and column indices 0 to 2. Each case gives the legend one
            // side strip and the chart the rest. An enum value that matches no case changes only
            // visibility and leaves the placement as it was.
            switch (pos) {
                // The legend is parked in a single cell and hidden, and the chart fills all nine
                // cells.
                case LegendPositionEnum.None: {
                        this.legend.Visibility = Visibility.Collapsed;
                        this.LegendOrientation = Orientation.Vertical;
                        Grid.SetRow(legend, 1);
                        Grid.SetRowSpan(legend, 1);
                        Grid.SetColumn(legend, 2);
                        Grid.SetColumnSpan(legend, 1);
                        Grid.SetRow(graph, 0);
                        Grid.SetRowSpan(graph, 3);
                        Grid.SetColumn(graph, 0);
                        Grid.SetColumnSpan(graph, 3);
                        break;
                    }

                // The legend takes column 2 across all three rows, and the chart gets columns 0
                // and 1.
                case LegendPositionEnum.Right: {
                        this.LegendOrientation = Orientation.Vertical;
                        Grid.SetRow(legend, 0);
                        Grid.SetRowSpan(legend, 3);
                        Grid.SetColumn(legend, 2);
                        Grid.SetColumnSpan(legend, 1);
                        Grid.SetRow(graph, 0);
                        Grid.SetRowSpan(graph, 3);
                        Grid.SetColumn(graph, 0);
                        Grid.SetColumnSpan(graph, 2);
                        break;
                    }

                // This mirrors Right: the legend is in column 0, and the chart spans columns 1 and
                // 2.
                case LegendPositionEnum.Left: {
                        this.LegendOrientation = Orientation.Vertical;
                        Grid.SetRow(legend, 0);
                        Grid.SetRowSpan(legend, 3);
                        Grid.SetColumn(legend, 0);
                        Grid.SetColumnSpan(legend, 1);
                        Grid.SetRow(graph, 0);
                        Grid.SetRowSpan(graph, 3);
                        Grid.SetColumn(graph, 1);
                        Grid.SetColumnSpan(graph, 2);
                        break;
                    }

                // The legend takes row 0 across all three columns, and the chart gets rows 1 and
                // 2.
                case LegendPositionEnum.Top: {
                        this.LegendOrientation = Orientation.Horizontal;
                        Grid.SetRow(legend, 0);
                        Grid.SetRowSpan(legend, 1);
                        Grid.SetColumn(legend, 0);
                        Grid.SetColumnSpan(legend, 3);
                        Grid.SetRow(graph, 1);
                        Grid.SetRowSpan(graph, 2);
                        Grid.SetColumn(graph, 0);
                        Grid.SetColumnSpan(graph, 3);
                        break;
                    }

                // This mirrors Top: the legend is in row 2, and the chart spans rows 0 and 1.
                case LegendPositionEnum.Bottom: {
                        this.LegendOrientation = Orientation.Horizontal;
                        Grid.SetRow(legend, 2);
                        Grid.SetRowSpan(legend, 1);
                        Grid.SetColumn(legend, 0);
                        Grid.SetColumnSpan(legend, 3);
                        Grid.SetRow(graph, 0);
                        Grid.SetRowSpan(graph, 2);
                        Grid.SetColumn(graph, 0);
                        Grid.SetColumnSpan(graph, 3);
                        break;
                    }
            }
        }
        #endregion
    }
}
