/*
 * Reads a RIFF-style settings file. The file must begin with a "RIFF" chunk header and the
 * four-character form type "SET ", followed by chunks that each carry a four-character name and a
 * 32-bit size. Chunks named "id a", "id b" or "id c" are marshalled into the matching class, and a
 * later one replaces an earlier one in Instrument; other chunks are read and discarded. The
 * constructor parses everything and disposes the stream, so the object keeps only parsed data.
 */
using System.IO;
using System.Text;
using System;
using System.Runtime.InteropServices;

namespace SolvoZo.SMS.Error
{
    public class SimpleSettings
    {
        /// <summary>
        /// The flag is cast to FileOptions because the enum defines no member for it; it asks
        /// Windows to bypass the file cache.
        /// </summary>
        public const FileOptions FILE_FLAG_NO_BUFFERING = (FileOptions)0x20000000;

        /// <summary>
        /// Null when no identity chunk was found. The object may be an IdBChunk or IdCChunk, both
        /// of which derive from IdAChunk.
        /// </summary>
        public IdAChunk Instrument
        {
            get
            {
                return instrumentChunk;
            }
            set
            {
                instrumentChunk = value;
            }
        }

        private IdAChunk instrumentChunk;

        public SimpleSettings(Stream stream)
        {
            ReadHeader(stream);
            // The stream is disposed here, so a caller passing its own stream cannot use it
            // afterwards.
            stream.Dispose();
        }

        public static SimpleSettings OpenRead(string fileName)
        {
            FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, 2048, FILE_FLAG_NO_BUFFERING);
            return new SimpleSettings(stream);
        }

        void ReadHeader(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);

            ChunkHeader fileHeader = ReadChunkHeader(reader);
            // The outer chunk's size counts everything after its own 8-byte header, including the
            // "SET " type.
            if (fileHeader.chunkName != "RIFF")
                throw new IOException("Invalid file format, no riff chunk");

            string formatHeader = ReadString(reader, 4);
            if (formatHeader != "SET ")
                throw new IOException("Invalid file format, no file format header");

            try
            {
                // Reads chunks until the end of the RIFF payload, which is its size plus the 8
                // header bytes: with a size of 100, reading stops at position 108. This assumes
                // the stream starts at position 0.
                while (stream.Position < fileHeader.chunkSize + 8)
                {
                    ChunkHeader chunkHeader = ReadChunkHeader(reader);
                    ReadChunk(reader, chunkHeader);
                }
            }
            catch(EndOfStreamException)
            {
                // File is smaller than it ought to be
            }
        }

        void ReadChunk(BinaryReader reader, ChunkHeader chunkHeader)
        {
            // Names are compared exactly, including the trailing space.
            if (chunkHeader.chunkName == "id a")
                instrumentChunk = ReadStruct<IdAChunk>(reader, chunkHeader);
            else if (chunkHeader.chunkName == "id b")
                instrumentChunk = ReadStruct<IdBChunk>(reader, chunkHeader);
            else if (chunkHeader.chunkName == "id c")
                instrumentChunk = ReadStruct<IdCChunk>(reader, chunkHeader);
            else
            {
                try
                {
                    // Reading the bytes skips the unknown chunk so the next header lines up. A
                    // size above int.MaxValue becomes negative when cast, which ReadBytes rejects.
                    byte[] data = reader.ReadBytes((int)chunkHeader.chunkSize);
                }
                catch(ArgumentOutOfRangeException)
                {
                    throw new IOException("Invalid file format, incorrect chunk sizes");
                }
                catch (OutOfMemoryException)
                {
                    throw new IOException("Invalid file format, incorrect chunk sizes");
                }
            }
        }

        /// <summary>
        /// The declared size must equal the marshalled size. The bytes are copied into unmanaged
        /// memory, PtrToStructure builds the object from them, and the memory is freed.
        /// </summary>
        protected static T ReadStruct<T>(BinaryReader reader, ChunkHeader chunkHeader)
        {
            Type chunkType = typeof(T);
            // With Pack = 1 and the default ANSI character set the sizes are 16 + 8 + 3 × 2 = 30
            // for IdAChunk, 30 + 16 = 46 for IdBChunk and 46 + 3 × 2 = 52 for IdCChunk.
            int chunkSize = Marshal.SizeOf(chunkType);
            if (chunkSize != chunkHeader.chunkSize)
                throw new IOException("Invalid file format, incorrect " + chunkHeader.chunkName + " chunk size (exp.: " + chunkSize + ", read: " + chunkHeader.chunkSize + ")");
            byte[] buffer = reader.ReadBytes(chunkSize);

            IntPtr mem = Marshal.AllocHGlobal(chunkSize);
            Marshal.Copy(buffer, 0, mem, chunkSize);
            object data = Marshal.PtrToStructure(mem, chunkType);
            Marshal.FreeHGlobal(mem);

            return (T)data;
        }

        static string ReadString(BinaryReader reader, int length)
        {
            byte[] chunkNameBuffer = new byte[length];
            // At end of stream Read may fill fewer bytes; the rest stay zero, so the name simply
            // fails to match.
            reader.Read(chunkNameBuffer, 0, chunkNameBuffer.Length);
            return Encoding.ASCII.GetString(chunkNameBuffer);
        }

        static ChunkHeader ReadChunkHeader(BinaryReader reader)
        {
            ChunkHeader chunk = new ChunkHeader();
            chunk.chunkName = ReadString(reader, 4);
            // BinaryReader reads the size little-endian.
            chunk.chunkSize = reader.ReadUInt32();

            return chunk;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class IdAChunk
        {
            /// <summary>
            /// A fixed 16-byte ANSI field; the marshaller stops the string at the first null byte.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string serial;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
            public string boardRevision;
            protected ushort firmwareVersionMajor;
            protected ushort firmwareVersionMinor;
            protected ushort firmwareVersionBuild;

            public Version FirmwareVersion { get { return new Version(firmwareVersionMajor, firmwareVersionMinor, firmwareVersionBuild); } }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class IdBChunk : IdAChunk
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            byte[] cpuId;

            public string CpuId
            {
                get
                {
                    StringBuilder builder = new StringBuilder();
                    // Each of the 16 bytes becomes two uppercase hex digits, giving a 32-character
                    // string.
                    foreach (byte b in cpuId)
                        builder.Append(b.ToString("X2"));

                    return builder.ToString();
                }
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class IdCChunk : IdBChunk
        {
            ushort sharcFirmwareVersionBuild;
            ushort backupFirmwareVersionBuild;
            public ushort minimumNoiseToolsVersion;

            /// <summary>
            /// The Sharc and backup versions reuse the main firmware's major and minor numbers;
            /// only the build number is their own.
            /// </summary>
            public Version SharcFirmwareVersion { get { return new Version(firmwareVersionMajor, firmwareVersionMinor, sharcFirmwareVersionBuild); } }
            public Version BackupFirmwareVersion { get { return new Version(firmwareVersionMajor, firmwareVersionMinor, backupFirmwareVersionBuild); } }
        }

        protected struct ChunkHeader
        {
            public string chunkName;
            public UInt32 chunkSize;
        }
    }
}
