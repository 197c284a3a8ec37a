/*
 * Builds ZipArchive-based readers and writers over a caller's stream, plus temporary-file streams
 * that DestroyTempStream closes and deletes.
 */
using System;
using System.IO;

namespace SolvoZo.Betta.Data.ImportExport.Zip;

public class CoreZipFactory : ZipFactoryBase {

    public override ZipInputStreamBase CreateInputStream(Stream stream, bool leaveOpen) {
        return new CoreZipInputStream(stream, leaveOpen);
    }

    public override ZipOutputStreamBase CreateOutputStream(Stream stream, bool leaveOpen) {
        return new CoreZipOutputStream(stream, leaveOpen);
    }

    public override Stream CreateTempStream() {
        // GetTempFileName already creates an empty file, which OpenOrCreate opens.
        return new FileStream(Path.GetTempFileName(), FileMode.OpenOrCreate, FileAccess.ReadWrite);
    }

    public override void DestroyTempStream(Stream stream) {
        if (stream == null) {
            return;
        }
        // Disposing first releases the file handle before deletion; delete failures are ignored.
        stream.Dispose();
        if (stream is FileStream) {
            try {
                File.Delete(((FileStream)stream).Name);
            } catch (Exception) {

            }
        }
    }
}
