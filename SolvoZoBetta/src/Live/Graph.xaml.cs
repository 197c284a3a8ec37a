/*
 * Plots rolling time histories of one or more acoustic values as line or step-line series, one
 * fixed-length queue of floats per series. New readings arrive through Data (first series only),
 * DataList (one series per list entry, matched by position) or SetTimeHistory (a whole history
 * loaded from the core). Each one drops the oldest sample, stores labels and calls Redraw, which
 * rebuilds every chart series on the UI thread. Queues and labels are paired by index, and only
 * indices present in both are drawn. Base-class thresholds are drawn as flat lines, and the
 * overload flag is shown in the vertical axis title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Telerik.Charting;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ChartView;
using Telerik.Windows.Controls.Legend;
using SolvoZo.Betta.Data;

namespace SolvoZo.Betta.Live
{
    /// <summary>
    /// Interaction logic for Graph.xaml
    /// </summary>
    public partial class Graph : LiveDataDisplay
    {
        /// <summary>
        /// One queue per plotted series, each holding timeHistoryLength samples with the oldest
        /// first; index i pairs with labels[i].
        /// </summary>
        private List<Queue<float>> timeHistory;
        /// <summary>
        /// Samples per series and, since GetData spaces points one second apart, the span in
        /// seconds shown; default 60.
        /// </summary>
        private int timeHistoryLength = 60;
        private string[] labels;
        /// <summary>
        /// Raised by DataList or SetTimeHistory; reported through Overload and shown in the
        /// vertical axis title by Redraw.
        /// </summary>
        private bool overload;

        /// <summary>
        /// Optional label-to-brush list, matched against the label before its K is lowered to k.
        /// </summary>
        private List<Tuple<string, SolidColorBrush>> colours;
        private bool step;

        /// <summary>
        /// When false, the Loaded handler leaves the axis titles unset.
        /// </summary>
        private bool showLabels = true;

        public Graph()
        {
            this.InitializeComponent();
            NewGraph();
            if (GUILibrary.Helper.ThemeHelper.IsDarkTheme())
            {
                this.chart.Grid.YStripeBrushes.RemoveAt(0);
                this.chart.Grid.YStripeBrushes.Insert(0, new SolidColorBrush(Color.FromRgb(0, 21, 41)));
            }
        }

        /// <summary>
        /// Variant with axis titles skipped on load and the legend collapsed; the dark-theme stripe
        /// brush is not applied here.
        /// </summary>
        public Graph(bool NoTitles)
        {
            this.InitializeComponent();
            this.showLabels = !NoTitles;
            NewGraph();
            this.DontDisplayLegend();
        }

        /// <summary>
        /// Rebuilds the history at the new length, so all stored samples and labels are discarded
        /// and one zero-filled series remains.
        /// </summary>
        public void SetHistoryLength(int length)
        {
            this.timeHistoryLength = length;
            NewGraph();
        }

        private void NewGraph()
        {
            // Prefilling with zeros keeps each queue at its fixed length, so every later Dequeue
            // has an item to remove; labels start empty, so nothing is drawn until data arrives.
            this.timeHistory = new List<Queue<float>>();
            this.timeHistory.Add(new Queue<float>(new float[this.timeHistoryLength]));
            this.labels = [];
        }

        private void NewLiveDisplayBase_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.showLabels)
            {
                this.chart.HorizontalAxis.Title = SolvoZo.Squid.Languages.Language.Time;
                this.chart.VerticalAxis.Title = SolvoZo.Squid.Languages.Language.Level_dB;
            }
        }

        public void Reloaded()
        {
            this.chart.HorizontalAxis.Title = SolvoZo.Squid.Languages.Language.Time;
            this.chart.VerticalAxis.Title = SolvoZo.Squid.Languages.Language.Level_dB;
        }
        
        /// <summary>
        /// Create a new time history graph.
        /// </summary>
        /// <returns></returns>
        public override LiveDataDisplay Create()
        {
            return new Graph();
        }

        public void SetMaximum(int val)
        {
            this.yAxis.Maximum = val;
        }

        public void SetMaximum(double val)
        {
            this.yAxis.Maximum = val;
        }

        public void SetMinimum(int val)
        {
            this.yAxis.Minimum = val;

        }

        public override AcousticValue Data
        {
            get
            {
                return base.Data;
            }
            set
            {
                base.Data = value;

                // Only the first series is updated, and the label list is cut to this one name, so
                // Redraw draws just this series even if DataList created more. A null value still
                // triggers a redraw, and after Clear the sample is skipped because no queue
                // exists.
                if (value != null & this.timeHistory.Count > 0)
                {
                    this.timeHistory[0].Dequeue();
                    this.timeHistory[0].Enqueue(ValueHelper.ToSingle(value));
                    this.labels = [value.Name];
                }
                this.Redraw();           
            }
        }

        public IList<AcousticValue> DataList
        {
            set
            {
                // Resize the timeHistory list so that we can store history for all of the values that we need to store
                int diff = value.Count - this.timeHistory.Count;
                for (int i = 0; i < diff; i++)
                {
                    this.timeHistory.Add(new Queue<float>(new float[this.timeHistoryLength]));
                }

                // Labels are rebuilt to the list's size; queues beyond this count are kept but
                // unlabelled, so Redraw, which stops at labels.Length, leaves them out.
                this.labels = new string[value.Count];
                for (int i = 0; i < value.Count; i++)
                {
                    // An ArgumentOutOfRangeException raised while handling one entry is swallowed
                    // and the loop continues with the next entry.
                    try
                    {
                        if (value[i].ParameterData != null)
                        {
                            // Once set, the flag is never cleared.
                            if (value[i].ParameterData.Contains("Overload"))
                            {
                                this.overload = true;
                            }
                        }

                        this.timeHistory[i].Dequeue();
                        // NaN is stored as 0, which GetData treats as below its cut-off of 20 and
                        // leaves out of the plot.
                        if (float.IsNaN(ValueHelper.ToSingle(value[i])))
                        {
                            this.timeHistory[i].Enqueue(0.0F);
                        }
                        else
                        {
                            this.timeHistory[i].Enqueue(ValueHelper.ToSingle(value[i]));
                        }

                        this.labels[i] = value[i].Name;
                    }
                    catch (ArgumentOutOfRangeException)
                    { }
                }

                this.Redraw();
            }
        }

        public void AddColourScheme(List<Tuple<string, SolidColorBrush>> colours)
        {
            this.colours = colours;
        }

        public override bool Overload => this.overload;

        /// <summary>
        /// Replaces the first series with the core's recent history of the given type and labels it
        /// with the type name.
        /// </summary>
        public override void SetTimeHistory(int instrument, string type, Core core)
        {
            float[] dat = core.GetRecentTimeHistory(instrument, type, this.timeHistoryLength);

            for (int i = 0; i < dat.Length; i++)
            {
                // Values at or above the overload indicator carry the flag in the value itself:
                // the remainder after division by the indicator, rounded to one decimal, is the
                // level. For an indicator V, a stored V + 85.34 becomes 85.3 and raises the
                // overload flag.
                if (dat[i] >= Extra.Converter.OVERLOAD_INDICATOR_VALUE)
                {
                    dat[i] = Convert.ToSingle(Math.Round(dat[i] % Extra.Converter.OVERLOAD_INDICATOR_VALUE, 1));
                    this.overload = true;
                }
            }

            // After Clear the list is empty, so the history is added as the first queue instead of
            // replacing one; its length is whatever the core returned.
            if (this.timeHistory.Count == 0)
            {
                this.timeHistory.Add(new Queue<float>(dat));
            }
            else
            {
                this.timeHistory[0] = new Queue<float>(dat);
            }
            this.labels = [type];
            this.Redraw();
        }

        /// <summary>
        /// Only sets the series kind for later redraws; the x axis plot mode switches to OnTicks
        /// whichever value is passed.
        /// </summary>
        public void Step(bool step)
        {
            this.step = step;
            this.xAxis.PlotMode = AxisPlotMode.OnTicks;
        }

        /// <summary>
        /// Removes every queue; Data then stops updating until DataList or SetTimeHistory adds one,
        /// or SetHistoryLength restores a single zero-filled queue.
        /// </summary>
        public void Clear()
        {
            this.timeHistory.Clear();
        }

        public LegendItemCollection GetLegend()
        {
            return this.chart.LegendItems;
        }

        public void DontDisplayLegend()
        {
            this.leg.MaxWidth = 0;
            this.leg.MinWidth = 0;
            this.leg.Width = 0;
        }

        private void Redraw()
        {
            // Setters may run off the UI thread, so Redraw re-enters itself synchronously through
            // the dispatcher and changes the chart only on the control's thread.
            if (!this.CheckAccess())
            {
                this.Dispatcher.Invoke(this.Redraw);
                return;
            }

            chart.Zoom = new Size(1, 1);

            this.chart.Series.Clear();

            // Queues are copied to arrays, so each series source is a snapshot unaffected by later
            // Enqueue calls.
            var hists = new List<float[]>();
            foreach (Queue<float> history in this.timeHistory)
            {
                hists.Add(history.ToArray());
            }

            string yTitle = "";

            if (this.step)
            {
                for (int i = 0; i < hists.Count && i < this.labels.Length; i++)
                {
                    var series = new StepLineSeries
                    {
                        LegendSettings = new SeriesLegendSettings { Title = this.labels[i].Replace("K", "k") },
                        CategoryBinding = new PropertyNameDataPointBinding { PropertyName = "Date" },
                        ValueBinding = new PropertyNameDataPointBinding { PropertyName = "Value" },
                        ItemsSource = this.GetData(hists[i])
                    };

                    // The stroke comes from the first colour entry whose name equals the raw
                    // label; with no match the series keeps its default stroke.
                    if (this.colours != null)
                    {
                        for (int j = 0; j < this.colours.Count; j++)
                        {
                            if (this.colours[j].Item1 == this.labels[i])
                            {
                                series.Stroke = this.colours[j].Item2;
                                break;
                            }
                        }
                    }
                    this.chart.Series.Add(series);

                    var l = new LegendItem
                    {
                        Title = this.labels[i]
                    };
                    this.chart.LegendItems.Add(l);
                }
            }
            else
            {
                for (int i = 0; i < hists.Count && i < this.labels.Length; i++)
                {
                    var series = new LineSeries
                    {
                        LegendSettings = new SeriesLegendSettings { Title = this.labels[i].Replace("K", "k") },
                        CategoryBinding = new PropertyNameDataPointBinding { PropertyName = "Date" },
                        ValueBinding = new PropertyNameDataPointBinding { PropertyName = "Value" },
                        ItemsSource = this.GetData(hists[i])
                    };

                    if (this.colours != null)
                    {
                        for (int j = 0; j < this.colours.Count; j++)
                        {
                            if (this.colours[j].Item1 == this.labels[i])
                            {
                                series.Stroke = this.colours[j].Item2;
                                break;
                            }
                        }
                    }

                    this.chart.Series.Add(series);

                    var l = new LegendItem();
                    l.Title = this.labels[i];
                    this.chart.LegendItems.Add(l);
                }
            }
            
            // Thresholds stay at -1 until ShowThresholds gets two nonzero values; each is then
            // drawn as a flat line of timeHistoryLength points in the base class's low and high
            // colours.
            if (this.threshold1 > -1 && this.threshold2 > -1)
            {
                float[] dat = new float[this.timeHistoryLength];

                for (int i = 0; i < dat.Length; i++)
                {
                    dat[i] = this.threshold1;
                }

                LineSeries series = new LineSeries
                {
                    CategoryBinding = new PropertyNameDataPointBinding { PropertyName = "Date" },
                    ValueBinding = new PropertyNameDataPointBinding { PropertyName = "Value" },
                    ItemsSource = this.GetData(dat), Stroke = new SolidColorBrush(Color.FromRgb(THRESHOLD_COLOUR_LOW[0], THRESHOLD_COLOUR_LOW[1], THRESHOLD_COLOUR_LOW[2]))
                };
                this.chart.Series.Add(series);

                dat = new float[this.timeHistoryLength];

                for (int i = 0; i < dat.Length; i++)
                {
                    dat[i] = this.threshold2;
                }

                series = new LineSeries
                {
                    CategoryBinding = new PropertyNameDataPointBinding { PropertyName = "Date" },
                    ValueBinding = new PropertyNameDataPointBinding { PropertyName = "Value" },
                    ItemsSource = this.GetData(dat), Stroke = new SolidColorBrush(Color.FromRgb(THRESHOLD_COLOUR_HIGH[0], THRESHOLD_COLOUR_HIGH[1], THRESHOLD_COLOUR_HIGH[2]))
                };
                this.chart.Series.Add(series);
            }

            // Because yTitle starts empty, every redraw replaces the vertical axis title,
            // including the Level_dB title set on load, with either nothing or the overload text.
            if (this.Overload)
            {
                yTitle += SolvoZo.Squid.Languages.Language.Overload;
            }
            this.chart.VerticalAxis.Title = yTitle;
        }

        /// <summary>
        /// Maps samples to timestamps one second apart, ending one second before now: for 60
        /// samples the first is at now minus 60 s and the last at now minus 1 s. Samples of 20 or
        /// less, including the zero fill, leave their slot null.
        /// </summary>
        private GUILibrary.DateValuePoint[] GetData(float[] data)
        {
            DateTime startDate = DateTime.Now.AddSeconds(-data.Length);
            GUILibrary.DateValuePoint[] toReturn = new GUILibrary.DateValuePoint[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] > 20)
                {
                    toReturn[i] = new GUILibrary.DateValuePoint(startDate.AddSeconds(i), data[i]);
                }
            }

            return toReturn;
        }
    }
}
