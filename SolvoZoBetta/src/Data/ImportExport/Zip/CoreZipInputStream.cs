using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace SolvoZo.Betta.Data.ImportExport.Zip;

/// <summary>
/// Walks entries in archive order using an index; FindEntry and Reset both rewind that index.
/// </summary>
internal class CoreZipInputStream : ZipInputStreamBase {

    private ZipArchive zipStream;
    private ZipArchiveEntry? currentEntry;
    private int pos;


    public CoreZipInputStream(Stream stream, bool leaveOpen) {
        zipStream = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen);
        pos = 0;
        currentEntry = null;
    }


    public override string? GetNextEntry() {
        if (pos < zipStream.Entries.Count) {
            // Past the end, currentEntry becomes null and the method keeps returning null until
            // Reset.
            currentEntry = zipStream.Entries[pos++];
            return currentEntry?.FullName;
        } else {
            currentEntry = null;
            return null;
        }
    }

    public override void FindEntry(string entryName) {
        // Rewinds first, so a GetNextEntry after FindEntry starts again from the first entry. If
        // the name is absent, currentEntry stays null.
        Reset();
        currentEntry = zipStream.GetEntry(entryName);
    }

    public override Stream ReadEntry() {
        // Throws if no entry is current, for example before GetNextEntry or after a failed
        // FindEntry. The entry is read into memory (unlike ReadEntry_Direct), so a reader such as
        // a CryptoStream may flush it when disposed.
        MemoryStream memory = new MemoryStream();
        using (Stream entry = currentEntry!.Open())
            entry.CopyTo(memory);
        memory.Position = 0;
        return memory;
    }

    public override Stream ReadEntry_Direct() {
        return currentEntry!.Open();
    }

    public override void Reset() {
        pos = 0;
        currentEntry = null;
    }

    public override void Dispose() {
        zipStream.Dispose();
    }

    public override void Dispose(Stream stream) {
        stream.Dispose();
    }
}
