using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using SolvoZo.Betta.Cloud;

namespace SolvoZo.Betta
{
    public abstract partial class Core
    {
        /// <summary>
        /// The Optimus Cloud account the user signed in with, or null. The host sets it after sign-in.
        /// </summary>
        public OptimusCloudAccount CloudAccount { get; set; }

        /// <summary>
        /// The times of an instrument's settings backups in a month, from the account's cloud file
        /// store (Settings/serial/), each backup's time being its LastModified. Used by the cloud
        /// restore dialog, on the UI thread: the store is read on the thread pool.
        /// </summary>
        public IEnumerable<DateTime> ListCloudBackupSettings(string serial, int year, int month)
        {
            return CloudBackups(serial).Select(x => x.LastModified.Value).Where(x => x.Year == year && x.Month == month).OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Downloads the settings backup of an instrument made at a time (as listed) to a temporary
        /// file and returns its path, or null when there is none or it cannot be downloaded.
        /// </summary>
        public string GetCloudBackupSettings(string serial, DateTime time)
        {
            CloudStorageItem backup = CloudBackups(serial).FirstOrDefault(x => x.LastModified.Value == time);

            if (backup == null || !Task.Run(() => OptimusCloud.DownloadFile(CloudAccount, backup)).Result)
            {
                return null;
            }

            return backup.LocalFile;
        }

        private IEnumerable<CloudStorageItem> CloudBackups(string serial)
        {
            if (CloudAccount == null)
            {
                return Array.Empty<CloudStorageItem>();
            }

            return Task.Run(() => OptimusCloud.ListFiles<CloudStorageItem>(CloudAccount, OptimusCloud.FileType.Settings, serial)).Result.Where(x => x.LastModified.HasValue);
        }
    }
}
