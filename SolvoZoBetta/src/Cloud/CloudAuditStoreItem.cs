/*
 * Extends the stored-file description with measurement and calibration counts kept in blob
 * metadata. Reading runs the base parsing first, then takes each count only if its key is present.
 * Writing runs the base step, removes any old count keys and adds both counts again.
 */
using Microsoft.Azure.Storage.Blob;
using Newtonsoft.Json.Linq;
using static SolvoZo.Betta.Cloud.OptimusCloud;
using System;
using System.Collections.Generic;

namespace SolvoZo.Betta.Cloud
{
    /// <summary>
    /// Audit store file that also records its measurement and calibration counts in metadata.
    /// </summary>
    public class CloudAuditStoreItem : CloudStorageItem
    {
        public int MeasCount { get; set; }
        public int CalCount { get; set; }

        public CloudAuditStoreItem()
        {

        }
        public CloudAuditStoreItem(string localFile, string name, FileType type, FileReason reason = FileReason.Automatic, DateTime? lastModified = null) : base(localFile, name, type, reason, lastModified)
        {
        }

        public CloudAuditStoreItem(string key, FileType type) : base(key, type)
        {
        }

        internal override void GetMetadataFromBlob(CloudBlockBlob blob)
        {
            // If the base throws, for example on a missing Reason key, neither count is read.
            base.GetMetadataFromBlob(blob);

            // A missing key leaves the count at its current value, and a non-integer value makes
            // Int32.Parse throw.
            if (blob.Metadata.ContainsKey("MeasCount"))
                this.MeasCount = Int32.Parse(blob.Metadata["MeasCount"]);

            if (blob.Metadata.ContainsKey("CalCount"))
                this.CalCount = Int32.Parse(blob.Metadata["CalCount"]);

        }
        internal override void SetMetadataToBlob(CloudBlockBlob blob)
        {
            base.SetMetadataToBlob(blob);

            // Old keys go first because Metadata.Add throws on a key that is already present.
            if (blob.Metadata.ContainsKey("MeasCount"))
                blob.Metadata.Remove("MeasCount");
            if (blob.Metadata.ContainsKey("CalCount"))
                blob.Metadata.Remove("CalCount");

            // Both counts are always written, even when they are 0.
            blob.Metadata.Add("MeasCount", this.MeasCount.ToString());
            blob.Metadata.Add("CalCount", this.CalCount.ToString());
        }
    }
}
