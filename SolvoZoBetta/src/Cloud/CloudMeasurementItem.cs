/*
 * Extends the stored-file record with measurement data: a numeric local id, an identity parsed
 * from the blob name, an audio flag and a list of favourite groups. The groups and the flag travel
 * in blob metadata. GetMetadataFromBlob and SetMetadataToBlob each run the base version first and
 * then handle these two keys on top of the base keys.
 */
using Microsoft.Azure.Storage.Blob;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using static SolvoZo.Betta.Cloud.OptimusCloud;
using Convert = System.Convert;

namespace SolvoZo.Betta.Cloud
{
    public class CloudMeasurementItem : CloudStorageItem
    {
        public int LocalId { get; set; }

        /// <summary>
        /// Name must be a GUID file name such as "{guid}.ext"; any other name makes this getter
        /// throw FormatException from Guid.Parse.
        /// </summary>
        public Guid UniqueId
        {
            get
            {
                return Guid.Parse(Path.GetFileNameWithoutExtension(this.Name));
            }
        }

        public List<Group> Groups { get; set; }

        /// <summary>
        /// Replaces any previous list and keeps only groups marked Favourite, copying their id,
        /// name and notes. A null argument throws from Where.
        /// </summary>
        public void SetGroups(List<SolvoZo.Betta.Data.ImportExport.MtpInfo.Group> groups)
        {
            this.Groups = new List<Group>();
            this.Groups.AddRange(groups.Where(x => x.Favourite).Select(x => new Group { UniqueId = x.UniqueId, Name = x.Name, Notes = x.Notes }));
        }

        public bool IncludeAudio { get; set; }
        
        public CloudMeasurementItem()
        {

        }
        public CloudMeasurementItem(string localFile, string name, FileType type, FileReason reason = FileReason.Automatic, DateTime? lastModified = null, string friendlyName = "") : base(localFile, name, type, reason, lastModified, friendlyName)
        {
        }

        public CloudMeasurementItem(string key, FileType type) : base(key, type)
        {
        }

        internal override void GetMetadataFromBlob(CloudBlockBlob blob)
        {
            base.GetMetadataFromBlob(blob);

            // bool.Parse accepts the "True"/"False" text that SetMetadataToBlob writes; a missing
            // key leaves the current value untouched.
            if (blob.Metadata.ContainsKey("IncludeAudio"))
                this.IncludeAudio = bool.Parse(blob.Metadata["IncludeAudio"]);

            if (blob.Metadata.ContainsKey("Groups"))
            {
                // The value is base64 of UTF-8 JSON, so non-ASCII group names and notes survive as
                // plain ASCII metadata text.
                string settingsBase64 = blob.Metadata["Groups"];
                string settings = Encoding.UTF8.GetString(Convert.FromBase64String(settingsBase64));
                this.Groups = JsonConvert.DeserializeObject<List<Group>>(settings);
            }

        }
        internal override void SetMetadataToBlob(CloudBlockBlob blob)
        {
            base.SetMetadataToBlob(blob);

            // Old keys are removed first because Add throws on a key that already exists.
            if (blob.Metadata.ContainsKey("Groups"))
                blob.Metadata.Remove("Groups");

            if (blob.Metadata.ContainsKey("IncludeAudio"))
                blob.Metadata.Remove("IncludeAudio");

            // A null or empty list writes no key, so a later read leaves Groups as it was rather
            // than clearing it.
            if (this.Groups != null && this.Groups.Count > 0)
            {
                string settings = JsonConvert.SerializeObject(this.Groups);
                string settingsBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(settings));
                blob.Metadata.Add("Groups", settingsBase64);
            }

            blob.Metadata.Add("IncludeAudio", this.IncludeAudio.ToString());
        }

        /// <summary>
        /// Serialized shape of one favourite group inside the Groups metadata value.
        /// </summary>
        public class Group
        {
            public Guid UniqueId { get; set; }
            public string Name { get; set; }
            public string Notes { get; set; }
        }
    }
}
