/*
 * Shows one instrument's stored audit records for a chosen date range, as a table and a line
 * chart, with a type combo that switches between measurements and calibrations. The constructor
 * sets a default range from one year ago to today and fills in the labels. The Loaded handler
 * fills the instrument and type lists while the loading flag is set, then clears the flag and runs
 * the first Refresh. Later changes in the pickers or combos all end in Refresh, which checks the
 * dates, loads records off the UI thread, builds one line series per value and sets the axis
 * ranges. The type handler rebuilds the grid columns first, and zooming only relabels the time
 * axis.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SolvoZo.Betta.Instrument;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Helper;
using SolvoZo.Localisation;
using Telerik.Windows.Controls.ChartView;

namespace SolvoZo.Betta.GUI.Instrument
{
    public partial class AuditStoreList : UserControl
    {
        /// <summary>
        /// One-way grid converter used by the L10 and L90 columns. A float NaN is shown as "---",
        /// any other float is formatted with the binding culture, and a non-float value gives an
        /// empty string.
        /// </summary>
        public class FloatNaNConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value is float f)
                {
                    if (!float.IsNaN(f))
                        return f.ToString(culture);
                    else
                        return "---";
                }

                return string.Empty;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // The columns only display values, so writing a value back through this converter
                // throws.
                throw new NotSupportedException();
            }
        }
        private Core core;
        /// <summary>
        /// While true, Refresh returns at once. It is set during setup and while the date pickers
        /// are reset, so the change events those assignments raise don't start extra loads.
        /// </summary>
        private bool loading = true;

        public AuditStoreList(Core core)
        {
            InitializeComponent();
            this.core = core;

            // Default range: one year ago up to today, both at midnight. Refresh later stretches
            // the end date to the end of its day.
            radDatePickerStart.SelectedDate = DateTime.Now.Date.AddYears(-1);
            radDatePickerEnd.SelectedDate = DateTime.Now.Date;

            lblStartDate.Content = SolvoZo.Squid.Languages.Language.StartDate;
            lblEndDate.Content = SolvoZo.Squid.Languages.Language.EndDate;
            lblInstrument.Content = SolvoZo.Squid.Languages.Language.Instrument;
            lblType.Content = SolvoZo.Goldfish.Languages.Language.DataType;

            txtNoData.Text = SolvoZo.Goldfish.Languages.Language.GraphNotEnoughData;
            // The dark theme swaps the first Y stripe brush for a fixed solid colour at the same
            // index.
            if (ThemeHelper.IsDarkTheme())
            {
                graphAudit.Grid.YStripeBrushes.RemoveAt(0);
                graphAudit.Grid.YStripeBrushes.Insert(0, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 21, 41)));
            }
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Every selection set below raises a change handler. With the flag set, those handlers
            // reach Refresh and return at once, so nothing loads before the lists are complete.
            loading = true;

            await RefreshInstrumentList();
            
            cmbType.Items.Clear();
            cmbType.Items.Add(SolvoZo.Squid.Languages.Language.Measurement);
            cmbType.Items.Add(SolvoZo.Squid.Languages.Language.Calibration);
            // This fires cmbType_SelectionChanged, which builds the measurement columns. The
            // refresh it then triggers is stopped by the loading flag.
            cmbType.SelectedIndex = 0;
            // With two fixed entries the type combo is always enabled.
            cmbType.IsEnabled = cmbType.Items.Count > 1;

            axisHorChart.Title = SolvoZo.Squid.Languages.Language.Time;
            axisVertChart.Title = SolvoZo.Squid.Languages.Language.Level_dB;

            loading = false;

            // This is the first real load, made once both selections are in place.
            await Refresh();

            btnAnalysis.Visibility = Visibility.Collapsed;
        }

        private async Task RefreshInstrumentList()
        {
            var instruments = await AuditStore.LoadInstruments(core);
            cmbInstrument.ItemsSource = instruments;
            // An empty list leaves nothing selected, so Refresh returns early. The combo is only
            // enabled when there is more than one instrument to choose from.
            if (instruments.Count > 0)
                cmbInstrument.SelectedIndex = 0;
            cmbInstrument.IsEnabled = instruments.Count > 1;
        }

        private void mnuGridExportTable_Click(object sender, RoutedEventArgs e)
        {
            ExportHelper.ExportFromGridView(lstData);
        }

        private async void cmbInstrument_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Exceptions from loading are caught here. The busy indicator is cleared so the view
            // does not stay blocked, and the message is shown.
            try
            {
                await Refresh();
            }
            catch (Exception ex)
            {
                busy.IsBusy = false;
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Both date pickers go through the instrument handler so they share its error handling.
        /// </summary>
        private void radDatePicker1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            cmbInstrument_SelectionChanged(sender, e);
        }

        private void radDatePicker2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            cmbInstrument_SelectionChanged(sender, e);
        }

        private async Task Refresh()
        {
            // With no instrument, or during setup, there is nothing to load.
            if (loading || cmbInstrument.SelectedItem == null)
                return;

            // A cleared picker resets both dates to the default range. Its own change events are
            // muted by the flag, and then one explicit recursive call does the load.
            if (!radDatePickerStart.SelectedDate.HasValue || !radDatePickerEnd.SelectedDate.HasValue)
            {
                loading = true;

                radDatePickerStart.SelectedDate = DateTime.Now.Date.AddYears(-1);
                radDatePickerEnd.SelectedDate = DateTime.Now.Date;

                loading = false;

                await Refresh();

                return;
            }

            DateTime start = radDatePickerStart.SelectedDate.Value.Date;
            DateTime end = radDatePickerEnd.SelectedDate.Value.Date;
            // includes the day (date is always 12am)
            end = end.AddHours(23).AddMinutes(59).AddSeconds(59);

            // After the stretch, a start and end on the same day give 00:00:00 to 23:59:59. Only
            // an end before the start resets to the default range, the same way as above.
            if (end < start)
            {
                loading = true;

                radDatePickerStart.SelectedDate = DateTime.Now.Date.AddYears(-1);
                radDatePickerEnd.SelectedDate = DateTime.Now.Date;

                loading = false;

                await Refresh();

                return;
            }

            busy.IsBusy = true;

            // The selected item's text is the key passed to the AuditStore loaders.
            string instrument = cmbInstrument.SelectedItem.ToString();
            int loadType = cmbType.SelectedIndex;
            List<List<DateValuePoint>> chartData = null;
            List<string> chartSerieTitles = new List<string>();
            // Start from opposite extremes so that the first record sets both bounds.
            DateTime firstTime = DateTime.MaxValue;
            DateTime lastTime = DateTime.MinValue;

            // The old series and legend are removed before loading. If the new data is too short
            // to plot, the chart stays empty.
            graphAudit.Series.Clear();
            graphAudit.LegendItems.Clear();

            if (loadType == 0) // measurements
            {
                List<AuditStore.ASMeasurement> data = new List<AuditStore.ASMeasurement>();
                // Loading and point building run on a pool thread. The closure writes data,
                // chartData, the titles and the time bounds, which are read after the await.
                await Task.Run(async () =>
                {
                    data = await AuditStore.LoadMeasurements(core, instrument, start, end);

                    chartData = new List<List<DateValuePoint>>(3);
                    var chartLAeq = new List<DateValuePoint>();
                    var chartLCPeak = new List<DateValuePoint>();
                    var chartLAFMax = new List<DateValuePoint>();
                    foreach (var measurement in data)
                    {
                        // Each measurement adds two points with the same value, at its start and
                        // at its end, so it draws as a flat segment. For example, a record at
                        // 10:00 lasting 15 minutes with LAeq 60 adds (10:00, 60) and (10:15, 60).
                        var timeEnd = measurement.Time.ToLocalTime().Add(measurement.Duration);

                        chartLAeq.Add(new DateValuePoint(measurement.Time.ToLocalTime(), measurement.LAeq));
                        chartLAeq.Add(new DateValuePoint(timeEnd, measurement.LAeq));

                        chartLCPeak.Add(new DateValuePoint(measurement.Time.ToLocalTime(), measurement.LCPeak));
                        chartLCPeak.Add(new DateValuePoint(timeEnd, measurement.LCPeak));

                        chartLAFMax.Add(new DateValuePoint(measurement.Time.ToLocalTime(), measurement.LAFMax));
                        chartLAFMax.Add(new DateValuePoint(timeEnd, measurement.LAFMax));

                        // firstTime keeps the stored time and is converted when the range is
                        // computed. lastTime is already local.
                        if (measurement.Time < firstTime)
                            firstTime = measurement.Time;
                        if (timeEnd > lastTime)
                            lastTime = timeEnd;
                    }

                    chartData.Add(chartLAeq);
                    chartData.Add(chartLCPeak);
                    chartData.Add(chartLAFMax);

                    chartSerieTitles.Add(SolvoZo.Squid.Languages.Language.LAeq);
                    chartSerieTitles.Add(SolvoZo.Goldfish.Languages.Language.LCPeak);
                    chartSerieTitles.Add(SolvoZo.Goldfish.Languages.Language.LAFMax);
                });
                // After the await, execution is back on the UI thread, so the grid can be bound
                // here.
                lstData.ItemsSource = data;
            }
            else if (loadType == 1) // calibrations
            {
                List<AuditStore.ASCalibration> data = new List<AuditStore.ASCalibration>();
                await Task.Run(async () =>
                {
                    data = await AuditStore.LoadCalibrations(core, instrument, start, end);

                    chartData = new List<List<DateValuePoint>>(1);
                    var chartOffset = new List<DateValuePoint>();
                    foreach (var calib in data)
                    {
                        // One point per calibration. Two calibrations are needed before anything
                        // is plotted.
                        chartOffset.Add(new DateValuePoint(calib.Time.ToLocalTime(), calib.Offset));

                        if (calib.Time < firstTime)
                            firstTime = calib.Time;
                        if (calib.Time.ToLocalTime() > lastTime)
                            lastTime = calib.Time.ToLocalTime();
                    }

                    chartData.Add(chartOffset);

                    chartSerieTitles.Add(SolvoZo.Goldfish.Languages.Language.Offset);
                });
                lstData.ItemsSource = data;
            }

            // A line needs at least two points in the first series. One measurement already
            // supplies two, but one calibration supplies only one.
            if (chartData != null && chartData[0].Count > 1)
            {
                // A zero span means every point has the same time, so no series is added.
                var range = lastTime - firstTime.ToLocalTime();
                if (range != TimeSpan.Zero)
                {
                    for (int i = 0; i < chartData.Count; i++)
                    {
                        // Series i is built from chartData[i] and titled chartSerieTitles[i]. Both
                        // lists were filled in the same order.
                        var series = new LineSeries()
                        {
                            CategoryBinding = new PropertyNameDataPointBinding() { PropertyName = "Date" },
                            ValueBinding = new PropertyNameDataPointBinding() { PropertyName = "Value" },
                            LegendSettings = new SeriesLegendSettings() { Title = chartSerieTitles[i] },
                            ItemsSource = chartData[i],
                        };
                        graphAudit.Series.Add(series);
                    }
                    // Picks the time-axis label format for the whole loaded span.
                    UpdateDateAxis(range);
                }
            }

            // Hardcoded ranges
            if (loadType == 0) // measurements
            {
                // Fixed scale from 20 to 140 in steps of 20: seven labels, at 20, 40 and so on up
                // to 140.
                axisVertChart.Minimum = 20;
                axisVertChart.MajorStep = 20;
                axisVertChart.Maximum = 140;
            }
            else if (loadType == 1) // calibrations
            {
                // Fixed scale from -3 to 3 in steps of 1: seven labels.
                axisVertChart.Minimum = -3;
                axisVertChart.MajorStep = 1;
                axisVertChart.Maximum = 3;
            }

            busy.IsBusy = false;
        }

        private void btnAnalysis_Click(object sender, RoutedEventArgs e)
        {
            var selInstrument = cmbInstrument.SelectedItem;
        }

        private void cmbType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The records are detached first, since records of the other type lack the properties
            // the new columns bind to.
            lstData.ItemsSource = null;

            lstData.Columns.Clear();

            if (cmbType.SelectedIndex == 0)
            {
                lstData.Columns.Add(new Telerik.Windows.Controls.GridViewDataColumn
                {
                    Header = SolvoZo.Squid.Languages.Language.Time,
                    DataMemberBinding = new System.Windows.Data.Binding("TimeLocal"),
                });
                lstData.Columns.Add(new Telerik.Windows.Controls.GridViewDataColumn
                {
                    Header = SolvoZo.Squid.Languages.Language.Duration,
                    DataMemberBinding = new System.Windows.Data.Binding("Duration"),
                });
                lstData.Columns.Add(new Telerik.Windows.Controls.GridViewDataColumn
                {
                    Header = "LAeq",
                    DataMemberBinding = new System.Windows.Data.Binding("LAeq"),
                });
                lstData.Columns.Add(new Telerik.Windows.Controls.GridViewDataColumn
                {
                    Header = "LCPeak",
                    DataMemberBinding = new System.Windows.Data.Binding("LCPeak"),
                });
                lstData.Columns.Add(new Telerik.Windows.Controls.GridViewDataColumn
                {
                    Header = "LAFMax",
                    DataMemberBinding = new System.Windows.Data.Binding("LAFMax"),
                });
                // L10 and L90 go through FloatNaNConverter, so a NaN level shows as "---" instead
                // of a number.
                lstData.Columns.Add(new Telerik.Windows.Controls.GridViewDataColumn
                {
                    Header = "L10",
                    DataMemberBinding = new System.Windows.Data.Binding("L10")
                    {
                        Converter = new FloatNaNConverter(),
                    },
                });
                lstData.Columns.Add(new Telerik.Windows.Controls.GridViewDataColumn
                {
                    Header = "L90",
                    DataMemberBinding = new System.Windows.Data.Binding("L90")
                    {
                        Converter = new FloatNaNConverter(),
                    },
                });
            }
            else if (cmbType.SelectedIndex == 1)
            {
                lstData.Columns.Add(new Telerik.Windows.Controls.GridViewDataColumn
                {
                    Header = SolvoZo.Squid.Languages.Language.Time,
                    DataMemberBinding = new System.Windows.Data.Binding("TimeLocal"),
                });
                lstData.Columns.Add(new Telerik.Windows.Controls.GridViewDataColumn
                {
                    Header = SolvoZo.Squid.Languages.Language.Level,
                    DataMemberBinding = new System.Windows.Data.Binding("Level"),
                });
                lstData.Columns.Add(new Telerik.Windows.Controls.GridViewDataColumn
                {
                    Header = SolvoZo.Goldfish.Languages.Language.Offset,
                    DataMemberBinding = new System.Windows.Data.Binding("Offset"),
                });
            }

            // Reloads through the instrument handler, so a failed load is reported there.
            cmbInstrument_SelectionChanged(sender, e);
        }

        private void cmbYear_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Calls Refresh directly, without the error handling used by the other selection
            // handlers.
            Refresh();
        }

        private void mnuExportGraph_Click(object sender, RoutedEventArgs e)
        {
            // The cast assumes graphAudit sits directly in a Grid. Any other parent throws
            // InvalidCastException.
            ExportHelper.ExportFromGraph((Grid)graphAudit.Parent);
        }

        private void UpdateDateAxis(TimeSpan range)
        {
            // Spans longer than one day get short-date labels and at most four ticks. Spans of one
            // day or less get the full date-time pattern and at most three ticks. For example, two
            // days shows dates only, while two hours shows full times.
            var culture = LocalisationHelper.GetCurrentCulture();
            if (range > TimeSpan.FromDays(90))
            {
                axisHorChart.MaximumTicks = 4;
                axisHorChart.LabelFormat = culture.DateTimeFormat.ShortDatePattern;
            }
            else if (range > TimeSpan.FromDays(7))
            {
                axisHorChart.MaximumTicks = 4;
                axisHorChart.LabelFormat = culture.DateTimeFormat.ShortDatePattern;
            }
            else if (range > TimeSpan.FromDays(1))
            {
                axisHorChart.MaximumTicks = 4;
                axisHorChart.LabelFormat = culture.DateTimeFormat.ShortDatePattern;
            }
            else if (range > TimeSpan.FromHours(3))
            {
                axisHorChart.MaximumTicks = 3;
                axisHorChart.LabelFormat = culture.DateTimeFormat.FullDateTimePattern;
            }
            else
            {
                axisHorChart.MaximumTicks = 3;
                axisHorChart.LabelFormat = culture.DateTimeFormat.FullDateTimePattern;
            }
        }

        private void graphAudit_ZoomChanged(object sender, ChartZoomChangedEventArgs e)
        {
            // Uses the currently visible span, so zooming in below a day switches the labels to
            // full date-time.
            var range = axisHorChart.ActualVisibleRange.Maximum - axisHorChart.ActualVisibleRange.Minimum;
            UpdateDateAxis(range);
        }
    }
}
