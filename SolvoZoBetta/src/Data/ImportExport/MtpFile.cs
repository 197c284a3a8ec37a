/*
 * Imports and inspects MTP archives. Detect works out which format a gzip stream holds,
 * ReadValueTable turns one XML record into a parameterised INSERT, and CopyFromGZip copies a set
 * number of bytes out of a decompression stream. ReadValueTable writes through Database, so
 * Database must be set before it runs. Each call also adds audio file sizes to audioFileSizes,
 * which keeps them across calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using SolvoZo.Betta.Database;

namespace SolvoZo.Betta.Data.ImportExport;

public class MtpFile
{
	public int Progress { get; protected set; }
	public string Status { get; protected set; }
	public string FileName { get; set; }
	public DBConnection Database { get; set; }
	public string AudioPath { get; set; }
	public int Instrument { get; set; }
	public DateTime StartTime { get; set; }
	public DateTime EndTime { get; set; }

	protected List<string> audioFiles;
	/// <summary>
	/// Maps each imported audio filename to the byte size given by its Length attribute, or 0 when
	/// there is none.
	/// </summary>
	protected Dictionary<string, long> audioFileSizes;

	public MtpFile()
	{
		audioFiles = new List<string>();
		audioFileSizes = new Dictionary<string, long>();
	}

	#region >> Import

	/// <summary>
	/// Reads one record: the first Read lands on the table element, and each child element becomes
	/// a column and a same-named parameter unless it is idField or filtered out. The record's own
	/// id is swapped for idLookup[id], so a missing key throws before any insert. The reader is
	/// closed afterwards.
	/// </summary>
	protected async Task ReadValueTable(XmlReader xml, Dictionary<int, long> idLookup, MtpInfo.Filter filter, string idField = "Measurement")
	{
		xml.Read();
		var tableName = xml.Name;
		var columns = "";
		var values = "";

		var command = new DBCommand();
		string name = "";
		int id = 0;
		long audioSize = 0;
		bool unsafeColumn = false;

		while (xml.Read())
		switch (xml.NodeType)
		{
			case XmlNodeType.Element:
				name = xml.Name;
				if (name != idField && !filter.Ignore.Contains(name))
				{
					// The Length attribute is read here because the Filename text comes later, and
					// audioSize carries it until then.
					if (tableName == "Audio" && name == "Filename" && xml.AttributeCount == 1)
					{
						xml.MoveToFirstAttribute();
						if (xml.Name == "Length")
							audioSize = long.Parse(xml.Value);
						xml.MoveToElement();
					}

					// Empty elements add no column and get no Text node, but the EndElement case
					// still gives them an empty-string parameter.
					if (!xml.IsEmptyElement)
					{
						if (!IsSafeIdentifier(name))
							unsafeColumn = true;
						columns += name + ",";
						values += "@" + name + ",";
					}
				}
				break;
			case XmlNodeType.Text:
				if (name == idField)
					id = xml.ReadContentAsInt();
				else if (!filter.Ignore.Contains(name))
				{
					if (filter.Time.Contains(name))
						command.AddParameter("@" + name, xml.ReadContentAsDateTime());
					else if (filter.Binary.Contains(name))
						ReadBinary(xml, command, name);
					else if (filter.Boolean.Contains(name))
						command.AddParameter("@" + name, xml.ReadContentAsBoolean());
					else if (tableName == "Audio" && name == "Filename")
					{
						string filename = xml.ReadContentAsString();
						command.AddParameter("@" + name, filename);
						// If the same audio filename appears twice in one import, the first size is kept.
						audioFileSizes.TryAdd(filename, audioSize);
					}
					else
						command.AddParameter("@" + name, xml.ReadContentAsObject());
				}
				break;
			// Fills in an empty string for any non-id, non-ignored element that produced no value.
			case XmlNodeType.EndElement:
				if (name != idField && !filter.Ignore.Contains(name) && !command.Parameters.Contains("@" + name))
					command.AddParameter("@" + name, "");
				break;
		}
		xml.Close();

		// Names are spliced into the SQL text, so a record with any table, column or id name
		// outside letters, digits and underscore is skipped without error.
		if (unsafeColumn || !IsSafeIdentifier(tableName) || !IsSafeIdentifier(idField))
			return;

		command.CommandText = "INSERT INTO " + tableName + " (" + columns + " " + idField + ")";
		command.CommandText += " VALUES (" + values + " @ID)";
		command.AddParameter("@ID", idLookup[id]);

		try {
			await Database.Execute(command);
		} catch (DBException) {
			// Duplicate record (from the orginal export being multi-instrument)
		}
	}

	private static bool IsSafeIdentifier(string name)
	{
		if (string.IsNullOrEmpty(name))
			return false;
		foreach (char ch in name)
			if (!char.IsLetterOrDigit(ch) && ch != '_')
				return false;
		return true;
	}

	public static void ReadBinary(XmlReader xml, DBCommand command, string name)
	{
		using (MemoryStream ms = new MemoryStream())
		{
			// Reads in 1 MiB chunks; a chunk shorter than the buffer ends the loop. For example,
			// 2.5 MiB of data gives reads of 1, 1 and 0.5 MiB.
			byte[] buffer = new byte[1048576];
			int read;
			do
			{
				read = xml.ReadContentAsBase64(buffer, 0, buffer.Length);
				ms.Write(buffer, 0, read);
			} while (read == buffer.Length); // reaches end of buffer then read next chunk

			command.AddParameter("@" + name, ms.ToArray());
		}
	}

	#endregion

	#region >> Support methods

	// Determine the MTP format based on the given stream
	public static MtpInfo.Format Detect(Stream stream)
	{
		try
		{
			// leaveOpen is true so the caller's stream survives for the second attempt, which
			// rewinds to position 0 and so needs a seekable stream.
			using (GZipStream gz = new GZipStream(stream, CompressionMode.Decompress, true))
			{
				var xml = new XmlTextReader(gz);
				xml.XmlResolver = null;
				// The first Read gives the XML declaration and MoveToContent then skips to the root element,
				// whose name identifies the format.
				xml.Read();
				xml.MoveToContent();
				if (xml.Name == "NoiseHubMTP")
					return MtpInfo.Format.NoiseHub_MTP1;
			}
		}
		catch (XmlException) { }
		catch (InvalidDataException) { }
		catch (IOException) { }

		stream.Position = 0;
		try
		{
			using (GZipStream gz = new GZipStream(stream, CompressionMode.Decompress, true))
			{
				byte[] gzipMagic = new byte[8];
				// The second layout is read past 8 leading decompressed bytes before its XML
				// begins.
				gz.ReadExactly(gzipMagic);
				var xml = new XmlTextReader(gz);
				xml.XmlResolver = null;
				xml.Read();
				xml.MoveToContent();
				if (xml.Name == "NoiseHubMTP")
					return MtpInfo.Format.NoiseHub_MTP2;
				if (xml.Name == "NoiseToolsMTP")
					return MtpInfo.Format.NoiseTools_MTP2;
			}
		}
		catch (XmlException) { }
		catch (InvalidDataException) { }
		catch (IOException) { }

		return MtpInfo.Format.Unknown;
	}

	public static void CopyFromGZip(GZipStream gz, long totalLength, Stream fs2)
	{
		byte[] buffer = new byte[1048576];
		int bytesRead;
		long totalBytesRead = 0;

		while (true)
		{
			// Limits each read to what remains of totalLength. For example, 2.5 MiB gives reads of
			// 1, 1 and 0.5 MiB. A stream that ends sooner stops the copy early.
			int bytesToRead = (int)Math.Min((long)buffer.Length, totalLength - totalBytesRead);
			if (bytesToRead == 0) break;

			bytesRead = gz.Read(buffer, 0, bytesToRead);
			if (bytesRead == 0)
				break;

			fs2.Write(buffer, 0, bytesRead);
			totalBytesRead += bytesRead;
		}
	}

	#endregion
}
