using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using SolvoZo.Betta.GFData;

namespace SolvoZo.Betta.Audio
{
    /// <summary>
    /// Reads and writes a RIFF file: the "RIFF" header, the form type (ExpectedFileFormat), the
    /// chunks before the data, then the data chunk. As a Stream it reads and writes the data chunk
    /// only: Position 0 is the first data byte and Length is the data chunk size. Chunks are kept
    /// in <see cref="Chunks"/> by key; a tag no reader knows is kept as a GenericChunk of raw bytes.
    /// A writable stream writes its header and chunks back on Flush and Dispose.
    /// </summary>
    public class WaveStream : Stream
    {
        /// <summary>
        /// Each chunk starts with this 8-byte header: four ASCII characters, then a little-endian
        /// size that leaves out the header itself.
        /// </summary>
        public struct ChunkHeader
        {
            public string chunkName;
            public uint chunkSize;
        }

        /// <summary>
        /// The WAVE "fmt " chunk.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class FormatChunk
        {
            /// <summary>
            /// Pack = 1 lays these out as the 16 bytes of a plain PCM "fmt " chunk. A longer stored
            /// one keeps its extra bytes through rawChunks.
            /// </summary>
            public ushort formatTag = (ushort)AudioFormat.PCM;
            public ushort channels = 1;
            public uint sampleRate;
            public uint averageBytesPerSecond;
            public ushort blockAlign;
            public ushort bitsPerSample;
        }

        /// <summary>
        /// The bytes of chunks whose stored size differs from their class's size, so that what
        /// the class does not hold is written back unchanged.
        /// </summary>
        static readonly ConditionalWeakTable<object, byte[]> rawChunks = new ConditionalWeakTable<object, byte[]>();

        /// <summary>
        /// Keyed by four-character tag, and a repeated tag keeps the last chunk read. The format
        /// and the data are not kept here.
        /// </summary>
        protected Dictionary<string, object> chunks = new Dictionary<string, object>();
        protected Stream stream;
        protected long length;
        protected long start;
        protected ChunkHeader fileHeader;
        protected FormatChunk format = new FormatChunk();
        protected byte[] firstSectorCopy;

        public WaveStream()
        {
        }

        public WaveStream(string fileName, FileAccess access)
            : this(fileName, access, access == FileAccess.Read ? FileShare.Read : FileShare.None)
        {
        }

        public WaveStream(string fileName, FileAccess access, FileShare share)
        {
            // Reading needs an existing file. Writing creates one if missing, and otherwise reads
            // its header so its chunks are written back.
            Open(new FileStream(fileName, access == FileAccess.Read ? FileMode.Open : FileMode.OpenOrCreate, access, share));
        }

        public WaveStream(Stream stream)
        {
            Open(stream);
        }

        public Dictionary<string, object> Chunks => chunks;

        public string FileName => (stream as FileStream)?.Name;

        public FormatChunk FMTChunk
        {
            get { return format; }
            // A FormatChunk set here has no kept bytes, so it is written back at 16 bytes.
            set { format = value; }
        }

        public int SampleRate => (int)format.sampleRate;

        public int BitsPerSample => format.bitsPerSample;

        /// <summary>
        /// This is the bytes of one frame across all channels, e.g. 4 for 16-bit stereo.
        /// </summary>
        public int BytesPerSample => format.blockAlign;

        /// <summary>
        /// Takes the stream and reads its header, unless it is empty (a new file).
        /// </summary>
        public void Open(Stream stream)
        {
            this.stream = stream;
            // An empty stream leaves start at 0, so data written before the first Flush is moved
            // behind the header that Flush writes.
            if (stream.Length > 0)
            {
                ReadHeader();
                stream.Position = start;
            }
        }

        protected virtual string ExpectedFileFormat => "WAVE";

        protected virtual bool UsesDataChunk => true;

        #region Reading

        protected virtual void ReadHeader()
        {
            stream.Position = 0;
            if (stream.Length >= 512)
            {
                firstSectorCopy = new byte[512];
                stream.ReadExactly(firstSectorCopy);
                stream.Position = 0;
            }
            BinaryReader reader = new BinaryReader(stream, Encoding.ASCII, true);
            fileHeader = ReadChunkHeader(reader);
            if (fileHeader.chunkName != "RIFF")
                throw new FormatException("Invalid file format, no riff chunk");
            string form = Encoding.ASCII.GetString(reader.ReadBytes(4));
            if (form != ExpectedFileFormat)
                throw new FormatException("Invalid file format, expected " + ExpectedFileFormat + " but found " + form);

            start = stream.Position;
            length = 0;
            // The RIFF size leaves out its own 8 bytes, so a size of 1036 gives end 1044. The cap
            // keeps a truncated file from being read past its end.
            long end = Math.Min(fileHeader.chunkSize + 8L, stream.Length);
            while (stream.Position + 8 <= end)
            {
                ChunkHeader header = ReadChunkHeader(reader);
                long chunkStart = stream.Position;
                if (ReadChunk(reader, header))
                {
                    start = chunkStart;
                    length = header.chunkSize;
                }
                // Seeking by the stored size lets a chunk reader stop early, and it skips the data
                // chunk unread.
                stream.Position = chunkStart + header.chunkSize;
            }
            if (!UsesDataChunk)
                start = stream.Position;
        }

        /// <summary>
        /// Reads one chunk; returns true if it is the data chunk. Here: "fmt " and "data" of a
        /// WAVE file, and any other tag as raw bytes under its own name.
        /// </summary>
        protected virtual bool ReadChunk(BinaryReader reader, ChunkHeader chunkHeader)
        {
            if (ExpectedFileFormat == "WAVE" && chunkHeader.chunkName == "fmt ")
            {
                format = ReadStruct<FormatChunk>(reader, chunkHeader);
                return false;
            }
            if (ExpectedFileFormat == "WAVE" && chunkHeader.chunkName == "data")
                return true;
            if (chunkHeader.chunkSize > stream.Length - stream.Position)
                throw new IOException("Invalid file format, incorrect chunk sizes");
            chunks[chunkHeader.chunkName] = new GenericChunk { Data = reader.ReadBytes((int)chunkHeader.chunkSize) };
            return false;
        }

        public static ChunkHeader ReadChunkHeader(BinaryReader reader)
        {
            ChunkHeader header = new ChunkHeader();
            header.chunkName = Encoding.ASCII.GetString(reader.ReadBytes(4));
            header.chunkSize = reader.ReadUInt32();
            if (header.chunkName.Length < 4)
                throw new EndOfStreamException();
            return header;
        }

        /// <summary>
        /// Reads a chunk into T by its sequential layout. A chunk longer than T keeps its extra
        /// bytes, and a shorter one its length, for when it is written back.
        /// </summary>
        public static T ReadStruct<T>(BinaryReader reader, ChunkHeader chunkHeader)
        {
            int size = Marshal.SizeOf(typeof(T));
            byte[] data = reader.ReadBytes((int)chunkHeader.chunkSize);
            if (data.Length != chunkHeader.chunkSize)
                throw new EndOfStreamException();
            byte[] buffer = data;
            // A chunk shorter than T is zero-padded so PtrToStructure never reads past it, and the
            // fields it lacks stay zero.
            if (data.Length < size)
            {
                buffer = new byte[size];
                Array.Copy(data, buffer, data.Length);
            }
            IntPtr mem = Marshal.AllocHGlobal(buffer.Length);
            try
            {
                Marshal.Copy(buffer, 0, mem, buffer.Length);
                T value = (T)Marshal.PtrToStructure(mem, typeof(T));
                // Only reference types can key the weak table, so a struct T loses this. E.g. a
                // 20-byte chunk in a 16-byte class is written back as 20 bytes, and a 10-byte
                // chunk as 10.
                if (data.Length != size && !typeof(T).IsValueType)
                    rawChunks.AddOrUpdate(value, data);
                return value;
            }
            finally
            {
                Marshal.FreeHGlobal(mem);
            }
        }

        #endregion

        #region Writing

        protected virtual void WriteHeader()
        {
            MemoryStream header = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(header, Encoding.ASCII);
            WriteChunkHeader(writer, new ChunkHeader { chunkName = "RIFF" });
            writer.Write(Encoding.ASCII.GetBytes(ExpectedFileFormat));
            if (ExpectedFileFormat == "WAVE")
                WriteChunk(writer, "fmt ", format);
            foreach (KeyValuePair<string, object> chunk in chunks)
                WriteChunk(writer, chunk.Key, chunk.Value);
            if (UsesDataChunk)
                WriteDataChunkHeader(writer);
            writer.Flush();

            fileHeader.chunkName = "RIFF";
            // This counts everything after the first 8 bytes: a 44-byte header and 1000 data bytes
            // give 1036.
            fileHeader.chunkSize = (uint)(header.Length + length - 8);
            header.Position = 4;
            writer.Write(fileHeader.chunkSize);

            // Data already in the stream moves when the header changes size.
            byte[] data = null;
            bool moved = header.Length != start;
            // The old data is read into memory before the new header can overwrite it. E.g. with
            // start 44 and a 60-byte header, the data moves from 44 to 60.
            if (moved && length > 0 && stream.Length > start)
            {
                data = new byte[Math.Min(length, stream.Length - start)];
                stream.Position = start;
                stream.ReadExactly(data);
            }
            stream.Position = 0;
            header.WriteTo(stream);
            start = header.Length;
            if (data != null)
                stream.Write(data, 0, data.Length);
            // A moved layout is cut or grown to header plus data. Otherwise the stream is only
            // grown.
            if (moved || stream.Length < start + length)
                stream.SetLength(start + length);
        }

        protected virtual void WriteChunk(BinaryWriter writer, string chunkName, object chunkValue)
        {
            byte[] data;
            if (chunkValue is GenericChunk generic)
                data = generic.Data;
            else
            {
                data = new byte[Marshal.SizeOf(chunkValue)];
                IntPtr mem = Marshal.AllocHGlobal(data.Length);
                try
                {
                    Marshal.StructureToPtr(chunkValue, mem, false);
                    Marshal.Copy(mem, data, 0, data.Length);
                }
                finally
                {
                    Marshal.FreeHGlobal(mem);
                }
                // The class's bytes are laid over a copy of the kept bytes, so bytes past the
                // class stay as read and a shorter stored chunk stays that short.
                if (rawChunks.TryGetValue(chunkValue, out byte[] raw))
                {
                    byte[] merged = (byte[])raw.Clone();
                    Array.Copy(data, merged, Math.Min(data.Length, merged.Length));
                    data = merged;
                }
            }
            WriteChunkHeader(writer, new ChunkHeader { chunkName = chunkName, chunkSize = (uint)data.Length });
            writer.Write(data);
        }

        protected virtual void WriteDataChunkHeader(BinaryWriter writer)
        {
            WriteChunkHeader(writer, new ChunkHeader { chunkName = "data", chunkSize = (uint)length });
        }

        public static void WriteChunkHeader(BinaryWriter writer, ChunkHeader chunkHeader)
        {
            // Tags are padded with spaces or cut so that every header is exactly 8 bytes.
            writer.Write(Encoding.ASCII.GetBytes(chunkHeader.chunkName.PadRight(4).Substring(0, 4)));
            writer.Write(chunkHeader.chunkSize);
        }

        #endregion

        #region Audio samples

        /// <summary>
        /// Reads count samples from the current position and returns every skip-th one (first
        /// channel) as a signed integer.
        /// </summary>
        public int[] ReadIntsQuick(int count, int skip)
        {
            int bytes = Math.Max(1, BitsPerSample / 8);
            int frame = Math.Max(bytes, BytesPerSample);
            long first = Position;
            // skip must be at least 1. The count rounds up, so 101 with skip 10 gives 11 values,
            // read at frames 0, 10, 20 and so on from the start position.
            int[] result = new int[(count + skip - 1) / skip];
            byte[] sample = new byte[4];
            int n = 0;
            for (; n < result.Length; n++)
            {
                // Each value is reached by seeking, so the stream ends after the last sample read,
                // not after count samples.
                Position = first + (long)n * skip * frame;
                if (Read(sample, 0, bytes) < bytes)
                    break;
                switch (bytes)
                {
                    case 1: result[n] = sample[0] - 128; break;
                    case 2: result[n] = BitConverter.ToInt16(sample, 0); break;
                    // Samples are 24-bit little-endian, and the sbyte cast sign-extends the top
                    // byte, so FF FF FF gives -1.
                    case 3: result[n] = (sample[0] | sample[1] << 8 | (sbyte)sample[2] << 16); break;
                    default: result[n] = BitConverter.ToInt32(sample, 0); break;
                }
            }
            if (n < result.Length)
                Array.Resize(ref result, n);
            return result;
        }

        #endregion

        #region Stream over the data chunk

        public override bool CanRead => stream != null && stream.CanRead;

        public override bool CanSeek => stream != null && stream.CanSeek;

        public override bool CanWrite => stream != null && stream.CanWrite;

        public override long Length => length;

        public override long Position
        {
            // Position is relative to data byte 0 and is not clamped, so it can be negative or
            // past Length.
            get { return stream.Position - start; }
            set { stream.Position = start + value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            long left = length - Position;
            if (left <= 0)
                return 0;
            return stream.Read(buffer, offset, (int)Math.Min(count, left));
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
            if (Position > length)
                length = Position;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Begin: Position = offset; break;
                case SeekOrigin.Current: Position += offset; break;
                default: Position = length + offset; break;
            }
            return Position;
        }

        public override void SetLength(long value)
        {
            length = value;
            stream.SetLength(start + value);
        }

        /// <summary>
        /// Writes the header and chunks (with the current data length) and keeps the position.
        /// </summary>
        public override void Flush()
        {
            if (!CanWrite)
                return;
            // WriteHeader moves the underlying position and may change start. The saved relative
            // position returns to the same data byte.
            long position = Position;
            WriteHeader();
            Position = position;
            stream.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && stream != null)
            {
                try
                {
                    // The stream given to Open is disposed here even when Flush throws. Setting it
                    // to null makes a second Dispose do nothing.
                    if (stream.CanWrite)
                        Flush();
                }
                finally
                {
                    stream.Dispose();
                    stream = null;
                }
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
