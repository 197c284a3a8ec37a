/*
 * Reads and writes LQPK level files whose data chunk holds fixed-size records of float levels, in
 * three record layouts named by the data chunk: lqtb with 24-byte records, and lqtc and lqtd with
 * 48-byte records. ReadChunk stores setup chunks in the inherited chunks collection under keys
 * that do not depend on the revision. When it reaches the data chunk it records the chunk's size
 * and start and sets RevC or RevD. WriteChunk and WriteDataChunkHeader turn these back into
 * on-disk names. The ReadLevels family then walks the records from the stream's current position,
 * and the list-based overloads throw NotSupportedException for layouts they don't decode.
 */
using System.IO;
using System;
using System.Collections.Generic;

namespace SolvoZo.Betta.GFData
{
    public class LeqPeakStream : GFWaveStream
	{
        /// <summary>
        /// Set while reading when the data chunk is lqtc, or copied from another stream by
        /// TakeDataFormat. It selects the layout that ReadLevelsC decodes and the lqtc name that
        /// WriteDataChunkHeader writes.
        /// </summary>
        bool revC;
        /// <summary>
        /// Set while reading when the data chunk is lqtd, or copied by TakeDataFormat. It takes
        /// priority over revC when the data chunk header is written.
        /// </summary>
        bool revD;

        public bool RevC
        { get { return revC; } }
        public bool RevD
        { get { return revD; } }

        #region CONSTRUCTORS
		public LeqPeakStream() : base()
        {
            // ReadChunk consults this flag before scanning for backup headers behind the data
            // chunk, so leaving it false skips that scan for this stream type.
            AllowCheckBackupHeaders = false;
        }

		public LeqPeakStream(string fileName, FileAccess access) : base(fileName, access)
		{
            AllowCheckBackupHeaders = false;
		}

        public LeqPeakStream(Stream stream) : base(stream)
        {
            AllowCheckBackupHeaders = false;
        }

        #endregion CONSTRUCTORS

        #region SERIALISATION/DESERIALISATION

        protected override string ExpectedFileFormat
        {
            get { return "LQPK"; }
        }

        /// <summary>
        /// Handles one chunk by name and returns true only for the data chunk; any unknown name
        /// goes to GFWaveStream.ReadChunk and its result is returned unchanged. Each revision of a
        /// setup chunk is stored under the same key, for example both lqoa and lqod end up under
        /// "lqo", so consumers look up one key and test the stored type.
        /// </summary>
        protected override bool ReadChunk(BinaryReader reader, ChunkHeader chunkHeader)
        {
            bool dataChunkRead = false;
            if (chunkHeader.chunkName == "lqoa")
            {
                LqOAChunk chunk = ReadStruct<LqOAChunk>(reader, chunkHeader);
                chunks.Add("lqo", chunk);
            }
            else if (chunkHeader.chunkName == "lqob")
            {
                LqOBChunk chunk = ReadStruct<LqOBChunk>(reader, chunkHeader);
                chunks.Add("lqo", chunk);
            }
            else if (chunkHeader.chunkName == "lqoc")
            {
                LqOCChunk chunk = ReadStruct<LqOCChunk>(reader, chunkHeader);
                chunks.Add("lqo", chunk);
            }
            else if (chunkHeader.chunkName == "lqod")
            {
                LqODChunk chunk = ReadStruct<LqODChunk>(reader, chunkHeader);
                chunks.Add("lqo", chunk);
            }
            else if (chunkHeader.chunkName == "it2a")
            {
                // it2a and it3a share the IntUserA layout; only the key keeps them apart, and
                // WriteChunk relies on that key to restore the name.
                IntUserA chunk = ReadStruct<IntUserA>(reader, chunkHeader);
                chunks.Add("it2", chunk);
            }
            else if (chunkHeader.chunkName == "it3a")
            {
                IntUserA chunk = ReadStruct<IntUserA>(reader, chunkHeader);
                chunks.Add("it3", chunk);
            }
            else if (chunkHeader.chunkName == "pkoa")
            {
                PkOAChunk chunk = ReadStruct<PkOAChunk>(reader, chunkHeader);
                chunks.Add("pko", chunk);
            }
            else if (chunkHeader.chunkName == "pkob")
            {
                PkOBChunk chunk = ReadStruct<PkOBChunk>(reader, chunkHeader);
                chunks.Add("pko", chunk);
            }
            else if (chunkHeader.chunkName == "mova")
            {
                MovAChunk chunk = ReadStruct<MovAChunk>(reader, chunkHeader);
                chunks.Add("mov", chunk);
            }
            else if (chunkHeader.chunkName == "movb")
            {
                MovBChunk chunk = ReadStruct<MovBChunk>(reader, chunkHeader);
                chunks.Add("mov", chunk);
            }
            else if (chunkHeader.chunkName == "maoa")
            {
                MaOAChunk chunk = ReadStruct<MaOAChunk>(reader, chunkHeader);
                chunks.Add("mao", chunk);
            }
            else if (chunkHeader.chunkName == "weta")
            {
                WetAChunk chunk = ReadStruct<WetAChunk>(reader, chunkHeader);
                chunks.Add("wet", chunk);
            }
            else if (chunkHeader.chunkName == "lqtb"
                || chunkHeader.chunkName == "lqtc"
                || chunkHeader.chunkName == "lqtd")
            {
                // The records themselves are not read here: length and start mark where they lie
                // so the level readers can walk them later.
                dataChunkRead = true;
                length = chunkHeader.chunkSize;
                start = stream.Position;
                // The data chunk name fixes the record layout; lqtb sets neither flag and means
                // 24-byte records.
                if (chunkHeader.chunkName == "lqtd")
                    revD = true;
                else if (chunkHeader.chunkName == "lqtc")
                    revC = true;
                // Skips past the data to check the backup headers that follow it, then returns to
                // start so the stream is left at the first record.
                if (AllowCheckBackupHeaders)
                {
                    stream.Position += chunkHeader.chunkSize;
                    CheckBackupHeaders(BackupHeaderFormat.ThreeBufferVersion);
                    stream.Position = start;
                }
            }
            else
                return base.ReadChunk(reader, chunkHeader);

            return dataChunkRead;
        }

        /// <summary>
        /// Maps each chunk type back to the four-character name ReadChunk accepts. IntUserA is the
        /// one type with two names, so the key chosen when reading, "it2" or "it3", decides between
        /// it2a and it3a. Any other IntUserA key, like any unknown type, falls through to the base
        /// with its key unchanged.
        /// </summary>
        protected override void WriteChunk(BinaryWriter writer, String chunkName, Object chunkValue)
        {
            if (chunkValue is LqODChunk)
            {
                base.WriteChunk(writer, "lqod", chunkValue);
            }
            else if (chunkValue is LqOCChunk)
            {
                base.WriteChunk(writer, "lqoc", chunkValue);
            }
            else if (chunkValue is LqOBChunk)
            {
                base.WriteChunk(writer, "lqob", chunkValue);
            }
            else if (chunkValue is LqOAChunk)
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
            else if (chunkValue is PkOBChunk)
            {
                base.WriteChunk(writer, "pkob", chunkValue);
            }
            else if (chunkValue is PkOAChunk)
            {
                base.WriteChunk(writer, "pkoa", chunkValue);
            }
            else if (chunkValue is MovBChunk)
            {
                base.WriteChunk(writer, "movb", chunkValue);
            }
            else if (chunkValue is MovAChunk)
            {
                base.WriteChunk(writer, "mova", chunkValue);
            }
            else if (chunkValue is MaOAChunk)
            {
                base.WriteChunk(writer, "maoa", chunkValue);
            }
            else if (chunkValue is WetAChunk)
            {
                base.WriteChunk(writer, "weta", chunkValue);
            }
            else
            {
                base.WriteChunk(writer, chunkName, chunkValue);
            }

        }

        /// <summary>
        /// Copies the record-layout flags from a source of the same type, so the data chunk header
        /// written later carries the same name as the source's. Any other source type leaves both
        /// flags as they are.
        /// </summary>
        protected override void TakeDataFormat(GFWaveStream source)
        {
            if (source is LeqPeakStream leq)
            {
                revC = leq.revC;
                revD = leq.revD;
            }
        }

        /// <summary>
        /// revD gives lqtd even if revC is also set, revC alone gives lqtc, and neither gives lqtb.
        /// The size is length narrowed to UInt32.
        /// </summary>
        protected override void WriteDataChunkHeader(BinaryWriter writer)
        {
            ChunkHeader header = new ChunkHeader();
            if (revD)
                header.chunkName = "lqtd";
            else if (revC)
                header.chunkName = "lqtc";
            else
                header.chunkName = "lqtb";
            header.chunkSize = (UInt32)length;
            WriteChunkHeader(writer, header);
        }

        #endregion

        #region LEVELS
        /// <summary>
        /// Reads one value per 24-byte lqtb record. Offsets within a record are 0 level 1 A, 4
        /// level 1 C, 8 level 2, 12 level 3, 16 peak Z and 20 peak C. freqWeighting is ignored for
        /// integrators 2 and 3, and an unsupported combination returns an empty array. It does not
        /// check RevC or RevD; the offsets follow the 24-byte layout only.
        /// </summary>
        [Obsolete("Not changed to cope with RevC")]
        public float[] ReadLevels(int integratorNumber, string freqWeighting, bool peak)
		{
			int offset;
            // Record size in bytes: six 4-byte floats.
            int increment = 24;
            if (peak)
            {
                if (freqWeighting == "Z")
                {
                    offset = 16;
                }
                else if (freqWeighting == "C")
                {
                    offset = 20;
                }
                else
                    return Array.Empty<Single>();
            }
            else
            {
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
            }

            // leaveOpen is true, so disposing the reader at the end of the block leaves the
            // underlying stream open for later reads.
            using (BinaryReader br = new BinaryReader(stream, System.Text.Encoding.UTF8, true))
			{
				// Capacity is the expected record count, for example Length 2400 gives 100.
				List<float> levels = new List<float>((int)(Length / increment));
				try
				{
					// Reading starts at the stream's current position, so it must sit on a record
					// boundary for the offsets to line up.
					while (Position < Length)
					{
						// Seek to and read the level for the specified integrator
						stream.Position += offset;
						// Math.Round to two decimals works on the widened double and rounds halves
						// to even, for example 65.4321 becomes 65.43.
						levels.Add((float)Math.Round(br.ReadSingle(), 2));
						// Skips the rest of the record. For peak C the offset is 20, so 20 bytes
						// are skipped before the read and 24 - 20 - 4 = 0 after it; for level 2 it
						// is 8 before and 12 after.
						stream.Position += increment - offset - 4;
					}
				}
				catch (EndOfStreamException)
				{
					// some WAV MP3 files reach end of stream before position has reached length as filesize read from the header is too large
				}
                // Values read before an early end of stream are still returned.
                return levels.ToArray();
			}
		}

		/// <summary>
		/// Decodes every value of each 24-byte lqtb record, in file order, into the six lists,
		/// appending to what they already hold; the ref parameters are not reassigned. Throws
		/// NotSupportedException for lqtc or lqtd data. If the stream ends inside a record, the
		/// lists filled before the failing read each hold one more value than the rest.
		/// </summary>
		public void ReadLevels(ref List<float> l1A, ref List<float> l1C, ref List<float> l2, ref List<float> l3, ref List<float> pZ, ref List<float> pC)
		{
            if (revC || revD) throw new NotSupportedException();
            int increment = 24;

            using (BinaryReader br = new BinaryReader(stream, System.Text.Encoding.UTF8, true))
            {
                // Passes the expected record count, Length / 24, to EnsureCapacity for each list.
                EnsureCapacity(l1A, (int)(Length / increment));
                EnsureCapacity(l1C, (int)(Length / increment));
                EnsureCapacity(l2, (int)(Length / increment));
                EnsureCapacity(l3, (int)(Length / increment));
                EnsureCapacity(pZ, (int)(Length / increment));
                EnsureCapacity(pC, (int)(Length / increment));
                try
                {
                    // No seeking happens inside the loop: the six reads consume exactly 24 bytes,
                    // so each pass starts at the next record.
                    while (Position < Length)
                    {
                        // Seek to and read the level from the current position
                        l1A.Add((float)Math.Round(br.ReadSingle(), 2));
                        l1C.Add((float)Math.Round(br.ReadSingle(), 2));
                        l2.Add((float)Math.Round(br.ReadSingle(), 2));
                        l3.Add((float)Math.Round(br.ReadSingle(), 2));
                        pZ.Add((float)Math.Round(br.ReadSingle(), 2));
                        pC.Add((float)Math.Round(br.ReadSingle(), 2));
                    }
                }
                catch (EndOfStreamException)
                {
                    // some WAV MP3 files reach end of stream before position has reached length as filesize read from the header is too large
                }
            }
        }

        //C integrators are included in log files with LQTC chunk
        public void ReadLevelsC(ref List<float> l1A, ref List<float> l1C, ref List<float> l2, ref List<float> l3, ref List<float> pZ, ref List<float> pC, ref List<float> l1Z, ref List<float> l1AI, ref List<float> pA)
        {
            // Only lqtc data has this order; an lqtd stream, though also 48 bytes per record,
            // throws here and must use ReadLevelsD.
            if (!revC) throw new NotSupportedException();
            int increment = 48;

            using (BinaryReader br = new BinaryReader(stream, System.Text.Encoding.UTF8, true))
            {
                EnsureCapacity(l1A, (int)(Length / increment));
                EnsureCapacity(l1C, (int)(Length / increment));
                EnsureCapacity(l2, (int)(Length / increment));
                EnsureCapacity(l3, (int)(Length / increment));
                EnsureCapacity(pZ, (int)(Length / increment));
                EnsureCapacity(pC, (int)(Length / increment));
                EnsureCapacity(l1Z, (int)(Length / increment));
                EnsureCapacity(l1AI, (int)(Length / increment));
                EnsureCapacity(pA, (int)(Length / increment));
                try
                {
                    while (Position < Length)
                    {
                        // Read the levels of one record from the current position
                        l1Z.Add((float)Math.Round(br.ReadSingle(), 2));
                        l1C.Add((float)Math.Round(br.ReadSingle(), 2));
                        l1A.Add((float)Math.Round(br.ReadSingle(), 2));
                        l2.Add((float)Math.Round(br.ReadSingle(), 2));
                        l3.Add((float)Math.Round(br.ReadSingle(), 2));
                        l1AI.Add((float)Math.Round(br.ReadSingle(), 2));
                        pZ.Add((float)Math.Round(br.ReadSingle(), 2));
                        pC.Add((float)Math.Round(br.ReadSingle(), 2));
                        pA.Add((float)Math.Round(br.ReadSingle(), 2));
                        // Nine floats take 36 bytes; skipping 12 more keeps each pass aligned to
                        // the 48-byte record.
                        br.BaseStream.Position += 12;
                    }
                }
                catch (EndOfStreamException)
                {
                    // some WAV MP3 files reach end of stream before position has reached length as filesize read from the header is too large
                }
            }
        }

        //unweighted integrators in LQTD 48 byte records 
        public void ReadLevelsD(ref List<float> l1A, ref List<float> l1C, ref List<float> l2, ref List<float> l3, ref List<float> pZ, ref List<float> pC, ref List<float> l1Z, ref List<float> l1AI, ref List<float> pA, ref List<float> lT1, ref List<float> lT2)
        {
            // Requires lqtd data. The first nine values have the same order as lqtc, followed by
            // lT1 and lT2.
            if (!revD) throw new NotSupportedException();
            int increment = 48;

            using (BinaryReader br = new BinaryReader(stream, System.Text.Encoding.UTF8, true))
            {
                EnsureCapacity(l1A, (int)(Length / increment));
                EnsureCapacity(l1C, (int)(Length / increment));
                EnsureCapacity(l2, (int)(Length / increment));
                EnsureCapacity(l3, (int)(Length / increment));
                EnsureCapacity(pZ, (int)(Length / increment));
                EnsureCapacity(pC, (int)(Length / increment));
                EnsureCapacity(l1Z, (int)(Length / increment));
                EnsureCapacity(l1AI, (int)(Length / increment));
                EnsureCapacity(pA, (int)(Length / increment));
                EnsureCapacity(lT1, (int)(Length / increment));
                EnsureCapacity(lT2, (int)(Length / increment));
                try
                {
                    while (Position < Length)
                    {
                        // Read the levels of one record from the current position
                        l1Z.Add((float)Math.Round(br.ReadSingle(), 2));
                        l1C.Add((float)Math.Round(br.ReadSingle(), 2));
                        l1A.Add((float)Math.Round(br.ReadSingle(), 2));
                        l2.Add((float)Math.Round(br.ReadSingle(), 2));
                        l3.Add((float)Math.Round(br.ReadSingle(), 2));
                        l1AI.Add((float)Math.Round(br.ReadSingle(), 2));
                        pZ.Add((float)Math.Round(br.ReadSingle(), 2));
                        pC.Add((float)Math.Round(br.ReadSingle(), 2));
                        pA.Add((float)Math.Round(br.ReadSingle(), 2));
                        // lT1 and lT2 occupy bytes 36 to 43 of the record.
                        lT1.Add((float)Math.Round(br.ReadSingle(), 2));
                        lT2.Add((float)Math.Round(br.ReadSingle(), 2));
                        // Eleven floats take 44 bytes; the last 4 bytes are skipped to reach the
                        // next 48-byte record.
                        br.BaseStream.Position += 4;
                    }
                }
                catch (EndOfStreamException)
                {
                    // some WAV MP3 files reach end of stream before position has reached length as filesize read from the header is too large
                }
            }
        }



        #endregion

        /// <summary>
        /// Forwards to the inherited generic Combine with LeqPeakStream as its type argument.
        /// </summary>
        public static void Combine(string outFile, string[] files, ProgressDelegate progress)
        {
            Combine<LeqPeakStream>(outFile, files, progress);
        }

    }

}
