/*
 * Reads LOG files whose loga chunk is a sequence of alma, exca and dtra sub-chunks, decoded in
 * file order into the Content list. ReadChunk treats the loga chunk as the data chunk and hands it
 * to ReadContent. A chunk whose name is four NUL characters is logged as a blank file and is also
 * reported as the data chunk.
 */
using System.IO;
using System;
using System.Collections.Generic;
using SolvoZo.SMS.Error;

namespace SolvoZo.Betta.GFData
{
	public class LogStream : GFWaveStream
	{
		private List<object> content;

		#region CONSTRUCTORS
		public LogStream() : base()
        {
            AllowCheckBackupHeaders = false;
        }

		public LogStream(string fileName, FileAccess access) : base(fileName, access)
		{
            AllowCheckBackupHeaders = false;
		}

        public LogStream(Stream stream) : base(stream)
        {
            AllowCheckBackupHeaders = false;
        }

		#endregion CONSTRUCTORS
		#region QUERYING
		/// <summary>
		/// Before any content is read, the getter returns a new empty list each time without
		/// storing it, so items added to that list are lost; assign through the setter instead.
		/// </summary>
		public List<object> Content 
		{
			get
			{
				if (content == null)
					return new List<object>();
				else
					return content;
			}
			set
			{ content = value; }
		}

		protected override String ExpectedFileFormat 
		{
			get { return "LOG "; }
		}

		protected override bool UsesDataChunk
		{
			get { return true; }
		}

		#endregion QUERYING

		#region SERIALISATION/DESERIALISATION
		protected override bool ReadChunk(BinaryReader reader, ChunkHeader chunkHeader)
		{
			bool dataChunkRead = false;
			if (chunkHeader.chunkName == "loga")
			{
				ReadContent(reader, chunkHeader.chunkSize);
				dataChunkRead = true;
			}
            else if (chunkHeader.chunkName == "\0\0\0\0")
            {
                Logger.Warning("LogStream", "Blank file", (string)null);
                dataChunkRead = true;
            }
			else
				return base.ReadChunk(reader, chunkHeader);

			return dataChunkRead;
		}
		/// <summary>
		/// Replaces content with a fresh list and reads sub-chunks until size bytes past the
		/// starting position are consumed; a size of 0 leaves the list empty. Any sub-chunk name
		/// other than the three known ones throws IOException, and content keeps whatever was added
		/// before it.
		/// </summary>
		private void ReadContent(BinaryReader reader, UInt32 size)
		{
			// While the sub-chunks have not passed
			content = new List<object>();
			Int64 startPosition = stream.Position;
			while (stream.Position - startPosition < size)
			{
				ChunkHeader subHeader = ReadChunkHeader(reader);

				// Storing content
				if (subHeader.chunkName == "alma")
				{
					AlmAChunk alma = ReadStruct<AlmAChunk>(reader, subHeader);
					content.Add(alma);
				}
				else if (subHeader.chunkName == "exca")
				{
					ExcAChunk exca = ReadStruct<ExcAChunk>(reader, subHeader);
					content.Add(exca);
				}
				else if (subHeader.chunkName == "dtra")
				{
					DtrAChunk dtra = ReadStruct<DtrAChunk>(reader, subHeader);
					content.Add(dtra);
				}
                else
                    throw new IOException("Invalid file format, unknown chunk: " + subHeader.chunkName);

			}
		}

		#endregion SERIALISATION/DESERIALISATION
	}
}
