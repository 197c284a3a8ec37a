/*
 * Reads and writes an octave-band container tagged "OCT " on top of the chunk handling of
 * GFWaveStream. ReadChunk stores each settings chunk under a three-letter key. When it meets one
 * of the five data chunk names, it records where the data region starts and how long it is, and
 * sets the third-octave and revDE flags from that name. The flags fix the record layout that
 * ReadData and ReadThirdData walk. With the stored name, they also decide which data chunk name
 * WriteDataChunkHeader emits; TakeDataFormat can copy all three from another stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Data.Calculation;
using Newtonsoft.Json;

namespace SolvoZo.Betta.GFData
{
    public class OctaveStream : GFWaveStream
    {


        public OctaveStream()
        {
            // Backup header checking is off after every constructor, so the backup branch in
            // ReadChunk runs only if a caller turns it back on.
            AllowCheckBackupHeaders = false;
        }

        public OctaveStream(string fileName, FileAccess access)
            : base(fileName, access)
        {
            AllowCheckBackupHeaders = false;
        }

        public OctaveStream(Stream stream)
            : base(stream)
        {
            AllowCheckBackupHeaders = false;
        }
        #region Properties
        protected override string ExpectedFileFormat
        {
            get
            {
                return "OCT ";
            }
        }
        /// <summary>
        /// True only for "octb" and "octe"; it selects 192-byte records in ReadData and is the only
        /// way into ReadThirdData.
        /// </summary>
        private bool thirdOctave = false;
        public bool HasThirdOctaveTimeHistory
        {
            get
            {
                return thirdOctave;
            }
        }
        private bool revDE = false;
        /// <summary>
        /// The data chunk name as read or copied, null until ReadChunk or TakeDataFormat sets it;
        /// when set it wins over thirdOctave in WriteDataChunkHeader.
        /// </summary>
        private string dataChunkName = null;
        public bool RevDE
        {
            get
            {
                return revDE;
            }
        }
        #endregion

        /// <summary>
        /// Returns true only for a data chunk; settings chunks are stored and give false, and
        /// unknown names go to the base class. The "a" and "b" versions of a settings chunk share
        /// one key.
        /// </summary>
        protected override bool ReadChunk(BinaryReader reader, WaveStream.ChunkHeader chunkHeader)
        {
            bool dataChunk = false;
            if (chunkHeader.chunkName == "ocoa")
            {
                OcOAChunk ocoa = WaveStream.ReadStruct<OcOAChunk>(reader, chunkHeader);
                chunks.Add("oco", ocoa);
            }
            else if (chunkHeader.chunkName == "ocob")
            {
                OcOBChunk ocob = WaveStream.ReadStruct<OcOBChunk>(reader, chunkHeader);
                chunks.Add("oco", ocob);
            }
            else if (chunkHeader.chunkName == "oc3a")
            {
                Oc3AChunk oc3a = WaveStream.ReadStruct<Oc3AChunk>(reader, chunkHeader);
                chunks.Add("oc3", oc3a);
            }
            else if (chunkHeader.chunkName == "oc3b")
            {
                Oc3BChunk oc3b = WaveStream.ReadStruct<Oc3BChunk>(reader, chunkHeader);
                chunks.Add("oc3", oc3b);
            }
            else if (chunkHeader.chunkName == "o3la")
            {
                O3LAChunk o3la = WaveStream.ReadStruct<O3LAChunk>(reader, chunkHeader);
                chunks.Add("o3l", o3la);
            }
            else if (chunkHeader.chunkName == "ln3a")
            {
                LnAChunk ln3a = WaveStream.ReadStruct<LnAChunk>(reader, chunkHeader);
                chunks.Add("ln3", ln3a);
            }
            else if (chunkHeader.chunkName == "octa" ||
                     chunkHeader.chunkName == "octb" ||
                     chunkHeader.chunkName == "octc" ||
                     chunkHeader.chunkName == "octd" ||
                     chunkHeader.chunkName == "octe")
            {
                // The name alone fixes the layout: "octe" sets both flags, while "octa" and "octc"
                // set neither.
                thirdOctave = chunkHeader.chunkName == "octb" || chunkHeader.chunkName == "octe";
                revDE = chunkHeader.chunkName == "octd" || chunkHeader.chunkName == "octe";
                dataChunkName = chunkHeader.chunkName;
                dataChunk = true;
                // The chunk body is not read here; start and length mark it for later reads, and
                // the stream ends up at start whether or not the backup check runs.
                length = chunkHeader.chunkSize;
                start = stream.Position;
                if (AllowCheckBackupHeaders)
                {
                    stream.Position = stream.Position + chunkHeader.chunkSize;
                    if (chunkHeader.chunkName == "octa")
                    {
                        // Only "octa" uses the one-buffer backup layout; the other four data names
                        // use the three-buffer one.
                        CheckBackupHeaders(BackupHeaderFormat.OneBufferVersion);
                    }
                    else if (chunkHeader.chunkName == "octb" ||
                             chunkHeader.chunkName == "octc" ||
                             chunkHeader.chunkName == "octd" ||
                             chunkHeader.chunkName == "octe")
                    {
                        CheckBackupHeaders(BackupHeaderFormat.ThreeBufferVersion);
                    }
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
            // The name written comes from the value's runtime type, not from chunkName, and within
            // each pair the "b" type is tested first.
            if (chunkValue is OcOBChunk)
            {
                base.WriteChunk(writer, "ocob", chunkValue);
            }
            else if (chunkValue is OcOAChunk)
            {
                base.WriteChunk(writer, "ocoa", chunkValue);
            }
            else if (chunkValue is Oc3BChunk)
            {
                base.WriteChunk(writer, "oc3b", chunkValue);
            }
            else if (chunkValue is Oc3AChunk)
            {
                base.WriteChunk(writer, "oc3a", chunkValue);
            }
            else if (chunkValue is O3LAChunk)
            {
                base.WriteChunk(writer, "o3la", chunkValue);
            }
            else if (chunkValue is LnAChunk)
            {
                base.WriteChunk(writer, "ln3a", chunkValue);
            }
            else
            {
                base.WriteChunk(writer, chunkName, chunkValue);
            }
        }



        /// <summary>
        /// A file read from a data chunk is saved under the name it was read with. Otherwise
        /// "octa" or "octb" is written.
        /// </summary>
        protected override void TakeDataFormat(GFWaveStream source)
        {
            if (source is OctaveStream octave)
            {
                dataChunkName = octave.dataChunkName;
                thirdOctave = octave.thirdOctave;
                revDE = octave.revDE;
            }
        }

        protected override void WriteDataChunkHeader(BinaryWriter writer)
        {
            WaveStream.ChunkHeader chunkHeader = new WaveStream.ChunkHeader();
            // A fresh stream with no stored name only ever writes "octa" or "octb", never "octc"
            // to "octe".
            if (dataChunkName != null)
            {
                chunkHeader.chunkName = dataChunkName;
            }
            else if (thirdOctave)
            {
                chunkHeader.chunkName = "octb";
            }
            else
            {
                chunkHeader.chunkName = "octa";
            }
            chunkHeader.chunkSize = (uint)length;
            WaveStream.WriteChunkHeader(writer, chunkHeader);
        }

        /// <summary>
        /// Keeps the first 40 bytes of each record, starting from the current position without
        /// rewinding. A record is 64 bytes, or 192 with thirdOctave; a 640-byte plain region gives
        /// 10 records and 400 bytes. If ReadExactly throws EndOfStreamException, the rows read so
        /// far are returned.
        /// </summary>
        public byte[] ReadData()
        {
            int headerSize = 64;
            int rowSize = 40;

            if (thirdOctave)
            {
                headerSize = 64 * 3;
            }

            List<byte> levels = new List<byte>((int)(Length / headerSize * rowSize));
            byte[] data = new byte[rowSize];
            try
            {
                while (Position < Length)
                {
                    ReadExactly(data, 0, rowSize);
                    levels.AddRange(data);
                    // Skips the rest of the record on the inner stream: 24 bytes for plain
                    // records, 152 for third-octave ones.
                    stream.Position = stream.Position + (headerSize - rowSize);
                }
            }
            catch (EndOfStreamException)
            {
                // do nothing
            }
            return levels.ToArray();
        }

        /// <summary>
        /// Seeks to 0, then from each 192-byte record skips the 40 bytes ReadData returns, takes
        /// 144 and skips the last 8; a 1920-byte region gives 1440 bytes. Plain files give an empty
        /// array.
        /// </summary>
        public byte[] ReadThirdData()
        {
            if (!thirdOctave)
            {
                return Array.Empty<byte>();
            }
            Seek(0, SeekOrigin.Begin);
            int rowOffset = 40;
            int headerSize = 64 * 3;
            int rowSize = 48 * 3;
            List<byte> levels = new List<byte>((int)(Length / headerSize * rowSize));
            byte[] data = new byte[rowSize];
            try
            {
                while (Position < Length)
                {
                    stream.Position = stream.Position + (rowOffset);
                    ReadExactly(data, 0, rowSize);
                    levels.AddRange(data);
                    stream.Position = stream.Position + (headerSize - (rowSize + rowOffset));
                }
            }
            catch (EndOfStreamException)
            {
                // do nothing
            }
            return levels.ToArray();
        }

        public static void Combine(string outFile, string[] files, ProgressDelegate progress)
        {
            GFWaveStream.Combine<OctaveStream>(outFile, files, progress);
        }

        /// <summary>
        /// Both ReadLevels overloads hand the bytes and parameterData unchanged to OctaveTHHelper;
        /// this one returns one list for bandNumber, the other a list of lists.
        /// </summary>
        public static IList<float> ReadLevels(int bandNumber, byte[] data, string  parameterData)
        {
            return OctaveTHHelper.ReadLevels(bandNumber, data, parameterData);
        }


        public static IList<IList<float>> ReadLevels(byte[] data, string parameterData)
        {
            return OctaveTHHelper.ReadLevels(data, parameterData);
        }

    }
}
