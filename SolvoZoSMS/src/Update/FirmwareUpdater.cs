/*
 * Keeps a local firmware folder in step with a catalog on the update server, and reports which
 * local firmware files are newer than an instrument's version. Download reads groups.json, then
 * one JSON listing per group, and builds a list of relative paths with MD5 hashes. It then deletes
 * local .cup7 files the catalog no longer lists and queues files that are missing or changed. The
 * queue lives in static fields and is fetched one file at a time: each finished request's
 * continuation stores the file and starts the next, so Download returns before any file is
 * written. GetAvailableUpdates and GetVersion read version numbers back from the stored file
 * names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Loupe.Agent;

namespace SolvoZo.SMS.Update
{
    public class FirmwareUpdater
    {
        /// <summary>
        /// Ends with a separator, so a group name or a catalog-relative path can be appended
        /// directly.
        /// </summary>
        internal static readonly string FIRMWARE_PATH = Const.PROGRAM_DATA + Path.DirectorySeparatorChar + "Contoso Instruments" + Path.DirectorySeparatorChar + "Firmware" + Path.DirectorySeparatorChar;

        internal const string FILE_PATTERN = "*.cup7";

        /// <summary>
        /// Pending downloads as pairs of (path relative to both the local and the server firmware
        /// folder, expected MD5 hex); rebuilt by each Download call and indexed by the continuation
        /// chain.
        /// </summary>
        private static List<Tuple<string, string>> downloadFiles;

        /// <summary>
        /// Counts failed hash checks for the file currently being fetched; it is shared by all
        /// continuations and set back to zero when the chain moves on to the next file.
        /// </summary>
        private static int hashErrorCount;

        public static bool UpdatesAvailable(string instrumentFamily, Version currentVersion)
        {
            return GetAvailableUpdates(instrumentFamily, currentVersion).Count > 0;
        }

        public static IList<string> GetAvailableUpdates(string instrumentFamily, Version currentVersion)
        {
            return GetAvailableUpdates(FIRMWARE_PATH, instrumentFamily, currentVersion);
        }

        /// <summary>
        /// Lists files in the instrument family's subfolder whose name-encoded version is higher
        /// than currentVersion: with current 1.4, X_1.5.cup7 is listed and X_1.4.cup7 is not. The
        /// folder is created first so that a family with no firmware yet gives an empty list;
        /// errors from creating it are ignored here.
        /// </summary>
        public static IList<string> GetAvailableUpdates(string path, string instrumentFamily, Version currentVersion)
        {
            try
            {
                Directory.CreateDirectory(path + instrumentFamily);
            }
            catch
            {
            }

            List<string> files = new List<string>();

            foreach (string file in Directory.GetFiles(path + instrumentFamily, FILE_PATTERN))
            {
                if (GetVersion(file) > currentVersion)
                {
                    files.Add(file);
                }
            }

            return files;
        }

        public static async Task Download()
        {
            try
            {
                Directory.CreateDirectory(FIRMWARE_PATH);

                List<Tuple<string, string>> allFiles = new List<Tuple<string, string>>();
                downloadFiles = new List<Tuple<string, string>>();

                HttpClient web = new HttpClient();
                // Catalog names and queued paths are relative URIs resolved against this base, so
                // a queued group/file.cup7 is fetched from the server's Firmware/group/ folder.
                web.BaseAddress = new Uri(Const.UPDATE_SERVER + "/Firmware/");

                JObject fwInfo = JObject.Parse(await web.GetStringAsync("groups.json"));

                JToken groups = fwInfo.GetValue("groups");

                foreach (JToken group in groups.Children())
                {
                    // A group's name is both the name of its JSON listing and the subfolder
                    // holding its files, locally and on the server.
                    string name = group.SelectToken("name").Value<string>();

                    JObject groupsInfo = JObject.Parse(await web.GetStringAsync(name + ".json"));
                    JToken firmware = groupsInfo.GetValue("firmware");

                    foreach (JToken fw in firmware.Children())
                    {
                        var md5 = fw.SelectToken("hash").Value<string>();
                        var filename = fw.SelectToken("file").Value<string>();

                        // Paths use '/' so they can be compared with local files once their
                        // separators are converted.
                        allFiles.Add(Tuple.Create(name + "/" + filename, md5));
                    }
                }

                // Deletion and queuing only happen when the catalog lists at least one file, so an
                // empty catalog leaves the local folder untouched.
                if (allFiles.Count > 0)
                {
                    foreach (string file in Directory.GetFiles(FIRMWARE_PATH, FILE_PATTERN, SearchOption.AllDirectories))
                    {
                        // Turns Group\file_1.0.cup7 under the firmware folder into
                        // Group/file_1.0.cup7, the form the catalog uses.
                        var relativePath = Path.GetRelativePath(FIRMWARE_PATH, file).Replace(Path.DirectorySeparatorChar, '/');
                        bool isOnWeb = false;
                        foreach (var firmware in allFiles)
                        {
                            if (relativePath == firmware.Item1)
                            {
                                isOnWeb = true;
                                break;
                            }
                        }
                        // Local firmware the catalog does not list is removed; a file that cannot
                        // be deleted is left in place and the scan continues.
                        if (!isOnWeb)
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

                    // A file is queued when it is missing or its MD5 differs from the catalog
                    // hash; the comparison is exact, so catalog hashes must be lowercase hex as
                    // Md5Hash produces.
                    foreach (var firmware in allFiles)
                    {
                        if (File.Exists(FIRMWARE_PATH + firmware.Item1))
                        {
                            if (Md5Hash(File.ReadAllBytes(FIRMWARE_PATH + firmware.Item1)) != firmware.Item2)
                            {
                                downloadFiles.Add(firmware);
                            }
                        }
                        else
                        {
                            downloadFiles.Add(firmware);
                        }
                    }
                }

                if (downloadFiles.Count > 0)
                {
                    // Only the first file is requested here, and the request is not awaited;
                    // DownloadDataCompleted requests each following file, so downloads run one
                    // after another.
                    web.GetByteArrayAsync(new Uri(downloadFiles[0].Item1, UriKind.Relative))
                        .ContinueWith(x => DownloadDataCompleted(web, x, 0));
                }
            }
            catch (Exception e)
            {
                // Any failure while reading the catalog or scanning the folder is logged as a
                // warning and ends the call; nothing is rethrown.
                Error.Logger.Warning(e, "FirmwareUpdater", "Download", "Failed to download firmware update");
            }
        }

        /// <summary>
        /// Handles one finished request for the queued file at fileNumber. A successful download
        /// whose MD5 matches, or whose catalog hash is empty, is written under the firmware folder,
        /// and its group subfolder is created if needed. A hash mismatch requests the same file
        /// again while the error count is at most 5, so one file gets up to six attempts before it
        /// is skipped. A failed request is not retried; the chain just moves on. Exceptions are
        /// logged and stop the chain.
        /// </summary>
        private static void DownloadDataCompleted(HttpClient web, Task<byte[]> task, int fileNumber)
        {
            try
            {
                if (task.IsCompletedSuccessfully)
                {
                    byte[] data = task.Result;

                    var md5 = Md5Hash(data);

                    if (md5 == downloadFiles[fileNumber].Item2 || string.IsNullOrEmpty(downloadFiles[fileNumber].Item2))
                    {

                        string filename = FIRMWARE_PATH + downloadFiles[fileNumber].Item1;
                        Directory.CreateDirectory(Path.GetDirectoryName(filename));

                        using (FileStream output = File.Create(filename))
                        {
                            output.Write(data, 0, data.Length);
                        }
                    }
                    else
                    {
                        hashErrorCount++;
                        if (hashErrorCount <= 5)
                        {
                            web.GetByteArrayAsync(new Uri(downloadFiles[fileNumber].Item1, UriKind.Relative))
                                .ContinueWith(x => DownloadDataCompleted(web, x, fileNumber));
                            return;
                        }
                    }

                }


                // Advances to the next queued file and resets the error count; after the last file
                // the chain ends.
                if (++fileNumber < downloadFiles.Count)
                {
                    hashErrorCount = 0;
                    web.GetByteArrayAsync(new Uri(downloadFiles[fileNumber].Item1, UriKind.Relative))
                        .ContinueWith(x => DownloadDataCompleted(web, x, fileNumber));
                }
            }
            catch (Exception e)
            {
                Error.Logger.Warning(e, "FirmwareUpdater", "DownloadDataCompleted", "Failed to download firmware update");
            }

        }

        /// <summary>
        /// Returns the 16-byte MD5 digest as 32 lowercase hex characters, the form compared with
        /// catalog hashes.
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
        /// Reads the version after the last underscore of the file name without its extension:
        /// Sensor_2.1.3.cup7 gives 2.1.3. A name with no underscore, or a suffix such as 5 or 1.x,
        /// falls back to version 0.0.
        /// </summary>
        public static Version GetVersion(string file)
        {
            try
            {
                var fileName = Path.GetFileNameWithoutExtension(file);
                var separator = fileName.LastIndexOf('_');
                var deviceName = fileName.Substring(0, separator); //if later we have a combined firmware file with more than one device

                return new Version(fileName.Substring(separator + 1));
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
