/*
 * Describes one file held in blob storage, keyed as the FileType name, a slash and the item's
 * Name. An item comes from a local file (with its size read from disk), from a storage key, or
 * from a listed blob through GetFromBlob, which fills Name and Type and then calls the virtual
 * GetMetadataFromBlob. SetMetadataToBlob writes the same fields back into the blob's Metadata and
 * Properties, and subclasses extend both virtual methods. Dates are written and read with the
 * round-trip "o" format and RoundtripKind, so their DateTimeKind survives.
 */
using Microsoft.Azure.Storage.Blob;
using Newtonsoft.Json.Linq;
using static SolvoZo.Betta.Cloud.OptimusCloud;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SolvoZo.Betta.Cloud
{
    public class CloudStorageItem
    {
        public string LocalFile { get; set; }

        public string Name { get; set; }

        public FileType Type { get; set; }

        public FileReason Reason { get; set; }
        /// <summary>
        /// Stored in blob metadata under "LastModified", separate from the blob's own properties.
        /// </summary>
        public DateTime? LastModified { get; set; }
        public long Size { get; set; }
        public bool IsDeleted { get; set; }

        public bool IsModified { get; set; }

        public string LeaseId { get; set; }
        public DateTime? Expires { get; set; }

        public string FriendlyName { get; set; }

        public string MeasName { get; set; }
        public DateTime? MeasTime { get; set; }
        public string MeasInstrument { get; set; }

        public CloudStorageItem()
        {

        }

        /// <summary>
        /// Size stays 0 when the path is empty or the file does not exist.
        /// </summary>
        public CloudStorageItem(string localFile, string name, FileType type, FileReason reason = FileReason.Automatic, DateTime? lastModified = null, string friendlyName = "") : this()
        {
            this.LocalFile = localFile;
            this.Name = name;
            this.Type = type;
            this.Reason = reason;
            this.LastModified = lastModified;
            this.FriendlyName = friendlyName;

            if (!string.IsNullOrEmpty(this.LocalFile))
            {
                FileInfo fi = new FileInfo(this.LocalFile);
                if (fi.Exists)
                    this.Size = fi.Length;
            }
        }

        /// <summary>
        /// Strips a leading type-name-and-slash prefix: for a type whose name is T, key "T/a.bin"
        /// gives Name "a.bin". A key without that prefix is kept whole.
        /// </summary>
        public CloudStorageItem(string key, FileType type) : this()
        {
            if (key.StartsWith(type.ToString() + "/"))
                this.Name = key.Substring(type.ToString().Length + 1);
            else
                this.Name = key;

            this.Type = type;
        }

        /// <summary>
        /// Inverse of the key constructor: the type name, '/', then Name.
        /// </summary>
        public string Key
        {
            get
            {
                return this.Type.ToString() + '/' + this.Name;
            }
        }



        internal void GetFromBlob(FileType type, CloudBlockBlob blob)
        {
            // Only the type name is tested; the one character after it, the slash, is skipped
            // along with it.
            if (blob.Name.StartsWith(type.ToString()))
                this.Name = blob.Name.Substring(type.ToString().Length + 1);
            else
                this.Name = blob.Name;

            this.Type = type;

            this.GetMetadataFromBlob(blob);
        }

        internal virtual void GetMetadataFromBlob(CloudBlockBlob blob)
        {
            this.Size = blob.Properties.Length;
            this.IsDeleted = blob.IsDeleted;
            // Reason is required. A blob without a "Reason" key makes the indexer throw, and an
            // unknown name makes Enum.Parse throw.
            this.Reason = (FileReason)Enum.Parse(typeof(FileReason), blob.Metadata["Reason"]);
            if (blob.Metadata.ContainsKey("LastModified"))
                this.LastModified = DateTime.ParseExact(blob.Metadata["LastModified"], "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (blob.Metadata.ContainsKey("Expires"))
                this.Expires = DateTime.ParseExact(blob.Metadata["Expires"], "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

            if (blob.Metadata.ContainsKey("MeasName"))
                this.MeasName = blob.Metadata["MeasName"];
            if (blob.Metadata.ContainsKey("MeasTime"))
                this.MeasTime = DateTime.ParseExact(blob.Metadata["MeasTime"], "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (blob.Metadata.ContainsKey("MeasInstrument"))
                this.MeasInstrument = blob.Metadata["MeasInstrument"];

            // The value has the form attachment; filename="name" as SetMetadataToBlob writes it.
            // The offset 22 skips that prefix and the trailing quote is dropped, e.g. attachment;
            // filename="a.txt" (28 chars) gives Substring(22, 5) = "a.txt".
            if (blob.Properties.ContentDisposition != null) // attachment; filename=""
                this.FriendlyName = blob.Properties.ContentDisposition.Substring(22, blob.Properties.ContentDisposition.Length - 22 - 1);

        }

        internal virtual void SetMetadataToBlob(CloudBlockBlob blob)
        {
            // Removing before Add keeps Add from throwing on keys already present; optional fields
            // that are null are then simply left absent.
            if (blob.Metadata.ContainsKey("Reason"))
                blob.Metadata.Remove("Reason");
            if (blob.Metadata.ContainsKey("LastModified"))
                blob.Metadata.Remove("LastModified");
            if (blob.Metadata.ContainsKey("Expires"))
                blob.Metadata.Remove("Expires");

            blob.Metadata.Add("Reason", this.Reason.ToString());
            if (this.LastModified.HasValue)
                blob.Metadata.Add("LastModified", this.LastModified.Value.ToString("o", CultureInfo.InvariantCulture));
            if (this.Expires.HasValue)
                blob.Metadata.Add("Expires", this.Expires.Value.ToString("o", CultureInfo.InvariantCulture));

            if (blob.Metadata.ContainsKey("MeasName"))
                blob.Metadata.Remove("MeasName");
            if (blob.Metadata.ContainsKey("MeasTime"))
                blob.Metadata.Remove("MeasTime");
            if (blob.Metadata.ContainsKey("MeasInstrument"))
                blob.Metadata.Remove("MeasInstrument");

            // Blank names and instruments are not written, so reading them back leaves those
            // properties unchanged.
            if (!string.IsNullOrWhiteSpace(this.MeasName))
                blob.Metadata.Add("MeasName", this.MeasName);
            if (this.MeasTime.HasValue)
                blob.Metadata.Add("MeasTime", this.MeasTime.Value.ToString("o", CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(this.MeasInstrument))
                blob.Metadata.Add("MeasInstrument", this.MeasInstrument);

            // An empty FriendlyName leaves any existing ContentDisposition in place.
            if (!string.IsNullOrEmpty(this.FriendlyName))
                blob.Properties.ContentDisposition = "attachment; filename=\"" + this.FriendlyName + "\"";
        }
    }
}
