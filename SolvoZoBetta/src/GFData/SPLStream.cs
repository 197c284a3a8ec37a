using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SolvoZo.Betta.Audio;

namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// Represents a GFWave file containing SPL data
    /// </summary>
    public class SPLStream : GFWaveStream
    {
        /// <summary>
        /// True only for the "sptc" data chunk. Unlike the LEQ peak file, this is assigned from
        /// every data chunk name, so "spta" and "sptb" set it to false.
        /// </summary>
        private bool revC;

        /// <summary>
        /// Gets a value, indicating whether this file has Rev. C buffer
        /// </summary>
        public bool RevC { get { return revC; } }

        /// <summary>
        /// Initializes a new instance of the SPLStream class
        /// </summary>
        public SPLStream()
        {
            AllowCheckBackupHeaders = false;
        }

        /// <summary>
        /// Initializes a new instance of the SPLStream class
        /// </summary>
        /// <param name="fileName">Name of the file to load</param>
        /// <param name="access">File access mode</param>
        public SPLStream(string fileName, FileAccess access)
            : base(fileName, access)
        {
            AllowCheckBackupHeaders = false;
        }

        /// <summary>
        /// Initializes a new instance of the SPLStream class
        /// </summary>
        /// <param name="stream">Input stream</param>
        public SPLStream(Stream stream)
            : base(stream)
        {
            AllowCheckBackupHeaders = false;
        }

        protected override string ExpectedFileFormat
        {
            get
            {
                return @"SPL ";
            }
        }

        /// <summary>
        /// Handles a parsed chunk
        /// </summary>
        /// <param name="reader">Input file reader</param>
        /// <param name="chunkHeader">Header for the parsed chunk</param>
        /// <returns>True iff the chunk contains SPL data</returns>
        protected override bool ReadChunk(BinaryReader reader, WaveStream.ChunkHeader chunkHeader)
        {
            bool ret = false;

            // Metadata revisions share one key each ("spo", "lno"); a file holding two revisions
            // of the same chunk would make Dictionary.Add throw.
            if (chunkHeader.chunkName == @"spoa")
            {
                SpOAChunk spo = ReadStruct<SpOAChunk>(reader, chunkHeader);
                chunks.Add("spo", spo);
            }
            else if (chunkHeader.chunkName == @"spob")
            {
                SpOBChunk spo = ReadStruct<SpOBChunk>(reader, chunkHeader);
                chunks.Add("spo", spo);
            }
            else if (chunkHeader.chunkName == @"lnoa")
            {
                LnOAChunk ln = ReadStruct<LnOAChunk>(reader, chunkHeader);
                chunks.Add("lno", ln);
            }
            else if (chunkHeader.chunkName == @"lnob")
            {
                LnOBChunk ln = ReadStruct<LnOBChunk>(reader, chunkHeader);
                chunks.Add("lno", ln);
            }
            else if (chunkHeader.chunkName == @"ln a")
            {
                LnAChunk ln = ReadStruct<LnAChunk>(reader, chunkHeader);
                chunks.Add("ln ", ln);
            }
            else if (chunkHeader.chunkName == @"ln2a")
            {
                LnAChunk ln = ReadStruct<LnAChunk>(reader, chunkHeader);
                chunks.Add("ln2", ln);
            }
            else if (chunkHeader.chunkName == @"snsa")
            {
                SnsAChunk sns = ReadStruct<SnsAChunk>(reader, chunkHeader);
                chunks.Add("sns", sns);
            }
            else if (chunkHeader.chunkName == @"spta" || chunkHeader.chunkName == @"sptb" || chunkHeader.chunkName == @"sptc")
            {
                ret = true;
                length = chunkHeader.chunkSize;
                start = stream.Position;

                revC = chunkHeader.chunkName == "sptc";

                // "spta" has the one-buffer backup header format and "sptb"/"sptc" the
                // three-buffer one. The stream moves past the data to check them and then returns
                // to start.
                if (AllowCheckBackupHeaders)
                {
                    stream.Position += chunkHeader.chunkSize;
                    if (chunkHeader.chunkName == @"spta")
                    {
                        CheckBackupHeaders(BackupHeaderFormat.OneBufferVersion);
                    }
                    else if (chunkHeader.chunkName == @"sptb" || chunkHeader.chunkName == "sptc")
                    {
                        CheckBackupHeaders(BackupHeaderFormat.ThreeBufferVersion);
                    }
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
            if (chunkValue is SpOBChunk)
            {
                base.WriteChunk(writer, "spob", chunkValue);
            }
            else if (chunkValue is SpOAChunk)
            {
                base.WriteChunk(writer, "spoa", chunkValue);
            }
            else if (chunkValue is LnOBChunk)
            {
                base.WriteChunk(writer, "lnob", chunkValue);
            }
            else if (chunkValue is LnOAChunk)
            {
                base.WriteChunk(writer, "lnoa", chunkValue);
            }
            else if (chunkValue is LnAChunk && chunkName == "ln2")
            {
                base.WriteChunk(writer, "ln2a", chunkValue);
            }
            else if (chunkValue is LnAChunk)
            {
                base.WriteChunk(writer, "ln a", chunkValue);
            }
            else if (chunkValue is SnsAChunk)
            {
                base.WriteChunk(writer, "snsa", chunkValue);
            }
            else
                base.WriteChunk(writer, chunkName, chunkValue);
        }

        protected override void TakeDataFormat(GFWaveStream source)
        {
            if (source is SPLStream spl)
                revC = spl.revC;
        }

        protected override void WriteDataChunkHeader(BinaryWriter writer)
        {
            WaveStream.ChunkHeader ch = new WaveStream.ChunkHeader();
            // The name is "sptc" for Rev. C data and "spta" otherwise, and the backup check above
            // treats "spta" as the one-buffer format. A Rev. C file loaded and saved again keeps
            // its "sptc" heading with its 32-byte records.
            ch.chunkName = revC ? @"sptc" : @"spta";
            ch.chunkSize = (uint)length;
            WaveStream.WriteChunkHeader(writer, ch);
        }

        #region Data query functions

        /// <summary>
        /// Convenience function (incl. backward compatibility) to extract SPL data from the internal buffer
        /// </summary>
        /// <param name="freqTimeWeighting">Weighting value to extract</param>
        /// <returns>An array of the read SPL values</returns>
        public float[] ReadLevels(string freqTimeWeighting)
        {
            int offset = 0;
            int size = 16;

            // Rev. C records are 32 bytes: eight 4-byte fields with CF, AF, CS, AS, CI and AI at
            // 0–20, an unread field at 24 and flags at 28. Earlier records hold only the first
            // four, in 16 bytes.
            if (revC)
            {
                size = 32;
            }

            switch (freqTimeWeighting)
            {
                case "CF":
                    offset = 0;
                    break;
                case "AF":
                    offset = 4;
                    break;
                case "CS":
                    offset = 8;
                    break;
                case "AS":
                    offset = 12;
                    break;
                case "CI":
                    if (revC)
                    {
                        offset = 16;
                        break;
                    }
                    else
                    {
                        return new float[0];
                    }
                case "AI":
                    if (revC)
                    {
                        offset = 20;
                        break;
                    }
                    else
                    {
                        return new float[0];
                    }
                // The flags field is read here as a UInt32, as ReadLevelsC reads it, and is
                // returned without rounding.
                case "FLAG":
                    if (revC)
                    {
                        offset = 28;
                        break;
                    }
                    else
                    {
                        return new float[0];
                    }
                default:
                    return new float[0];
            }

            BinaryReader reader = new BinaryReader(stream);
            List<float> l = new List<float>((int)(Length / size));
            try
            {
                // Reads one field per record. For example, with size 32 and offset 20, it skips
                // 20, reads 4, then skips 8. A truncated record ends the loop quietly.
                while (this.Position < Length)
                {
                    stream.Position += offset;
                    if (freqTimeWeighting == "FLAG")
                        l.Add((float)reader.ReadUInt32());
                    else
                        l.Add((float)Math.Round(reader.ReadSingle(), 2));
                    stream.Position += size - offset - 4;
                }
            }
            catch (EndOfStreamException) { }
            return l.ToArray();
        }

        /// <summary>
        /// Extract all SPL data
        /// </summary>
        /// <param name="cF">Results Integrator 1 C Fast</param>
        /// <param name="aF">Results Integrator 1 A Fast</param>
        /// <param name="cS">Results Integrator 1 C Slow</param>
        /// <param name="aS">Results Integrator 1 A Slow</param>
        public void ReadLevels(ref List<float> cF, ref List<float> aF,
            ref List<float> cS, ref List<float> aS)
        {
            // The 16-byte layout applies only to files that are not Rev. C; Rev. C files must use
            // ReadLevelsC.
            if (revC)
                throw new NotSupportedException();
            int size = 16;

            BinaryReader reader = new BinaryReader(stream);
            this.EnsureCapacity(cF, (int)(Length / size));
            this.EnsureCapacity(aF, (int)(Length / size));
            this.EnsureCapacity(cS, (int)(Length / size));
            this.EnsureCapacity(aS, (int)(Length / size));

            try
            {
                while (this.Position < Length)
                {
                    cF.Add((float)Math.Round(reader.ReadSingle(), 2));
                    aF.Add((float)Math.Round(reader.ReadSingle(), 2));
                    cS.Add((float)Math.Round(reader.ReadSingle(), 2));
                    aS.Add((float)Math.Round(reader.ReadSingle(), 2));
                }
            }
            catch (EndOfStreamException) { }
        }

        /// <summary>
        /// Extract all SPL data
        /// </summary>
        /// <param name="cF">Results Integrator 1 C Fast</param>
        /// <param name="aF">Results Integrator 1 A Fast</param>
        /// <param name="cS">Results Integrator 1 C Slow</param>
        /// <param name="aS">Results Integrator 1 A Slow</param>
        /// <param name="cI">Results Integrator 1 C Impulse</param>
        /// <param name="aI">Results Integrator 1 A Impulse</param>
        /// <param name="flags">Frequency Flags</param>
        public void ReadLevelsC(ref List<float> cF, ref List<float> aF,
            ref List<float> cS, ref List<float> aS, ref List<float> cI,
            ref List<float> aI, ref List<uint> flags)
        {
            if (!revC)
                throw new NotSupportedException();
            int size = 32;

            BinaryReader reader = new BinaryReader(stream);
            this.EnsureCapacity(cF, (int)(Length / size));
            this.EnsureCapacity(aF, (int)(Length / size));
            this.EnsureCapacity(cS, (int)(Length / size));
            this.EnsureCapacity(aS, (int)(Length / size));
            this.EnsureCapacity(cI, (int)(Length / size));
            this.EnsureCapacity(aI, (int)(Length / size));
            this.EnsureCapacity(flags, (int)(Length / size));

            try
            {
                while (this.Position < Length)
                {
                    cF.Add((float)Math.Round(reader.ReadSingle(), 2));
                    aF.Add((float)Math.Round(reader.ReadSingle(), 2));
                    cS.Add((float)Math.Round(reader.ReadSingle(), 2));
                    aS.Add((float)Math.Round(reader.ReadSingle(), 2));
                    cI.Add((float)Math.Round(reader.ReadSingle(), 2));
                    aI.Add((float)Math.Round(reader.ReadSingle(), 2));
                    // Skips the unread field at byte 24 so the flags are read from byte 28 as an
                    // unsigned integer, not rounded. This keeps each pass at exactly 32 bytes.
                    reader.BaseStream.Position += 4;
                    flags.Add(reader.ReadUInt32());
                }
            }
            catch (EndOfStreamException) { }
        }

        #endregion
        /// <summary>
        /// Combines a number of SPLStream instances into a single output instance
        /// </summary>
        /// <param name="outFile">Output file to write</param>
        /// <param name="files">A collection of files to use as input</param>
        /// <param name="progress">Progress delegate</param>
        public static void Combine(string outFile, string[] files, ProgressDelegate progress)
        {
            // The shared generic combiner does the work for this file kind.
            Combine<SPLStream>(outFile, files, progress);
        }
    }
}
