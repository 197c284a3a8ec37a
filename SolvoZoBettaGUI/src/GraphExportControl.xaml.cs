/*
 * Shows an export button over a trigger control while the mouse is on it, and exports a target
 * control when clicked. A RadGridView is saved as CSV or Excel XML; any other element goes to the
 * SaveVisualToImage dialog. ExportHelper holds the export routines and a shared static
 * LastExportDirectory. Each save dialog opens in that folder, and the folder is updated after a
 * save. The time-history export first builds the whole table in memory with
 * GetTimeHistoryExportData. WriteTimeHistoryFile then writes it with a culture-dependent
 * separator, and the finished file is opened with the shell.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.Extra;
using SolvoZo.GUILibrary.Helper;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Localisation;
using SolvoZo.Squid.Languages;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;

namespace SolvoZo.Betta.GUI
{
    /// <summary>
    /// Interaction logic for GraphExportControl.xaml
    /// </summary>       
    public partial class GraphExportControl : UserControl
    {
        /// <summary>
        /// Control that gets exported; it is required, and Loaded throws if it is still null.
        /// </summary>
        public FrameworkElement TargetControl
        {
            get { return (FrameworkElement)GetValue(TargetControlProperty); }
            set { SetValue(TargetControlProperty, value); }
        }

        public static readonly DependencyProperty TargetControlProperty =
            DependencyProperty.Register("TargetControl", typeof(FrameworkElement), typeof(GraphExportControl));
        /// <summary>
        /// Control whose mouse hover reveals the button; Loaded falls back to TargetControl when
        /// this is null.
        /// </summary>
        public FrameworkElement TriggerControl
        {
            get { return (FrameworkElement)GetValue(TriggerControlProperty); }
            set { SetValue(TriggerControlProperty, value); }
        }

        public static readonly DependencyProperty TriggerControlProperty =
            DependencyProperty.Register("TriggerControl", typeof(FrameworkElement), typeof(GraphExportControl));

        /// <summary>
        /// Guards the one-time tooltip, icon and margin setup, because Loaded can run again each
        /// time the control re-enters the visual tree.
        /// </summary>
        private bool initialised;

        public GraphExportControl()
        {
            InitializeComponent();
            // The overlay stays hidden until the mouse enters TriggerControl.
            border.Visibility = Visibility.Hidden;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {            
            // Skipped in the designer, so a missing TargetControl does not throw there.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;                     

            if (TargetControl == null)            
                throw new ArgumentException("TargetControl not specified!");
                                    
            if (TriggerControl == null)
                TriggerControl = TargetControl;

            // Hooked before the initialised check on every load, because Unloaded removes these
            // handlers each time.
            TriggerControl.MouseEnter += TriggerControl_MouseEnter;
            TriggerControl.MouseLeave += TriggerControl_MouseLeave;

            if (initialised) return;

            RadGridView gridView;

            // The target type picks the tooltip and icon. If the icon file raises an IOException,
            // the image is simply left empty.
            if (TargetControl is RadMap)
            {
                button.ToolTip = Goldfish.Languages.Language.ExportMap + "…";
                ToolTipService.SetInitialShowDelay(button, 0);

                try
                {
                    image.Source = new BitmapImage(new Uri(ImageManager.GetPath("exportmap")));
                }
                catch (IOException) { }
            }
            else if ((gridView = TargetControl as RadGridView) != null)
            {
                // Only grid targets get 20 extra units of right margin; the initialised guard
                // keeps this from growing on later loads.
                Margin = new Thickness(Margin.Left, Margin.Top, Margin.Right + 20, Margin.Bottom);
                button.ToolTip = Goldfish.Languages.Language.ExportTable + "…";
                ToolTipService.SetInitialShowDelay(button, 0);
                try
                {
                    image.Source = new BitmapImage(new Uri(ImageManager.GetPath("exporttable")));
                }
                catch (IOException) { }
            }
            else
            {
                button.ToolTip = Goldfish.Languages.Language.ExportGraph + "…";
                ToolTipService.SetInitialShowDelay(button, 0);
                try
                {
                    image.Source = new BitmapImage(new Uri(ImageManager.GetPath("exportgraph")));
                }
                catch (IOException) { }
            }
            initialised = true;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (TriggerControl != null)
            {
                TriggerControl.MouseEnter -= TriggerControl_MouseEnter;
                TriggerControl.MouseLeave -= TriggerControl_MouseLeave;
            }            
        }

        private void TriggerControl_MouseEnter(object sender, MouseEventArgs e)
        {
            border.Visibility = Visibility.Visible;
        }

        private void TriggerControl_MouseLeave(object sender, MouseEventArgs e)
        {
            // If the mouse has moved from the trigger onto the overlay itself, the overlay stays
            // visible so the button can be clicked.
            if (!border.IsMouseOver)
                border.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Grids take the table export path; every other target is exported as an image.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            RadGridView gridView = TargetControl as RadGridView;
            if (gridView != null)
                ExportHelper.ExportFromGridView(gridView);
            else
                ExportHelper.ExportFromGraph(TargetControl);
        }        
    }

    public static class ExportHelper
    {
        /// <summary>
        /// Shared by all export dialogs; it starts at the user's documents folder and follows the
        /// folder of the last save.
        /// </summary>
        public static string LastExportDirectory { get; set; }

        static ExportHelper()
        {
            LastExportDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        /// <summary>
        /// Filter index 1 makes CSV the default. The chosen extension decides the format: exactly
        /// ".xml" gives ExcelML, and anything else gives CSV.
        /// </summary>
        public static void ExportFromGridView(RadGridView gridView)
        {
            var dialog = FileDialogHelper.CreateSaveFileDialog(gridView, LastExportDirectory, "csv", 
                "CSV files (*.csv)|*.csv|Excel XML files (*.xml)|*.xml",
                1, Language.Export);
            dialog.ShowDialog();

            // IO and access errors inside this block are swallowed. They skip the directory update
            // and the opening of the file.
            if (dialog.DialogResult == true)
            {
                try
                {
                    string fileExt = Path.GetExtension(dialog.FileName);

                    // Delete the already existing file.
                    if (File.Exists(dialog.FileName))
                        File.Delete(dialog.FileName);

                    using (FileStream stream = File.Create(dialog.FileName))
                    {
                        if (fileExt == ".xml")
                        {
                            gridView.Export(stream, new GridViewExportOptions() { Format = ExportFormat.ExcelML, ShowColumnHeaders = true, ShowGroupFooters = false, ShowColumnFooters = false });
                        }
                        else
                        {
                            // A culture with a comma decimal separator gets ";" as the column
                            // delimiter, so a value like "1,5" is not split. For example "1,5;2,0"
                            // instead of "1.5,2.0".
                            var separator = LocalisationHelper.GetCurrentCulture().NumberFormat.NumberDecimalSeparator == "," ? ";" : ",";

                            gridView.Export(stream,
                                new GridViewCsvExportOptions
                                {
                                    ShowColumnHeaders = true,
                                    ShowGroupFooters = false,
                                    ShowColumnFooters = false,
                                    ColumnDelimiter = separator,
                                    Encoding = Encoding.UTF8
                                });
                        }
                    }
                    // Reached only after the file was written without an exception.
                    LastExportDirectory = Path.GetDirectoryName(dialog.FileName);

                    // Open file
                    try
                    {
                        // Opens the file in whatever application the shell associates with it. Any
                        // failure here is ignored.
                        Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                    }
                    catch (Exception) { }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        public static void ExportFromGraph(FrameworkElement visual)
        {
            new SaveVisualToImage(visual).ShowDialog();            
        }

        public static void ExportTimeHistory(Graph graph)
        {
            // Uses the graph's currently visible time window as the export range.
            ExportTimeHistory(graph.SortedSeries.ToList(),
                graph.Markers,
                graph.ViewStartTime,
                graph.ViewEndTime);
        }

        public static void ExportTimeHistory(IList<SeriesBase> sortedSeries, IList<Marker> markers, DateTime startTime, DateTime endTime)
        {
            // With no series there is nothing to export, so no dialog is shown.
            if (sortedSeries.Count == 0) return;

            var dialog = FileDialogHelper.CreateSaveFileDialog(Application.Current.MainWindow, LastExportDirectory, "csv", 
                string.Format(Language.ExportFilter, "CSV"),
                1, Language.Export);
            dialog.ShowDialog();

            if (dialog.DialogResult == true)
            {
                List<List<string>> exportData = GetTimeHistoryExportData(sortedSeries, markers, startTime, endTime);
                // Write errors are caught inside WriteTimeHistoryFile, so this method still
                // updates the directory and tries to open the file afterwards.
                WriteTimeHistoryFile(dialog.FileName, exportData);

                LastExportDirectory = Path.GetDirectoryName(dialog.FileName);

                // Open file
                try
                {
                    Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Every value is followed by the separator, including the last one in a row. For example
        /// the row ["a","b"] with "," becomes "a,b,". ArgumentException, IOException,
        /// UnauthorizedAccessException and NullReferenceException are caught and ignored.
        /// </summary>
        public static void WriteTimeHistoryFile(string filename, List<List<string>> exportData)
        {
            // Same delimiter rule as the grid CSV export: ";" when the decimal separator is ",",
            // otherwise ",".
            var separator = LocalisationHelper.GetCurrentCulture().NumberFormat.NumberDecimalSeparator == "," ? ";" : ",";

            try
            {
                var writer = new StreamWriter(File.Create(filename), Encoding.UTF8);

                foreach (var dataLine in exportData)
                {
                    foreach (string val in dataLine)
                    {
                        writer.Write(val);
                        writer.Write(separator);
                    }
                    writer.WriteLine();
                }
                writer.Close();
                writer.Dispose();
            }
            catch (ArgumentException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (NullReferenceException) { }
        }

        /// <summary>
        /// Returns a header row (Date, Time, one column per TimeHistorySeries, Status) plus one row
        /// per distinct timestamp, in ascending order. Progress is reported in percent across four
        /// phases: 0–10 collects timestamps, 10–20 indexes rows and fills dates, 20–80 fills
        /// values, and 80–100 fills status.
        /// </summary>
        public static List<List<string>> GetTimeHistoryExportData(IList<SeriesBase> sortedSeries, IList<Marker> markers, DateTime startTime, DateTime endTime, 
            Action<double> progress = null)
        {
            if (sortedSeries.Count == 0) return new List<List<string>>();

            // Start is truncated to a whole second. End is truncated too, then moved up one second
            // if it had milliseconds. For example, 12:00:05.300 to 12:00:08.250 becomes 12:00:05
            // to 12:00:09.
            DateTime start = new DateTime(startTime.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
            DateTime end = new DateTime(endTime.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
            if (endTime.Millisecond > 0) end = end.AddSeconds(1);
                        
            // Progress is reported as min + fraction × 100 × range. For example, range 0.1 with
            // min 0 maps this phase onto 0–10.
            double min = 0, range = 10.0 / 100;

            // Count blocks
            int max = sortedSeries.Count(x => x is TimeHistorySeries);
            // Counts the TimeHistorySeries processed so far, so the first-phase progress reaches
            // 10 after the last one.
            int seriesIndex = 0;

            List<DateTime> dates = new List<DateTime>();
            double sampleRate = 0;

            #region Check Dates

            // First pass: gathers every timestamp at which any time-history series has a visible
            // sample.
            foreach (var series in sortedSeries)
            {
                var his = series as TimeHistorySeries;
                if (his != null)
                {
                    DateTime prevStartDate = DateTime.MinValue;
                    foreach (var block in his.FindBlocks(start, end))
                    {
                        if (block.HasData)
                        {
                            // The index and sampleCount outputs give the range of sample indices
                            // the loops below walk through.
                            Graph.GetDrawingParameters(block, start, end, out int index, out int sampleCount);

                            // DateTime.MinValue marks that no block of this series has been seen
                            // yet. The first block is then measured from the view start, or from
                            // its first visible sample when it begins before the view.
                            if (prevStartDate == DateTime.MinValue)
                                prevStartDate = block.StartTime < start ? Converter.AddSecondsAccurately(block.StartTime, Math.Round(1.0 / block.SampleRate, 4) * index) : start;

                            // A gap before this block is filled in whole-second steps. For
                            // example, with prevStartDate 10:00:03 and a block starting at
                            // 10:00:06.5, gapSeconds is 3. That adds 10:00:03, :04 and :05 and
                            // leaves prevStartDate at 10:00:06.
                            if (prevStartDate < block.StartTime)
                            {
                                int gapSeconds = (int)(block.StartTime.Subtract(prevStartDate)).TotalSeconds;
                                for (int i = 0; i < gapSeconds; i++)
                                {
                                    DateTime current = prevStartDate;
                                    dates.Add(current);
                                    prevStartDate = current.AddSeconds(1);
                                }
                            }

                            // Timestamps are chained from prevStartDate using the interval rounded
                            // to four decimals. For example, at 3 Hz each step is 0.3333 s.
                            for (var i = index; i < index + sampleCount; i++)
                            {
                                DateTime current = prevStartDate;
                                dates.Add(current);

                                var interval = Math.Round(1.0 / block.SampleRate, 4);
                                prevStartDate = Converter.AddSecondsAccurately(current, interval);
                            }
                            // The highest sample rate seen sets the precision of the time column
                            // later.
                            sampleRate = Math.Max(sampleRate, block.SampleRate);
                        }
                    }
                    seriesIndex++;
                    progress?.Invoke(min + ((double)seriesIndex / max) * 100 * range);
                }
            }

            #endregion

            // Sorting and then Distinct merges timestamps shared by several series into a single
            // row.
            dates.Sort();
            dates = dates.Distinct().ToList();

            int count = dates.Count;
            min = 10;
            range = 10.0 / 100;

            // Maps each timestamp to its 0-based position. Its data row in exportData is that
            // position plus 1 because of the header.
            Dictionary<DateTime, int> rowCollection = new Dictionary<DateTime, int>(dates.Count);

            int rowIndex = 0;
            foreach (var date in dates)
            {
                rowCollection.Add(date, rowIndex++);
                // rowIndex keeps counting through the date-column loop below, so the two loops
                // together take count × 2 steps across 10–20.
                progress?.Invoke(min + ((double)rowIndex / (count * 2)) * 100 * range);
            }

            List<List<string>> exportData = new List<List<string>>();

            List<string> headerEntry = new List<string>(sortedSeries.Count + 2);
            headerEntry.Add(Language.Date);
            headerEntry.Add(Language.Time);
            foreach (var series in sortedSeries)
            {
                if (series is TimeHistorySeries)
                {
                    // A grouped series is labelled "Group - Label".
                    if (series.Group != null)
                        headerEntry.Add(series.Group + " - " + series.Label);
                    else
                        headerEntry.Add(series.Label);
                }
            }
            // Status is the last column and is filled in the final pass.
            headerEntry.Add(Language.Status);
            exportData.Add(headerEntry);

            // Fill dates and times
            foreach (var date in dates)
            {
                List<string> dataEntry = new List<string>(sortedSeries.Count + 3);
                dataEntry.Add(date.ToShortDateString());
                // Time text precision depends on the highest sample rate found in the first pass.
                dataEntry.Add(Converter.TimeSpanToString(date.TimeOfDay, sampleRate, true));
                exportData.Add(dataEntry);
                rowIndex++;
                progress?.Invoke(min + ((double)rowIndex / (count * 2)) * 100 * range);
            }

            min = 20;
            range = 0.6;

            // Get total count
            long totalCount = sortedSeries.Count(x => x is TimeHistorySeries) * count;
            // Cells written so far, measured against totalCount, drive the 20–80 progress band.
            long currentCount = 0;

            // Fill data
            foreach (SeriesBase series in sortedSeries)
            {
                if (series is TimeHistorySeries)
                {
                    var ths = (TimeHistorySeries)series;

                    // nextRow is the first exportData row this series has not yet filled; row 0 is
                    // the header. Each series has to add one cell per row so the columns stay
                    // aligned.
                    int nextRow = 1;
                    foreach (var block in ths.FindBlocks(start, end))
                    {
                        if (block.HasData)
                        {
                            var samples = block.Values;
                            Graph.GetDrawingParameters(block, start, end, out int index, out int sampleCount);

                            // Left pad
                            if (rowCollection.ContainsKey(block.StartTime))
                            {
                                // If the block's start time is an existing row, empty cells are
                                // added up to that row. If it is not a row, no padding happens.
                                int targetRow = 1 + rowCollection[block.StartTime];
                                for (int c = nextRow; c < targetRow; c++)
                                {
                                    exportData[c].Add("");
                                    currentCount++;
                                    progress?.Invoke(min + ((double)currentCount / totalCount) * 100 * range);
                                }
                                nextRow = targetRow;
                            }

                            // Inside
                            for (int i = index; i < index + sampleCount; i++)
                            {
                                var interval = Math.Round(1.0 / block.SampleRate, 4);
                                // The sample time is rebuilt from the block start plus interval ×
                                // i. A value is written only when that time matches a row exactly.
                                var date = Converter.AddSecondsAccurately(block.StartTime, interval * i);

                                if (rowCollection.ContainsKey(date))
                                {
                                    int targetRow = 1 + rowCollection[date];
                                    exportData[targetRow].Add(samples[i].ToString());
                                    currentCount++;
                                    progress?.Invoke(min + ((double)currentCount / totalCount) * 100 * range);
                                }
                            }

                            // Assumes the block's samples took consecutive rows starting at
                            // nextRow.
                            nextRow += sampleCount;
                        }
                    }

                    // Right pad
                    for (int c = nextRow; c < exportData.Count; c++)
                    {
                        // Pads this series' column with empty cells down to the last row.
                        exportData[c].Add("");
                        currentCount++;
                        progress?.Invoke(min + ((double)currentCount / totalCount) * 100 * range);
                    }
                }
            }

            min = 80;
            range = 0.2;

            StringBuilder sb = new StringBuilder();
            for (var index = 0; index < dates.Count; index++)
            {
                var time = dates[index];
                // The status joins the names of the Data markers that cover this row's time. Only
                // the Pause, BackErase and Overload subtypes add text, each followed by '|'. For
                // example, Pause plus Overload gives "Pause|Overload|", and TrimEnd then drops the
                // final bar.
                foreach (var marker in markers.Where(m => m.MarkerType == Marker.Type.Data && m.Start <= time && m.End >= time))
                {
                    if (marker.MarkerSubType == Marker.SubType.Pause)
                    {
                        sb.Append(Goldfish.Languages.Language.Pause);
                        sb.Append('|');
                    }
                    else if (marker.MarkerSubType == Marker.SubType.BackErase)
                    {
                        sb.Append(Goldfish.Languages.Language.BackErase);
                        sb.Append('|');
                    }
                    else if (marker.MarkerSubType == Marker.SubType.Overload)
                    {
                        sb.Append(Squid.Languages.Language.Overload);
                        sb.Append('|');
                    }
                }
                // Offset by one for the header row; a row with no matching marker gets an empty
                // status.
                exportData[index + 1].Add(sb.ToString().TrimEnd('|'));
                progress?.Invoke(min + ((double)index / count) * 100 * range);
                // The builder is reused for every row, so it is cleared after each one.
                sb.Clear();
            }

            return exportData;
        }
    }
}
