using SolvoZo.GUILibrary.Helper;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Telerik.Windows.Controls.ChartView;
using SolvoZo.Betta.Data;

namespace SolvoZo.Betta.Live
{
    /// <summary>
    /// Interaction logic for Bar.xaml
    /// </summary>
    public partial class Bar : LiveDataDisplay
    {
        private List<AcousticValue> data;

        public Bar()
        {
            this.InitializeComponent();
            // Starts empty, so until SetAllData is called the Data setter finds no match and the
            // chart draws no bars.
            this.data = [];
            if (ThemeHelper.IsDarkTheme())
            {
                // Only the first stripe brush is swapped for the dark theme; the second stripe
                // keeps its light colour from the XAML.
                this.chart.Grid.YStripeBrushes.RemoveAt(0);
                this.chart.Grid.YStripeBrushes.Insert(0, new SolidColorBrush(Color.FromRgb(0, 21, 41)));
            }
        }

        public override AcousticValue Data
        {
            get => base.Data;
            set
            {
                base.Data = value;

                // A value replaces the stored band with the same Name in its place, so the bars
                // keep their order. A name not already stored is ignored, so only bands given to
                // SetAllData are shown.
                if (value != null)
                {
                    AcousticValue toRemove = null;
                    foreach (var tval in this.data)
                    {
                        if (tval.Name == value.Name)
                        {
                            toRemove = tval;
                            break;
                        }
                    }

                    if (toRemove != null)
                    {
                        this.data[this.data.IndexOf(toRemove)] = value;
                    }
                }

                // Invoke blocks the calling thread until the chart is rebuilt on the UI thread,
                // and it runs even when value is null, redrawing from the stored list.
                this.Dispatcher.Invoke(() =>
                {
                    this.chart.Series.Clear();

                    var dat = new FreqData[this.data.Count];
                    for (int i = 0; i < this.data.Count; i++)
                    {
                        // The "K" becomes "k" and the "Hz3" suffix is stripped, so a name such as
                        // "1KHz3" shows as "1k".
                        dat[i] = new FreqData { Band = this.data[i].Name.Replace("K", "k").Replace("Hz3", ""), Value = ValueHelper.ToSingle(this.data[i]) };
                    }

                    var series = new BarSeries
                    {
                        CategoryBinding = new PropertyNameDataPointBinding { PropertyName = "Band" },
                        ValueBinding = new PropertyNameDataPointBinding { PropertyName = "Value" },
                        Foreground = Brushes.DarkBlue, ItemsSource = dat
                    };

                    this.chart.Series.Add(series);
                });
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.chart.HorizontalAxis.Title = SolvoZo.Goldfish.Languages.Language.Frequency_Hz;
            this.chart.VerticalAxis.Title = SolvoZo.Squid.Languages.Language.Level_dB;
        }

        /// <summary>
        /// Store the supplied acoustic data that belong to the third-octave bands, so that they are shown in the bar chart.
        /// </summary>
        /// <param name="iList"></param>
        public void SetAllData(IList<AcousticValue> iList)
        {
            // Replaces the whole set; only names ending in "Hz3" are kept, in the order given.
            this.data = [];
            foreach (var av in iList)
            {
                if (av.Name.EndsWith("Hz3"))
                {
                    this.data.Add(av);
                }
            }
        }

        /// <summary>
        /// Create a new bar chart display.
        /// </summary>
        public override LiveDataDisplay Create()
        {
            return new Bar();
        }

        public class FreqData
        {
            public string Band { get; set; }
            public float Value { get; set; }
        }
    }
}
