/*
 * Holds the installer, install path and release notes read from an XML "update" element.
 */
using System.Xml.Serialization;
using SolvoZo.SMS.Data;

namespace SolvoZo.SMS.Data {
    [XmlRoot("update")]
    public class UpdateInstallInfo
    {
        public string installer;
        public string installPath;
        public string releaseNotes;
    }
}
