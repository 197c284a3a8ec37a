/*
 * Reads an "OVER" container whose data chunk, "ovea" or "oveb", holds a run of nested containers,
 * each carrying its own settings sub-chunks. ReadChunk passes that chunk to ReadContent.
 * ReadContent builds the content list one container at a time and calls ReadSubChunk for each
 * sub-chunk inside a known container. ReadSubChunk fills the container's dictionary under
 * three-letter keys. The version letter of the data chunk is kept in DataChunkVersion, and Content
 * exposes the parsed list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SolvoZo.Betta.Audio;
using SolvoZo.SMS.Error;

namespace SolvoZo.Betta.GFData
{
    public class OverviewStream : GFWaveStream
    {
        /// <summary>
        /// Set to "a" or "b" by ReadChunk from the data chunk's name; null until such a chunk is
        /// read.
        /// </summary>
        public string DataChunkVersion { get; private set; }

        private List<object> content;


        public OverviewStream()
        {
            // Only this constructor turns backup header checking off; the file and stream
            // constructors leave the base setting alone.
            AllowCheckBackupHeaders = false;
        }

        public OverviewStream(string fileName, FileAccess access)
            : base(fileName, access)
        {

        }

        public OverviewStream(Stream stream)
            : base(stream)
        {
        }

        public List<Object> Content
        {
            get
            {
                // Until content is read or assigned, each get returns a fresh empty list that is
                // not stored, so anything added to it is lost; assign Content to keep a list.
                if (content == null)
                {
                    return new List<object>();
                }
                return content;
            }
            set
            {
                content = value;
            }
        }

        #region Properties
        protected override string ExpectedFileFormat
        {
            get
            {
                return "OVER";
            }
        }
        protected override bool UsesDataChunk
        {
            get
            {
                return true;
            }
        }


        #endregion

        #region Read
        /// <summary>
        /// The data chunk is parsed in full during header reading rather than left for later reads.
        /// True is still returned to mark it as the data chunk.
        /// </summary>
        protected override bool ReadChunk(BinaryReader reader, WaveStream.ChunkHeader chunkHeader)
        {
            bool dataChunk = false;
            if (chunkHeader.chunkName == "ovea")
            {
                ReadContent(reader, chunkHeader.chunkSize);
                dataChunk = true;
                DataChunkVersion = "a";
            }
            else if (chunkHeader.chunkName == "oveb")
            {
                ReadContent(reader, chunkHeader.chunkSize);
                dataChunk = true;
                DataChunkVersion = "b";
            }
            else
            {
                // A name of four zero characters means the header area is blank. A warning is
                // logged and reading stops with an IOException instead of passing the zeros to the
                // base reader.
                if (chunkHeader.chunkName == "\0\0\0\0")
                {
                    Logger.Warning(nameof(OverviewStream), "Blank file");
                    throw new IOException("Blank file");
                }

                return base.ReadChunk(reader, chunkHeader);
            }
            return dataChunk;
        }

        /// <summary>
        /// Consumes the data chunk body one container at a time. Each size is measured from the
        /// position just after its header, so a container's size covers its sub-chunks together
        /// with their headers. A known container is added to content only after all its sub-chunks
        /// have been read.
        /// </summary>
        private void ReadContent(BinaryReader reader, uint size)
        {
            // content is replaced, not appended to, so a second data chunk would discard the first
            // one's containers.
            content = new List<object>();
            long contentStart = stream.Position;
            // The loop ends once at least size bytes are consumed; a size of 0 leaves content
            // empty, and a last item that overruns still finishes before the loop stops.
            while (stream.Position - contentStart < size)
            {
                WaveStream.ChunkHeader concItem = WaveStream.ReadChunkHeader(reader);
                ContainerChunk chunk = null;
                if (concItem.chunkName == "ovsa")
                {
                    chunk = new OvsAChunk();
                }
                else if (concItem.chunkName == "ovra")
                {
                    chunk = new OvrAChunk();
                }
                else if (concItem.chunkName == "ovca")
                {
                    chunk = new OvcAChunk();
                }
                // A container with any other name is skipped by its declared size.
                if (chunk != null)
                {
                    chunk.Chunks = new Dictionary<string, object>();
                    long start = stream.Position;
                    // Progress is measured only by the stream position, so each ReadSubChunk call
                    // has to consume its whole sub-chunk body for the container to end in the
                    // right place.
                    while (stream.Position - start < concItem.chunkSize)
                    {
                        WaveStream.ChunkHeader chunkHeader = WaveStream.ReadChunkHeader(reader);
                        ReadSubChunk(reader, chunkHeader, chunk.Chunks);
                    }
                    content.Add(chunk);
                }
                else
                {
                    stream.Position += concItem.chunkSize;
                }
            }
        }

        /// <summary>
        /// Several versions share a key, such as "seqb"/"seqc" under "seq" and "lqob"/"lqoc"/"lqod"
        /// under "lqo". A container holding two of them makes Dictionary.Add throw
        /// ArgumentException. "it2a" and "it3a" use the same struct under separate keys.
        /// </summary>
        private void ReadSubChunk(BinaryReader reader, WaveStream.ChunkHeader chunkHeader, Dictionary<string, Object> chunks)
        {
            if (chunkHeader.chunkName == "calb")
            {
                CalBChunk calb = WaveStream.ReadStruct<CalBChunk>(reader, chunkHeader);
                chunks.Add("cal", calb);
            }
            else if (chunkHeader.chunkName == "it2a")
            {
                IntUserA it2 = WaveStream.ReadStruct<IntUserA>(reader, chunkHeader);
                chunks.Add("it2", it2);
            }
            else if (chunkHeader.chunkName == "it3a")
            {
                IntUserA it3 = WaveStream.ReadStruct<IntUserA>(reader, chunkHeader);
                chunks.Add("it3", it3);
            }
            else if (chunkHeader.chunkName == "ln a")
            {
                LnAChunk ln = WaveStream.ReadStruct<LnAChunk>(reader, chunkHeader);
                chunks.Add("ln ", ln);
            }
            else if (chunkHeader.chunkName == "ln2a")
            {
                LnAChunk ln2 = WaveStream.ReadStruct<LnAChunk>(reader, chunkHeader);
                chunks.Add("ln2", ln2);
            }
            else if (chunkHeader.chunkName == "tona")
            {
                TonAChunk ton = WaveStream.ReadStruct<TonAChunk>(reader, chunkHeader);
                chunks.Add("ton", ton);
            }
            else if (chunkHeader.chunkName == "seqc")
            {
                SeqCChunk seq = WaveStream.ReadStruct<SeqCChunk>(reader, chunkHeader);
                chunks.Add("seq", seq);
            }
            else if (chunkHeader.chunkName == "seqb")
            {
                SeqBChunk seq = WaveStream.ReadStruct<SeqBChunk>(reader, chunkHeader);
                chunks.Add("seq", seq);
            }
            else if (chunkHeader.chunkName == "ordb")
            {
                OrdBChunk ord = WaveStream.ReadStruct<OrdBChunk>(reader, chunkHeader);
                chunks.Add("ord", ord);
            }
            else if (chunkHeader.chunkName == "orda")
            {
                OrdAChunk ord = WaveStream.ReadStruct<OrdAChunk>(reader, chunkHeader);
                chunks.Add("ord", ord);
            }
            else if (chunkHeader.chunkName == "tagb")
            {
                TagBChunk tag = WaveStream.ReadStruct<TagBChunk>(reader, chunkHeader);
                chunks.Add("tag", tag);
            }
            else if (chunkHeader.chunkName == "posa")
            {
                PosAChunk pos = WaveStream.ReadStruct<PosAChunk>(reader, chunkHeader);
                chunks.Add("pos", pos);
            }
            else if (chunkHeader.chunkName == "snsa")
            {
                SnsAChunk status = WaveStream.ReadStruct<SnsAChunk>(reader, chunkHeader);
                chunks.Add("sns", status);
            }
            else if (chunkHeader.chunkName == "umna")
            {
                UmnAChunk umn = WaveStream.ReadStruct<UmnAChunk>(reader, chunkHeader);
                chunks.Add("umn", umn);
            }
            else if (chunkHeader.chunkName == "spob")
            {
                SpOBChunk spo = WaveStream.ReadStruct<SpOBChunk>(reader, chunkHeader);
                chunks.Add("spo", spo);
            }
            else if (chunkHeader.chunkName == "lnob")
            {
                LnOBChunk ln = WaveStream.ReadStruct<LnOBChunk>(reader, chunkHeader);
                chunks.Add("lno", ln);
            }
            else if (chunkHeader.chunkName == "lqob")
            {
                LqOBChunk lqo = WaveStream.ReadStruct<LqOBChunk>(reader, chunkHeader);
                chunks.Add("lqo", lqo);
            }
            else if (chunkHeader.chunkName == "lqoc")
            {
                LqOCChunk lqo = WaveStream.ReadStruct<LqOCChunk>(reader, chunkHeader);
                chunks.Add("lqo", lqo);
            }
            else if (chunkHeader.chunkName == "lqod")
            {
                LqODChunk lqo = WaveStream.ReadStruct<LqODChunk>(reader, chunkHeader);
                chunks.Add("lqo", lqo);
            }
            else if (chunkHeader.chunkName == "pkob")
            {
                PkOBChunk pko = WaveStream.ReadStruct<PkOBChunk>(reader, chunkHeader);
                chunks.Add("pko", pko);
            }
            else if (chunkHeader.chunkName == "ocob")
            {
                OcOBChunk oco = WaveStream.ReadStruct<OcOBChunk>(reader, chunkHeader);
                chunks.Add("oco", oco);
            }
            else if (chunkHeader.chunkName == "oc3b")
            {
                Oc3BChunk oc3 = WaveStream.ReadStruct<Oc3BChunk>(reader, chunkHeader);
                chunks.Add("oc3", oc3);
            }
            else if (chunkHeader.chunkName == "weta")
            {
                WetAChunk wet = WaveStream.ReadStruct<WetAChunk>(reader, chunkHeader);
                chunks.Add("wet", wet);
            }
            else if (chunkHeader.chunkName == "maoa")
            {
                MaOAChunk mao = WaveStream.ReadStruct<MaOAChunk>(reader, chunkHeader);
                chunks.Add("mao", mao);
            }
            else if (chunkHeader.chunkName == "movb")
            {
                MovBChunk mov = WaveStream.ReadStruct<MovBChunk>(reader, chunkHeader);
                chunks.Add("mov", mov);
            }
            else if (chunkHeader.chunkName == "mova")
            {
                MovAChunk mov = WaveStream.ReadStruct<MovAChunk>(reader, chunkHeader);
                chunks.Add("mov", mov);
            }
            else if (chunkHeader.chunkName == "ipia")
            {
                IpiAChunk ipi = WaveStream.ReadStruct<IpiAChunk>(reader, chunkHeader);
                chunks.Add("ipi", ipi);
            }
            else if (chunkHeader.chunkName == "icrb")
            {
                IcrBChunk icr = WaveStream.ReadStruct<IcrBChunk>(reader, chunkHeader);
                chunks.Add("icr", icr);
            }
            else if (chunkHeader.chunkName == "icra")
            {
                IcrAChunk icr = WaveStream.ReadStruct<IcrAChunk>(reader, chunkHeader);
                chunks.Add("icr", icr);
            }
            else
            {
                try
                {
                    // An unknown sub-chunk is read and dropped to keep the position in step. A
                    // size above int.MaxValue turns negative in the cast; 0x80000000 becomes
                    // -2147483648, and ReadBytes throws ArgumentOutOfRangeException. Too large an
                    // allocation throws OutOfMemoryException. Both are reported as an IOException
                    // about chunk sizes.
                    reader.ReadBytes((int)chunkHeader.chunkSize);
                }
                catch (ArgumentOutOfRangeException)
                {
                    throw new IOException("Invalid file format, incorrect chunk sizes");
                }
                catch (OutOfMemoryException)
                {
                    throw new IOException("Invalid file format, incorrect chunk sizes");
                }
            }
        }
        #endregion
    }
}
