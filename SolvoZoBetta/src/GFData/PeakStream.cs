/*
 * Reads and writes a "PEAK" container whose data chunk "pkta" holds 8-byte rows of two 4-byte
 * floats, the Z value first and the C value second. ReadChunk stores the "pkoa" settings chunk
 * under "pko" and marks where the data region starts and how long it is. The ReadLevels methods
 * then walk that region row by row, rounding each value to two decimals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolvoZo.Betta.Audio;

namespace SolvoZo.Betta.GFData
{
    public class PeakStream : GFWaveStream
    {


        public PeakStream()
        {
            AllowCheckBackupHeaders = false;
        }

        public PeakStream(string fileName, FileAccess access)
            : base(fileName, access)
        {
            AllowCheckBackupHeaders = false;
        }

        public PeakStream(Stream stream)
            : base(stream)
        {
            AllowCheckBackupHeaders = false;
        }
        #region Properties
        protected override string ExpectedFileFormat
        {
            get
            {
                return "PEAK";
            }
        }
        #endregion

        protected override bool ReadChunk(BinaryReader reader, WaveStream.ChunkHeader chunkHeader)
        {
            bool dataChunk = false;
            if (chunkHeader.chunkName == "pkoa")
            {
                PkOAChunk pkoa = WaveStream.ReadStruct<PkOAChunk>(reader, chunkHeader);
                chunks.Add("pko", pkoa);
            }
            else if (chunkHeader.chunkName == "pkta")
            {
                // The data body is not read here; start and length mark it, and the stream ends up
                // at start whether or not the backup check runs.
                dataChunk = true;
                length = chunkHeader.chunkSize;
                start = stream.Position;
                if (AllowCheckBackupHeaders)
                {
                    stream.Position = stream.Position + chunkHeader.chunkSize;
                    CheckBackupHeaders(BackupHeaderFormat.OneBufferVersion);
                    stream.Position = start;
                }
            }
            else
            {
                return base.ReadChunk(reader, chunkHeader);
            }
            return dataChunk;
        }

        protected override void WriteChunk(BinaryWriter writer, string chunkName, object chunkValue)
        {
            if (chunkValue is PkOAChunk)
            {
                base.WriteChunk(writer, "pkoa", chunkValue);
            }
            else
            {
                base.WriteChunk(writer, chunkName, chunkValue);
            }
        }

        protected override void WriteDataChunkHeader(BinaryWriter writer)
        {
            WaveStream.ChunkHeader chunkHeader = new WaveStream.ChunkHeader();
            chunkHeader.chunkName = "pkta";
            chunkHeader.chunkSize = (uint)length;
            WaveStream.WriteChunkHeader(writer, chunkHeader);
        }

        /// <summary>
        /// Picks one column by byte offset within each row: for "Z" it reads at 0 then skips 4, for
        /// "C" it skips 4 then reads. Any other weighting, lower case included, gives an empty
        /// array. Reading starts at the current position, and EndOfStreamException ends the loop
        /// with the values read so far.
        /// </summary>
        public float[] ReadLevels(string freqWeighting)
        {
            int index;
            int rowSize = 2 * 4;
            if (freqWeighting == "Z")
            {
                index = 0;
            }
            else if (freqWeighting == "C")
            {
                index = 4;
            }
            else
            {
                return Array.Empty<float>();
            }
            BinaryReader breader = new BinaryReader(stream);
            List<float> levels = new List<float>((int)(Length / rowSize));
            try
            {
                while (Position < Length)
                {
                    stream.Position = stream.Position + index;
                    levels.Add((float)Math.Round(breader.ReadSingle(), 2));
                    stream.Position = stream.Position + (rowSize - index) - 4;
                }
            }
            catch (EndOfStreamException)
            {
                // do nothing
            }
            return levels.ToArray();
        }

        /// <summary>
        /// Fills both lists in one pass, two floats per row, sized for Length / 8 rows; the lists
        /// are added to, not cleared. If the data ends just after a Z value, z gets one more entry
        /// than c.
        /// </summary>
        public void ReadLevels(ref List<float> z, ref List<float> c)
        {
            int rowSize = 2 * 4;
            var reader = new BinaryReader(stream);
            this.EnsureCapacity(z, (int)(Length / rowSize));
            this.EnsureCapacity(c, (int)(Length / rowSize));
            try
            {
                while (Position < Length)
                {
                    z.Add((float)Math.Round(reader.ReadSingle(), 2));
                    c.Add((float)Math.Round(reader.ReadSingle(), 2));
                }
            }
            catch (EndOfStreamException)
            {
                // do nothing
            }
        }

        public static void Combine(string outFile, string[] files, ProgressDelegate progress)
        {
            GFWaveStream.Combine<PeakStream>(outFile, files, progress);
        }
    }
}
