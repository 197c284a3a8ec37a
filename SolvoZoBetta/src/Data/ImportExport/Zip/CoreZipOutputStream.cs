/*
 * Writes a ZIP archive in create mode: PutNextEntry creates the current entry, then one WriteEntry
 * call fills it.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace SolvoZo.Betta.Data.ImportExport.Zip;

internal class CoreZipOutputStream : ZipOutputStreamBase {

    private ZipArchive zipStream;
    private ZipArchiveEntry? currentEntry;

    public CoreZipOutputStream(Stream stream, bool leaveOpen) {
        zipStream = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen);
    }

    public override void PutNextEntry(string entryName, bool compress = true) {
        CompressionLevel cL = CompressionLevel.NoCompression;
        if (compress) {
            cL = CompressionLevel.Optimal;
        }
        // Replaces the current entry; no data is written until WriteEntry opens it.
        currentEntry = zipStream.CreateEntry(entryName, cL);
    }

    public override void WriteEntry(Stream stream) {
        // A seekable input stream is rewound, so the whole stream is copied.
        if (stream.CanSeek) {
            stream.Position = 0;
        }
        // In create mode an entry can be opened only once, so each entry takes a single WriteEntry
        // call, with either a stream or bytes.
        using (Stream strm = currentEntry!.Open()) {
            stream.CopyTo(strm);
        }
    }

    public override void WriteEntry(byte[] bytes) {
        using (Stream strm = currentEntry!.Open()) {
            strm.Write(bytes, 0, bytes.Length);
        }
    }

    public override void Dispose() {
        zipStream.Dispose();
    }
}
