using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using SolvoZo.SMS.Data;
using SolvoZo.SMS.Error;
using Newtonsoft.Json;
using SolvoZoDLL;
using Console = System.Console;

namespace SolvoZo.SMS.Update {
	/// <summary>
	/// Reads the channel manifest and downloads the newest OS-compatible installer. It checks MD5
	/// and signature, then writes &lt;Id&gt;.xml as the ready marker. DoInstall backs up, runs the
	/// installer and cleans up.
	/// </summary>
	public class UpdaterV2 : IDisposable {
		private class DownloadFile {
			public string FileName { get; set; }
			public string RemoteFileName { get; set; }
			/// <summary>
			/// A null or empty hash skips the MD5 check.
			/// </summary>
			public string? Hash { get; set; }
		}
		private readonly string server;
		private readonly HttpClient web;
		private readonly SoftwareInfo software;
		/// <summary>
		/// Counts failed attempts across retries. Only the constructor resets it, so the limit
		/// covers the updater's whole life.
		/// </summary>
		private int hashErrorCount;
		private int progress;
		private string status;
		private bool restartRequired;

		public bool RestartRequired { get => restartRequired; set => restartRequired = value; }

		public SoftwareInfo Software => software;

		public string Server => server;

		/// <summary>
		/// Leaves server, web and software unset. Only the public constructors make a usable
		/// updater.
		/// </summary>
		internal UpdaterV2() {
			status = "";
		}


		public UpdaterV2(SoftwareInfo software) : this("https://updates.example", software) {
		}
		public UpdaterV2(string updateServer, SoftwareInfo software) : this() {
			// BaseAddress ends in '/', so relative file names resolve inside the channel folder
			// instead of replacing its last segment.
			server = updateServer.TrimEnd('/');
			this.software = software;
			web = new HttpClient() {
				BaseAddress = new Uri(server + "/" + software.UpdateChannel.ToString() + "/")
			};
			hashErrorCount = 0;
		}

		//////////////
		// DOWNLOAD //
		//////////////
		public async Task<bool> CheckForUpdates(bool force) {
			progress = 0;
			// The marker file means a verified installer is waiting. force downloads again anyway.
			if (HasAlreadyDownloaded && !force) {
				// Already have an update to install
				return true;
			}
			try {
				bool updateNeeded = false;

				// Get update info
				InstallerInfo updateInfo = JsonConvert.DeserializeObject<InstallerInfo>(await web.GetStringAsync(software.Name + ".json"));
				InstallerFile? latest = GetLatestCompatibleVersion(updateInfo.Files);
				if (latest != null && latest.Version > AssemblyHelper.GetVersion(software.InstallPath + Path.DirectorySeparatorChar + software.Executable)) {
					// Needs update
					updateNeeded = true;

					Logger.Information("Trace.SMS", "Downloading update - " + latest.Version?.ToString(), latest.FileName);

					DownloadFile file = new DownloadFile() {
						RemoteFileName = latest.FileName,
						FileName = Path.GetFileName(latest.FileName),
						Hash = latest.Hash,
					};
					// Not awaited: true is returned as soon as the download starts. The result
					// arrives through DownloadComplete. ContinueWith runs for faulted downloads
					// too.
					web.GetByteArrayAsync(new Uri(latest.FileName, UriKind.Relative)).ContinueWith(x => FileDownloaded(file, x));
					status = "Downloading";
					// Every in-progress status here reports -1. Only "Failed" reports 0.
					progress = -1;
					InvokeStatusChanged();
				}
				return updateNeeded;
			} catch (Exception ex) {
				Logger.Error(ex, "SMS.Error", "problem checking for updates", software.ToString());
			}
			return false;
		}

		private async void FileDownloaded(DownloadFile dlFile, Task<byte[]> task) {
			// A faulted or cancelled download skips to the retry count, like a hash mismatch does.
			if (task.IsCompletedSuccessfully) {
				byte[] data = task.Result;
				// String == is case-sensitive, so the manifest hash must be lowercase hex, as
				// Md5Hash produces.
				if (Md5Hash(data) == dlFile.Hash || string.IsNullOrEmpty(dlFile.Hash)) {
					// OK 

					// Save the file ... 
					string fileName = Const.UPDATE_PATH + dlFile.FileName;
					try {
						using (FileStream output = File.Create(fileName)) {
							await output.WriteAsync(data);
						}
					} catch (Exception ex) {
						Logger.Error(ex, "SMS.Error", "problem saving downloaded update", software.ToString());
						DownloadCompleted(false);
						return;
					}

					// The signature is checked on the saved file, so it runs after the write.
					if (!CertificateChecker.CertificatesMatch(fileName)) {
						// File Signiture is not valid
						DownloadCompleted(false);
						Logger.Error("SMS.Error", "problem downloading updates - Invalid Signiture", software.ToString());
						return;
					}

					// Done
					DownloadCompleted(true, dlFile.FileName);
					return;
				} else {
					// Need to retry
					Logger.Error("SMS.Error", "problem downloading updates - hash failed. retrying", software.ToString());
				}
			}
			// The first two failures retry. The third gives up, so at most three downloads are
			// tried.
			hashErrorCount++;
			if (hashErrorCount >= 3) {
				DownloadCompleted(false);
				Logger.Error("SMS.Error", "problem downloading updates - too many failures", software.ToString());
				return;
			}
			// The retry uses RemoteFileName, because FileName keeps only the last path segment.
			web.GetByteArrayAsync(new Uri(dlFile.RemoteFileName, UriKind.Relative)).ContinueWith(x => FileDownloaded(dlFile, x));
		}


		public bool HasAlreadyDownloaded => File.Exists(Const.UPDATE_PATH + software.Id + ".xml");

		internal static string Md5Hash(byte[] data) {
			byte[] hash = MD5.HashData(data);
			StringBuilder sb = new StringBuilder(32);
			for (int c = 0; c < hash.Length; c++) {
				// "x2" gives two lowercase digits per byte, so 16 bytes give 32 characters.
				sb.Append(hash[c].ToString("x2"));
			}
			return sb.ToString();
		}

		private void DownloadCompleted(bool ok, string? fileName = null) {
			if (ok) {
				try {
					UpdateInstallInfo installInfo = new UpdateInstallInfo() {
						installPath = software.InstallPath + Path.DirectorySeparatorChar,
						installer = fileName,
						releaseNotes = server + "/" + software.UrlPart + "relnotes.html"
					};
					XmlSerializer s = new XmlSerializer(typeof(UpdateInstallInfo));
					// The marker is written only after the installer is saved and verified, so
					// HasAlreadyDownloaded never points at an unchecked file.
					using (FileStream output = File.Create(Const.UPDATE_PATH + software.Id + ".xml")) {
						s.Serialize(output, installInfo);
					}
					DownloadComplete?.Invoke(this, new DownloadCompleteEventArgs() { Successful = true });
					return;
				} catch (IOException) {
				} catch (InvalidOperationException) {
				} catch (UnauthorizedAccessException) {
				} catch (ArgumentException) {
				}
				DownloadComplete?.Invoke(this, new DownloadCompleteEventArgs() { Successful = false });
			} else {
				DownloadComplete?.Invoke(this, new DownloadCompleteEventArgs() { Successful = false });
			}
		}

		private void InvokeStatusChanged() {
			StatusChanged?.Invoke(this, new StatusChangedEventArgs() { Status = status, Progress = progress });
		}

		public event EventHandler<DownloadCompleteEventArgs>? DownloadComplete;
		public class DownloadCompleteEventArgs : EventArgs {
			public bool Successful { get; set; }
		}

		public event EventHandler<StatusChangedEventArgs>? StatusChanged;
		public class StatusChangedEventArgs : EventArgs {
			public string Status { get; set; }
			public int Progress { get; set; }
		}

		/// <summary>
		/// Requires the marker from a completed download. File.OpenRead throws without it.
		/// </summary>
		internal async Task<bool> DoInstall() {
			// Load the updates info
			UpdateInstallInfo installInfo;
			XmlSerializer s = new XmlSerializer(typeof(UpdateInstallInfo));
			using (FileStream input = File.OpenRead(Const.UPDATE_PATH + software.Id + ".xml")) {
				installInfo = (UpdateInstallInfo)s.Deserialize(input);
			}


			// Create a backup folder
			status = "CreateBackup";
			progress = -1;
			InvokeStatusChanged();
			Logger.Information("Trace.SMS", "Creating backup");
			// An old backup is removed first. If that fails, ZipFile.Open in Create mode may
			// throw, which only logs a warning.
			try {
				if (Directory.Exists(installInfo.installPath + "backup")) {
					Directory.Delete(installInfo.installPath + "backup", true);
				}
				if (File.Exists(installInfo.installPath + "backup.zip")) {
					File.Delete(installInfo.installPath + "backup.zip");
				}
			} catch {
				// Ignore
			}
			await Task.Run(() => {
				try {
					// Files are listed before the archive exists, so backup.zip is never packed
					// into itself.
					string[] files = Directory.GetFiles(installInfo.installPath, "*", SearchOption.AllDirectories);
					// Create Archive
					using (ZipArchive archive = System.IO.Compression.ZipFile.Open(installInfo.installPath + "backup.zip", ZipArchiveMode.Create)) {
						foreach (string file in files) {
							// installPath ends with a separator, so entry names are relative
							// paths.
							string name = file.Replace(installInfo.installPath, "");
							archive.CreateEntryFromFile(file, name);
						}
					}
				} catch (Exception ex) {
					Logger.Warning(ex, "Updater", "Cannot create backup");
				}
			});


			status = "Replace";
			progress = -1;
			InvokeStatusChanged();

			// Verify the signiture
			bool success = true;
			// The installer sat on disk since the download, so its signature is checked again
			// before it runs.
			if (!CertificateChecker.CertificatesMatch(Const.UPDATE_PATH + installInfo.installer)) {
				success = false;
				Logger.Error("Updater", "Installation failed", "Signiture Check Failed");
			}

			Logger.Information("Trace.SMS", "Running installer");

			if (success) {
				try {
					ProcessStartInfo processStartInfo = new System.Diagnostics.ProcessStartInfo(Const.UPDATE_PATH + installInfo.installer) {
						Arguments = $"/U /S /D={installInfo.installPath}",
						CreateNoWindow = true,
						UseShellExecute = false
					};
					using (Process? p = Process.Start(processStartInfo)) {
						// Update Timeout to 10 minutes
						using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromMinutes(10))) {
							await p.WaitForExitAsync(cts.Token);
							if (p.ExitCode != 0) {
								// Problem
								Console.WriteLine("Exit Code: " + p.ExitCode);
								Logger.Error("Updater", "Installation failed", p.ExitCode.ToString());
								success = false;
							}
						}
					}
				} catch (Exception ex) {
					Console.WriteLine("Exception: " + ex);
					Logger.Error(ex, "Updater", "Installation failed");
					success = false;
				}
			}

			// Cleanup
			status = "CleanTemp";
			progress = -1;
			InvokeStatusChanged();
			Logger.Information("Trace.SMS", "Cleanup");
			try {
				// Installer and marker are deleted whether or not the install succeeded, so a
				// failed install needs a new download.
				File.Delete(Const.UPDATE_PATH + installInfo.installer);
				File.Delete(Const.UPDATE_PATH + software.Id + ".xml");
			} catch {
				// Ignore
			}

			if (success) {
				status = "Finished";
				progress = -1;
			} else {
				status = "Failed";
				progress = 0;
			}
			InvokeStatusChanged();
			Logger.Information("Trace.SMS", "Update finished", success ? "OK" : "Failed");
			return success;
		}

		public void Dispose() {
			web.Dispose();
		}

		/// <summary>
		/// Uses its own short-lived client and downloads nothing. Any error, network or parsing,
		/// gives false.
		/// </summary>
		public static async Task<bool> QuickCheck(SoftwareInfo software, Version current) {
			try {
				using (HttpClient web = new HttpClient()) {
					string server = "https://updates.example";
					web.BaseAddress = new Uri(server + "/" + software.UpdateChannel.ToString() + "/");

					InstallerInfo updateInfo = JsonConvert.DeserializeObject<InstallerInfo>(await web.GetStringAsync(software.Name + ".json"));
					InstallerFile? latest = GetLatestCompatibleVersion(updateInfo.Files);
					if (latest != null && latest.Version > current) {
						return true;
					}
				}
			} catch (Exception) {
			}
			return false;
		}

		private static InstallerFile? GetLatestCompatibleVersion(IList<InstallerFile> files) {
			// Only major and minor OS versions count. Both bounds are inclusive. The highest
			// fitting version wins, or null when none fit.
			Version osVersion = new Version(System.Environment.OSVersion.Version.Major, System.Environment.OSVersion.Version.Minor);
			return files.Where(x => osVersion >= x.MinOSVersion && osVersion <= x.MaxOSVersion).OrderBy(x => x.Version).LastOrDefault();
		}

		public bool IsProcessRunning() {
			string name = Path.Combine(software.InstallPath, software.Executable);
			foreach (Process clsProcess in Process.GetProcesses()) {
				try {
					if (!clsProcess.HasExited) {
						// MainModule throws Win32Exception for processes it cannot read. The path
						// comparison is exact and case-sensitive.
						if (clsProcess.MainModule.FileName == name) {
							return true;
						}
					}
				} catch (System.ComponentModel.Win32Exception) {
					// ignore protected processes
				}
			}
			return false;
		}
		public bool IsRunningAsService() {
			// A null ServiceName, a missing service or an access error all give false.
			if (software.ServiceName != null) {
				try {
					using (System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController(software.ServiceName)) {
						return sc.Status == System.ServiceProcess.ServiceControllerStatus.Running;
					}
				} catch (InvalidOperationException) {
					// ignore
				} catch (System.ComponentModel.Win32Exception) {
					// Ignore
				}
			}
			return false;
		}
	}
}
