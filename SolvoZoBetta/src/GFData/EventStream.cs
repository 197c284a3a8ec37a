/*
 * Reads event files whose expected format tag is "EVNT", on top of GFWaveStream. ReadChunk takes
 * the "evda" chunk and ReadContent walks the "evra" chunks inside it. ReadSubChunk stores each
 * "evoa" and "etha" subchunk in that chunk's dictionary under "evo" or "eth". The finished list is
 * exposed through Content.
 */
using System;
using System.Collections.Generic;
using System.IO;

using SolvoZo.Betta.Audio;

namespace SolvoZo.Betta.GFData
{
	public class EventStream : GFWaveStream
	{
		/// <summary>
		/// Stays null until an "evda" chunk is read.
		/// </summary>
		private List<Object> content;

		#region Constructors

		public EventStream()
		{
			// Each constructor turns off the backup-header check.
			AllowCheckBackupHeaders = false;
		}

		public EventStream(string fileName, FileAccess access)
			: base(fileName, access)
		{
			AllowCheckBackupHeaders = false;
		}

		public EventStream(Stream stream)
			: base(stream)
		{
			AllowCheckBackupHeaders = false;
		}

		#endregion

		/// <summary>
		/// Gets the content of the waveform.  This is a list of EvrAChunk.
		/// </summary>
		public List<Object> Content {
			// With nothing read, the getter returns a fresh empty list each time, so items added
			// to it are not kept.
			get {
				if (content == null)
				{
					return new List<Object>();
				}
				return content;
			}
			set {
				content = value;
			}
		}

		#region Overrides of GFFileStream

		protected override string ExpectedFileFormat {
			get { return "EVNT"; }
		}

		protected override bool UsesDataChunk
		{
			get { return true; }
		}

		protected override bool ReadChunk(BinaryReader reader, SolvoZo.Betta.Audio.WaveStream.ChunkHeader chunkHeader)
		{
			bool match = false;

			if(chunkHeader.chunkName == "evda")
			{
				ReadContent(reader, chunkHeader.chunkSize);
				match = true;
			}
            else if (chunkHeader.chunkName == "\0\0\0\0")
            {
                // An all-zero chunk name only logs a warning and counts as handled. Its body is
                // not read.
                SolvoZo.SMS.Error.Logger.Warning("EventStream", "Blank file");
                match = true;
            }
			else
			{
				// Any other chunk name goes to the base reader, which decides whether it matches.
				return base.ReadChunk(reader, chunkHeader);
			}

			return match;
		}

		private void ReadContent(BinaryReader reader, uint size)
		{
			content = new List<Object>();

			long start = stream.Position;
			// Loops until size bytes past the start have been consumed. Each pass reads one chunk
			// header plus its body, or its subchunks.
			while (stream.Position - start < size)
			{
				Audio.WaveStream.ChunkHeader header = Audio.WaveStream.ReadChunkHeader(reader);
				ContainerChunk chunk = null;
				// Only "evra" chunks are kept; for any other name the body is read and
				// discarded.
				if (header.chunkName == "evra")
				{
					chunk = new EvrAChunk();
				}
				else
				{
					// Skips the body of any chunk that is not "evra" so the next header lines up.
					reader.ReadBytes((int)header.chunkSize);
				}

				if (chunk != null)
				{
					chunk.Chunks = new Dictionary<String, Object>();

					long start_chunks = stream.Position;
					// Subchunk headers and bodies are read until the evra chunk's chunkSize bytes
					// are used.
					while (stream.Position - start_chunks < header.chunkSize)
					{
						Audio.WaveStream.ChunkHeader subHeader = Audio.WaveStream.ReadChunkHeader(reader);
						ReadSubChunk(reader, subHeader, chunk.Chunks);
					}
					content.Add(chunk);
				}
			}
		}

		private void ReadSubChunk(BinaryReader reader, Audio.WaveStream.ChunkHeader chunkHeader, Dictionary<String, Object> chunks)
		{
			if (chunkHeader.chunkName == "evoa")
			{
				EvoAChunk chunk = Audio.WaveStream.ReadStruct<EvoAChunk> (reader, chunkHeader);
				// Dictionary.Add throws on a duplicate key, so a second "evoa" or "etha" in one
				// evra chunk raises ArgumentException.
				chunks.Add("evo", chunk);
			}
            else if (chunkHeader.chunkName == "etha")
            {
                EthAChunk eth = ReadTimeHistory(reader, chunkHeader);
                chunks.Add("eth", eth);
            }
			else
			{
                // A chunkSize above int.MaxValue becomes negative when cast, so ReadBytes throws.
                // That error, or running out of memory, is reported as an IOException about chunk
                // sizes.
                try {
				    reader.ReadBytes ((int)chunkHeader.chunkSize);
                }
                catch(ArgumentOutOfRangeException) {
                    throw new System.IO.IOException("Invalid file format, incorrect chunk sizes");
                }
                catch(OutOfMemoryException) {
                    throw new System.IO.IOException("Invalid file format, incorrect chunk sizes");
                }
			}
		}

        private EthAChunk ReadTimeHistory(BinaryReader reader, SolvoZo.Betta.Audio.WaveStream.ChunkHeader chunkHeader)
        {
            byte[] bytes = reader.ReadBytes((int)chunkHeader.chunkSize);

            var timeHistory = new List<short>(bytes.Length / 2);
            // Each pair of bytes becomes one Int16 in the machine's byte order. For example, 6
            // bytes give 3 values.
            for (int i = 0; i < bytes.Length; i += 2) {
                timeHistory.Add(System.BitConverter.ToInt16(bytes, i));
            }

            return new EthAChunk {Values = timeHistory.ToArray()};
        }

		#endregion
	}
}
