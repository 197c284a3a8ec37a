/*
 * Deserializes a JSON "installers" array into typed entries, each holding an installer's version,
 * OS version bounds, hash and file name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SolvoZo.SMS.Data
{
	public class InstallerInfo
	{
		[JsonProperty("installers")]
		public InstallerFile[] Files { get; set; }
	}

	public class InstallerFile
	{
		/// <summary>
		/// VersionConverter reads a dotted string such as "1.2.3" into System.Version and writes it
		/// back as text.
		/// </summary>
		[JsonProperty("version"), JsonConverter(typeof(VersionConverter))]
		public System.Version Version { get; set; }

		[JsonProperty("minosversion"), JsonConverter(typeof(VersionConverter))]
		public System.Version MinOSVersion { get; set; }

		[JsonProperty("maxosversion"), JsonConverter(typeof(VersionConverter))]
		public System.Version MaxOSVersion { get; set; }

		[JsonProperty("hash")]
		public string Hash { get; set; }

		[JsonProperty("installer")]
		public string FileName { get; set; }
	}
}
