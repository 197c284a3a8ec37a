using System;
using System.Xml.Serialization;

namespace SolvoZo.SMS.Data
{
    /// <summary>
    /// Class for saving a software package's information.
    /// </summary>
    [Serializable()]
    [XmlRoot("software")]
    public class SoftwareInfo
    {
        /// <summary>
        /// Gets the version currently installed.
        /// </summary>
        [XmlIgnore]
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the name of this software.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets the unique ID of this software.
        /// </summary>
        [XmlIgnore]
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="Data.Channel"/> to fetch updates from.
        /// </summary>
        public Channel UpdateChannel { get; set; }

        /// <summary>
        /// Gets or sets the path to the directory containing this software.
        /// </summary>
        public string InstallPath { get; set; }

        /// <summary>
        /// Gets or sets the main executable of this software.
        /// </summary>
        public string Executable { get; set; }

        /// <summary>
        /// Gets or sets the name of the Windows service.
        /// </summary>
        public string ServiceName { get; set; }

        /// <summary>
        /// Gets or sets the extra actions that must be performed when applying an update.
        /// </summary>
        [XmlElement("action")]
        public ExtraAction[] Actions { get; set; }

        /// <summary>
        /// Gets the file name of this info.
        /// </summary>
        [XmlIgnore]
        public string FileName { get { return (fileName ?? Const.SOFTWARE_PATH + Id.ToString() + ".xml"); } set { fileName = value; } }
        private string fileName;


        /// <summary>
        /// Gets or sets whether this software sends usage statistics.
        /// </summary>
        public bool SendUsageStatistics { get; set; }

        /// <summary>
        /// Gets or sets whether updates are automatically installed in the background.
        /// </summary>
        public bool InstallUpdates { get; set; }

        /// <summary>
        /// Gets or sets whether this software relies on QuanoVia for extra jobs.
        /// </summary>
        public bool HasExtraJobs { get; set; }

        /// <summary>
        /// Gets the date and time the most recent update was installed.
        /// </summary>
        public DateTime LastUpdated { get; set; }


        /// <summary>
        /// Gets the path used for looking up updates.
        /// </summary>
        [XmlIgnore]
        public string UrlPart { get { return UpdateChannel.ToString() + "/" + Name + "/"; } }

        /// <summary>
        /// Gets the current channel as a string.
        /// </summary>
        [XmlIgnore]
        public string ChannelString { get { return UpdateChannel == Channel.Release ? "" : UpdateChannel.ToString(); } }

        /// <summary>
        /// Creates a new <c>SoftwareInfo</c>.
        /// </summary>
        public SoftwareInfo()
        {
            SendUsageStatistics = true;
            InstallUpdates = true;
        }

        /// <summary>
        /// Returns a string representation of the software.
        /// </summary>
        /// <returns>A string representation of the software.</returns>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(Name);
            sb.Append(" v");
            sb.Append(Version);
            if (UpdateChannel != Channel.Release)
            {
                sb.Append(' ');
                sb.Append(UpdateChannel);
            }
            sb.Append(" (");
            sb.Append(InstallPath);
            sb.Append(')');
            return sb.ToString();
        }
    }

}
