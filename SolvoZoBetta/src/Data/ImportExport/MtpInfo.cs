using System;
using System.Collections.Generic;

namespace SolvoZo.Betta.Data.ImportExport;

/// <summary>
/// The records and options that the transfer files (MTPX, MTP) share.
/// </summary>
public static class MtpInfo
{
	/// <summary>
	/// Possible MTP formats.
	/// </summary>
	public enum Format
	{
		Unknown,
		NoiseHub_MTP1,
		NoiseHub_MTP2,
		NoiseTools_MTP2,
		MtpX_Version1
	}

	public enum EncryptionType
	{
		None,
		Password,
		PublicKey
	}

	/// <summary>
	/// What an import reads: the measurements, their time histories and their audio.
	/// </summary>
	[Flags]
	public enum ImportMode
	{
		Basic = 1,
		TimeHistory = 2,
		Audio = 4,
		Full = Basic | TimeHistory | Audio
	}

	/// <summary>
	/// A filter for defining what values in a table mean.
	/// </summary>
	public class Filter
	{
		/// <summary>
		/// Represents columns that are not to be imported or exported.
		/// </summary>
		public IList<string> Ignore { get; set; } = new List<string>();
		/// <summary>
		/// Represents columns containing Binary data.
		/// </summary>
		public IList<string> Binary { get; set; } = new List<string>();
		/// <summary>
		/// Represents columns containing Bool data.
		/// </summary>
		public IList<string> Boolean { get; set; } = new List<string>();
		/// <summary>
		/// Represents columns containing DateTime data.
		/// </summary>
		public IList<string> Time { get; set; } = new List<string>();

		/// <summary>
		/// An empty filter, just using the default values (i.e. NO binary, NO time fields).
		/// </summary>
		public static readonly Filter NONE = new Filter();
	}

	public class Instrument
	{
		public string Serial { get; set; }
		public string Type { get; set; }
	}

	public class Group
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public string Notes { get; set; }
		public bool Favourite { get; set; }
		public Guid UniqueId { get; set; }
		public List<long> Measurements { get; set; } = new List<long>();
	}

	/// <summary>
	/// A Place, Person or Project record (Type names the table).
	/// </summary>
	public class OrganisationObject
	{
		public string Type { get; set; }
		public int Id { get; set; }
		public string Notes { get; set; }
		public List<Tuple<string, string>> Fields { get; set; } = new List<Tuple<string, string>>();
		public byte[] Picture { get; set; }
	}
}
