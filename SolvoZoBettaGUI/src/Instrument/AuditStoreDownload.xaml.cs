/*
 * Lets the user pick a connected instrument of type "CR:100" and download its audit store on a
 * BackgroundWorker, with progress shown in a panel and cancellation allowed. Window_Loaded fills
 * the instrument list. The download button copies the chosen name and starts the worker, and
 * bw_DoWork reads the instrument's settings to decide whether to read and store audit records and
 * over which date range. Progress text goes back through ReportProgress to bw_ProgressChanged on
 * the UI thread, and bw_RunWorkerCompleted hides the panel. A cancel request, from the cancel
 * button or from closing the window, reaches the worker only through CancellationPending.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.Instrument;

namespace SolvoZo.Betta.GUI.Instrument
{
    /// <summary>
    /// Interaction logic for AuditStoreDownload.xaml
    /// </summary>
    public partial class AuditStoreDownload
    {
        /// <summary>
        /// Shared with bw_DoWork, which walks its ConnectedInstrumentsList from the worker thread.
        /// </summary>
        private Core core;
        /// <summary>
        /// Decides in bw_DoWork whether the capability chunk's start and end dates are used; for
        /// NoiseSystem.CustomCalculation both stay null.
        /// </summary>
        private NoiseSystem system;

        private BackgroundWorker bw;
        /// <summary>
        /// Written on the UI thread by btnDownload_Click just before the worker starts, so
        /// bw_DoWork can match instruments by name without touching the ComboBox.
        /// </summary>
        private string selectedInstrument;

        public AuditStoreDownload(Core core, NoiseSystem system)
        {
            this.InitializeComponent();

            this.core = core;
            this.system = system;

            // Progress and cancellation must be enabled here, because bw_DoWork calls
            // ReportProgress and the cancel path calls CancelAsync. BackgroundWorker throws
            // InvalidOperationException on either call when its flag is false.
            this.bw = new BackgroundWorker();
            this.bw.WorkerReportsProgress = true;
            this.bw.WorkerSupportsCancellation = true;
            this.bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.bw_RunWorkerCompleted);
            this.bw.ProgressChanged += new ProgressChangedEventHandler(this.bw_ProgressChanged);
            this.bw.DoWork += new DoWorkEventHandler(this.bw_DoWork);

            this.Title = Goldfish.Languages.Language.AuditStore;

            //set header icon
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(GUILibrary.Resources.ImageManager.GetPath("window")));

            this.btnDownload.Content = Squid.Languages.Language.Download;
            this.btnCancelDownload.Content = Squid.Languages.Language.Cancel;

            this.grbDownload.Header = Goldfish.Languages.Language.DownloadFromInstrument;
            this.grbShowRecords.Header = Goldfish.Languages.Language.ShowExistingRecords;
            this.txtChooseInstrument.Text = Goldfish.Languages.Language.ASChooseInstrument;
            this.txtVerifyMeasurements.Text = Goldfish.Languages.Language.ASDownloadDescription;

            Extra.CommonTasks.AddUpdateTask(this.GetType().Name, "", Goldfish.Languages.Language.TaskAuditStoreDownload, "", "auditstore");
        }

        #region " Form "

        /// <summary>
        /// Invoked when the source of an window has been initialized.
        /// </summary>
        /// <param name="e">An System.EventArgs that contains the event data</param>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            GUILibrary.Helper.GlassHelper.AllGlass(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            List<string> names = new List<string>();

            // Only instruments whose type name is exactly "CR:100" are offered. Names are kept as
            // plain strings, so bw_DoWork later finds the instrument again by name.
            foreach (SLM sl in this.core.ConnectedInstrumentsList)
            {
                if (sl.InstrumentTypeName == "CR:100")
                {
                    names.Add(sl.Name);
                }
            }

            this.cmbInstrument.ItemsSource = names;
            if (names.Count > 0)
            {
                this.cmbInstrument.SelectedIndex = 0;
            }

            // With no matching instrument the selector and download button are disabled, which
            // keeps btnDownload_Click from starting the worker with a null selection.
            if (names.Count < 1)
            {
                this.cmbInstrument.IsEnabled = false;
                this.btnDownload.IsEnabled = false;
            }
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            this.selectedInstrument = (string)this.cmbInstrument.SelectedItem;

            this.bw.RunWorkerAsync();
            this.gridProgress.Visibility = Visibility.Visible;
            this.lblDownload.Content = "";
            // Progress starts indeterminate; bw_ProgressChanged switches to a determinate bar only
            // for a percentage above zero.
            this.proDownload.IsIndeterminate = true;
            this.proDownload.Value = 0d;
        }

        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // Every connected instrument with the selected name is handled in turn; connections
            // whose Type is not "USB2" are skipped without any message.
            foreach (SLM item in this.core.ConnectedInstrumentsList)
            {
                if (item.Name == this.selectedInstrument)
                {
                    if (item.Connection.Type == "USB2")
                    {
                        try
                        {
                            this.bw.ReportProgress(0, string.Format(Goldfish.Languages.Language.ReadingAuditStore, item.Name));

                            DateTime? startDate = null;
                            DateTime? endDate = null;
                            bool auditStoreSupported = false;
                            // If the settings cannot be parsed, auditStoreSupported stays false and
                            // nothing is downloaded.
                            try
                            {
                                // The "setting" value is a hex string. It is turned into bytes and
                                // parsed as a settings stream, whose "cap" chunk holds the
                                // capability flags and the audit store dates.
                                SettingsStream stream = new SettingsStream(new MemoryStream(Extra.Converter.HexToBytes(item.GetSettings("setting")), false));
                                if (stream.Chunks.ContainsKey("cap"))
                                {
                                    CapAChunk cap = (CapAChunk)stream.Chunks["cap"];
                                    // Both the AuditStore and LdEq flags are required; with either
                                    // one missing, nothing is read or stored.
                                    auditStoreSupported = cap.basic.HasFlag(CapBasicModes.AuditStore) && cap.basic.HasFlag(CapBasicModes.LdEq);
                                    if (this.system != NoiseSystem.CustomCalculation)
                                    {
                                        // A date whose year is 1970 leaves that bound null.
                                        if (cap.AuditStoreStartDate.Year != 1970)
                                        {
                                            startDate = cap.AuditStoreStartDate;
                                        }
                                        if (cap.AuditStoreEndDate.Year != 1970)
                                        {
                                            endDate = cap.AuditStoreEndDate;
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }

                            if (auditStoreSupported == true)
                            {
                                AuditStore auditStore = new AuditStore(item.Connection.ConnectionInfo.DeviceName + "AUDIT", this.core);
                                // Read is awaited synchronously, which blocks only the worker
                                // thread. GetResult rethrows the original exception, so an
                                // IOException reaches the outer catch unchanged.
                                auditStore.Read().GetAwaiter().GetResult();

                                // Cancellation is checked once between reading and storing. The
                                // break leaves the instrument loop entirely, so any later
                                // instrument with the same name is not handled.
                                if (this.bw.CancellationPending == true)
                                {
                                    break;
                                }
                                this.bw.ReportProgress(0, string.Format(Goldfish.Languages.Language.StoringAuditRecords, item.Name, 0));

                                // The store reports no progress; a timer turns CancellationPending
                                // into its cancellation.
                                var cancel = new System.Threading.CancellationTokenSource();
                                // The timer fires at once and then every 200 ms. The using
                                // disposes it when Store returns, so polling stops together with
                                // the store.
                                using (new System.Threading.Timer(_ => { if (this.bw.CancellationPending) cancel.Cancel(); }, null, 0, 200))
                                    auditStore.Store(startDate, endDate, cancel.Token).GetAwaiter().GetResult();
                            }
                        }
                        catch (IOException)
                        {

                        }
                    }
                }
            }
        }

        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // UserState is always one of the formatted strings passed by bw_DoWork.
            // BackgroundWorker raises this event on the thread that started it, here the UI
            // thread, so controls can be set directly.
            this.lblDownload.Content = e.UserState.ToString();

            // Every call in bw_DoWork passes 0, so the bar stays indeterminate during a download;
            // the determinate branch serves only a positive percentage.
            if (e.ProgressPercentage > 0)
            {
                this.proDownload.IsIndeterminate = false;
                this.proDownload.Value = e.ProgressPercentage;
            }
            else
            {
                this.proDownload.IsIndeterminate = true;
                this.proDownload.Value = 0d;
            }
        }

        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs on success, cancellation and error alike. The result, error and cancellation
            // state are not read; the panel is simply hidden.
            this.gridProgress.Visibility = Visibility.Hidden;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing is refused while the worker runs, and a cancel is requested instead. The
            // user must close again once bw_RunWorkerCompleted has fired.
            if (this.bw.IsBusy == true)
            {
                e.Cancel = true; // don't let window close while download is running

                this.btnCancelDownload_Click(null, null);
            }
        }

        private void btnCancelDownload_Click(object sender, RoutedEventArgs e)
        {
            this.btnCancelDownload.Content = Squid.Languages.Language.Cancelling;
            // CancelAsync only sets CancellationPending; bw_DoWork acts on it after Read and,
            // through its timer, during Store.
            this.bw.CancelAsync(); // cancel download
        }

        private void btnDisplay_Click(object sender, RoutedEventArgs e)
        {
            // The list window opens before this one closes. If a download is running,
            // Window_Closing keeps this window open while the list window still appears.
            Window asl = new Window { Title = this.Title, Content = new AuditStoreList(this.core) };
            asl.Show();
            this.Close();
        }

        #endregion
    }
}
