/*
 * Lets the user pick a removable instrument drive, packs its measurement folders into up to three
 * zip files in a temporary folder, and uploads each zip to an Azure blob container.
 * btnUpload_Click starts DoCompress and DoUpload together. DoCompress builds Overall.zip and then,
 * if chosen, TimeHistory.zip and Audio.zip on a worker thread, and sets overallReady,
 * timehistoryReady and audioReady as each archive is finished. DoUpload polls those flags once a
 * second and sends each archive when its flag is set. Both show progress through ZipProgress and
 * UploadProgress, one CancellationTokenSource stops both, and the busy flag keeps the window open
 * while work runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using SolvoZo.AutoUpdate.Languages;
using SolvoZo.SMS.Error;
using Telerik.Windows.Controls;

namespace SolvoZo.SMS.Error {
    /// <summary>
    /// Interaction logic for OptimusUpload.xaml
    /// </summary>
    public partial class OptimusUpload : SmsWindow {
        // Settings: SMS_METER_UPLOAD_URL and SMS_METER_UPLOAD_SAS_TOKEN point the upload at another container (see README.md).
        private static readonly string AZURE_SAS_TOKEN = Environment.GetEnvironmentVariable("SMS_METER_UPLOAD_SAS_TOKEN") ?? "YOUR_SAS_TOKEN";
        /// <summary>
        /// Both settings are read once, when the class is first used. Without the environment
        /// variables, the fallback URL and token written here are used.
        /// </summary>
        private static readonly string AZURE_URL = Environment.GetEnvironmentVariable("SMS_METER_UPLOAD_URL") ?? "https://storage.example/sms-upload";

        /// <summary>
        /// One entry in the drive list. The instrument field stays null when the drive's settings
        /// file could not be read.
        /// </summary>
        private class Device {
            public string? drive;
            public SimpleSettings.IdAChunk? instrument;
            /// <summary>
            /// Gives the combo box text, which is "serial (drive)" when the settings were read and
            /// the drive root alone otherwise.
            /// </summary>
            public override string ToString() {
                if (instrument != null)
                    return instrument.serial + " (" + drive + ")";
                return drive;
            }
        }

        /// <summary>
        /// Shared by DoCompress and DoUpload and never replaced, so after one cancel every later
        /// wait or check in this window sees it as cancelled.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Each flag is set by the compress thread when its archive is closed and read by
        /// DoUpload's polling loops, which clear it again after that upload.
        /// </summary>
        private bool overallReady;
        private bool timehistoryReady;
        private bool audioReady;

        /// <summary>
        /// True while the drive scan or an upload run is going on. SmsWindow_PreviewClosed refuses
        /// to close while it is set, and btnCancel_Click cancels the work instead.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Restarted for each archive and each time-history folder, so the elapsed and remaining
        /// times describe the current step, not the whole run.
        /// </summary>
        private Stopwatch stopwatchCompress = new Stopwatch();
        private Stopwatch stopwatchUpload = new Stopwatch();

        public OptimusUpload() {
            InitializeComponent();
        }

        /// <summary>
        /// Upload stays disabled until the first scan fills the combo box. Selecting index 0 raises
        /// cmbDrive_SelectionChanged, which enables the button again.
        /// </summary>
        private async void Window_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            busy = true;

            btnUpload.Content = AutoUpdate.Languages.AutoUpdate.StartUpload;
            btnCancel.Content = AutoUpdate.Languages.AutoUpdate.Cancel;

            lblCTime.Text = "";
            lblCRemain.Text = "";
            lblUTime.Text = "";
            lblURemain.Text = "";

            btnUpload.IsEnabled = false;

            var devices = await Refresh();

            cmbDrive.ItemsSource = devices.ToArray();
            if (devices.Count > 0)
                cmbDrive.SelectedIndex = 0;

            busy = false;
        }

        /// <summary>
        /// Scans drives on a thread-pool thread so the window stays responsive. The caller gets the
        /// list back on the UI thread through await.
        /// </summary>
        private static Task<List<Device>> Refresh() {
            return Task.Run(() => {
                List<Device> devices = new List<Device>();
                // find valid drives
                try {
                    // An exception anywhere in the scan ends it early and returns the drives found
                    // so far, which may be none.
                    var drives = DriveInfo.GetDrives();
                    // look for devices
                    foreach (var d in drives) {
                        // A drive is listed only if it is removable, is not A: or B:, is ready,
                        // and has a volume label that starts with one of the two prefixes.
                        if (d.DriveType != DriveType.Removable)
                            continue;
                        if (d.Name == "A:\\" || d.Name == "B:\\")
                            continue;
                        // Readiness is checked before VolumeLabel is read, so the label is only
                        // read from a ready drive.
                        if (d.IsReady == false)
                            continue;
                        if (d.VolumeLabel.StartsWith("CIRRUS") || d.VolumeLabel.StartsWith("PULSAR")) {
                            // read settings
                            try {
                                // A drive whose settings file cannot be opened or parsed is still
                                // listed, but without an instrument, so its upload goes under
                                // UNKNOWN/.
                                SimpleSettings ss = SimpleSettings.OpenRead(d.Name + "setting");
                                devices.Add(new Device() { drive = d.Name, instrument = ss.Instrument });
                            }
                            catch (Exception) {
                                devices.Add(new Device() { drive = d.Name });
                            }
                        }
                    }
                }
                catch (Exception) {
                    // ignored
                }

                return devices;
            });
        }

        /// <summary>
        /// Rescans the drives and replaces the items with new Device objects, so the old selection
        /// does not carry over.
        /// </summary>
        private async void Button_Click(object sender, System.Windows.RoutedEventArgs e) {
            var devices = await Refresh();

            cmbDrive.ItemsSource = devices.ToArray();
        }

        private async void btnUpload_Click(object sender, System.Windows.RoutedEventArgs e) {
            // Does nothing if no drive is selected. cmbDrive_SelectionChanged also keeps the
            // button disabled in that case.
            if (cmbDrive.SelectedItem == null)
                return;

            // show progress panel
            grdSetup.Visibility = System.Windows.Visibility.Collapsed;
            grdProcess.Visibility = System.Windows.Visibility.Visible;

            busy = true;

            // get temp path
            string folder = Path.Combine(Path.GetTempPath(), "OptimusUpload");
            // The three archive paths are set before DoCompress and DoUpload start, because both
            // methods read these fields.
            overallFile = Path.Combine(folder, "Overall.zip");
            timeHistoryFile = Path.Combine(folder, "TimeHistory.zip");
            audioFile = Path.Combine(folder, "Audio.zip");

            // delete old temp
            try {
                // Removes leftovers from an earlier run. Any exception, such as the folder not
                // existing yet, is ignored, and the folder is then created fresh.
                Directory.Delete(folder, true);
            }
            catch (Exception) { }
            Directory.CreateDirectory(folder);

            // compress and upload
            Task tCompress = DoCompress(cmbDrive.SelectedItem as Device);
            // Both tasks start at once. DoCompress returns here at its first await while zipping
            // continues on a worker thread, and DoUpload then begins waiting for overallReady.
            Task tUpload = DoUpload(cmbDrive.SelectedItem as Device);
            try {
                // A cancel makes Task.Delay in DoUpload throw OperationCanceledException, which is
                // caught here. WhenAll still waits for the compress task, so the temp folder is
                // not deleted while an archive is being written.
                await Task.WhenAll(tCompress, tUpload);
            }
            catch (OperationCanceledException) { }

            // delete temp
            try {
                Directory.Delete(folder, true);
            }
            catch (Exception) { }

            // Once the work ends, the button only closes the window, and clearing busy lets the
            // close go through.
            btnCancel.Content = AutoUpdate.Languages.AutoUpdate.Close;
            busy = false;
        }

        private long currentUploadSize;
        private bool uploadFailed;
        private string currentUploadName = "";
        private string overallFile;
        private string timeHistoryFile;
        private string audioFile;
        /// <summary>
        /// Builds the archives one after another on a single worker thread, so Overall.zip can be
        /// uploading while the later archives are still being written.
        /// </summary>
        private async Task DoCompress(Device device) {
            // The checkbox states are read here on the UI thread, before Task.Run, because the
            // worker thread cannot touch WPF controls. A null state counts as unchecked.
            bool includeEmpty = chkEmpty.IsChecked ?? false;
            bool includeTimeHistory = chkTimeHistory.IsChecked ?? false;
            bool includeAudio = chkAudio.IsChecked ?? false;
            bool includeBlank = chkAudioBlank.IsChecked ?? false;

            proCompress.IsIndeterminate = true;
            await Task.Run(() => {
                // overall
                stopwatchCompress.Start();
                {
                    // The archive closes its FileStream when disposed, so the zip is complete on
                    // disk before overallReady is set.
                    using (var zArchive = new ZipArchive(new FileStream(overallFile, FileMode.Create), ZipArchiveMode.Create)) {
                        try {
                            // SETTING and FACTORY are required. If either is missing, the
                            // resulting IOException skips the rest of this archive, but the
                            // archive is still closed and marked ready.
                            zArchive.CreateEntryFromFile(device.drive + "SETTING", "SETTING");
                            zArchive.CreateEntryFromFile(device.drive + "FACTORY", "FACTORY");
                            if (File.Exists(device.drive + "AUDIT"))
                                zArchive.CreateEntryFromFile(device.drive + "AUDIT", "AUDIT");

                            // log files
                            if (Directory.Exists(device.drive + "OVER\\")) {
                                string folderOver = device.drive + "OVER\\";
                                List<string> files = new List<string>();
                                // With includeEmpty, every file in OVER is taken. Otherwise only
                                // .dat files and .fil files whose names begin with [Busy] are
                                // taken.
                                if (includeEmpty)
                                    files.AddRange(
                                        Directory.GetFiles(folderOver));
                                else {
                                    files.AddRange(Directory.GetFiles(folderOver, "*.dat"));
                                    files.AddRange(
                                        Directory.GetFiles(folderOver, "[Busy]*.fil"));
                                }

                                int fileIndex = 0;
                                foreach (string f in files) {
                                    zArchive.CreateEntryFromFile(f,
                                        "OVER/" + Path.GetFileName(f));
                                    // Passes the fraction done to ZipProgress. For example, the
                                    // 3rd of 12 files gives 0.25, which is shown as 25 on the bar.
                                    ZipProgress((++fileIndex) / (double)files.Count, f);
                                }
                            }
                        }
                        catch (ArgumentException) { }
                        catch (IOException) { }
                    }

                    overallReady = true;
                }

                // time history
                if (includeTimeHistory) {
                    // A cancel between archives returns from the worker without setting the later
                    // ready flags.
                    if (cts.IsCancellationRequested)
                        return;

                    stopwatchCompress.Restart();
                    using (var zArchive = new ZipArchive(new FileStream(timeHistoryFile, FileMode.Create), ZipArchiveMode.Create)) {
                        try {
                            List<string> files = new List<string>();
                            // The time-history folders take only .dat files unless includeEmpty
                            // asks for all files.
                            string filter = "*.dat";
                            if (includeEmpty)
                                filter = "*.*";

                            // SPL
                            if (Directory.Exists(device.drive + "SPL\\")) {
                                string folder = device.drive + "SPL\\";
                                files.AddRange(Directory.GetFiles(folder, filter));
                            }

                            int fileIndex = 0;
                            foreach (string f in files) {
                                // Each source folder becomes a folder of the same name inside the
                                // archive.
                                zArchive.CreateEntryFromFile(f, "SPL/" + Path.GetFileName(f));
                                ZipProgress((++fileIndex) / (double)files.Count, f);
                            }

                            if (cts.IsCancellationRequested)
                                return;

                            // An exception in the LEQ, PEAK, LEQPEAK or OCT steps is caught here
                            // and skips the remaining folders. The SPL entries already written
                            // stay in the archive.
                            try {
                                stopwatchCompress.Restart();
                                // LEQ
                                files.Clear();
                                if (Directory.Exists(device.drive + "LEQ\\")) {
                                    string folder = device.drive + "LEQ\\";
                                    files.AddRange(Directory.GetFiles(folder, filter));
                                }

                                fileIndex = 0;
                                foreach (string f in files) {
                                    zArchive.CreateEntryFromFile(f, "LEQ/" + Path.GetFileName(f));
                                    ZipProgress((++fileIndex) / (double)files.Count, f);
                                }

                                // Cancellation is checked only after each folder, so a cancel lets
                                // the current folder finish first.
                                if (cts.IsCancellationRequested)
                                    return;

                                stopwatchCompress.Restart();
                                // PEAK
                                files.Clear();
                                if (Directory.Exists(device.drive + "PEAK\\")) {
                                    string folder = device.drive + "PEAK\\";
                                    files.AddRange(Directory.GetFiles(folder, filter));
                                }

                                fileIndex = 0;
                                foreach (string f in files) {
                                    zArchive.CreateEntryFromFile(f, "PEAK/" + Path.GetFileName(f));
                                    ZipProgress((++fileIndex) / (double)files.Count, f);
                                }

                                if (cts.IsCancellationRequested)
                                    return;

                                // LEQPEAK
                                stopwatchCompress.Restart();
                                files.Clear();
                                if (Directory.Exists(device.drive + "LEQPEAK\\")) {
                                    string folder = device.drive + "LEQPEAK\\";
                                    files.AddRange(Directory.GetFiles(folder, filter));
                                }

                                fileIndex = 0;
                                foreach (string f in files) {
                                    zArchive.CreateEntryFromFile(f, "LEQPEAK/" + Path.GetFileName(f));
                                    ZipProgress((++fileIndex) / (double)files.Count, f);
                                }

                                if (cts.IsCancellationRequested)
                                    return;

                                stopwatchCompress.Restart();
                                // OCT
                                files.Clear();
                                if (Directory.Exists(device.drive + "OCT\\")) {
                                    string folder = device.drive + "OCT\\";
                                    files.AddRange(Directory.GetFiles(folder, filter));
                                }

                                fileIndex = 0;
                                foreach (string f in files) {
                                    zArchive.CreateEntryFromFile(f, "OCT/" + Path.GetFileName(f));
                                    ZipProgress((++fileIndex) / (double)files.Count, f);
                                }
                            }
                            catch (ArgumentException) { }
                            catch (IOException) { }
                        }
                        catch (ArgumentException) { }
                        catch (IOException) { }
                    }

                    // Reached even when an exception cut the archive short, so DoUpload sends
                    // whatever was written.
                    timehistoryReady = true;
                }

                // audio
                if (includeAudio) {
                    if (cts.IsCancellationRequested)
                        return;

                    stopwatchCompress.Restart();
                    using (System.IO.Compression
                               .ZipArchive zArchive = new System.IO.Compression.ZipArchive(
                                   new FileStream(audioFile, FileMode.Create), ZipArchiveMode.Create)) {
                        try {
                            if (Directory.Exists(device.drive + "RECORD\\")) {
                                List<string> files = new List<string>();
                                string folder = device.drive + "RECORD\\";
                                // There are three choices. includeEmpty takes every file in
                                // RECORD, includeBlank takes every .wav, and otherwise only .wav
                                // files whose names start with "voice tag " or "record " are kept.
                                if (includeEmpty)
                                    files.AddRange(
                                        Directory.GetFiles(folder));
                                else if (includeBlank)
                                    files.AddRange(Directory.GetFiles(folder, "*.wav"));
                                else {
                                    files.AddRange(Directory.GetFiles(folder, "voice tag *.wav"));
                                    files.AddRange(Directory.GetFiles(folder, "record *.wav"));
                                }

                                int fileIndex = 0;
                                foreach (string f in files) {
                                    zArchive.CreateEntryFromFile(f,
                                        "RECORD/" + Path.GetFileName(f));
                                    ZipProgress((++fileIndex) / (double)files.Count, f);
                                }
                            }
                        }
                        catch (ArgumentException) { }
                        catch (IOException) { }
                    }

                    audioReady = true;
                }

                // Reset stops and zeroes the timer, so a later run starts from zero.
                stopwatchCompress.Reset();
            });
            // Execution is back on the UI thread after the await, so the labels can be set
            // directly.
            lblCTime.Text = "";
            lblCRemain.Text = "";
            proCompress.IsIndeterminate = false;
            proCompress.Value = 0;
            lblCompress.Text = "Compress: Completed";
        }

        /// <summary>
        /// Called from the worker thread for each zipped file. Dispatcher.Invoke runs the update on
        /// the UI thread and blocks the worker until it finishes.
        /// </summary>
        private void ZipProgress(double progress, string? currentItem) {
            Dispatcher.Invoke(() => {
                TimeSpan elapsed = stopwatchCompress.Elapsed;
                lblCTime.Text = "Elapsed: " + ShowTime(elapsed);
                // A null item switches the bar to indeterminate mode, with no file name and no
                // estimate.
                if (currentItem != null) {
                    lblCompress.Text = "Compressing: " + currentItem;
                    proCompress.IsIndeterminate = false;
                    proCompress.Value = progress * 100;
                    // Remaining time is shown only from 10 % on, computed as elapsed divided by
                    // fraction minus elapsed. For example, 30 s elapsed at 0.25 gives 30 / 25 ×
                    // 100 − 30 = 90 s.
                    if (progress >= 0.1) {
                        try {
                            // TimeSpan.FromSeconds throws for a value outside its range, and the
                            // empty catch then keeps the previous text.
                            TimeSpan tremain =
                                TimeSpan.FromSeconds(
                                    elapsed.TotalSeconds / (progress * 100) *
                                    100 - elapsed.TotalSeconds);
                            lblCRemain.Text = "Remaining: " + ShowTime(tremain);
                        }
                        catch (Exception) { }
                    }
                    else {
                        lblCRemain.Text = "";
                    }
                }
                else {
                    lblCompress.Text = "Compress";
                    proCompress.IsIndeterminate = true;
                    lblCRemain.Text = "";
                }
            });
        }

        /// <summary>
        /// Runs on the UI thread and sends each archive only after DoCompress has set its ready
        /// flag, awaiting between steps.
        /// </summary>
        private async Task DoUpload(Device device) {
            uploadFailed = false;
            if (cts.IsCancellationRequested)
                return;

            // compute upload to path
            string uploadPath = "UNKNOWN/" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm") + "/";
            // Blobs go under "serial/local time as yyyy-MM-dd-HH-mm/", with UNKNOWN in place of
            // the serial when the drive's settings were not read.
            if (device.instrument != null) {
                uploadPath = device.instrument.serial + "/" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm") + "/";
            }

            // setup upload options progress
            Progress<long> progressHandler = new Progress<long>(UploadProgress);
            // The Progress<long> above was created on the UI thread, so each bytes-sent report is
            // posted back to it, and UploadProgress may set controls directly.
            BlobUploadOptions options = new BlobUploadOptions() { ProgressHandler = progressHandler };

            // setup blob client
            BlobContainerClient container = new BlobContainerClient(new Uri(AZURE_URL), new Azure.AzureSasCredential(AZURE_SAS_TOKEN));

            // wait for overall file
            while (!overallReady)
                await Task.Delay(1000, cts.Token);

            // Task.Delay in the wait loop throws on cancel and leaves DoUpload. This check catches
            // a cancel that arrives after the flag was already set.
            if (cts.IsCancellationRequested)
                return;

            BlobClient blobClient = container.GetBlobClient(uploadPath + "Overall.zip");
            stopwatchUpload.Start();
            try {
                currentUploadName = "Overall.zip";
                // The file size is stored so UploadProgress can turn bytes sent into a percentage
                // of it.
                currentUploadSize = new FileInfo(overallFile).Length;
                await blobClient.UploadAsync(overallFile, options);
            }
            catch (Azure.RequestFailedException) {
                // A failed request marks the run as failed but does not stop the later archives.
                // Other exception types are not caught here.
                uploadFailed = true;
            }

            overallReady = false;

            // upload time history
            if (chkTimeHistory.IsChecked.HasValue) {
                // This check must agree with the one DoCompress made. If it were true here but
                // false there, timehistoryReady would never be set and this loop would wait until
                // cancelled.
                if (chkTimeHistory.IsChecked.Value) {
                    while (!timehistoryReady)
                        await Task.Delay(1000, cts.Token);

                    if (cts.IsCancellationRequested)
                        return;

                    blobClient = container.GetBlobClient(uploadPath + "TimeHistory.zip");
                    stopwatchUpload.Restart();
                    try {
                        currentUploadName = "TimeHistory.zip";
                        currentUploadSize = new FileInfo(timeHistoryFile).Length;
                        await blobClient.UploadAsync(timeHistoryFile, options);
                    }
                    catch (Azure.RequestFailedException) {
                        uploadFailed = true;
                    }

                    timehistoryReady = false;
                }
            }

            // upload audio
            if (chkAudio.IsChecked.HasValue) {
                // Same rule as for time history: the audio flag is only ever set when DoCompress
                // also saw this box checked.
                if (chkAudio.IsChecked.Value) {
                    while (!audioReady)
                        await Task.Delay(1000, cts.Token);

                    if (cts.IsCancellationRequested)
                        return;
                    blobClient = container.GetBlobClient(uploadPath + "Audio.zip");
                    stopwatchUpload.Restart();
                    try {
                        currentUploadName = "Audio.zip";
                        currentUploadSize = new FileInfo(audioFile).Length;
                        await blobClient.UploadAsync(audioFile, options);
                    }
                    catch (Azure.RequestFailedException) {
                        uploadFailed = true;
                    }

                    audioReady = false;
                }
            }

            stopwatchUpload.Reset();
            lblUTime.Text = "";
            lblURemain.Text = "";
            proUpload.Value = 0;
            // Reports failure if any of the uploads raised a request failure.
            lblUpload.Text = uploadFailed ? "Upload: Failed" : "Upload: Completed";
        }

        /// <summary>
        /// Turns bytes sent into a percentage of currentUploadSize. For example, 5 MB of a 20 MB
        /// archive gives 25. At 100 % it shows the named archive as completed and clears the bar.
        /// </summary>
        private void UploadProgress(long progress) {
            double p = ((double)progress / currentUploadSize) * 100;
            if (p >= 100) {
                lblUpload.Text = "Upload: Completed " + currentUploadName;
                lblUTime.Text = "";
                lblURemain.Text = "";
                proUpload.Value = 0;
            }
            else {
                lblUpload.Text = "Uploading: " + currentUploadName;
                proUpload.Maximum = 100;
                proUpload.Value = p;
                TimeSpan elapsed = stopwatchUpload.Elapsed;
                lblUTime.Text = "Elapsed: " + ShowTime(elapsed);
                // Estimates the remaining time from 10 % on, using the same formula as ZipProgress
                // but with p already in percent.
                if (p >= 10) {
                    try {
                        TimeSpan tremain =
                            TimeSpan.FromSeconds(elapsed.TotalSeconds / p * 100 -
                                                 elapsed.TotalSeconds);
                        lblURemain.Text = "Remaining: " + ShowTime(tremain);
                    }
                    catch (Exception) { }
                }
                else {
                    lblURemain.Text = "";
                }
            }
        }

        /// <summary>
        /// Cuts the fractional seconds from the TimeSpan text. For example, 00:01:30.5000000
        /// becomes 00:01:30.
        /// </summary>
        private string ShowTime(TimeSpan time) {
            var str = time.ToString();
            int i = str.LastIndexOf('.');
            if (i > 0)
                return str.Substring(0, i);
            return str;
        }

        /// <summary>
        /// While work is running, this cancels it and clears busy first, because
        /// SmsWindow_PreviewClosed would otherwise block the Close below.
        /// </summary>
        private void btnCancel_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (busy) {
                // cancel thread
                cts.Cancel();
                busy = false;
            }

            Close();
        }

        private void SmsWindow_PreviewClosed(object sender, WindowPreviewClosedEventArgs e) {
            // Any close attempt that raises this event is refused while busy, so a running upload
            // ends only through Cancel or on its own.
            if (busy)
                e.Cancel = true;
        }

        private void cmbDrive_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            // Keeps Upload enabled only while a drive is selected, including after a rescan
            // replaces the items.
            btnUpload.IsEnabled = cmbDrive.SelectedItem != null;
        }
    }
}
