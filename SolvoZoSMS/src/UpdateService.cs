/*
 * Background worker for the Windows service that runs a periodic maintenance schedule and hosts
 * the named-pipe SMSTaskServer. ExecuteAsync starts logging, creates the working directories,
 * starts the schedule and the pipe server, and then idles until the host stops. The schedule is a
 * chain: StartTasks waits 60 seconds, then RunAllTasks runs each job whose interval divides a
 * counter kept on disk, advances the counter and calls StartTasks again. Jobs cover cleanup, log
 * packaging and upload to Azure Blob Storage, programs' extra jobs, update checks and installs,
 * firmware download, and self-update through a separate process. StopAsync cancels the chain and
 * disposes the pipe server.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using Azure;
using Azure.Storage.Blobs;
using SolvoZo.SMS.Data;
using SolvoZo.SMS.Error;
using SolvoZo.SMS.Update;
using Gibraltar.Agent;
using Newtonsoft.Json;

namespace SolvoZo.SMS
{
    /// <summary>
    /// Scheduler counter, saved as JSON in state.json so the schedule continues across restarts.
    /// </summary>
    class State { public int Counter { get; set; }}


    public class UpdateService : BackgroundService
    {
        /// <summary>
        /// Both Azure settings are read from environment variables when these are set, and
        /// otherwise fall back to built-in defaults.
        /// </summary>
        private static readonly string AZURE_SAS_TOKEN = Environment.GetEnvironmentVariable("SMS_AZURE_SAS_TOKEN") ?? "<AZURE_SAS_TOKEN>";
        private static readonly string AZURE_URL = Environment.GetEnvironmentVariable("SMS_AZURE_URL") ?? "https://storageaccount.example/analytics";

        private const string LOGGER_CATEGORY_ERROR = "Error.SMS";
        private const string LOGGER_CATEGORY_INFO = "Information.SMS";
        private const string LOGGER_CATEGORY_TRACE = "Trace.SMS";
        /// <summary>
        /// Milliseconds (five minutes) allowed for one program's extra jobs before it is killed.
        /// </summary>
        private const int MISC_JOBS_TIMEOUT = 300000;
        /// <summary>
        /// Intervals are counted in scheduler runs, one per 60-second delay plus run time: 360 runs
        /// is about six hours, 120 about two, 240 about four, 60 about one and 10 about ten
        /// minutes.
        /// </summary>
        private const int UPDATE_INTERVAL = 6 * 60;
        private const int UPDATE_INTERVAL_SELF = 2 * 60;
        private const int LOG_UPLOAD_INTERVAL = 4 * 60;
        private const int MISC_JOBS_INTERVAL = 1 * 60;
        private const int CLEANUP_INTERVAL = 10;
        private CancellationTokenSource cancelTask;
        private SMSTaskServer taskServer;

        /// <summary>
        /// Last state saved; it is used when state.json exists but can't be read or parsed.
        /// </summary>
        private State backupState;

        /// <summary>
        /// Loads software registrations once, before any instance is created.
        /// </summary>
        static UpdateService()
        {
            SMSManager.LoadSMSInfo();
        }

        /// <summary>
        /// Hooks the process-wide unhandled exception event, so that exceptions that reach it are
        /// logged.
        /// </summary>
        public UpdateService(Microsoft.Extensions.Logging.ILogger<UpdateService> logger)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        /// <summary>
        /// If the cast or the first log call throws, that exception is logged instead.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                Logger.Exception((Exception)e.ExceptionObject, LOGGER_CATEGORY_ERROR);
            }
            catch (Exception exc)
            {
                Logger.Exception(exc, LOGGER_CATEGORY_ERROR);
            }
        }

        /// <summary>
        /// Logger is configured before anything else logs. CreateDirectory does nothing for a
        /// folder that already exists, so these calls are repeated safely on every start before any
        /// job writes to the folders.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                Logger.LoggerClass = new LoupeLogger();
                Logger.Start("CirrusSMS", "Service");

                Directory.CreateDirectory(Const.ANALYTICS_PATH);
                Directory.CreateDirectory(Const.TEMP_PATH);
                Directory.CreateDirectory(Const.UPDATE_PATH);
                Directory.CreateDirectory(FirmwareUpdater.FIRMWARE_PATH);
                Directory.CreateDirectory(Const.SOFTWARE_PATH);

                AdminHelper.GrantAccess(Const.SOFTWARE_PATH);

                cancelTask = new CancellationTokenSource();
                StartTasks();

                taskServer = new SMSTaskServer();
                // Listen is not awaited; it runs alongside the idle loop, and only a fault is
                // logged.
                taskServer.Listen().ContinueWith(t => Logger.Exception(t.Exception.GetBaseException(), LOGGER_CATEGORY_ERROR),
                    TaskContinuationOptions.OnlyOnFaulted);

                // On a stop, Task.Delay with stoppingToken throws OperationCanceledException,
                // which the first catch ignores.
                while (!stoppingToken.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
                }
            }
            catch (OperationCanceledException)
            {
                // ignore
            }
            catch (Exception e)
            {
                Logger.Exception(e, LOGGER_CATEGORY_ERROR);
                Console.WriteLine("Service Crash");
                // Any other failure exits the process with code 1.
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Each call schedules one run 60 seconds later. A run that completes calls StartTasks
        /// again at its end. A job exception skips that call, and the fault continuation here logs
        /// the error and restarts the chain instead. Once cancelTask is cancelled, the delay and
        /// the continuation are cancelled, the fault handler does not run, and no new run starts.
        /// </summary>
        private void StartTasks()
        {
            Task.Delay(TimeSpan.FromSeconds(60), cancelTask.Token)
                .ContinueWith(RunAllTasks, cancelTask.Token)
                .Unwrap()
                .ContinueWith(t =>
                {
                    Logger.Exception(t.Exception.GetBaseException(), LOGGER_CATEGORY_ERROR);
                    StartTasks();
                }, TaskContinuationOptions.OnlyOnFaulted);
        }

        private async Task RunAllTasks(Task previous)
        {
            
            cancelTask.Token.ThrowIfCancellationRequested();

            State state;
            // Load state from disk if possible
            if (File.Exists(Const.SMS_PATH + "state.json"))
            {
                try
                {
                    var result = File.ReadAllText(Const.SMS_PATH + "state.json", System.Text.Encoding.UTF8);
                    state = JsonConvert.DeserializeObject<State>(result);
                }
                catch (Exception e)
                {
                    Logger.Error(e, LOGGER_CATEGORY_ERROR, "Cannot read state file");
                    if (backupState != null)
                    {
                        state = backupState;
                    }
                    else
                    {
                        state = new State { Counter = 1 };
                    }
                }
            }
            else
            {
                state = new State { Counter = 1 };
            }

            if (state == null)
                state = new State { Counter = 1 };

            try
            {
                // Run these tasks every 10 minutes only
                cancelTask.Token.ThrowIfCancellationRequested();
                // Each job runs when its interval divides the counter. For example, at counter
                // 240, cleanup (240 % 10), log upload (240 % 240), extra jobs (240 % 60) and
                // self-update (240 % 120) run, but the update check does not (240 % 360 is 240).
                if (state.Counter % CLEANUP_INTERVAL == 0)
                {
                    Cleanup();
                }

                // Every 4 hours
                cancelTask.Token.ThrowIfCancellationRequested();
                if (state.Counter % LOG_UPLOAD_INTERVAL == 0)
                {
                    List<Task> uploadTasks = new List<Task>();
                    // Duplicates as judged by SoftwareNameComparer are skipped, so each product
                    // name is packaged and uploaded once.
                    foreach (var software in SMSManager.GetInstalledSoftware().Distinct(new SoftwareNameComparer()))
                    {
                        if (software.SendUsageStatistics)
                        {
                            // For each product, packaging and then upload run in sequence; upload
                            // runs whatever the packaging result. Products run in parallel.
                            uploadTasks.Add(PackageSessions(software.Name)
                                .ContinueWith(_ => UploadPackages(software.Name)).Unwrap());
                        }
                    }

                    await Task.WhenAll(uploadTasks);
                }

                // Run these tasks every hour only
                cancelTask.Token.ThrowIfCancellationRequested();
                if (state.Counter % MISC_JOBS_INTERVAL == 0)
                {
                    var installInfo = SMSManager.GetInstalledSoftware();
                    List<Task> tasks = new List<Task>();
                    foreach (var software in installInfo)
                    {
                    
                        if (software.HasExtraJobs)
                        {
                            // Extra jobs for all programs run concurrently, each bounded by its
                            // own five-minute timeout.
                            tasks.Add(DoExtraJobs(software, cancelTask.Token));
                        }
                    }

                    if (tasks.Count > 0)
                    {
                        await Task.WhenAll(tasks);
                    }
                }

                cancelTask.Token.ThrowIfCancellationRequested();
                if (state.Counter % UPDATE_INTERVAL == 0)
                {
                    var installInfo = SMSManager.GetInstalledSoftware();
                    // Programs are handled one after another. CheckUpdates waits for any download
                    // it starts to finish, so InstallUpdates sees a completed download.
                    foreach (var software in installInfo)
                    {
                     
                        // Programs with InstallUpdates off are only checked.
                        if (software.InstallUpdates)
                        {
                            await CheckUpdates(software);
                            await InstallUpdates(software);
                        }
                        else
                        {
                            await CheckUpdates(software);
                        }
                    }

                    // Firmware download follows the software updates, within the same interval.
                    await FirmwareUpdater.Download();
                }

             
                cancelTask.Token.ThrowIfCancellationRequested();
                if (state.Counter % UPDATE_INTERVAL_SELF == 0)
                {
                    // Checks for the service's own update and waits for any download, then hands
                    // installation to a separate process.
                    await CheckUpdates(SMSManager.SmsInfo);
                    InstallSMSUpdates();
                }
            }
            finally
            {
                // A job that throws does not hold the schedule on this count; a stop leaves it to run again
                if (!cancelTask.IsCancellationRequested)
                {
                    // The counter wraps at the largest listed interval, 360: at 360 every job that
                    // divides it runs, and the counter is then reset to 0 and incremented to 1. It
                    // therefore cycles through 1 to 360, and 120 still divides 360.
                    if (state.Counter >= new[]
                            { LOG_UPLOAD_INTERVAL, MISC_JOBS_INTERVAL, UPDATE_INTERVAL, CLEANUP_INTERVAL }.Max())
                    {
                        state.Counter = 0;
                    }

                    state.Counter++;

                    try
                    {
                        // The in-memory copy is kept even when the write fails.
                        backupState = state;
                        var stateString = JsonConvert.SerializeObject(state);
                        File.WriteAllText(Const.SMS_PATH + "state.json", stateString, System.Text.Encoding.UTF8);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, LOGGER_CATEGORY_ERROR, "Cannot write state file");
                    }
                }
            }

            // A stop during the jobs ends the run here without scheduling another.
            cancelTask.Token.ThrowIfCancellationRequested();
            StartTasks();

        }

        /// <summary>
        /// Starts the program's executable with /RunSMSJobs, logs each line of its standard output,
        /// and waits up to five minutes. Only on a timeout, and not on a service stop, is the
        /// process tree killed. Both cases reach the "timed out" log message, other errors are
        /// logged, and nothing is rethrown to the scheduler.
        /// </summary>
        private static async Task DoExtraJobs(SoftwareInfo software, CancellationToken cancellationToken)
        {
            Logger.Information(LOGGER_CATEGORY_TRACE, "Running additional scheduled jobs", software.ToString());
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(software.InstallPath + Path.DirectorySeparatorChar + software.Executable, "/RunSMSJobs")
                {
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };
                using (Process? process = Process.Start(startInfo))
                {
                    process.OutputDataReceived += (_, e) => { Logger.Information(LOGGER_CATEGORY_TRACE, "Process Output", e.Data); };
                    process.BeginOutputReadLine();
                    using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        cts.CancelAfter(MISC_JOBS_TIMEOUT);
                        try
                        {
                            await process.WaitForExitAsync(cts.Token);
                        }
                        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                        {
                            process.Kill(true);
                            throw;
                        }
                        Logger.Information(LOGGER_CATEGORY_TRACE, "Finished additional scheduled jobs", software.ToString());
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Logger.Information(LOGGER_CATEGORY_TRACE, "Additional scheduled job timed out", software.ToString());
            }
            catch (Exception ex)
            {
                Logger.Information(ex, LOGGER_CATEGORY_TRACE, "Exception while running additional scheduled jobs", software.ToString());
            }
        }

        /// <summary>
        /// Unregisters programs whose install folder no longer exists, then deletes each program's
        /// update folder and .xml file under UPDATE_PATH. The second loop uses the list fetched
        /// before unregistering, so leftovers of the removed programs are deleted too.
        /// </summary>
        private static void Cleanup()
        {
            var installInfo = SMSManager.GetInstalledSoftware();

            Logger.Information(LOGGER_CATEGORY_TRACE, "Running Cleanup");

            foreach (var software in installInfo)
            {
                if (!Directory.Exists(software.InstallPath))
                {
                    SMSManager.Unregister(software);
                }
            }

            foreach (var software in installInfo)
            {
                if (Directory.Exists(Const.UPDATE_PATH + software.Name))
                {
                    Directory.Delete(Const.UPDATE_PATH + software.Name, true);
                }

                if (File.Exists(Const.UPDATE_PATH + software.Name + ".xml"))
                {
                    File.Delete(Const.UPDATE_PATH + software.Name + ".xml");
                }
            }
        }

        /// <summary>
        /// Acts only when an update has already been downloaded. A program that runs as a service
        /// is stopped, given 30 seconds to stop, updated and started again; a stop timeout skips
        /// the install until a later run. A running program is left for a later run; otherwise the
        /// install runs directly. The last-updated time is recorded only when DoInstall returns
        /// true.
        /// </summary>
        private async Task InstallUpdates(SoftwareInfo software)
        {
            using (var updater = new UpdaterV2(software))
            {
                if (updater.HasAlreadyDownloaded)
                {
                    Logger.Information(LOGGER_CATEGORY_TRACE, "Installing updates", software.ToString());
                    // Stop process
                    if (updater.IsRunningAsService())
                    {
                        using (ServiceController sc = new ServiceController(software.ServiceName))
                        {
                            sc.Stop();
                            try
                            {
                                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));

                                if (await updater.DoInstall())
                                {
                                    SMSManager.SetLastUpdated(software, DateTime.Now);
                                }

                                Logger.Information(LOGGER_CATEGORY_TRACE, "Installing updates finished",
                                    software.ToString());
                            }
                            catch (System.ServiceProcess.TimeoutException)
                            {
                                Logger.Information(LOGGER_CATEGORY_TRACE,
                                    "Installing updates - Service running, retrying later", software.ToString());
                            }
                            finally
                            {
                                // Restarts the service after a successful, failed or timed-out
                                // install; if it still hasn't stopped after another 30 seconds,
                                // Start is skipped.
                                try
                                {
                                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                                    sc.Start();
                                }
                                catch (System.ServiceProcess.TimeoutException) { }
                            }
                        }
                    }
                    else if (updater.IsProcessRunning())
                    {
                        Logger.Information(LOGGER_CATEGORY_TRACE,
                            "Installing updates - Program running, retrying later", software.ToString());
                    }
                    else
                    {
                        if (await updater.DoInstall())
                        {
                            SMSManager.SetLastUpdated(software, DateTime.Now);
                        }

                        Logger.Information(LOGGER_CATEGORY_TRACE, "Installing updates finished", software.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Copies CirrusSMS.exe to CirrusSMS_Updating.exe, overwriting any earlier copy, and starts
        /// the copy with "Service &lt;id&gt;". Program.Main handles those arguments by installing
        /// the downloaded SMS update and exiting. The process is not awaited, and a failure to copy
        /// or start it is logged.
        /// </summary>
        private void InstallSMSUpdates()
        {
            using (var smsUpdater = new UpdaterV2(SMSManager.SmsInfo))
            {
                if (smsUpdater.HasAlreadyDownloaded)
                {
                    Logger.Information(LOGGER_CATEGORY_TRACE, "Installing SMS updates");
                    try
                    {
                        var updaterPath = Const.SMS_PATH + Path.DirectorySeparatorChar + "CirrusSMS.exe";
                        File.Copy(updaterPath, Const.SMS_PATH + Path.DirectorySeparatorChar + "CirrusSMS_Updating.exe", true);

                        Process.Start(
                            new ProcessStartInfo(Const.SMS_PATH + "CirrusSMS_Updating.exe")
                                {
                                    Arguments = "Service " + SMSManager.SmsInfo.Id,
                                    WorkingDirectory = Const.SMS_PATH,
                                    CreateNoWindow = true,
                                    UseShellExecute = false
                                });
                    }
                    catch (Exception e)
                    {
                        Logger.Information(e, LOGGER_CATEGORY_TRACE, "Failed to start sms service update");
                    }

                }
            }
        }

        /// <summary>
        /// Skips the check when an update is already downloaded. If CheckForUpdates reports
        /// updates, it polls once a second until DownloadComplete fires, so callers go on only
        /// after the download has finished or been aborted.
        /// </summary>
        private async Task CheckUpdates(SoftwareInfo software)
        {
            using (var updater = new UpdaterV2(software))
            {
                if (!updater.HasAlreadyDownloaded)
                {
                    Logger.Information(LOGGER_CATEGORY_TRACE, "Checking for updates", software.ToString());
                    var downloadFinishedOrAborted = false;
                    // Subscribed before the check, so a completion raised during CheckForUpdates
                    // still sets the flag.
                    updater.DownloadComplete += (s, e) => { downloadFinishedOrAborted = true; };
                    if (await updater.CheckForUpdates())
                    {
                        do
                        {
                            await Task.Delay(1000);
                        } while (!downloadFinishedOrAborted);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the product's new and recent sessions, or only those that are also critical or
        /// crashed when criticalOnly is set, to a fresh GUID-named path under
        /// ANALYTICS_PATH/&lt;product&gt;. Errors are logged, not thrown.
        /// </summary>
        private async Task PackageSessions(string productName, bool criticalOnly = false)
        {
            var path = "";
            try
            {
                Logger.Information(LOGGER_CATEGORY_TRACE, "Packaging logs", productName);
                using (var packager = new Packager(productName))
                {
                    path = Const.ANALYTICS_PATH + productName + Path.DirectorySeparatorChar +
                               Guid.NewGuid().ToString();

                    try
                    {
                        // GetDirectoryName(path) is the product's analytics folder, so its
                        // contents are deleted before packaging; a failed delete is ignored.
                        Directory.Delete(Path.GetDirectoryName(path), true);
                    }
                    catch (Exception)
                    {
                        // ignored
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(path));

                    // Packaging is synchronous, so it is run on the thread pool.
                    await Task.Run(() =>
                    {
                        if (criticalOnly)
                        {
                            packager.SendToFile(
                                session => session.IsNewAndRecent() && session.IsCriticalOrCrashed(),
                                true, path);
                            return;
                        }

                        packager.SendToFile(
                            session => session.IsNewAndRecent(),
                            true, path);
                    });
                }
            }
            catch (Exception e)
            {
                Logger.Exception(e, LOGGER_CATEGORY_ERROR);
            }
        }

        private async Task UploadPackages(string productName)
        {
            try
            {
                var container = new BlobContainerClient(new Uri(AZURE_URL), new AzureSasCredential(AZURE_SAS_TOKEN));
                Logger.Information(LOGGER_CATEGORY_TRACE, "Uploading logs", productName);
                foreach (var file in Directory.GetFiles(Const.ANALYTICS_PATH + productName, "*.glp"))
                {
                    try
                    {
                        var creationDate = File.GetCreationTimeUtc(file);

                        var blobName = productName + "/" + creationDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "/" +
                                    Path.GetFileName(file);
                        // Try to upload file
                        await container.GetBlobClient(blobName).UploadAsync(file);
                        File.Delete(file);
                    }
                    catch (Exception e)
                    {
                        Logger.Exception(e, LOGGER_CATEGORY_INFO);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Exception(e, LOGGER_CATEGORY_ERROR);
            }
        }

        #region Service Control
        /// <summary>
        /// Cancels the schedule and disposes the pipe server so that Listen exits, then waits five
        /// seconds before stopping Logger.
        /// </summary>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            cancelTask.Cancel();
            cancelTask.Dispose();
            taskServer.Dispose();
            taskServer = null;
            await Task.Delay(5000, cancellationToken);
            Logger.Stop();
        }

        #endregion

    }
}
