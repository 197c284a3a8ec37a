/*
 * Checks the update server for a newer installer of one piece of software, downloads and verifies
 * it, and later installs it. CheckForUpdates reads the software's JSON listing from its channel
 * folder, picks the newest installer the running OS supports, and starts a download whose
 * continuation checks the MD5 and the signing certificate. A successful download writes an XML
 * marker named after the software Id that describes the install. HasAlreadyDownloaded tests for
 * that marker and DoInstall reads it, so DoInstall needs a completed download first. DoInstall
 * zips a backup of the install folder, runs the installer, and then deletes the installer and the
 * marker.
 */
using SolvoZo.SMS.Data;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Newtonsoft.Json;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.IO.Compression;

namespace SolvoZo.SMS.Update
{
    /// <summary>
    /// Owns one HttpClient bound to the software's channel folder and reports progress through the
    /// StatusChanged and DownloadComplete events.
    /// </summary>
    public class UpdaterV2 : IDisposable
    {
        private readonly string server;
        private readonly HttpClient web;
        private readonly SoftwareInfo software;

        /// <summary>
        /// Counts failed download attempts on this instance; the third failure ends the download as
        /// unsuccessful.
        /// </summary>
        private int hashErrorCount;
        /// <summary>
        /// Progress and status are the values the next StatusChanged event reports.
        /// </summary>
        private int progress;
        private string status;

        public bool RestartRequired {
            set { restartRequired = value; }
            get { return restartRequired; }
        }

        private bool restartRequired;

        public SoftwareInfo Software { get { return software; } }

        public string Server { get { return server; } }

        /// <summary>
        /// Used by the other constructors to start with an empty status.
        /// </summary>
        internal UpdaterV2()
        {
            status = "";
        }

        public UpdaterV2(SoftwareInfo software) : this(Const.UPDATE_SERVER, software)
        { }

        /// <summary>
        /// Trailing slashes are trimmed so the base address has exactly one separator: a server
        /// ending in '/' with channel Beta gives server/Beta/. The trailing '/' on the base makes
        /// relative names such as Name.json resolve inside the channel folder rather than replacing
        /// its last segment.
        /// </summary>
        public UpdaterV2(string updateServer, SoftwareInfo software) : this()
        {
            server = updateServer.TrimEnd('/');
            this.software = software;
            web = new HttpClient();
            web.BaseAddress = new Uri(server + "/" + software.UpdateChannel + "/");
            hashErrorCount = 0;
        }

        /// <summary>
        /// Returns true when an update is already downloaded (unless force is set) or when a newer
        /// compatible installer was found and its download started. The download itself finishes
        /// later and is reported through DownloadComplete. Returns false when the installed
        /// executable is current, no installer fits this OS, or the lookup fails; failures are
        /// logged, not thrown.
        /// </summary>
        public async Task<bool> CheckForUpdates(bool force = false)
        {
            progress = 0;

            if (HasAlreadyDownloaded && !force)
            {
                return true;
            }

            try
            {
                bool updateNeeded = false;

                InstallerInfo installerInfo = JsonConvert.DeserializeObject<InstallerInfo>(
                    await web.GetStringAsync(software.Name + ".json"));

                InstallerFile latest = GetLatestCompatibleVersion(installerInfo.Files);

                if (latest != null)
                {
                    // Compares the listed version with the version AssemblyHelper reports for the
                    // installed executable: a listed 2.3.0 against an installed 2.2.5 starts a
                    // download.
                    if (latest.Version > AssemblyHelper.GetVersion(software.InstallPath + Path.DirectorySeparatorChar + software.Executable))
                    {
                        updateNeeded = true;
                        
                        Error.Logger.Information("Trace.SMS", $"Downloading update - {latest.Version?.ToString()}", latest.FileName);
                        DownloadFile file = new DownloadFile()
                        {
                            RemoteFileName = latest.FileName,
                            FileName = latest.FileName,
                            Hash = latest.Hash
                        };
                        // Not awaited: FileDownloaded runs when the request ends, so this method
                        // returns while the download is still running.
                        web.GetByteArrayAsync(new Uri(latest.FileName, UriKind.Relative))
                            .ContinueWith(x => FileDownloaded(file, x));
                        status = "Downloading";
                        progress = -1;
                        InvokeStatusChanged();
                    }
                }
                return updateNeeded;
            }
            catch (Exception e)
            {
                Error.Logger.Error(e, "SMS.Error", "problem checking for updates", software.ToString());
            }

            return false;
        }

        public event EventHandler<DownloadCompleteEventArgs> DownloadComplete;

        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        /// <summary>
        /// Handles one finished request. A successful download whose MD5 matches, or whose expected
        /// hash is empty, is saved to the update folder and must then pass the certificate check. A
        /// write failure or a certificate failure ends the download as unsuccessful without a
        /// retry. A failed request or a hash mismatch falls through to the retry count below.
        /// </summary>
        private async void FileDownloaded(DownloadFile dlFile, Task<byte[]> task)
        {
            if (task.IsCompletedSuccessfully)
            {
                byte[] data = task.Result;

                if (Md5Hash(data) == dlFile.Hash || string.IsNullOrEmpty(dlFile.Hash))
                {
                    string fileName = Const.UPDATE_PATH + dlFile.FileName;
                    try
                    {
                        using (FileStream output = File.Create(fileName))
                        {
                            await output.WriteAsync(data);
                        }
                    }
                    catch (Exception e)
                    {
                        Error.Logger.Error(e, "SMS.Error", "problem downloading updates - cannot write file", software.ToString());
                        DownloadCompleted(false);
                        return;
                    }

                    if (!CertificateChecker.CertificatesMatch(fileName))
                    {
                        DownloadCompleted(false);
                        
                        Error.Logger.Error("SMS.Error", "problem downloading updates - Invalid Signiture", software.ToString());
                        return;
                    }

                    DownloadCompleted(true, dlFile.FileName);
                    return;
                }
                else
                {
                    Error.Logger.Error("SMS.Error", "problem downloading updates - hash failed. retrying", software.ToString());
                }
            }

            // With the counter starting at zero, the first two failures retry and the third
            // reports failure, so a file gets three attempts.
            if(++hashErrorCount >= 3)
            {
                DownloadCompleted(false);

                Error.Logger.Error("SMS.Error", "problem downloading updates - too many failures", software.ToString());

                return;
            }

            web.GetByteArrayAsync(new Uri(dlFile.RemoteFileName, UriKind.Relative))
                .ContinueWith(x => FileDownloaded(dlFile, x));
        }

        /// <summary>
        /// True while a completed download's marker file exists; DoInstall deletes the marker after
        /// installing, and from then on CheckForUpdates queries the server again.
        /// </summary>
        public bool HasAlreadyDownloaded => File.Exists(Const.UPDATE_PATH + software.Id + ".xml");

        /// <summary>
        /// Gives the digest as 32 lowercase hex characters, so listed hashes must use the same form
        /// to match.
        /// </summary>
        internal static string Md5Hash(byte[] data)
        {
            byte[] hashBytes = MD5.HashData(data);
            StringBuilder builder = new StringBuilder(32);
            for (byte i = 0; i < hashBytes.Length; i++)
            {
                builder.Append(hashBytes[i].ToString("x2"));
            }

            return builder.ToString();
        }

        /// <summary>
        /// On success, writes the marker XML that DoInstall later reads and then raises
        /// DownloadComplete with Successful true. The marker holds the install folder (ending in a
        /// separator), the installer's file name in the update folder, and a release-notes address
        /// built from the server and the software URL part. If the marker cannot be written, the
        /// event reports false instead, so listeners only see success when DoInstall has what it
        /// needs.
        /// </summary>
        private void DownloadCompleted(bool ok, string fileName = null)
        {
            if (ok)
            {
                try
                {
                    UpdateInstallInfo installInfo = new UpdateInstallInfo
                    {
                        installPath = software.InstallPath + Path.DirectorySeparatorChar,
                        installer = fileName,
                        releaseNotes = server + "/" + software.UrlPart + "relnotes.html"
                    };

                    XmlSerializer xs = new XmlSerializer(typeof(UpdateInstallInfo));

                    using (FileStream output = File.Create(Const.UPDATE_PATH + software.Id + ".xml"))
                    {
                        xs.Serialize(output, installInfo);
                    }

                    DownloadComplete?.Invoke(this,
                        new DownloadCompleteEventArgs
                        {
                            Successful = true
                        });
                    return;
                }
                catch (IOException) { }
                catch (InvalidOperationException) { }
                catch (UnauthorizedAccessException) { }
                catch (ArgumentException) { }
                DownloadComplete?.Invoke(this, new DownloadCompleteEventArgs { Successful = false });
            }
            else
            {
                DownloadComplete?.Invoke(this,
                    new DownloadCompleteEventArgs
                    {
                        Successful = false
                    });
            }
        }

        /// <summary>
        /// Sends the current status and progress fields, so callers set both before calling.
        /// </summary>
        private void InvokeStatusChanged()
        {
            StatusChanged?.Invoke(this,
                new StatusChangedEventArgs
                {
                    Status = this.status,
                    Progress = this.progress
                });
        }

        /// <summary>
        /// FileName is the local name in the update folder and RemoteFileName the path requested
        /// from the channel folder; CheckForUpdates sets both to the same listed name.
        /// </summary>
        private class DownloadFile
        {
            public string FileName { get; set; }
            public string RemoteFileName { get; set; }
            public string Hash { get; set; }
        }

        public class DownloadCompleteEventArgs : EventArgs
        {
            public bool Successful { get; set; }
        }

        public class StatusChangedEventArgs : EventArgs
        {
            public string Status { get; set; }

            public int Progress { get; set; }
        }

        /// <summary>
        /// Installs the download described by the marker file, and throws if the marker is missing
        /// or unreadable, since that read is outside any try. The steps run in a fixed order:
        /// backup, certificate check, installer run, cleanup, final status. A backup failure is
        /// only logged and does not stop the install. Returns true only when the certificate check
        /// passes and the installer exits with code 0 within ten minutes.
        /// </summary>
        internal async Task<bool> DoInstall()
        {
            XmlSerializer xs = new XmlSerializer(typeof(UpdateInstallInfo));

            UpdateInstallInfo installInfo;

            using (FileStream input = File.OpenRead(Const.UPDATE_PATH + software.Id + ".xml"))
            {
                installInfo = (UpdateInstallInfo)xs.Deserialize(input);
            }

            status = "CreateBackup";
            progress = -1;
            InvokeStatusChanged();
            Error.Logger.Information("Trace.SMS", "Creating backup", null);
            
            //create backup
            try
            {
                // Old backups are removed first because ZipArchiveMode.Create fails on an existing
                // file; errors here are ignored.
                if (Directory.Exists(installInfo.installPath + "backup"))
                {
                    Directory.Delete(installInfo.installPath + "backup", true);
                }
                if (File.Exists(installInfo.installPath + "backup.zip"))
                {
                    File.Delete(installInfo.installPath + "backup.zip");
                }
            }
            catch (Exception)
            {
            }
            
            await Task.Run(() =>
            {
                try
                {
                    // The file list is taken before backup.zip is created, so the archive never
                    // includes itself.
                    string[] files = Directory.GetFiles(installInfo.installPath, "*", SearchOption.AllDirectories);

                    using (ZipArchive archive = System.IO.Compression.ZipFile.Open(installInfo.installPath + "backup.zip", ZipArchiveMode.Create))
                    {
                        foreach (string file in files)
                        {
                            // Entry names are paths relative to the install folder: with
                            // installPath Install\, the file Install\bin\a.dll becomes bin\a.dll.
                            string entryName = file.Replace(installInfo.installPath, "");
                            archive.CreateEntryFromFile(file, entryName);
                        }
                    }

                }
                catch (Exception ex)
                {
                    Error.Logger.Warning(ex, "Updater", "Cannot create backup", null);

                }
            });




            //run installer
            status = "Replace";
            progress = -1; //use marque progress bar
            InvokeStatusChanged();

            bool success = true;
            // A failed check skips running the installer, but cleanup still runs and the result is
            // false.
            if (!CertificateChecker.CertificatesMatch(Const.UPDATE_PATH + installInfo.installer))
            {
                success = false;
                Error.Logger.Error("Updater", "Installation failed", "Signiture Check Failed");
            }
            

            Error.Logger.Information("Trace.SMS", "Running installer", null);
            if (success)
            {
                try
                {
                    // The installer starts without a shell and without a console window; the
                    // install folder is passed after /D=.
                    ProcessStartInfo startInfo = new ProcessStartInfo(Const.UPDATE_PATH + installInfo.installer)
                    {
                        Arguments = $"/U /S /D={installInfo.installPath}",
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    
                    using (Process p = Process.Start(startInfo))
                    using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromMinutes(10)))
                    {
                        // The token cancels the wait after ten minutes; the resulting
                        // OperationCanceledException is caught below and counted as a failure, and
                        // cancelling the wait does not stop the installer process.
                        await p.WaitForExitAsync(cts.Token);

                        if (p.ExitCode != 0)
                        {
                            Console.WriteLine("Exit Code: " + p.ExitCode);
                            Error.Logger.Error("Updater", "Installation failed", p.ExitCode.ToString());
                            success = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Exception: " + ex);
                    Error.Logger.Error(ex, "Updater", "Installation failed", null);
                    success = false;
                }
                
            }


            status = "CleanTemp";
            progress = -1;
            InvokeStatusChanged();
            Error.Logger.Information("Trace.SMS", "Cleanup", null);
            //remove temp installer file.
            
            try
            {
                // The installer and the marker are deleted whether or not the install succeeded,
                // so a failed install needs a new download; delete errors are ignored.
                File.Delete(Const.UPDATE_PATH + installInfo.installer);
                File.Delete(Const.UPDATE_PATH + software.Id + ".xml");
            }
            catch(Exception)
            { }

            // Finished leaves progress at -1, while Failed resets it to 0.
            if (success)
            {
                status = "Finished";
                progress = -1;
            }
            else
            {
                status = "Failed";
                progress = 0;
            }
            InvokeStatusChanged();

            Error.Logger.Information("Trace.SMS", "Update finished", success ? "OK" : "Failed");

            return success;
        }

        /// <summary>
        /// Releases the HttpClient created in the constructor.
        /// </summary>
        public void Dispose()
        {
            web.Dispose();
        }

        /// <summary>
        /// Looks up the newest OS-compatible installer on the default update server and compares it
        /// with the given version, without downloading anything. Any error, including a network
        /// failure, gives false.
        /// </summary>
        public static async Task<bool> QuickCheck(SoftwareInfo software, Version current)
        {
            try
            {
                using (HttpClient web = new HttpClient())
                {
                    web.BaseAddress = new Uri(Const.UPDATE_SERVER + "/" + software.UpdateChannel + "/");

                    InstallerInfo installerInfo = JsonConvert.DeserializeObject<InstallerInfo>(
                        await web.GetStringAsync(software.Name + ".json"));

                    InstallerFile latest = GetLatestCompatibleVersion(installerInfo.Files);

                    if (latest != null && latest.Version > current)
                    {
                        return true;
                    }
                }
            }
            catch (Exception) { }


            return false;
        }

        private static InstallerFile GetLatestCompatibleVersion(IList<InstallerFile> files)
        {
            // Only major and minor are kept, so OS 10.0.19045 is compared as 10.0, and a listing
            // with MinOSVersion 6.1 and MaxOSVersion 10.0 then qualifies. Both bounds are
            // inclusive; the highest Version among qualifying files wins, or null if none
            // qualifies.
            Version osVersion = new Version(Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor);
            //filter files where the OS is valid
            var validVersions = files.Where(x => osVersion >= x.MinOSVersion && osVersion <= x.MaxOSVersion);
            return validVersions.OrderBy(x => x.Version).LastOrDefault();
        }

        /// <summary>
        /// Reports whether any process's main module path equals InstallPath combined with
        /// Executable; the comparison is an exact, case-sensitive string match. Processes whose
        /// modules cannot be read raise Win32Exception and are skipped.
        /// </summary>
        public bool IsProcessRunning()
        {
            string path = Path.Combine(software.InstallPath, software.Executable);
            
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    // if the path is the same as ours and we're not dieing
                    if (!process.HasExited
                        && process.MainModule.FileName == path)
                    {
                        return true;
                    }
                }
                catch (Win32Exception)
                { }
                
            }

            return false;

        }

        /// <summary>
        /// True only when ServiceName is set and that service is running; a missing service or an
        /// access error gives false.
        /// </summary>
        public bool IsRunningAsService()
        {
            if (software.ServiceName != null)
            {
                try
                {
                    using (ServiceController controller = new ServiceController(software.ServiceName))
                    {
                        return controller.Status == ServiceControllerStatus.Running;
                    }
                }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { }
            }

            return false;
        }
    }
}
