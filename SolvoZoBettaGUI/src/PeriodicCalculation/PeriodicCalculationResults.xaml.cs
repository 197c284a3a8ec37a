/*
 * Shows the results of a periodic calculation as a grid and a step chart inside a wizard page.
 * Refresh checks the wizard's data, then RunCalculation gives it to the Engine, and DisplayResults
 * builds one grid column and one chart series per calculation from the engine's Results.
 * DisplayResults depends on RunCalculation having filled pcEngine.Results, so the two must run in
 * that order. The isBusy flag links the calculation to Page_Loaded's delayed check of the busy
 * indicator. Clicking the chart selects the grid row whose period starts closest before the
 * clicked time.
 */
using System.Collections.Generic;
using System;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.GUI.PeriodicCalculation;
using SolvoZo.Localisation;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary.Graphs;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Controls.ChartView;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using SolvoZo.GUILibrary.Helper;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.SMS.Error;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using SolvoZo.Betta.PeriodicCalculation;

namespace SolvoZo.Betta.GUI.PeriodicCalculation
{
    public partial class PeriodicCalculationResults : System.Windows.Controls.Page
    {
        /// <summary>
        /// Wizard inputs shared with the wizard: measurements, calculations, time range, period
        /// options and markers.
        /// </summary>
        private PeriodicCalculationWizard.PCWData data;
        private PeriodicCalculationWizard wizard;
        private Core core;
        private Engine pcEngine;
        /// <summary>
        /// One label per entry of data.calculations, in the same order, so index i matches both the
        /// grid binding "[i]" and data.calculations[i] when the chart is built.
        /// </summary>
        private List<string> columnDisplay;

        /// <summary>
        /// True only while pcEngine.Calculate is awaited; Page_Loaded reads it from a pool thread.
        /// </summary>
        private bool isBusy;

        public PeriodicCalculationResults(PeriodicCalculationWizard.PCWData data, Core core, PeriodicCalculationWizard wizard)
        {
            InitializeComponent();

            this.data = data;
            this.wizard = wizard;
            this.core = core;
            Title = Goldfish.Languages.Language.Results;
            mnuResultsExport.Header = $"{Goldfish.Languages.Language.ExportTable}…";
            mnuExportGraph.Header = $"{Goldfish.Languages.Language.ExportGraph}…";
            graphResults.VerticalAxis.Title = Squid.Languages.Language.Level_dB;
            txtNoData.Text = Goldfish.Languages.Language.GraphNotEnoughData;
            // The warning row stays collapsed until DisplayResults finds a result with an Ln
            // accuracy warning.
            rowWarning.Height = new GridLength(0);
            
            lblLnAccuracy.Text = Goldfish.Languages.Language.LnAccuracyWarning;
            lblLnAccuracyTooltip.Text = Goldfish.Languages.Language.LnAccuracyWarningDescription;
            imgAccuracy.Source = new BitmapImage(new Uri(ImageManager.GetPath("warning")));
            
            pcEngine = new Engine(core);

            // In the dark theme, the first Y stripe brush is swapped for a dark fill.
            if (ThemeHelper.IsDarkTheme())
            {
                graphResults.Grid.YStripeBrushes.RemoveAt(0);
                graphResults.Grid.YStripeBrushes.Insert(0, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 21, 41)));
            }
        }

        /// <summary>
        /// Picks the result with the latest StartTime that is not after the clicked time. For
        /// example, a click at 10:07 with starts at 10:00, 10:05 and 10:10 gives differences of
        /// 420, 120 and -180 seconds, so 10:05 wins. If the click is before every start, results[0]
        /// stays selected. Clicks that can't be mapped, a missing ItemsSource or an empty array
        /// raise exceptions that are caught and ignored.
        /// </summary>
        private void graphResults_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var positionMouse = e.GetPosition(graphResults);
                var originalCoordinates = graphResults.ConvertPointToData(positionMouse);
                var datetime = (DateTime)originalCoordinates.FirstValue;
                var results = (Result[])lstResults.ItemsSource;
                var result = results[0];
                double minDifference = double.MaxValue;
                foreach (var calc in results)
                    if (calc != null)
                    {
                        var difference = datetime.Subtract(calc.StartTime).TotalSeconds;
                        if (difference < minDifference && difference >= 0)
                        {
                            result = calc;
                            minDifference = difference;
                            // An exact match can't be beaten, so the search stops.
                            if (difference == 0)
                                break;
                        }
                    }
                lstResults.SelectedItem = result;
                lstResults.ScrollIntoView(result);
            }
            catch (InvalidCastException)
            { }
            catch (NullReferenceException)
            { }
            catch (ArgumentException)
            { }
            catch (IndexOutOfRangeException)
            { }
        }

        /// <summary>
        /// Shows the busy indicator at once and clears it after 500 ms, unless a calculation has
        /// started by then. In that case DisplayResults clears it.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            Mouse.SetCursor(Cursors.Wait);
            busy.IsBusy = true;
            
            Task.Run(async () =>
                     {
                         await Task.Delay(500);

                         if (!isBusy)
                             Dispatcher.Invoke(() =>
                             {
                                 busy.IsBusy = false;
                                 Mouse.SetCursor(Cursors.Arrow);
                             });
                     });
        }

        /// <summary>
        /// Needs measurements and at least one calculation, otherwise the wizard steps back.
        /// Navigation is switched off here, and DisplayResults runs only when RunCalculation
        /// reports success.
        /// </summary>
        public async Task Refresh()
        {
            if (data.measurements != null && data.calculations.Count > 0)
            {
                wizard.NavigationEnabled = false;

                if (await RunCalculation())
                    await DisplayResults();
            }
            else
                wizard.Previous();
        }

        /// <summary>
        /// Returns true once the engine has finished. When createMeasurements is set, it only
        /// clears that flag and returns false without calculating.
        /// </summary>
        private async Task<bool> RunCalculation()
        {
            if (data.createMeasurements)
            {
                Save();
                return false;
            }

            try
            {
                var start = data.overrideTimes ? data.overridenStartTime : data.start;
                
                // The history start begins equal to start but may be shifted below.
                var historyStart = data.overrideTimes ? data.overridenStartTime : data.start;
                var end = data.overrideTimes ? data.overridenEndTime : data.end;
                
                // All three times go to the engine in UTC.
                start = start.ToUniversalTime();
                historyStart = historyStart.ToUniversalTime();
                end = end.ToUniversalTime();
                
                // A span over 30 days goes through the same catch as engine errors: a message is
                // shown and the wizard steps back.
                if (end.Subtract(start).TotalDays > 30)
                    throw new InvalidOperationException(Goldfish.Languages.Language.TimeSpanTooGreatForCalcError);

                // For a synced repeating period, historyStart moves to the next period boundary of
                // the UTC time of day. For example, with a 900 s period and a start at 10:07:00
                // (36420 s), 36420 % 900 = 420, so the step is 480 s and it lands on 10:15:00. A
                // start already on a boundary moves a full period.
                if (!data.useFixed && !data.useSingle && data.sync)
                {
                    double periodSeconds = data.period.TotalSeconds;
                    double stepSeconds = periodSeconds - (start.TimeOfDay.TotalSeconds % periodSeconds);
                    historyStart = historyStart.AddSeconds(stepSeconds);
                }
                // Fixed wins over Single when both are set; with neither set, the period type is
                // Repeat.
                PeriodType type = PeriodType.Repeat;
                if (data.useFixed)
                    type = PeriodType.Fixed;
                else if (data.useSingle)
                    type = PeriodType.Single;
                
                isBusy = true;
                await pcEngine.Calculate(start, historyStart, end, type, data.period, data.tsfixed, data.markerUse, data.excludeUnmarked, data.markers, data.calculations, data.measurements);
                isBusy = false;
                return true;
            }
            catch (InvalidOperationException ex)
            {
                // The message box is shown through the Dispatcher.
                Dispatcher.Invoke(() =>
                {
                    GUILibrary.RadMessageBox.Show(ex.Message, Squid.Languages.Language.Error, MessageBoxButton.OK, MessageBoxImage.Warning);
                });
                wizard.Previous();
            }
            // Reached only after an InvalidOperationException was handled.
            isBusy = false;
            return false;
        }

        private async Task DisplayResults()
        {
            // Clearing the columns first keeps a repeated refresh from duplicating them.
            lstResults.Columns.Clear();
            if (pcEngine.Results == null)
            {
                graphResults.Visibility = Visibility.Hidden;
                busy.IsBusy = false;
                Mouse.SetCursor(Cursors.Arrow);
                wizard.NavigationEnabled = true;
                return;
            }

            // Only the first measurement's time history supplies the LeqT1 and LeqT2 parameters.
            var (timeHistoryList, leqT1, leqT2) = await core.GetAvailableTimeHistory(data.measurements[0]);
            columnDisplay = [];
            foreach (var calculation in data.calculations)
            {
                // LeqT labels are built from a Calculation constructed from the original with
                // Parameters replaced; any LeqT type other than exactly "LeqT1" gets the leqT2
                // parameters.
                if (calculation.DataType.StartsWith("LeqT"))
                {
                    var clone = new Calculation(calculation);
                    if (clone.DataType == "LeqT1")
                    {
                        clone.Parameters = leqT1;
                    }
                    else
                    {
                        clone.Parameters = leqT2;
                    }
                    columnDisplay.Add(clone.ToString());
                }
                else
                    columnDisplay.Add(calculation.ToString());
            }

            GridViewDataColumn column;
            column = new GridViewDataColumn
            {
                Header = Squid.Languages.Language.StartTime,
                IsReadOnly = true,
                DataMemberBinding = new Binding("StartTimeLocal"),
                DataFormatString = "G"
            };
            lstResults.Columns.Add(column);

            column = new GridViewDataColumn
            {
                Header = Squid.Languages.Language.EndTime,
                IsReadOnly = true,
                DataMemberBinding = new Binding("EndTimeLocal"),
                DataFormatString = "G"
            };
            lstResults.Columns.Add(column);

            column = new GridViewDataColumn
            {
                Header = Squid.Languages.Language.Duration,
                IsReadOnly = true,
                DataMemberBinding = new Binding("Duration"),
                DataFormatString = "T"
            };
            lstResults.Columns.Add(column);

            // Each calculation column binds to Result's indexer at its position in columnDisplay.
            for (int i = 0; i < columnDisplay.Count; i++)
            {
                column = new GridViewDataColumn
                {
                    Header = columnDisplay[i],
                    IsReadOnly = true,
                    DataMemberBinding = new Binding("[" + i.ToString() + "]"),
                    DataFormatString = "0.0#"
                };
                lstResults.Columns.Add(column);
            }

            // The warning column and row are shown only if at least one non-null result carries
            // LnAccuracyWarning.
            bool lnWarning = false;
            foreach (var calc in pcEngine.Results)
                if (calc != null && calc.LnAccuracyWarning)
                {
                    lnWarning = true;
                    break;
                }

            if (lnWarning)
            {
                rowWarning.Height = new GridLength(22);
                
                column = new GridViewDataColumn
                {
                    Header = Goldfish.Languages.Language.Warning,
                    IsReadOnly = true,
                    DataMemberBinding = new Binding("WarningString"),
                };
                lstResults.Columns.Add(column);
            }
            else
                rowWarning.Height = new GridLength(0);
            
            lstResults.ItemsSource = pcEngine.Results;
            
            graphResults.Visibility = Visibility.Hidden;
            // Start values for the axis range; zero values are skipped below, so they never set a
            // bound.
            float maxVal = 0;
            float minVal = 100;

            ObservableCollection<DateValueSeriesItem> series = [];
            int serIndex = 0;
            foreach (var ser in columnDisplay)
            {
                DateValueSeriesItem leqtSeries = new();
                // Each result adds two points at the same value, at its start and its end, so the
                // series draws flat steps across each period.
                foreach (var point in pcEngine.Results)
                {
                    leqtSeries.Name = Localisation.StringManager.GetString(ser);
                    if (point != null)
                    {
                        float value = 0;
                        try
                        {
                            // serIndex follows columnDisplay, which was built in data.calculations
                            // order. An ArgumentException is logged and that point is left out.
                            value = point.GetValue(data.calculations[serIndex]);
                            try
                            {
                                leqtSeries.DataPoints.Add(new GUILibrary.DateValuePoint(point.StartTimeLocal, value));
                                leqtSeries.DataPoints.Add(new GUILibrary.DateValuePoint(point.EndTimeLocal, value));
                            }
                            catch (OverflowException)
                            {
                            }

                            if (value != 0)
                            {
                                if (value > maxVal)
                                    maxVal = value;
                                if (value < minVal)
                                    minVal = value;
                            }
                        }
                        catch (ArgumentException ex)
                        {
                            Logger.Error("Error.PeriodicCalc", ex.Message, point.ToString());
                        }
                    }
                }

                series.Add(leqtSeries);
                serIndex++;
            }

            seriesProviderSummary.Source = series;

            var start = data.overrideTimes ? data.overridenStartTime : data.start;
            var end = data.overrideTimes ? data.overridenEndTime : data.end;
            // The span is taken as a positive duration, whichever of start and end is later.
            var totalTime = start.Subtract(end);
            if (end > start)
                totalTime = end.Subtract(start);
            
            UpdateDateAxis(totalTime);

            // Rounds outward to multiples of 10: a maximum of 73.4 becomes 7 * 10 + 10 = 80, and a
            // minimum of 41.2 becomes 40.
            maxVal = ((int)(maxVal / 10f)) * 10 + 10;
            minVal = ((int)(minVal / 10f)) * 10;

            axisVertChart.Maximum = maxVal;
            axisVertChart.Minimum = minVal;
            graphResults.Visibility = Visibility.Visible;
            busy.IsBusy = false;
            Mouse.SetCursor(Cursors.Arrow);
            wizard.NavigationEnabled = true;
        }

        /// <summary>
        /// Only clears the createMeasurements flag.
        /// </summary>
        private void Save()
        {
            data.createMeasurements = false;
        }

        private void mnuResultsExport_Click(object sender, RoutedEventArgs e)
        {
            ExportHelper.ExportFromGridView(lstResults);
        }

        private void mnuExportGraph_Click(object sender, RoutedEventArgs e)
        {
            // The cast needs the graph's parent to be a Grid; the whole Grid is exported.
            ExportHelper.ExportFromGraph((Grid)graphResults.Parent);
        }

        /// <summary>
        /// Ranges over 1.5 days show short dates on the time axis; shorter ranges show the long
        /// time pattern.
        /// </summary>
        private void UpdateDateAxis(TimeSpan range)
        {
            var culture = LocalisationHelper.GetCurrentCulture();
            
            if (Math.Abs(range.TotalDays) > 1.5)
                axisHorChart.LabelFormat = culture.DateTimeFormat.ShortDatePattern;
            else
                axisHorChart.LabelFormat = culture.DateTimeFormat.LongTimePattern;
        }

        /// <summary>
        /// The visible DateTime range gives a TimeSpan, so the label format follows the zoom level.
        /// </summary>
        private void graphResults_ZoomChanged(object sender, ChartZoomChangedEventArgs e)
        {
            var diff = axisHorChart.ActualVisibleRange.Maximum -  axisHorChart.ActualVisibleRange.Minimum;
            UpdateDateAxis(diff);
        }
    }
    
    /// <summary>
    /// A plain pair of a name and a TimeSpan, with get and set properties over private fields.
    /// </summary>
    public class FixedTimesPeriods
    {
        private string name;
        private TimeSpan times;

        public string Name { get => name; set => name = value; }
        public TimeSpan Times { get => times; set => times = value; }
    }
}
