/*
 * Reads and writes recordings as chunked wave streams, turning each known four-character chunk id
 * into a typed record kept in the inherited chunks dictionary under a shorter key, and turning the
 * key and the record's runtime type back into a chunk id on write. The properties give typed
 * access to the "cal", "seq", "id" and "rec" entries of that same dictionary. Static helpers join
 * several recordings into one in two passes, copy a later "HEAD" sector back to offset 512 when a
 * header is missing, and check end-of-file backup sectors, logging any mismatch. The base class
 * drives ReadChunk and WriteChunk for each chunk.
 */
using SolvoZo.SMS.Error;
using System;
using System.Collections.Generic;
using System.IO;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Data;
using System.Linq;
using System.Text;
using System.Threading;

namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// Adds this recording format's chunk types, file joining and header repair to the generic wave
    /// chunk handling of its base class.
    /// </summary>
    public class GFWaveStream : WaveStream
    {
        /// <summary>
        /// Only CheckBackupHeaders uses these categories: the info one for backup mismatches and
        /// the error one for exceptions it catches.
        /// </summary>
        private const string LOGGER_CATEGORY_INFO = "Information.GFWaveStream";
        private const string LOGGER_CATEGORY_ERROR = "Error.GFWaveStream";

        /// <summary>
        /// The raw value is cast onto FileOptions so it can be OR-ed with the enum's named flags
        /// when a FileStream is opened.
        /// </summary>
        public const FileOptions FILE_FLAG_NO_BUFFERING = (FileOptions)0x20000000;

        /// <summary>
        /// Picks the layout CheckBackupHeaders expects at the end of the data: one trailing data
        /// sector and its copy, or three sectors and their copy, in both cases followed by two
        /// copies of the first sector.
        /// </summary>
        public enum BackupHeaderFormat
        {
            OneBufferVersion,
            ThreeBufferVersion
        }

        #region Constructors/Adding Subchunks
        /// <summary>
        /// The generic helpers need this parameterless constructor because of their new()
        /// constraint, and they call Open afterwards.
        /// </summary>
        public GFWaveStream()
            :base()
        {
        }

        public GFWaveStream(string fileName, FileAccess access) :
            base(fileName, access)
        { }

        public GFWaveStream(string fileName, FileAccess access, FileShare share) :
            base(fileName, access, share)
        { }


        public GFWaveStream(Stream stream)
            : base(stream)
        {
        }

        /// <summary>
        /// Opens the file for reading with a 0x100000-byte (1 MiB) buffer and a sequential-scan
        /// hint, and lets other readers keep it open too. The caller owns the returned stream and
        /// must dispose it.
        /// </summary>
        static public GFWaveStream OpenRead(string fileName)
        {
            return new GFWaveStream(new FileStream(fileName, 
                FileMode.Open, 
                FileAccess.Read,
                FileShare.Read, 
                0x100000, 
                FileOptions.SequentialScan));
        }
        #endregion

        /// <summary>
        /// Combine sets this to false on its output stream before opening it.
        /// </summary>
        private bool allowCheckBackupHeaders;
        public bool AllowCheckBackupHeaders { get => allowCheckBackupHeaders; set => allowCheckBackupHeaders = value; }

        // Chunk types (unreferenced types not added - should get read as GenericChunk instead)

        #region CAL Chunk
        public CalAChunk Calibration
        {
            get { 
                // When no "cal" entry exists, an empty CalAChunk is returned rather than null.
                // Setting the property replaces any entry already stored under "cal".
                CalAChunk chunk;
                return chunks.TryGetValueAs("cal", out chunk) ? chunk : new CalAChunk();
            }
            set { chunks["cal"] = (object)value; }
        }
        #endregion CAL Chunk

        #region SEQ Chunk
        public SeqAChunk Sequence
        {
            // Unlike Calibration, this has no fallback: a missing "seq" key makes the dictionary
            // indexer throw, and the cast throws if the stored record is not a SeqAChunk.
            get  { return (SeqAChunk)chunks["seq"]; }
            set { chunks["seq"] = (object)value; }
        }
        #endregion SEQ Chunk

        #region ID Chunk
        public IdAChunk Instrument
        {
            // Same as Sequence: a missing "id" entry throws instead of giving a default.
            get { return (IdAChunk)chunks["id"]; }
            set { chunks["id"] = (object)value; }
        }
        #endregion ID Chunk

        #region AT Chunk
        public float StorageInterval
        {
            get
            {
                RecAChunk recA;
                // Falls back to 1000 when no rec chunk exists; "Reca"/"Recb" are kept under "Rec".
                return chunks.TryGetValueAs("rec", out recA) || chunks.TryGetValueAs("Rec", out recA) ? recA.StorageInterval : 1000;
            }
        }
        #endregion

        #region Read & Write Chunks

        /// <summary>
        /// Several revisions of one record share one key, for example "seqa", "seqb" and "seqc" all
        /// go under "seq". Because the code uses Add, a file holding two revisions of the same
        /// record (say both "cala" and "calb") throws on the second one. Chunks it handles return
        /// false. Anything else goes to the base, and its result is returned.
        /// </summary>
        protected override bool ReadChunk(BinaryReader reader, WaveStream.ChunkHeader chunkHeader)
        {
            bool returnResult = false;
            if (chunkHeader.chunkName == "cala")
            {
                CalAChunk cal = ReadStruct<CalAChunk>(reader, chunkHeader);
                chunks.Add("cal", cal);
            }
            else if (chunkHeader.chunkName == "calb")
            {
                CalBChunk cal = ReadStruct<CalBChunk>(reader, chunkHeader);
                chunks.Add("cal", cal);
            }
            else if (chunkHeader.chunkName == "seqa")
            {
                SeqAChunk seq = ReadStruct<SeqAChunk>(reader, chunkHeader);
                chunks.Add("seq", seq);
            }
            else if (chunkHeader.chunkName == "seqb")
            {
                SeqBChunk seq = ReadStruct<SeqBChunk>(reader, chunkHeader);
                chunks.Add("seq", seq);
            }
            else if (chunkHeader.chunkName == "seqc")
            {
                SeqCChunk seq = ReadStruct<SeqCChunk>(reader, chunkHeader);
                chunks.Add("seq", seq);
            }
            else if (chunkHeader.chunkName == "id a")
            {
                IdAChunk id = ReadStruct<IdAChunk>(reader, chunkHeader);
                chunks.Add("id", id);
            }
            else if (chunkHeader.chunkName == "id b")
            {
                IdBChunk id = ReadStruct<IdBChunk>(reader, chunkHeader);
                chunks.Add("id", id);
            }
            else if (chunkHeader.chunkName == "id c")
            {
                IdCChunk id = ReadStruct<IdCChunk>(reader, chunkHeader);
                chunks.Add("id", id);
            }
            else if (chunkHeader.chunkName == "id d")
            {
                IdDNovaChunk id = ReadStruct<IdDNovaChunk>(reader, chunkHeader);
                chunks.Add("id", id);
            }
            else if (chunkHeader.chunkName == "taga")
            {
                TagAChunk tag = ReadStruct<TagAChunk>(reader, chunkHeader);
                chunks.Add("tag", tag);
            }
            else if (chunkHeader.chunkName == "tagb")
            {
                TagBChunk tag = ReadStruct<TagBChunk>(reader, chunkHeader);
                chunks.Add("tag", tag);
            }
            else if (chunkHeader.chunkName == "posa")
            {
                PosAChunk pos = ReadStruct<PosAChunk>(reader, chunkHeader);
                chunks.Add("pos", pos);
            }
            else if (chunkHeader.chunkName == "reca")
            {
                RecAChunk rec = ReadStruct<RecAChunk>(reader, chunkHeader);
                chunks.Add("rec", rec);
            }
            else if (chunkHeader.chunkName == "recb")
            {
                RecBChunk rec = ReadStruct<RecBChunk>(reader, chunkHeader);
                chunks.Add("rec", rec);
            }
            //BetaReporter uses "Recb" this should be read in and the UI will update accordingly if that's ever a thing
            else if (chunkHeader.chunkName == "Reca")
            {
                RecAChunk rec = ReadStruct<RecAChunk>(reader, chunkHeader);
                chunks.Add("Rec", rec);
            }
            else if (chunkHeader.chunkName == "Recb")
            {
                RecBChunk rec = ReadStruct<RecBChunk>(reader, chunkHeader);
                chunks.Add("Rec", rec);
            }
            else if (chunkHeader.chunkName == "rula")
            {
                RulAChunk rul = ReadStruct<RulAChunk>(reader, chunkHeader);
                chunks.Add("rul", rul);
            }
            else if (chunkHeader.chunkName.StartsWith("at") && chunkHeader.chunkName.EndsWith("a"))
            {
                ATAChunk at = ReadStruct<ATAChunk>(reader, chunkHeader);
                chunks.Add(chunkHeader.chunkName.Substring(0, 3), at);
            }
            else if (chunkHeader.chunkName == "tgra")
            {
                TgRAChunk tgr = ReadStruct<TgRAChunk>(reader, chunkHeader);
                chunks.Add("tgr", tgr);
            }
            else if (chunkHeader.chunkName == "tgrb")
            {
                TgRBChunk tgr = ReadStruct<TgRBChunk>(reader, chunkHeader);
                chunks.Add("tgr", tgr);
            }
            else if (chunkHeader.chunkName.StartsWith("et") && chunkHeader.chunkName.EndsWith("a"))
            {
                ETAChunk et = ReadStruct<ETAChunk>(reader, chunkHeader);
                chunks.Add(chunkHeader.chunkName.Substring(0, 3), et);
            }
            else if (chunkHeader.chunkName.StartsWith("et") && chunkHeader.chunkName.EndsWith("b"))
            {
                ETBChunk et = ReadStruct<ETBChunk>(reader, chunkHeader);
                chunks.Add(chunkHeader.chunkName.Substring(0, 3), et);
            }
            else
            {
                returnResult = base.ReadChunk(reader, chunkHeader);
            }
            return returnResult;
        }

        // Write chunks in standardized order
        protected override void WriteChunk(BinaryWriter writer, String chunkName, Object chunkValue)
        {
            // The outgoing id comes from the record's runtime type, and the dictionary key is
            // ignored except for "Rec", "at" and "et" records. Within each family the later
            // revision is tested first, so if one record type derives from another, the `is` test
            // still picks the later id.
            if (chunkValue is CalBChunk)
                base.WriteChunk(writer, "calb", chunkValue);
            else if (chunkValue is CalAChunk)
                base.WriteChunk(writer, "cala", chunkValue);
            else if (chunkValue is SeqCChunk)
                base.WriteChunk(writer, "seqc", chunkValue);
            else if (chunkValue is SeqBChunk)
                base.WriteChunk(writer, "seqb", chunkValue);
            else if (chunkValue is SeqAChunk)
                base.WriteChunk(writer, "seqa", chunkValue);
            else if (chunkValue is IdDNovaChunk)
                base.WriteChunk(writer, "id d", chunkValue);
            else if (chunkValue is IdCChunk)
                base.WriteChunk(writer, "id c", chunkValue);
            else if (chunkValue is IdBChunk)
                base.WriteChunk(writer, "id b", chunkValue);
            else if (chunkValue is IdAChunk)
                base.WriteChunk(writer, "id a", chunkValue);
            else if (chunkValue is TagBChunk)
                base.WriteChunk(writer, "tagb", chunkValue);
            else if (chunkValue is TagAChunk)
                base.WriteChunk(writer, "taga", chunkValue);
            else if (chunkValue is PosAChunk)
                base.WriteChunk(writer, "posa", chunkValue);
            else if (chunkValue is RecBChunk && chunkName == "Rec")
                base.WriteChunk(writer, "Recb", chunkValue);
            else if (chunkValue is RecAChunk && chunkName == "Rec")
                base.WriteChunk(writer, "Reca", chunkValue);
            else if (chunkValue is RecBChunk)
                base.WriteChunk(writer, "recb", chunkValue);
            else if (chunkValue is RecAChunk)
                base.WriteChunk(writer, "reca", chunkValue);
            else if (chunkValue is RulAChunk)
                base.WriteChunk(writer, "rula", chunkValue);
            else if (chunkValue is ATAChunk && chunkName.StartsWith("at"))
            {
                string _chunkName = chunkName + "a";
                base.WriteChunk(writer, _chunkName, chunkValue);
            }
            else if (chunkValue is TgRBChunk)
                base.WriteChunk(writer, "tgrb", chunkValue);
            else if (chunkValue is TgRAChunk)
                base.WriteChunk(writer, "tgra", chunkValue);
            else if (chunkValue is ETBChunk && chunkName.StartsWith("et"))
            {
                string _chunkName = chunkName + "b";
                base.WriteChunk(writer, _chunkName, chunkValue);
            }
            else if (chunkValue is ETAChunk && chunkName.StartsWith("et"))
            {
                string _chunkName = chunkName + "a";
                base.WriteChunk(writer, _chunkName, chunkValue);
			}
            else
                base.WriteChunk(writer, chunkName, chunkValue);
        }
        #endregion Chunks

        #region COMBINE & SPLIT
        /// <summary>
        /// Takes the data chunk revision of a combined input, so the combined file is written
        /// under it; nothing by default.
        /// </summary>
        protected virtual void TakeDataFormat(GFWaveStream source) { }

        /// <summary>
        /// The first pass opens every input only to collect metadata. The format comes from the
        /// last WAVE input, the chunks dictionary and the TakeDataFormat source both come from the
        /// last input, and the data length is the sum over all inputs. The second pass copies each
        /// input's data in list order. With an empty list, the output gets a default FormatChunk,
        /// no chunks, a null TakeDataFormat source and zero length.
        /// </summary>
        protected static void Combine<T>(string outFile, IList<string> files, ProgressDelegate progress) where T: GFWaveStream, new()
        {
            FormatChunk format = new FormatChunk();
            long length = 0;

            Dictionary<string, object> chunks = new Dictionary<string, object>();
            T last = null;
            foreach (String fileName in files)
            {
                T strm = null;
                bool looping = false;
                int trial = 0;
                do
                {
                    looping = false;
                    try
                    {
                        strm = new T();
                        // A missing file is retried after a 5 s sleep. The sleep comes before the
                        // limit check, so attempts with trial 0 through 12 give 13 tries and about
                        // 65 s of waiting before the FileNotFoundException is rethrown.
                        strm.Open(File.OpenRead(fileName));
                    }
                    catch (FormatException e)
                    {
                        // Only this first pass rewraps format errors with the file name in front,
                        // so a bad file fails here, before the output file is created.
                        throw new FormatException(fileName + " :: " + e.Message);
                    }
                    catch (FileNotFoundException)
                    {
                        Thread.Sleep(5000);
                        if (trial >= 12/*i.e. 1 minute*/)
                            throw;
                        looping = true;
                        trial++;
                    }
                } while (looping);
                if (strm.ExpectedFileFormat == "WAVE")
                {
                    format = strm.format;
                }
                // Each input replaces the previous one's dictionary, so only the last input's
                // records reach the output.
                chunks = strm.chunks; //will be overwritten
                last = strm;
                // Inputs with data lengths of 10 MB and 6 MB give an output length of 16 MB, which
                // is set before any data is copied.
                length += strm.Length;
                strm.Dispose();
            }

            T outStrm = new T()
            {
                AllowCheckBackupHeaders = false // changed back to false to fix header error
            };
            // FileMode.Create truncates an existing output file, so the first pass must finish
            // first: an output path that is also in the list would otherwise be emptied before it
            // is read.
            outStrm.Open(File.Open(outFile,FileMode.Create));
            if (outStrm.ExpectedFileFormat == "WAVE")
            {
                outStrm.format = format;
            }
            // The format, chunks and data revision have to be in place before Flush, which is the
            // first write to the new output here.
            outStrm.chunks = chunks; //will be overwritten
            outStrm.TakeDataFormat(last);

            outStrm.Flush();
            outStrm.SetLength(length);

            int fileCount = 0;
            foreach (String fileName in files)
            {
                fileCount++;
                T strm = null;
                bool looping = false;
                int trial = 0;
                do
                {
                    looping = false;
                    try
                    {
                        strm = new T();
                        strm.Open(File.OpenRead(fileName));
                    }
                    catch (FileNotFoundException)
                    {
                        Thread.Sleep(5000);
                        if (trial >= 12/*i.e. 1 minute*/)
                            throw;
                        looping = true;
                        trial++;
                    }
                } while (looping);
                // The copy reads up to 1,048,576 bytes (1 MiB) per call and stops when Read
                // returns 0. Bytes are appended in list order.
                byte[] buffer = new byte[1048576];
                int tmpCount = strm.Read(buffer, 0, buffer.Length);
                while (tmpCount > 0)
                {
                    outStrm.Write(buffer, 0, tmpCount);
                    tmpCount = strm.Read(buffer, 0, buffer.Length);
                }
                strm.Dispose();
                // Progress is called after each file is fully copied, with a 1-based count, so
                // with three inputs it is called with 1, 2 and 3.
                if (progress != null)
                    progress(fileCount);
            }
            outStrm.Dispose();
        }

        /// <summary>
        /// This does the same two passes as the file-name overload, but writes into a stream the
        /// caller supplies instead of creating a file. The output is disposed through outStrm at
        /// the end.
        /// </summary>
        protected static void Combine<T>(Stream outStream, IList<String> files, ProgressDelegate progress)
            where T: GFWaveStream, new()
        {
            FormatChunk format = new FormatChunk();
            long length = 0;

            Dictionary<String, Object> chunks = new Dictionary<string, object>();
            T last = null;
            foreach (String fileName in files)
            {
                T strm = null;
                bool looping = false;
                int trial = 0;
                do
                {
                    looping = false;
                    try
                    {
                        strm = new T();
                        strm.Open(File.OpenRead(fileName));
                    }
                    catch (FormatException e)
                    {
                        throw new FormatException(fileName + " :: " + e.Message);
                    }
                    catch (FileNotFoundException)
                    {
                        Thread.Sleep(5000);
                        if (trial >= 12/*i.e. 1 minute*/)
                            throw;
                        looping = true;
                        trial++;
                    }
                } while (looping);
                if (strm.ExpectedFileFormat == "WAVE")
                {
                    format = strm.format;
                }
                chunks = strm.chunks; //will be overwritten
                last = strm;
                length += strm.Length;
                strm.Dispose();
            }

            T outStrm = new T()
            {
                AllowCheckBackupHeaders = false
            };
            outStrm.Open(outStream);
            if (outStrm.ExpectedFileFormat == "WAVE")
            {
                outStrm.format = format;
            }
            outStrm.chunks = chunks; //will be overwritten
            outStrm.TakeDataFormat(last);

            outStrm.Flush();
            outStrm.SetLength(length);
            int fileCount = 0;
            foreach (String fileName in files)
            {
                fileCount++;
                T strm = null;
                bool looping = false;
                int trial = 0;
                do
                {
                    looping = false;
                    try
                    {
                        strm = new T();
                        strm.Open(File.OpenRead(fileName));
                    }
                    catch (FileNotFoundException)
                    {
                        Thread.Sleep(5000);
                        if (trial >= 12/*i.e. 1 minute*/)
                            throw;
                        looping = true;
                        trial++;
                    }
                } while (looping);
                byte[] buffer = new byte[1048576];
                int tmpCount = strm.Read(buffer, 0, buffer.Length);
                while (tmpCount > 0)
                {
                    outStrm.Write(buffer, 0, tmpCount);
                    tmpCount = strm.Read(buffer, 0, buffer.Length);
                }
                strm.Dispose();
                if (progress != null)
                    progress(fileCount);
            }
            outStrm.Dispose();
        }


        /// <summary>
        /// Fixes the type at GFWaveStream, whose TakeDataFormat does nothing, so the output keeps
        /// whatever data revision the base type has.
        /// </summary>
        public static void Combine(string outFile, IList<string> files, ProgressDelegate progress)
        {
            Combine<GFWaveStream>(outFile, files, progress);
        }

        public static void Combine(Stream outFile, IList<string> files, ProgressDelegate progress)
        {
            Combine<GFWaveStream>(outFile, files, progress);
        }
        #endregion COMBINE & SPLIT


        #region RESTORE HEADER PATCH
        // When a GF audio file is aborted during recording, it is missing its header data. File must be re-opened and buffers without
        // stream headers (can possibly have first buffer [HEAD] later in the file). Usage should be preceded by available space check.
        static public void RestoreHeader(string fileName)
        {
            // The file is opened for read and write because the repair overwrites bytes in place.
            // The stream is closed even if the scan throws.
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite))
            {
                RestoreHeader(stream);
            }
        }

        static public byte[] RestoreHeader(byte[] data)
        {
            // A MemoryStream built on an existing array writes straight into that array and cannot
            // grow, so the caller's array is changed in place. The result of ToArray is a separate
            // copy of the same length.
            using (MemoryStream stream = new MemoryStream(data, true))
            {
                RestoreHeader(stream);
                return stream.ToArray();
            }
        }

        static public void RestoreHeader(Stream stream)
        {
            // The marker is "HEAD" followed by four zero bytes, compared only against the first 8
            // bytes of each 512-byte sector.
            byte[] head = System.Text.ASCIIEncoding.ASCII.GetBytes("HEAD\0\0\0\0");
            byte[] chunk = new byte[head.Length];
            
            // Scan for the correct header 512 bytes long, write it to the first data sector
            // since we would have originally overwritten the first buffer and it always has the same data
            stream.Seek(1024, SeekOrigin.Begin);
            // The scan starts at 1024 so that the target sector at 512 is never matched. Example:
            // at 1024 it reads 8 bytes (now at 1032); on no match it skips 504 to 1536. A match at
            // 2048 seeks back to 2048, reads 2048 to 2560, and writes those bytes at 512 to 1024.
            // Only the first match is copied. With no match nothing is written. If fewer than 8
            // bytes remain at a sector start, ReadExactly throws EndOfStreamException.
            while (stream.Position < stream.Length)
            {
                stream.ReadExactly(chunk);
                if (ArrayEquals(chunk, head))
                {
                    stream.Seek(-chunk.Length, SeekOrigin.Current);
                    byte[] header = new byte[512];
                    stream.ReadExactly(header);
                    stream.Seek(512, SeekOrigin.Begin);
                    stream.Write(header, 0, header.Length);
                    break;
                }
                else stream.Seek(512 - chunk.Length, SeekOrigin.Current);
            }
            // The position is rewound to 0 whether or not a header was found, so the caller can
            // read the repaired stream from the start.
            stream.Seek(0, SeekOrigin.Begin);
        }
        #endregion RESTORE HEADER PATCH


        #region Helper Functions
        /// <summary>
        /// Returns the offset where the data ends, as the data start plus the data length. For
        /// example, a start of 1024 and a Length of 4096 give 5120. The temporary stream is
        /// disposed before returning.
        /// </summary>
        static public long GetLength<T>(System.IO.Stream stream) where T: GFWaveStream, new() 
        {
            long length = 0;
            using (T strm = new T())
            {
                strm.Open(stream);
                length = strm.start + strm.Length;
            }
            return length;
        }

        /// <summary>
        /// The position at call time must be the end of the data, since the comparison reads back
        /// from the next sector boundary. Mismatches are only logged, and any exception, such as
        /// running past the end of the file, is logged rather than thrown.
        /// </summary>
        protected virtual void CheckBackupHeaders(BackupHeaderFormat backupHeaderFormatVersion)
        {
            try
            {
                //align postion to nearest sector
                long change;
                // The position is rounded up to the next multiple of 512. For example, 1300 % 512
                // = 276, so change is 236 and the position becomes 1536. At 1536 the remainder is
                // 0, change is 512, and the position stays put.
                if ((change = (512 - (this.stream.Position % 512))) != 512)
                    this.stream.Position += change;

                if (backupHeaderFormatVersion == BackupHeaderFormat.OneBufferVersion)
                {
                    //check last sector
                    this.stream.Position -= 512;
                    byte[] lastSector = new byte[512];
                    this.stream.ReadExactly(lastSector);
                    byte[] lastSectorCopy = new byte[512];
                    this.stream.ReadExactly(lastSectorCopy);
                    // The sector just before the boundary is compared with the sector right after
                    // it, its backup.
                    if (!ArrayEquals(lastSector, lastSectorCopy))
                    {
                        Logger.Information(LOGGER_CATEGORY_INFO, "Backup Error", "Last data sector (" + (this.stream.Position - 512) + ") doesn't match last data sector backup in file " + this.FileName + ".");
                    }
                    //check copies of first buffer
                    byte[] firstSectorOfSecondCopy = new byte[512];
                    this.stream.ReadExactly(firstSectorOfSecondCopy);
                    // Next come two sectors that should each equal firstSectorCopy, which is kept
                    // by the base class.
                    if (!ArrayEquals(firstSectorOfSecondCopy, this.firstSectorCopy))
                    {
                        Logger.Information(LOGGER_CATEGORY_INFO, "Backup Error", "First sector doesnt match backup1 in file " + this.FileName + ".");
                    }
                    byte[] firstSectorOfThirdCopy = new byte[512];
                    this.stream.ReadExactly(firstSectorOfThirdCopy);
                    if (!ArrayEquals(firstSectorOfThirdCopy, this.firstSectorCopy))
                    {
                        Logger.Information(LOGGER_CATEGORY_INFO, "Backup Error", "First sector doesnt match backup2 in file " + this.FileName + ".");
                    }
                }
                else if (backupHeaderFormatVersion == BackupHeaderFormat.ThreeBufferVersion)
                {
                    const int SECTORS_BUFFERED = 3;
                    //check last sectors
                    this.stream.Position -= SECTORS_BUFFERED * 512;
                    byte[] lastSectors = new byte[SECTORS_BUFFERED * 512];
                    this.stream.ReadExactly(lastSectors);
                    byte[] lastSectorsCopy = new byte[SECTORS_BUFFERED * 512];
                    this.stream.ReadExactly(lastSectorsCopy);
                    if (!ArrayEquals(lastSectors, lastSectorsCopy))
                    {
                        Logger.Information(LOGGER_CATEGORY_INFO, "Backup Error", "Last data sectors (" + (this.stream.Position - SECTORS_BUFFERED * 512) + ") dont match last data sectors backup in file " + this.FileName + ".");
                    }
                    //check copies of first buffer
                    byte[] firstSectorOfSecondCopy = new byte[512];
                    this.stream.ReadExactly(firstSectorOfSecondCopy);
                    if (!ArrayEquals(firstSectorOfSecondCopy, this.firstSectorCopy))
                    {
                        Logger.Information(LOGGER_CATEGORY_INFO, "Backup Error", "First sector doesnt match backup1 in file " + this.FileName + ".");
                    }
                    byte[] FirstSectorOfThirdCopy = new byte[512];
                    this.stream.ReadExactly(FirstSectorOfThirdCopy);
                    if (!ArrayEquals(FirstSectorOfThirdCopy, this.firstSectorCopy))
                    {
                        Logger.Information(LOGGER_CATEGORY_INFO, "Backup Error", "First sector doesnt match backup2 in file " + this.FileName + ".");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Exception(e, LOGGER_CATEGORY_ERROR);
            }
        }

        /// <summary>
        /// Lengths are compared first, so arrays of different size are unequal without a byte scan.
        /// The loop returns at the first differing byte. A null argument throws.
        /// </summary>
        static protected bool ArrayEquals(byte[] array1, byte[] array2)
        {
            if (array1.Length != array2.Length)
                return false;
            for (int i = 0; i < array1.Length; ++i)
            {
                if (array1[i] != array2[i])
                    return false;
            }
            return true;
        }

        protected void EnsureCapacity<T>(List<T> cF, int newItems)
        {
            // Raising capacity by newItems alone is enough because Capacity is never below Count.
            // For example, Capacity 10, Count 8 and 5 new items give 10 < 13, so Capacity becomes
            // 15. If the room is already there, nothing changes.
            if (cF.Capacity < cF.Count + newItems)
                cF.Capacity += newItems;
        }

        #endregion Helper Functions

        //Various flag checker functions. Use on "FileReadingFlag" types to determine if
		//they are special or not.
		public static bool CheckFlag(FileReadingFlag flags, FileReadingFlag flag)
		{
			// This is true only when every bit of flag is set in flags. With flags 0b101, flag
			// 0b100 gives true and 0b110 gives false. A zero flag always gives true.
			return ((flags & flag) == flag);
		}

        #region Delegate Implementation
        /// <summary>
        /// Combine calls this with the number of input files copied so far.
        /// </summary>
        public delegate void ProgressDelegate(int progress);
        #endregion Delegate Implementation
    }
}
