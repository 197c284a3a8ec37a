/*
 * Keeps the registry of software managed by SMS as one XML file per package in
 * Const.SOFTWARE_PATH, named by the package's GUID. SMS's own record lives in smsinfo.xml under
 * Const.SMS_PATH. LoadSMSInfo must run first to fill the cached SmsInfo, which both
 * GetSoftwareInfo lookups include. Register looks a package up by name, executable and install
 * path, then writes a new file or rewrites the matching one. SetLastUpdated and Unregister act on
 * a record's file directly. Every lookup rereads the disk, and the caught I/O and serialization
 * errors are swallowed.
 */
using System;
using System.Threading;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using SolvoZo.SMS.Data;

namespace SolvoZo.SMS
{
    /// <summary>
    /// Class for managing installed software that is registered to work with SMS.
    /// </summary>
    public static class SMSManager
    {
        /// <summary>
        /// Set only by LoadSMSInfo and null until it runs; it holds SMS's own record.
        /// </summary>
        private static SoftwareInfo smsInfo;
        public static SoftwareInfo SmsInfo { get { return smsInfo; } }

        /// <summary>
        /// Adds or updates a software package's information.
        /// </summary>
        /// <param name="software">The <c>SoftwareInfo</c> to record.</param>
        public static void Register(SoftwareInfo software)
        {
            // The lookup includes SmsInfo, so registering SMS's own details rewrites smsinfo.xml
            // instead of adding a package file.
            var currentVersion = GetSoftwareInfo(software);
            if (currentVersion == null)
            {
                // Id must be set before FileName is read, because without an explicit name
                // FileName is built from Id as SOFTWARE_PATH plus the GUID plus .xml. Id and
                // Version are not serialized, so the GUID survives only as the file name.
                try
                {
                    // It doesn't exist, so save the new info
                    software.Id = Guid.NewGuid();
                    var serializer = new XmlSerializer(typeof(SoftwareInfo));
                    using (var fs = File.Create(software.FileName))
                    {
                        serializer.Serialize(fs, software);
                    }
                    // Polls every 50 ms, with no timeout, until the new file is visible, so a
                    // caller that reads the registry right after Register finds it.
                    while (!File.Exists(software.FileName))
                    {
                        Console.WriteLine("Windows is being slow again! Waiting...");
                        Thread.Sleep(50);
                    }
                }
                catch (IOException) { }
                catch (ArgumentException) { }
                catch (XmlException) { }
                catch (InvalidOperationException) { }
            }
            else
            {
                // Exists, so update it
                currentVersion.HasExtraJobs = software.HasExtraJobs;
                // Only HasExtraJobs and Actions come from the caller. Channel, statistics and
                // update preferences and LastUpdated stay as stored.
                currentVersion.Actions = software.Actions;
                try
                {
                    var serializer = new XmlSerializer(typeof(SoftwareInfo));
                    using (var fs = File.Create(currentVersion.FileName))
                    {
                        serializer.Serialize(fs, currentVersion);
                    }
                }
                catch (IOException) { }
                catch (ArgumentException) { }
                catch (XmlException) { }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Reads SMS's own record, restores Id and Version, which the XML omits, and forces the
        /// service name and file path. If the file is missing or unreadable, a default record is
        /// built and written back. If that write fails, the default is still cached. Version comes
        /// from the assembly containing this code.
        /// </summary>
        internal static void LoadSMSInfo()
        {
            SoftwareInfo result = null;
            var serializer = new XmlSerializer(typeof(SoftwareInfo));
            try
            {
                using (var fs = File.Open(Const.SMS_PATH + "smsinfo.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    result = (SoftwareInfo)serializer.Deserialize(fs);
                }

                result.Id = Const.SMS_ID;
                result.ServiceName = "QuanoVia";
                result.FileName = Const.SMS_PATH + "smsinfo.xml";
                result.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch (IOException) { }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { result = null; }

            if (result == null)
            {
                result = new SoftwareInfo()
                {
                    Name = "QuanoVia",
                    Id = Const.SMS_ID,
                    InstallPath = Const.SMS_INSTALL_PATH,
                    Executable = "QuanoVia.exe",
                    ServiceName = "QuanoVia",
                    FileName = Const.SMS_PATH + "smsinfo.xml",
                    Version = Assembly.GetExecutingAssembly().GetName().Version.ToString()
                };

                try
                {
                    using (var fs = File.Create(result.FileName))
                    {
                        serializer.Serialize(fs, result);
                    }
                }
                catch (IOException) { }
                catch (ArgumentException) { }
            }

            smsInfo = result;
        }

        /// <summary>
        /// Unregisters a software with QuanoVia so that updates will no longer be performed.
        /// </summary>
        /// <param name="software">The <c>SoftwareInfo</c> to unregister.</param>
        public static void Unregister(SoftwareInfo software)
        {
            try
            {
                // File.Delete does not throw when the file is already gone, so unregistering twice
                // has no further effect.
                File.Delete(software.FileName);
            }
            catch (IOException) { }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// Retrieves a list of all software that is registered with QuanoVia.
        /// </summary>
        /// <param name="includeSMS">Whether to include QuanoVia in the list.</param>
        /// <returns>A list of software registered with QuanoVia.</returns>
        public static IList<SoftwareInfo> GetInstalledSoftware(bool includeSMS = false)
        {
            var results = new List<SoftwareInfo>();
            var serializer = new XmlSerializer(typeof(SoftwareInfo));
            // A missing software folder makes Directory.GetFiles throw DirectoryNotFoundException,
            // an IOException. The result is then empty apart from SmsInfo.
            try
            {
                foreach (var file in Directory.GetFiles(Const.SOFTWARE_PATH, "*.xml", SearchOption.TopDirectoryOnly))
                {
                    // Each file is handled separately. A file that fails to deserialize, has a
                    // name that is not a GUID or has an unreadable version is skipped, and the
                    // rest are still read.
                    try
                    {
                        SoftwareInfo info;
                        using (var fs = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            info = (SoftwareInfo)serializer.Deserialize(fs);
                        }
                        // An install folder that still exists without its executable marks a stale
                        // record. Its file is deleted, with failures ignored, and the record is
                        // left out of the results.
                        if (Directory.Exists(info.InstallPath) && !File.Exists(info.InstallPath + Path.DirectorySeparatorChar + info.Executable))
                        {
                            try
                            {
                                File.Delete(file);
                            }
                            catch (Exception)
                            {
                            }
                            continue;
                        }
                        // The file name is the only stored copy of the Id; a name like notes.xml
                        // throws FormatException and the entry is skipped.
                        info.Id = Guid.Parse(Path.GetFileNameWithoutExtension(file));
                        // A removed installation stays listed, without a version, so that Cleanup unregisters it.
                        if (Directory.Exists(info.InstallPath))
                        {
                            // On failure AssemblyHelper throws FileNotFoundException, which is an
                            // IOException, or ArgumentException, and either one skips the entry.
                            info.Version = AssemblyHelper.GetVersion(info.InstallPath + Path.DirectorySeparatorChar + info.Executable).ToString();
                        }
                        results.Add(info);
                    }
                    catch (IOException) { }
                    catch (ArgumentException) { }
                    catch (FormatException) { }
                    catch (XmlException) { }
                    catch (InvalidOperationException) { }
                }
            }
            catch (IOException) { }
            // SmsInfo is added last, and only when it is requested and already loaded.
            if (includeSMS && SmsInfo != null)
            {
                results.Add(SmsInfo);
            }
            return results;
        }

        /// <summary>
        /// Gets the registered version info for a particular name, executable and install path.
        /// </summary>
        /// <param name="software">The <c>SoftwareInfo</c> to fetch the registered version of.</param>
        /// <returns>The <c>SoftwareInfo</c> if found, <c>null</c> if not.</returns>
        public static SoftwareInfo GetSoftwareInfo(SoftwareInfo software)
        {
            // The first match wins. The three string comparisons are exact and case-sensitive, so
            // a path that differs only in case or a trailing separator counts as a different
            // package.
            foreach (var current in GetInstalledSoftware(true))
            {
                if (current.Name == software.Name && current.Executable == software.Executable && current.InstallPath == software.InstallPath)
                {
                    return current;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the registered version info for a particular ID.
        /// </summary>
        /// <param name="id">The ID to search for.</param>
        /// <returns>The <c>SoftwareInfo</c> if found, <c>null</c> if not.</returns>
        public static SoftwareInfo GetSoftwareInfo(Guid id)
        {
            // Each call rescans the software folder. Const.SMS_ID matches SmsInfo once LoadSMSInfo
            // has run.
            foreach (var current in GetInstalledSoftware(true))
            {
                if (current.Id == id)
                {
                    return current;
                }
            }
            return null;
        }

        /// <summary>
        /// The in-memory value changes even if writing fails. A record from GetInstalledSoftware
        /// rebuilds FileName from its Id, which came from the file name, so the same file is
        /// overwritten.
        /// </summary>
        internal static void SetLastUpdated(SoftwareInfo software, DateTime lastUpdated)
        {
            software.LastUpdated = lastUpdated;
            try
            {
                var serializer = new XmlSerializer(typeof(SoftwareInfo));
                using (var fs = File.Create(software.FileName))
                {
                    serializer.Serialize(fs, software);
                }
            }
            catch (IOException) { }
            catch (ArgumentException) { }
            catch (XmlException) { }
            catch (InvalidOperationException) { }
        }
    }
}
