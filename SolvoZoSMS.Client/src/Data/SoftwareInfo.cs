using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Xml.Serialization;

namespace SolvoZo.SMS.Data {
    /// <summary>
    ///     Storage for extracted client info
    /// </summary>
    [Serializable]
    [XmlRoot("software")]
    public class SoftwareInfo {
        private string fileName;

        /// <summary>
        ///     Software name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        ///     Channel to use for updates
        /// </summary>
        public Channel UpdateChannel { get; set; }

        /// <summary>
        ///     Software install path
        /// </summary>
        public string InstallPath { get; set; }

        /// <summary>
        ///     Software executable
        /// </summary>
        public string Executable { get; set; }

        /// <summary>
        ///     Software service name
        /// </summary>
        public string ServiceName { get; set; }

        /// <summary>
        ///     If TRUE, usage statistics are sent
        /// </summary>
        public bool SendUsageStatistics { get; set; }

        /// <summary>
        ///     Can download and install updates
        /// </summary>
        public bool InstallUpdates { get; set; }

        /// <summary>
        ///     More than Install and start action on installation
        /// </summary>
        public bool HasExtraJobs { get; set; }

        /// <summary>
        ///     Last automatically download and update update
        /// </summary>
        public DateTime LastUpdated { get; set; }

        /// <summary>
        ///     Extra action
        /// </summary>
        [XmlElement("action")]
        public ExtraAction[] Actions { get; set; }

        /// <summary>
        ///     Software version.
        /// </summary>
        [XmlIgnore]
        public string Version { get; set; }

        /// <summary>
        ///     Software GUID
        /// </summary>
        [XmlIgnore]
        public Guid Id { get; set; }

        /// <summary>
        ///     Filename
        /// </summary>
        [XmlIgnore]
        public string FileName {
            get {
                if (fileName != null)
                    return fileName;
                // With no explicit name set, the file name is built from the software path and the
                // Id, for example a GUID followed by ".xml".
                return Const.SOFTWARE_PATH + Id + ".xml";
            }
            set => fileName = value;
        }

        [XmlIgnore]
        public string UrlPart => UpdateChannel + "/" + Name + "/";

        /// <summary>
        ///     Keep defaults for setup
        /// </summary>
        public SoftwareInfo() {
            // Both flags default to true so that a newly created entry opts in.
            SendUsageStatistics = true;
            InstallUpdates = true;
        }

        /// <summary>
        ///     String representation.
        /// </summary>
        /// <returns></returns>
        public override string ToString() {
            StringBuilder b = new StringBuilder();
            b.Append(Name);
            b.Append(" v");
            b.Append(Version);
            // The Release channel is left out of the display text, and other channels are appended
            // after the version.
            if (UpdateChannel != Channel.Release) {
                b.Append(' ');
                b.Append(UpdateChannel);
            }

            b.Append(" (");
            b.Append(InstallPath);
            b.Append(')');

            return b.ToString();
        }

        [XmlIgnore]
        public string ChannelString => UpdateChannel switch {
            Channel.Release => "",
            _ => UpdateChannel.ToString()
        };
    }
}
