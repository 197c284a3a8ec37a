using System;
using System.Collections.Generic;
using System.IO;
using SolvoZo.Betta.Audio;

namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// Represents a GFWave file containing Peak values in LEQ format
    /// </summary>
    public class LEQPeakStream : GFWaveStream
    {
        /// <summary>
        /// Set only when the data chunk is named "lqtc"; selects the 48-byte record layout read by
        /// ReadLevelsC and keeps the "lqtc" name when the file is saved again.
        /// </summary>
        private bool revC;
        /// <summary>
        /// Set only when the data chunk is named "lqtd"; it wins over revC when the data chunk
        /// header is written, so a file with both flags is saved as "lqtd".
        /// </summary>
        private bool revD;

        /// <summary>
        /// Gets a value, indicating whether this file has Rev. C buffer
        /// </summary>
        public bool RevC { get { return revC; } }

        /// <summary>
        /// Gets a value, indicating whether this file has Rev. D buffer
        /// </summary>
        public bool RevD { get { return revD; } }

        /// <summary>
        /// Initializes a new instance of the LEQPeakStream class
        /// </summary>
        public LEQPeakStream()
        {
            // Backup header checks stay off by default for this file kind; ReadChunk only checks
            // them when a caller turns this on after construction.
            AllowCheckBackupHeaders = false;
        }

        /// <summary>
        /// Initializes a new instance of the LEQPeakStream class
        /// </summary>
        /// <param name="fileName">Name of the file to load</param>
        /// <param name="access">File access mode</param>
        public LEQPeakStream(string fileName, FileAccess access)
            : base(fileName, access)
        {
            AllowCheckBackupHeaders = false;
        }

        /// <summary>
        /// Initializes a new instance of the LEQPeakStream class
        /// </summary>
        /// <param name="stream">Input stream</param>
        public LEQPeakStream(Stream stream)
            : base(stream)
        {
            AllowCheckBackupHeaders = false;
        }

        /// <summary>
        /// Four-character format tag the base class compares against the file header; the trailing
        /// characters of the other kinds' tags are spaces, so all tags are four characters long.
        /// </summary>
        protected override string ExpectedFileFormat
        {
            get
            {
                return @"LQPK";
            }
        }

        /// <summary>
        /// Handles a parsed chunk
        /// </summary>
        /// <param name="reader">Input file reader</param>
        /// <param name="chunkHeader">Header for the parsed chunk</param>
        /// <returns>True iff the chunk contains LEQ data</returns>
        protected override bool ReadChunk(BinaryReader reader, WaveStream.ChunkHeader chunkHeader)
        {
            bool ret = false;

            // Each metadata revision ("lqoa", "lqob", "lqoc") is stored under the same key "lqo",
            // so a caller finds it in one place whatever the revision. A file holding two
            // revisions would add the key twice, and Dictionary.Add throws on a duplicate key.
            if (chunkHeader.chunkName == @"lqoa")
            {
                LqOAChunk lqo = ReadStruct<LqOAChunk>(reader, chunkHeader);
                chunks.Add("lqo", lqo);
            }
            else if (chunkHeader.chunkName == @"lqob")
            {
                LqOBChunk lqo = ReadStruct<LqOBChunk>(reader, chunkHeader);
                chunks.Add("lqo", lqo);
            }
            else if (chunkHeader.chunkName == @"lqoc")
            {
                LqOCChunk lqo = ReadStruct<LqOCChunk>(reader, chunkHeader);
                chunks.Add("lqo", lqo);
            }
            else if (chunkHeader.chunkName == @"it2a")
            {
                // Both integrator chunks share the IntUserA layout; only the key ("it2" or "it3")
                // tells them apart, and WriteChunk relies on that key to choose the chunk name
                // again.
                IntUserA it = ReadStruct<IntUserA>(reader, chunkHeader);
                chunks.Add("it2", it);
            }
            else if (chunkHeader.chunkName == @"it3a")
            {
                IntUserA it = ReadStruct<IntUserA>(reader, chunkHeader);
                chunks.Add("it3", it);
            }
            else if (chunkHeader.chunkName == @"pkoa")
            {
                PkOAChunk pko = ReadStruct<PkOAChunk>(reader, chunkHeader);
                chunks.Add("pko", pko);
            }
            else if (chunkHeader.chunkName == @"pkob")
            {
                PkOBChunk pko = ReadStruct<PkOBChunk>(reader, chunkHeader);
                chunks.Add("pko", pko);
            }
            else if (chunkHeader.chunkName == @"mova")
            {
                MovAChunk mov = ReadStruct<MovAChunk>(reader, chunkHeader);
                chunks.Add("mov", mov);
            }
            else if (chunkHeader.chunkName == @"movb")
            {
                MovBChunk mov = ReadStruct<MovBChunk>(reader, chunkHeader);
                chunks.Add("mov", mov);
            }
            else if (chunkHeader.chunkName == @"maoa")
            {
                MaOAChunk mao = ReadStruct<MaOAChunk>(reader, chunkHeader);
                chunks.Add("mao", mao);
            }
            else if (chunkHeader.chunkName == @"weta")
            {
                WetAChunk wet = ReadStruct<WetAChunk>(reader, chunkHeader);
                chunks.Add("wet", wet);
            }
            else if (chunkHeader.chunkName == @"lqtb" || chunkHeader.chunkName == @"lqtc" || chunkHeader.chunkName == @"lqtd")
            {
                // Returning true marks this as the data chunk; length and start record where the
                // level records begin so the query functions can read from there.
                ret = true;
                length = chunkHeader.chunkSize;
                start = stream.Position;

                if (chunkHeader.chunkName == @"lqtd")
                {
                    revD = true;
                }
                else if (chunkHeader.chunkName == @"lqtc")
                {
                    revC = true;
                }

                // The backup headers sit after the data, so the stream jumps past the chunk to
                // check them and then returns to start; without the reset the level reads would
                // begin past the end of the data.
                if (AllowCheckBackupHeaders)
                {
                    stream.Position += chunkHeader.chunkSize;
                    CheckBackupHeaders(BackupHeaderFormat.ThreeBufferVersion);
                    stream.Position = start;
                }
            }
            else
                return base.ReadChunk(reader, chunkHeader);
            return ret;
        }

        /// <summary>
        /// This function is called when the <see cref="GFWaveStream"/> class wants to write
        /// a custom chunk to the file. It is called before writing the data chunk.
        /// </summary>
        /// <param name="writer">Output file writer</param>
        /// <param name="chunkName">Chunk name as pecified in <see cref="GFWaveStream.Save"/></param>
        /// <param name="chunkValue">Chunk value</param>
        protected override void WriteChunk(BinaryWriter writer, string chunkName, object chunkValue)
        {
            // Later revisions are tested first. If one revision type derives from another, testing
            // the base type first would write a newer chunk under the older name.
            if (chunkValue is LqOCChunk)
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
            else if (chunkValue is IntUserA && chunkName == "it2")
            {
                base.WriteChunk(writer, "it2a", chunkValue);
            }
            else if (chunkValue is IntUserA && chunkName == "it3")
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
                base.WriteChunk(writer, chunkName, chunkValue);
        }

        /// <summary>
        /// Writes the data chunk name that matches the revision read in, so a loaded file keeps its
        /// record layout when it is saved again. A new instance with neither flag set writes
        /// "lqtb".
        /// </summary>
        protected override void WriteDataChunkHeader(BinaryWriter writer)
        {
            WaveStream.ChunkHeader ch = new WaveStream.ChunkHeader();
            if (revD == true)
            {
                ch.chunkName = @"lqtd";
            }
            else if (revC == true)
            {
                ch.chunkName = @"lqtc";
            }
            else
            {
                ch.chunkName = @"lqtb";
            }
            // The size is cast to uint for the header; a length above uint.MaxValue would not fit.
            ch.chunkSize = (uint)length;
            WaveStream.WriteChunkHeader(writer, ch);
        }

        #region Data query functions

        /// <summary>
        /// Load the IntUser/IntUserPeak LEQ Values in RAW & Peak format. Don't use this for new code!
        /// </summary>
        /// <param name="integratorNumber">Integrator number (1..3)</param>
        /// <param name="freqWeighting">Frequency weighting (A, C, Z)</param>
        /// <param name="peak">Inidiates if extended LEQ values are used or not</param>
        /// <returns>An array of LEQ values</returns>
        [Obsolete("Not changed to cope with RevC")]
        public float[] ReadLevels(int integratorNumber, string freqWeighting, bool peak)
        {
            // Offsets are byte positions in a 24-byte record of six floats: 0 = 1A, 4 = 1C, 8 = 2,
            // 12 = 3, 16 = peak Z, 20 = peak C. This fits only the "lqtb" layout; Rev. C and D
            // records are 48 bytes long.
            int offset = 0;
            int size = 24;

            // With peak set, the integrator number is ignored and only Z or C is accepted; any
            // other weighting or integrator gives an empty array instead of an exception.
            if (peak)
            {
                if (freqWeighting == "Z")
                    offset = 16;
                else if (freqWeighting == "C")
                    offset = 20;
                else
                    return new float[0];
            }
            else
            {
                if (integratorNumber == 1)
                {
                    if (freqWeighting == "A")
                        offset = 0;
                    else if (freqWeighting == "C")
                        offset = 4;
                    else
                        return new float[0];
                }
                else if (integratorNumber == 2)
                    offset = 8;
                else if (integratorNumber == 3)
                    offset = 12;
                else
                    return new float[0];
            }

            BinaryReader reader = new BinaryReader(stream);
            List<float> l = new List<float>((int)(Length / size));
            try
            {
                // Each pass skips to the chosen float, reads it, then skips the rest of the
                // record. For example, offset 8 in a 24-byte record skips 8, reads 4, then skips
                // 12. A truncated last record ends the loop through EndOfStreamException, and the
                // values read so far are kept.
                while (this.Position < Length)
                {
                    stream.Position += offset;
                    // Values are rounded to two decimals before they are stored.
                    l.Add((float)Math.Round(reader.ReadSingle(), 2));
                    stream.Position += size - offset - 4;
                }
            }
            catch (EndOfStreamException) { }
            return l.ToArray();
        }

        /// <summary>
        /// Extract all LEQ data for all integrators and weightings
        /// </summary>
        /// <param name="l1A">Results for Integrator 1 A weighting</param>
        /// <param name="l1C">Results for Integrator 1 C weighting</param>
        /// <param name="l2">Results for Integrator 2 Z weighting</param>
        /// <param name="l3">Results for Integrator 3 Z weighting</param>
        /// <param name="pZ">Peak Results for Integrator 1 Z weighting</param>
        /// <param name="pC">Peak Results for Integrator 1 C Weighting</param>
        public void ReadLevels(ref List<float> l1A, ref List<float> l1C,
            ref List<float> l2, ref List<float> l3, ref List<float> pZ, ref List<float> pC)
        {
            // Only the 24-byte "lqtb" layout is read here; Rev. C and D files must use ReadLevelsC
            // or ReadLevelsD.
            if (revC || revD) throw new NotSupportedException();
            int size = 24;

            BinaryReader reader = new BinaryReader(stream);
            // The capacity estimate is the number of whole records; the lists are added to rather
            // than cleared, so repeated calls append to them.
            this.EnsureCapacity(l1A, (int)(Length / size));
            this.EnsureCapacity(l1C, (int)(Length / size));
            this.EnsureCapacity(l2, (int)(Length / size));
            this.EnsureCapacity(l3, (int)(Length / size));
            this.EnsureCapacity(pZ, (int)(Length / size));
            this.EnsureCapacity(pC, (int)(Length / size));

            try
            {
                while (this.Position < Length)
                {
                    //read IntUser and Data In IntUserPeak format
                    l1A.Add((float)Math.Round(reader.ReadSingle(), 2));
                    l1C.Add((float)Math.Round(reader.ReadSingle(), 2));
                    l2.Add((float)Math.Round(reader.ReadSingle(), 2));
                    l3.Add((float)Math.Round(reader.ReadSingle(), 2));
                    pZ.Add((float)Math.Round(reader.ReadSingle(), 2));
                    pC.Add((float)Math.Round(reader.ReadSingle(), 2));
                }
            }
            catch (EndOfStreamException) { }
        }

        /// <summary>
        /// Extract all LEQ data for all integrators and weightings
        /// </summary>
        /// <param name="l1A">Results for Integrator 1 A weighting</param>
        /// <param name="l1C">Results for Integrator 1 C weighting</param>
        /// <param name="l2">Results for Integrator 2 Z weighting</param>
        /// <param name="l3">Results for Integrator 3 Z weighting</param>
        /// <param name="pZ">Peak Results for Integrator 1 Z weighting</param>
        /// <param name="pC">Peak Results for Integrator 1 C Weighting</param>
        /// <param name="l1Z">Results for Integrator 1 Z weighting</param>
        /// <param name="l1AI">Integrator 1 A (IntUser A)</param>
        /// <param name="pA">Peak Results for Integrator 1 A Weighting</param>
        public void ReadLevelsC(ref List<float> l1A, ref List<float> l1C,
            ref List<float> l2, ref List<float> l3, ref List<float> pZ, ref List<float> pC, ref List<float> l1Z,
            ref List<float> l1AI, ref List<float> pA)
        {
            // A Rev. C record is 48 bytes: nine floats (36 bytes) of values followed by 12 bytes
            // that are skipped.
            if (!revC) throw new NotSupportedException();
            int size = 48;

            BinaryReader reader = new BinaryReader(stream);
            this.EnsureCapacity(l1A, (int)(Length / size));
            this.EnsureCapacity(l1C, (int)(Length / size));
            this.EnsureCapacity(l2, (int)(Length / size));
            this.EnsureCapacity(l3, (int)(Length / size));
            this.EnsureCapacity(pZ, (int)(Length / size));
            this.EnsureCapacity(pC, (int)(Length / size));
            this.EnsureCapacity(l1Z, (int)(Length / size));
            this.EnsureCapacity(l1AI, (int)(Length / size));
            this.EnsureCapacity(pA, (int)(Length / size));

            try
            {
                while (this.Position < Length)
                {
                    //read IntUser and Data In IntUserPeak format
                    l1Z.Add((float) Math.Round(reader.ReadSingle(), 2));
                    l1C.Add((float)Math.Round(reader.ReadSingle(), 2));
                    l1A.Add((float)Math.Round(reader.ReadSingle(), 2));
                    l2.Add((float)Math.Round(reader.ReadSingle(), 2));
                    l3.Add((float)Math.Round(reader.ReadSingle(), 2));
                    l1AI.Add((float)Math.Round(reader.ReadSingle(), 2));

                    pZ.Add((float)Math.Round(reader.ReadSingle(), 2));
                    pC.Add((float)Math.Round(reader.ReadSingle(), 2));
                    pA.Add((float)Math.Round(reader.ReadSingle(), 2));

                    // Skips the last 12 bytes so the next pass starts at a record boundary (36 +
                    // 12 = 48).
                    reader.BaseStream.Position += 12;
                }
            }
            catch (EndOfStreamException) { }
        }

        /// <summary>
        /// Extract all LEQ data for all integrators and weightings, new Rev D
        /// </summary>
        /// <param name="l1A">Results for Integrator 1 A weighting</param>
        /// <param name="l1C">Results for Integrator 1 C weighting</param>
        /// <param name="l2">Results for Integrator 2 Z weighting</param>
        /// <param name="l3">Results for Integrator 3 Z weighting</param>
        /// <param name="pZ">Peak Results for Integrator 1 Z weighting</param>
        /// <param name="pC">Peak Results for Integrator 1 C Weighting</param>
        /// <param name="l1Z">Results for Integrator 1 Z weighting</param>
        /// <param name="l1AI">Integrator 1 A (IntUser A)</param>
        /// <param name="pA">Peak Results for Integrator 1 A Weighting</param>
        public void ReadLevelsD(ref List<float> l1A, ref List<float> l1C,
           ref List<float> l2, ref List<float> l3, ref List<float> pZ, ref List<float> pC, ref List<float> l1Z,
           ref List<float> l1AI, ref List<float> pA, ref List<float> lT1, ref List<float> lT2)
        {
            // A Rev. D record uses the Rev. C order plus lT1 and lT2, then 4 bytes that are
            // skipped: 11 × 4 + 4 = 48.
            if (!revD) throw new NotSupportedException();
            int size = 48;

            BinaryReader reader = new BinaryReader(stream);
            this.EnsureCapacity(l1A, (int)(Length / size));
            this.EnsureCapacity(l1C, (int)(Length / size));
            this.EnsureCapacity(l2, (int)(Length / size));
            this.EnsureCapacity(l3, (int)(Length / size));
            this.EnsureCapacity(pZ, (int)(Length / size));
            this.EnsureCapacity(pC, (int)(Length / size));
            this.EnsureCapacity(l1Z, (int)(Length / size));
            this.EnsureCapacity(l1AI, (int)(Length / size));
            this.EnsureCapacity(pA, (int)(Length / size));
            this.EnsureCapacity(lT1, (int)(Length / size));
            this.EnsureCapacity(lT2, (int)(Length / size));

            try
            {
                while (this.Position < Length)
                {
                    //read IntUser and Data In IntUserPeak format
                    l1Z.Add((float)Math.Round(reader.ReadSingle(), 2));
                    l1C.Add((float)Math.Round(reader.ReadSingle(), 2));
                    l1A.Add((float)Math.Round(reader.ReadSingle(), 2));
                    l2.Add((float)Math.Round(reader.ReadSingle(), 2));
                    l3.Add((float)Math.Round(reader.ReadSingle(), 2));
                    l1AI.Add((float)Math.Round(reader.ReadSingle(), 2));

                    pZ.Add((float)Math.Round(reader.ReadSingle(), 2));
                    pC.Add((float)Math.Round(reader.ReadSingle(), 2));
                    pA.Add((float)Math.Round(reader.ReadSingle(), 2));

                    lT1.Add((float)Math.Round(reader.ReadSingle(), 2));
                    lT2.Add((float)Math.Round(reader.ReadSingle(), 2));
                    reader.BaseStream.Position += 4;
                }
            }
            catch (EndOfStreamException) { }
        }
        #endregion
        
        /// <summary>
        /// Combines a number of LEQPeakStream instances into a single output instance
        /// </summary>
        /// <param name="outFile">Output file to write</param>
        /// <param name="files">A collection of files to use as input</param>
        /// <param name="progress">Progress delegate</param>
        public static void Combine(string outFile, string[] files, ProgressDelegate progress)
        {
            // The shared generic combiner does the work for this file kind.
            Combine<LEQPeakStream>(outFile, files, progress);
        }
    }
}
