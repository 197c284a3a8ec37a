using System;
using System.Collections.Generic;
using System.IO;
using SolvoZo.Betta.Audio;

namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// Represents a GFWave file containing LEQ data
    /// </summary>
    public class LEQStream : GFWaveStream
    {
        /// <summary>
        /// Initializes a new instance of the LEQStream class
        /// </summary>
        public LEQStream()
        {
            // Same as the other kinds: backup header checks stay off unless a caller enables them
            // after construction.
            AllowCheckBackupHeaders = false;
        }

        /// <summary>
        /// Initializes a new instance of the LEQStream class
        /// </summary>
        /// <param name="fileName">Name of the file to load</param>
        /// <param name="access">File access mode</param>
        public LEQStream(string fileName, FileAccess access)
            : base(fileName, access)
        {
            AllowCheckBackupHeaders = false;
        }

        /// <summary>
        /// Initializes a new instance of the LEQStream class
        /// </summary>
        /// <param name="stream">Input stream</param>
        public LEQStream(Stream stream)
            : base(stream)
        {
            AllowCheckBackupHeaders = false;
        }

        protected override string ExpectedFileFormat
        {
            get
            {
                return @"LEQ ";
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

            // Only the "lqoa" metadata revision is known here; other chunk names fall through to
            // the base class.
            if (chunkHeader.chunkName == @"lqoa")
            {
                LqOAChunk lqo = ReadStruct<LqOAChunk>(reader, chunkHeader);
                chunks.Add("lqo", lqo);
            }
            else if (chunkHeader.chunkName == @"it2a")
            {
                IntUserA it = ReadStruct<IntUserA>(reader, chunkHeader);
                chunks.Add("it2", it);
            }
            else if (chunkHeader.chunkName == @"it3a")
            {
                IntUserA it = ReadStruct<IntUserA>(reader, chunkHeader);
                chunks.Add("it3", it);
            }
            else if (chunkHeader.chunkName == @"lqta")
            {
                // Marks "lqta" as the data chunk and records its size and starting offset for the
                // readers. The check below runs past the data and then restores the position to
                // start.
                ret = true;
                length = chunkHeader.chunkSize;
                start = stream.Position;
                if (AllowCheckBackupHeaders)
                {
                    stream.Position += chunkHeader.chunkSize;
                    CheckBackupHeaders(BackupHeaderFormat.OneBufferVersion);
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
            if (chunkValue is LqOAChunk)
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
            else
                base.WriteChunk(writer, chunkName, chunkValue);
        }

        protected override void WriteDataChunkHeader(BinaryWriter writer)
        {
            WaveStream.ChunkHeader ch = new WaveStream.ChunkHeader();
            // The name is always "lqta", the only data layout this class reads.
            ch.chunkName = @"lqta";
            ch.chunkSize = (uint)length;
            WaveStream.WriteChunkHeader(writer, ch);
        }

        #region Data query functions

        /// <summary>
        /// Convenience function (incl. backward compatibility) to extract LEQ data from the internal buffer
        /// </summary>
        /// <param name="integratorNumber">Integrator number (1..3)</param>
        /// <param name="freqWeighting">Frequency weighting character ('A' or 'C') for integrator 1, otherwise null</param>
        /// <returns>An array of the read LEQ values</returns>
        public float[] ReadLevels(int integratorNumber, string freqWeighting)
        {
            // Record layout is four floats (16 bytes): 0 = integrator 1 A, 4 = integrator 1 C, 8 =
            // integrator 2, 12 = integrator 3. The weighting is ignored for integrators 2 and 3;
            // an unknown integrator, or a weighting other than A or C for integrator 1, returns an
            // empty array.
            int offset = 0;
            int size = 16;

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

            BinaryReader reader = new BinaryReader(stream);
            List<float> l = new List<float>((int)(Length / size));
            try
            {
                // Reads one float per record at the chosen offset. For example, offset 4 skips 4,
                // reads 4, then skips 8. A partial last record ends the loop quietly and keeps the
                // values read so far.
                while (this.Position < Length)
                {
                    stream.Position += offset;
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
        public void ReadLevels(ref List<float> l1A, ref List<float> l1C,
            ref List<float> l2, ref List<float> l3)
        {
            // The lists are appended to rather than cleared; each record gives one value to each
            // list, in file order.
            int size = 16;

            BinaryReader reader = new BinaryReader(stream);
            this.EnsureCapacity(l1A, (int)(Length / size));
            this.EnsureCapacity(l1C, (int)(Length / size));
            this.EnsureCapacity(l2, (int)(Length / size));
            this.EnsureCapacity(l3, (int)(Length / size));
            
            try
            {
                while (this.Position < Length)
                {
                    l1A.Add((float)Math.Round(reader.ReadSingle(), 2));
                    l1C.Add((float)Math.Round(reader.ReadSingle(), 2));
                    l2.Add((float)Math.Round(reader.ReadSingle(), 2));
                    l3.Add((float)Math.Round(reader.ReadSingle(), 2));
                }
            }
            catch (EndOfStreamException) { }
        }
        #endregion

        /// <summary>
        /// Combines a number of LEQStream instances into a single output instance
        /// </summary>
        /// <param name="outFile">Output file to write</param>
        /// <param name="files">A collection of files to use as input</param>
        /// <param name="progress">Progress delegate</param>
        public static void Combine(string outFile, string[] files, ProgressDelegate progress)
        {
            Combine<LEQStream>(outFile, files, progress);
        }
    }
}
