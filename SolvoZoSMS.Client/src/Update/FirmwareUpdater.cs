using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;


namespace SolvoZo.SMS.Update
{
	/// <summary>
	/// Class to manage Firmware Updates.
	/// </summary>
	public class FirmwareUpdater
	{
		/// <summary>
		/// Firmware storage path
		/// </summary>
		internal static readonly string FIRMWARE_PATH = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + @"Northwind Instruments" + Path.DirectorySeparatorChar + @"Firmware" + Path.DirectorySeparatorChar;
		
		/// <summary>
		/// Firmware filename format
		/// </summary>
		internal const string FILE_PATTERN = "*.cup7";

		/// <summary>
		/// List of any files needing to download;
		/// </summary>
		private static List<Tuple<string, string>> downloadFiles;

		/// <summary>
		/// Count of errors when downloading files.
		/// </summary>
		private static int hashErrorCount;

		/// <summary>
		/// Checks for firmware updates.
		/// </summary>
		/// <returns>True if one or more firmware files available</returns>
		public static bool UpdatesAvailable(string instrumentFamily, Version currentVersion)
		{
			return GetAvailableUpdates(instrumentFamily, currentVersion).Count > 0;
		}

		/// <summary>
		/// Gets a list of available updates
		/// </summary>
		/// <param name="instrumentFamily">Family name of instrument</param>
		/// <param name="currentVersion">Current version to compare</param>
		/// <returns>Filenames of any update firmware</returns>
		public static IList<string> GetAvailableUpdates(string instrumentFamily, Version currentVersion)
		{
			return GetAvailableUpdates(FIRMWARE_PATH, instrumentFamily, currentVersion);
		}

		/// <summary>
		/// Gets a list of available updates
		/// </summary>
		/// <param name="path">Root folder to search for updates</param>
		/// <param name="instrumentFamily">Family name of instrument</param>
		/// <param name="currentVersion">Current version to compare</param>
		/// <returns>Filenames of any update firmware</returns>
		public static IList<string> GetAvailableUpdates(string path, string instrumentFamily, Version currentVersion)
		{
			//Ensure folder exists
			try
			{
				Directory.CreateDirectory(path + instrumentFamily);
			}
			catch
			{
			}
			List<string> availableUpdates = [];

			//Look for firmware files that are newer that the installed version.
			foreach(string file in Directory.GetFiles(path + instrumentFamily, FILE_PATTERN))
			{
				if(GetVersion(file) > currentVersion)
				{
					availableUpdates.Add(file);
				}
			}
			return availableUpdates;
		}

		/// <summary>
		/// Downloads any firmware listed on the update server that is missing locally
		/// or whose md5 hash doesn't match the listed hash.
		/// </summary>
		public static async Task Download()
		{
			try
			{
				Directory.CreateDirectory(FIRMWARE_PATH);
				List<Tuple<string, string>> allFiles = [];

				downloadFiles = [];

				//Get a list of all products 
				HttpClient web = new()
				{
					BaseAddress = new Uri("https://firmware.northwind.example/Firmware/")
				};
				JToken groups = JObject.Parse(await web.GetStringAsync("groups.json")).GetValue("groups");
				foreach (JToken group in groups.Children())
				{
					string name = group.SelectToken("name").Value<string>();

					//Get Files
					JToken firmware = JObject.Parse(await web.GetStringAsync(name + ".json")).GetValue("firmware");
					foreach (JToken file in firmware.Children())
					{
						string hash = file.SelectToken("hash").Value<string>();
						string fileName = file.SelectToken("file").Value<string>();
						string relativePath = name + "/" + fileName;
						if (IsInFirmwareFolder(relativePath))
						{
							allFiles.Add(Tuple.Create(relativePath, hash));
						}
					}
				}

				//Download files if required
				if (allFiles.Count > 0)
				{
					//Remove any files not in the file list
					foreach (string file in Directory.GetFiles(FIRMWARE_PATH, FILE_PATTERN, SearchOption.AllDirectories))
					{
						string fileName = Path.GetRelativePath(FIRMWARE_PATH, file).Replace(Path.DirectorySeparatorChar, '/');
						bool found = false;
						foreach (Tuple<string, string> f in allFiles)
						{
							if (fileName == f.Item1)
							{
								found = true;
								break;
							}
						}

						if (!found)
						{
							try
							{
								File.Delete(file);
							}
							catch (ArgumentException)
							{
							}
							catch (IOException)
							{
							}
							catch (UnauthorizedAccessException)
							{
							}
						}
					}

					//Download any missing files;
					foreach(Tuple<string, string> file in allFiles)
					{
						if (File.Exists(FIRMWARE_PATH + file.Item1))
						{
							//File already exists, so check its md5 hash
							if (Md5Hash(File.ReadAllBytes(FIRMWARE_PATH + file.Item1)) != file.Item2)
							{
								//File exists, but md5 hash doesn't match so save for later
								downloadFiles.Add(file);
							}
						}
						else
						{
							//File doesn't exist, so save for later
							downloadFiles.Add(file);
						}
					}
				}

				//If still files to download, then download first file
				//and use the completd event to get the rest.
				if (downloadFiles.Count > 0)
				{
					_ = web.GetByteArrayAsync(new Uri(downloadFiles[0].Item1, UriKind.Relative)).ContinueWith((x) => DownloadDataCompleted(web, x, 0));
				}
			}
			catch (Exception ex)
			{
				Error.Logger.Warning(ex, "FirmwareUpdater", "Download", "Failed to download firmware update");
			}
		}

		/// <summary>
		/// Download completed handler for each firmware file
		/// </summary>
		/// <param name="web">HttpClient used for the downloads</param>
		/// <param name="task">Completed download task</param>
		/// <param name="fileNumber">Index of the downloaded file in the download list</param>
		private static void DownloadDataCompleted(HttpClient web, Task<byte[]> task, int fileNumber)
		{
			try
			{
				if (task.IsCompletedSuccessfully)
				{
					byte[] result = task.Result;
					if (Md5Hash(result) == downloadFiles[fileNumber].Item2 || string.IsNullOrEmpty(downloadFiles[fileNumber].Item2))
					{
						string fullPath = FIRMWARE_PATH + downloadFiles[fileNumber].Item1;
						_ = Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
						using FileStream outputFile = File.Create(fullPath);
						//Write downloaded data to file
						outputFile.Write(result, 0, result.Length);
					}
					else
					{
						hashErrorCount++;
						if (hashErrorCount <= 5) //Give up on downloading file if hash never matches
						{
							//Retry this file download
							_ = web.GetByteArrayAsync(new Uri(downloadFiles[fileNumber].Item1, UriKind.Relative)).ContinueWith((x) => DownloadDataCompleted(web, x, fileNumber));
							return;
						}
					}
				}

				//If there are more files to download then download the next one.
				if (++fileNumber < downloadFiles.Count)
				{
					hashErrorCount = 0;
					_ = web.GetByteArrayAsync(new Uri(downloadFiles[fileNumber].Item1, UriKind.Relative)).ContinueWith((x) => DownloadDataCompleted(web, x, fileNumber));
				}
			}
			catch (Exception ex)
			{
				Error.Logger.Warning(ex, "FirmwareUpdater", "DownloadDataCompleted", "Failed to download firmware update");
			}
		}

		/// <summary>
		/// Checks that a relative firmware path resolves to a location within the firmware folder.
		/// </summary>
		private static bool IsInFirmwareFolder(string relativePath)
		{
			string basePath = Path.GetFullPath(FIRMWARE_PATH);
			string fullPath = Path.GetFullPath(FIRMWARE_PATH + relativePath);
			return fullPath.Length > basePath.Length && fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Gets the md5 hash of the supplied data as a lower case hex string.
		/// </summary>
		internal static string Md5Hash(byte[] data)
		{
			byte[] hash = MD5.HashData(data);
			var hashBuffer = new StringBuilder(32);
			for (int i = 0; i < hash.Length; i++)
			{
				_ = hashBuffer.Append(hash[i].ToString("x2"));
			}
			return hashBuffer.ToString();
		}

		/// <summary>
		/// Gets Version from the end of a file name, after the last underscore - e.g. CUP7_2000234_1.2.cup7
		/// </summary>
		/// <param name="file">File Name</param>
		/// <returns>Version from file name, or an empty version if it can't be read</returns>
		public static Version GetVersion(string file)
		{
			try
			{
				string? filename = Path.GetFileNameWithoutExtension(file);
				int separator = filename.LastIndexOf('_');
				string systemId = filename[..separator];
				return new Version(filename[(separator + 1)..]);
			}
			catch (ArgumentException)
			{
			}
			catch (FormatException)
			{
			}

			return new Version();
		}
	}
}
