/*
 * XML element update whose public fields map to child elements of the same names.
 */
namespace SolvoZo.SMS.Data
{
    [System.Xml.Serialization.XmlRoot("update")]
    public class UpdateInstallInfo
    {
        public string installer;
        public string installPath;
        public string releaseNotes;
    }
}
