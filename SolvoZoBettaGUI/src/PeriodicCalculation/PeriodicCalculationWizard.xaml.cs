/*
 * Runs a four-step periodic calculation wizard inside a navigation frame, with a step progress
 * bar, previous and next buttons, and a button that loads or saves the settings as XML. Init
 * creates one PCWData object and hands it to the times, markers, data and results pages, so all
 * pages work on the same state. The overloads that take measurements call the basic Init first and
 * then set the measurement list. When the control is loaded it visits all four pages once and then
 * goes back three times, leaving page 0 on screen and the other pages in the frame's forward
 * history. The buttons, Next, Previous and the step bar then move through that history, and the
 * Navigated handler keeps the step bar and visible buttons in line with the page shown.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Betta.PeriodicCalculation;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary;
using SolvoZo.Squid.Languages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using Telerik.Windows.Controls.StepProgressBar;

namespace SolvoZo.Betta.GUI.PeriodicCalculation
{
    /// <summary>
    /// Interaction logic for PeriodicCalculationWizard.xaml
    /// </summary>
    public partial class PeriodicCalculationWizard : UserControl
    {
        #region private members

        /// <summary>
        /// Set at the end of Init(core). Every Init overload returns at once when it is true, and
        /// Window_Loaded does nothing while it is false.
        /// </summary>
        private bool loaded;
        /// <summary>
        /// Always times, markers, data and results, in that order. Indices 0 to 3 are used directly
        /// by the navigation and load/save code and match the step bar indices.
        /// </summary>
        private List<Page> pages;
        /// <summary>
        /// Created by Init and shared with all four pages; loading settings writes into it and
        /// saving reads from it.
        /// </summary>
        private PCWData data;
        private Core core;
        /// <summary>
        /// Set only by the four-argument Init; otherwise AvailableTHTypes and AvailableOctTHTypes
        /// return null.
        /// </summary>
        private List<string> availableTHTypes;
        private List<string> availableOctTHTypes;

        #endregion
        #region classes

        /// <summary>
        /// Working settings of the wizard. Both fixed-time arrays start with MAXFIXED slots; a null
        /// entry in tsfixed is saved as -1, and a negative saved value loads back as null.
        /// </summary>
        public class PCWData
        {
            public IList<MeasurementBase> measurements;
            public bool useFixed, useSingle;
            public TimeSpan period;
            public bool sync;
            public DateTime start, end;
            public bool overrideTimes;
            public DateTime overridenStartTime, overridenEndTime;
            public bool createMeasurements;
            public MarkerUsage markerUse;
            public bool excludeUnmarked;
            public List<MarkerGroup> markers;
            public List<Calculation> calculations = new List<Calculation>();
            public TimeSpan?[] tsfixed = new TimeSpan?[MAXFIXED];
            public String[] tsfixedName = new String[MAXFIXED];
        }
        /// <summary>
        /// Part of PCWData that is written to a settings file, with TimeSpan values stored as tick
        /// counts. Measurements, start and end, time overrides and marker groups are not stored.
        /// </summary>
        public class PCWXML
        {
            public long period;
            public bool sync;
            public bool useFixed, useSingle;
            public long[] tsfixed;
            public String[] tsfixedNames;
            public List<Calculation> calculations;
            public MarkerUsage markerUse;
        }

        #endregion
        #region properties
        
        public List<string> AvailableTHTypes
        {
            get { return availableTHTypes; }
        }

        public List<string> AvailableOctTHTypes
        {
            get { return availableOctTHTypes; }
        }

        /// <summary>
        /// True until NavigationEnabled is first set, then the last value set.
        /// </summary>
        public bool CanClose
        {
            get { return canClose; }
        }

        #endregion
        #region Init

        public PeriodicCalculationWizard()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds the shared data and the four pages, hooks the frame's Navigated event and sets
        /// localized captions; the report button and results note start hidden. A second call does
        /// nothing.
        /// </summary>
        public void Init(Core core)
        {
            if (loaded == true)
            {
                return;
            }

            this.core = core;

            data = new PCWData();

            pages = new List<Page>();
            pages.Add(new PeriodicCalculationTimes(data, core, this));
            pages.Add(new PeriodicCalculationMarkers(data, core, this));
            pages.Add(new PeriodicCalculationData(data, core, this));
            pages.Add(new PeriodicCalculationResults(data, core, this));
            fraPages.Navigated += fraPages_Navigated;

            this.stepPeriod.Content = SolvoZo.Goldfish.Languages.Language.PeriodOptions;
            this.stepMarker.Content = SolvoZo.Goldfish.Languages.Language.Markers;
            this.stepType.Content = SolvoZo.Goldfish.Languages.Language.CalculationOptions;
            this.stepResult.Content = SolvoZo.Goldfish.Languages.Language.Results;
            this.btnPrevious.Content = SolvoZo.Squid.Languages.Language.Previous;
            this.btnNext.Content = SolvoZo.Squid.Languages.Language.Next;
            this.btnCreateReport.Content = SolvoZo.Squid.Languages.Language.CreateReport;
            this.btnCreateReport.Visibility = Visibility.Hidden;
            this.lblResultsNote.Text = SolvoZo.Goldfish.Languages.Language.PCResultsNote;
            this.bdrResultsNote.Visibility = Visibility.Hidden;
            this.btnLoadSave.Content = SolvoZo.Squid.Languages.Language.LoadSettings;

            loaded = true;
        }

        /// <summary>
        /// Init(core) must run before the assignment because it creates data. Because the loaded
        /// check comes first, a second call keeps the earlier measurements. The single measurement
        /// is wrapped in a one-element array.
        /// </summary>
        public void Init(MeasurementBase measurement, Core core)
        {
            if (loaded == true)
            {
                return;
            }

            Init(core);
            data.measurements = new MeasurementBase[] { measurement };
        }
        public void Init(IList<MeasurementBase> measurements, Core core)
        {
            if (loaded == true)
            {
                return;
            }

            Init(core);
            data.measurements = measurements;
        }
        public void Init(IList<MeasurementBase> measurements, Core core,List<string> availableTHTypes,List<string> availableOctTHTypes)
        {
            if (loaded == true)
            {
                return;
            }

            Init(core);
            data.measurements = measurements;
            this.availableTHTypes = availableTHTypes;
            this.availableOctTHTypes = availableOctTHTypes;
        }

        /// <summary>
        /// False disables both buttons and sets CanClose to false. True enables each button only
        /// where the frame can move that way, so on page 0 Previous stays disabled.
        /// </summary>
        public bool NavigationEnabled
        {
            set
            {
                btnPrevious.IsEnabled = value && fraPages.CanGoBack;
                btnNext.IsEnabled = value && fraPages.CanGoForward;
                this.canClose=value;
            }
        }

        #endregion

        /// <summary>
        /// loadPage starts at -2, so only the first Loaded event after Init starts the sweep
        /// through the pages; later Loaded events find another value and skip it.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded == false)
            {
                return;
            }
            if (loadPage == -2)
            {
                loadPage = 0;
            fraPages.Navigate(pages[0]);

            }
        }

        #region navigation

        /// <summary>
        /// Updates the step bar and buttons for the page now shown. While loadPage is 0 to 3, it
        /// also drives the initial sweep, one page per Navigated event.
        /// </summary>
        void fraPages_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // The load/save button, report button and results note are hidden on every navigation
            // and shown again below only for page 0 and the results page.
            btnPrevious.IsEnabled = fraPages.CanGoBack;
            btnNext.IsEnabled = fraPages.CanGoForward;
            btnLoadSave.Visibility = Visibility.Hidden;
            this.btnCreateReport.Visibility = Visibility.Hidden;
            this.bdrResultsNote.Visibility = Visibility.Hidden;

            // These branches need loadPage -1, so pages passed during the sweep neither touch the
            // step bar nor refresh the results page. After the sweep, each visit to the results
            // page refreshes it and turns the button into Save.
            if (loadPage == -1 && fraPages.Content == pages[3])
            {
                stepProgressBar.SelectedIndex=3;
                ((PeriodicCalculationResults)pages[3]).Refresh();
                    btnLoadSave.Visibility = Visibility.Visible;
                    btnLoadSave.Content = SolvoZo.Squid.Languages.Language.SaveSettings;
                    this.bdrResultsNote.Visibility = Visibility.Visible;

            }
            else if (loadPage == -1 && fraPages.Content == pages[0])
            {
                stepProgressBar.SelectedIndex=0;
                btnLoadSave.Visibility = Visibility.Visible;
                btnLoadSave.Content = SolvoZo.Squid.Languages.Language.LoadSettings;
            }
            else if (loadPage == -1)
            {
                if (fraPages.Content == pages[1])
                    stepProgressBar.SelectedIndex=1;
                else if (fraPages.Content == pages[2])
                    stepProgressBar.SelectedIndex=2;
            }

            // Sweep trace: Window_Loaded sets 0 and shows page 0; each Navigated event then moves
            // 0 to 1, 1 to 2 and 2 to 3, navigating to the matching page.
            if (loadPage == 0)
            {
                loadPage = 1;
                fraPages.Navigate(pages[1]);
            }
            else if (loadPage == 1)
            {
                loadPage = 2;
                fraPages.Navigate(pages[2]);
            }
            else if (loadPage == 2)
            {
                loadPage = 3;
                fraPages.Navigate(pages[3]);
            }
            else if (loadPage == 3)
            {
                // After page 3 the sweep ends: three GoBack calls return to page 0 while pages 1
                // to 3 stay in the forward history. After this the code here reaches those pages
                // only through that history, and a further Navigate call would clear it.
                loadPage = -1;
                fraPages.GoBack();
                fraPages.GoBack();
                fraPages.GoBack();
            }

        }

        private void btnPrevious_Click(object sender, RoutedEventArgs e)
        {
            if (fraPages.CanGoBack)
                fraPages.GoBack();
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            if (fraPages.CanGoForward)
                fraPages.GoForward();
        }

        /// <summary>
        /// Code counterpart of the Next button: one step forward, or nothing when the forward
        /// history is empty.
        /// </summary>
        internal void Next()
        {
            if (fraPages.CanGoForward)
                fraPages.GoForward();
        }

        /// <summary>
        /// Goes through Dispatcher.Invoke so callers on other threads can use it; Invoke waits
        /// until the step back has run on the UI thread.
        /// </summary>
        internal void Previous()
        {
            this.Dispatcher.Invoke(() =>
            {
                if (fraPages.CanGoBack)
                    fraPages.GoBack();
            });
        }


        #endregion

        /// <summary>
        /// Slot count of PCWData's fixed-time arrays; the load loop ignores file entries past this
        /// count.
        /// </summary>
        private const int MAXFIXED = 10;
        /// <summary>
        /// -2 before the first load, 0 to 3 while the sweep visits that page, and -1 once the sweep
        /// is done.
        /// </summary>
        private int loadPage = -2;
        /// <summary>
        /// Read by CanClose and written only by NavigationEnabled.
        /// </summary>
        private bool canClose = true;

        /// <summary>
        /// Acts on the page shown: on page 0 it loads settings from a chosen XML file, on the
        /// results page it saves them, and on other pages it does nothing. IO errors, XmlSerializer
        /// failures (raised as InvalidOperationException) and argument errors are swallowed, and a
        /// cancelled dialog loads or saves nothing.
        /// </summary>
        private void btnLoadSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                XmlSerializer writer = new XmlSerializer(typeof(PCWXML));
                if (fraPages.Content == pages[0])
                {
                    var fd = GUILibrary.Helper.FileDialogHelper.CreateOpenFileDialog(this, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "xml", "XML Files (*.xml)|*.xml", 1, "", false);
                    fd.ShowDialog();
                    if (fd.DialogResult == true)
                    {
                        PCWXML pc;
                        using (FileStream fs = File.Open(fd.FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                            pc = (PCWXML)writer.Deserialize(fs);
                        // The period comes back from ticks; for example, 36,000,000,000 ticks is
                        // one hour.
                        data.period = new TimeSpan(pc.period);
                        data.sync = pc.sync;
                        data.useSingle = pc.useSingle;
                        data.useFixed = pc.useFixed;
                        // The names array from the file replaces data's array, so its length
                        // follows the file rather than MAXFIXED.
                        data.tsfixedName = pc.tsfixedNames;
                        // Copies up to the shorter of the two lengths. Slots past the file's count
                        // keep their old values, and a negative tick count clears a slot to null.
                        for (int i = 0; i < data.tsfixed.Length && i < pc.tsfixed.Length; ++i)
                        {
                            if (pc.tsfixed[i] >= 0)
                                data.tsfixed[i] = TimeSpan.FromTicks(pc.tsfixed[i]);
                            else
                                data.tsfixed[i] = null;
                        }
                        // Calculations are replaced, not merged.
                        data.calculations.Clear();
                        foreach (Calculation c in pc.calculations)
                        {
                            // A data type that contains a space is kept; one without gets a space
                            // before its frequency unit, e.g. '1kHz' becomes '1 kHz' and '500Hz3'
                            // becomes '500 Hz3'. kHz3 and kHz are checked before Hz3 and Hz
                            // because a name ending in kHz also ends in Hz and would otherwise
                            // become '1k Hz'.
                            if (c.DataType.Contains(" ") == true)
                                data.calculations.Add(c);
                            else
                            {
                                if (c.DataType.EndsWith("kHz3"))
                                    c.DataType = c.DataType.Replace("kHz3", " kHz3");
                                else if (c.DataType.EndsWith("kHz"))
                                    c.DataType = c.DataType.Replace("kHz", " kHz");
                                else if (c.DataType.EndsWith("Hz3"))
                                    c.DataType = c.DataType.Replace("Hz3", " Hz3");
                                else if (c.DataType.EndsWith("Hz"))
                                    c.DataType = c.DataType.Replace("Hz", " Hz");
                                data.calculations.Add(c);
                            }
                        }
                        // Only fields held in PCWXML change. The times and markers pages then
                        // re-read data, and the data page is reset.
                        data.markerUse = pc.markerUse;
                        ((PeriodicCalculationTimes)pages[0]).Refresh();
                        ((PeriodicCalculationMarkers)pages[1]).Refresh();
                        ((PeriodicCalculationData)pages[2]).Reset();
                        
                        
                    }
                }
                else if (fraPages.Content == pages[3])
                {
                    var fd = GUILibrary.Helper.FileDialogHelper.CreateSaveFileDialog(this, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "xml", "XML Files (*.xml)|*.xml", 1, "");
                    fd.ShowDialog();
                    if (fd.DialogResult == true)
                    {
                        PCWXML pc = new PCWXML();
                        // Mirror of the load: the period and each fixed time are written as ticks,
                        // with -1 for an empty slot.
                        pc.period = data.period.Ticks;
                        pc.sync = data.sync;
                        pc.useSingle = data.useSingle;
                        pc.useFixed = data.useFixed;
                        pc.tsfixed = new long[data.tsfixed.Length];
                        pc.tsfixedNames = data.tsfixedName;
                        for (int i = 0; i < pc.tsfixed.Length; ++i)
                        {
                            if (data.tsfixed[i] != null)
                                pc.tsfixed[i] = ((TimeSpan)data.tsfixed[i]).Ticks;
                            else
                                pc.tsfixed[i] = -1;
                        }
                        pc.calculations = data.calculations;
                        pc.markerUse = data.markerUse;
                        // The old file is deleted first because FileMode.OpenOrCreate does not
                        // truncate, so shorter XML written over a longer file would leave its old
                        // tail behind. A failed delete is ignored and the write still runs.
                        try
                        {
                            File.Delete(fd.FileName);
                        }
                        catch (Exception)
                        {

                        }
                        using (FileStream fs = File.Open(fd.FileName, FileMode.OpenOrCreate))
                            writer.Serialize(fs, pc);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (InvalidOperationException)
            {

            }
            catch (ArgumentException)
            {

            }
        }

        private void btnCreateReport_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Moves the frame by the gap between the selected step and the clicked one, one GoBack or
        /// GoForward per step; from step 0 to step 3, for example, it calls GoForward three times.
        /// A move the history cannot make is skipped, and the Navigated handler then sets
        /// SelectedIndex to the page reached.
        /// </summary>
        private void stepProgressBar_StepClicked(object sender, StepClickedEventArgs e)
        {
            int idx = stepProgressBar.SelectedIndex;
            int newIDx = this.stepProgressBar.Items.IndexOf(e.ClickedItem);
            if(newIDx > idx)
            {
                for (int i = 0; i < newIDx-idx; ++i)
                {
                    if (fraPages.CanGoForward)
                        fraPages.GoForward();
                }
            }
            else if (newIDx < idx)
            {
                for (int i = 0; i < idx - newIDx; ++i)
                {
                    if (fraPages.CanGoBack)
                        fraPages.GoBack();
                }
            }
        }
    }
}
