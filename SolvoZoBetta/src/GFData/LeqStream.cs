/*
 * Reads and writes LEQ level files, a four-value counterpart of LeqPeakStream. A single lqta data
 * chunk holds 16-byte records of four floats: level 1 A, level 1 C, level 2 and level 3, with no
 * peak values and no layout revisions. ReadChunk stores the lqoa, it2a and it3a setup chunks under
 * their short keys and marks where the records lie. WriteChunk and WriteDataChunkHeader restore
 * the on-disk names when writing. The two ReadLevels methods then walk the records from the
 * stream's current position.
 */
using System.IO;
using System;
using System.Collections.Generic;

namespace SolvoZo.Betta.GFData
{
    public class LeqStream : GFWaveStream
	{
		#region CONSTRUCTORS
		public LeqStream() : base()
        {
            // ReadChunk consults this flag before checking backup headers after the data chunk.
            AllowCheckBackupHeaders = false;
        }
		public LeqStream(string fileName, FileAccess access) : base(fileName, access)
		{
            AllowCheckBackupHeaders = false;
        }

        public LeqStream(Stream stream) : base(stream)
        {
            AllowCheckBackupHeaders = false;
        }

        #endregion CONSTRUCTORS

        #region SERIALISATION/DESERIALISATION

        protected override string ExpectedFileFormat 
		{
			get { return "LEQ "; }
		}

        /// <summary>
        /// Returns true only for the lqta data chunk; unknown names go to the base class and its
        /// result is returned.
        /// </summary>
        protected override bool ReadChunk(BinaryReader reader, ChunkHeader chunkHeader)
        {
            bool dataChunkRead = false;
            if (chunkHeader.chunkName == "lqoa")
            {
                LqOAChunk chunk = ReadStruct<LqOAChunk>(reader, chunkHeader);
                chunks.Add("lqo", chunk);
            }
            else if (chunkHeader.chunkName == "it2a")
            {
                IntUserA chunk = ReadStruct<IntUserA>(reader, chunkHeader);
                chunks.Add("it2", chunk);
            }
            else if (chunkHeader.chunkName == "it3a")
            {
                IntUserA chunk = ReadStruct<IntUserA>(reader, chunkHeader);
                chunks.Add("it3", chunk);
            }
            else if (chunkHeader.chunkName == "lqta")
            {
                dataChunkRead = true;
                length = chunkHeader.chunkSize;
                start = stream.Position;
                // Unlike LeqPeakStream, this checks the one-buffer backup header format. The
                // position is restored to start afterwards, so the stream is left at the first
                // record.
                if (AllowCheckBackupHeaders)
                {
                    stream.Position += chunkHeader.chunkSize;
                    CheckBackupHeaders(BackupHeaderFormat.OneBufferVersion);
                    stream.Position = start;
                }
            }
            else
                return base.ReadChunk(reader, chunkHeader);

            return dataChunkRead;
        }

        /// <summary>
        /// Only IntUserA depends on the key, which tells it2a from it3a; unknown types keep their
        /// key as the chunk name.
        /// </summary>
        protected override void WriteChunk(BinaryWriter writer, String chunkName, Object chunkValue)
        {
            if (chunkValue is LqOAChunk)
            {
                base.WriteChunk(writer, "lqoa", chunkValue);
            }
            else if ((chunkValue is IntUserA) && (chunkName == "it2"))
            {
                base.WriteChunk(writer, "it2a", chunkValue);
            }
            else if ((chunkValue is IntUserA) && (chunkName == "it3"))
            {
                base.WriteChunk(writer, "it3a", chunkValue);
            }
            else
            {
                base.WriteChunk(writer, chunkName, chunkValue);
            }

        }

        protected override void WriteDataChunkHeader(BinaryWriter writer)
        {
            ChunkHeader header = new ChunkHeader();
            header.chunkName = "lqta";
            header.chunkSize = (UInt32)length;
            WriteChunkHeader(writer, header);
        }

        #endregion

        #region LEVELS
        /// <summary>
        /// Returns one value per 16-byte record: offset 0 for level 1 A, 4 for level 1 C, 8 for
        /// level 2 and 12 for level 3. freqWeighting is ignored for integrators 2 and 3, and
        /// anything else gives an empty array. For level 1 C the loop skips 4 bytes, reads 4, and
        /// skips 16 - 4 - 4 = 8.
        /// </summary>
        public float[] ReadLevels(int integratorNumber, string freqWeighting)
		{
			int offset;
            int increment;

            increment = 16;

			if (integratorNumber == 1)
			{
				if (freqWeighting == "A")
				{
					offset = 0;
				}
				else if (freqWeighting == "C")
				{
					offset = 4;
				}
				else
					return Array.Empty<Single>();
			}
			else if (integratorNumber == 2)
			{
				offset = 8;
			}
			else if (integratorNumber == 3)
			{
				offset = 12;
			}
			else
				return Array.Empty<Single>();

            // Reading starts at the stream's current position, which must be a record boundary.
            BinaryReader br = new BinaryReader(stream);
			List<float> levels = new List<float>((int)(Length / increment));
			try
			{
				while (Position < Length)
				{
					// Seek to and read the level for the specified integrator
					stream.Position += offset;
					levels.Add((float)Math.Round(br.ReadSingle(), 2));
					stream.Position += increment - offset - 4;
				}
			}
			catch (EndOfStreamException)
			{
				// some WAV MP3 files reach end of stream before position has reached length as filesize read from the header is too large
			}
            return levels.ToArray();
		}

		/// <summary>
		/// Appends all four values of each record, in file order, to the given lists; the four
		/// reads consume exactly 16 bytes, so no seeking is needed. An early end of stream inside a
		/// record leaves the earlier lists one value longer.
		/// </summary>
		public void ReadLevels(ref List<float> l1A, ref List<float> l1C, ref List<float> l2, ref List<float> l3)
		{
            int increment = 16;

			BinaryReader br = new BinaryReader(stream);
			EnsureCapacity(l1A, (int)(Length / increment));
			EnsureCapacity(l1C, (int)(Length / increment));
			EnsureCapacity(l2, (int)(Length / increment));
			EnsureCapacity(l3, (int)(Length / increment));
			try
			{
				while (Position < Length)
				{
					// Seek to and read the level from the current position
					l1A.Add((float)Math.Round(br.ReadSingle(), 2));
					l1C.Add((float)Math.Round(br.ReadSingle(), 2));
					l2.Add((float)Math.Round(br.ReadSingle(), 2));
					l3.Add((float)Math.Round(br.ReadSingle(), 2));
				}
			}
			catch (EndOfStreamException)
			{
				// some WAV MP3 files reach end of stream before position has reached length as filesize read from the header is too large
			}
		}


        #endregion

        /// <summary>
        /// Forwards to the inherited generic Combine with LeqStream as its type argument.
        /// </summary>
        public static void Combine(string outFile, string[] files, ProgressDelegate progress)
        {
            Combine<LeqStream>(outFile, files, progress);
        }

    }
}
