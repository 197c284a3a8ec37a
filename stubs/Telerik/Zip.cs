// Stand-in for Telerik UI for WPF (see README.md): Telerik's zip archive, handing on to
// System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Telerik.Windows.Zip
{
    /// <summary>The members of System.IO.Compression.ZipArchiveMode, in its order.</summary>
    public enum ZipArchiveMode
    {
        Read,
        Create,
        Update
    }

    public class ZipArchive : System.IO.Compression.ZipArchive
    {
        public ZipArchive(Stream stream, ZipArchiveMode mode, bool leaveOpen, Encoding entryNameEncoding)
            : base(stream, (System.IO.Compression.ZipArchiveMode)mode, leaveOpen, entryNameEncoding)
        {
        }

        /// <summary>The entry of that name, or null.</summary>
        public new ZipArchiveEntry GetEntry(string entryName)
        {
            System.IO.Compression.ZipArchiveEntry entry = base.GetEntry(entryName);
            return entry == null ? null : new ZipArchiveEntry(entry);
        }

        /// <summary>Opens the archive in the stream for reading; disposing it closes the stream.</summary>
        public static ZipArchive Read(Stream stream) => new ZipArchive(stream, ZipArchiveMode.Read, false, null);
    }

    /// <summary>An entry that a using block may hold; disposing it leaves the archive open.</summary>
    public class ZipArchiveEntry : IDisposable
    {
        private readonly System.IO.Compression.ZipArchiveEntry entry;

        internal ZipArchiveEntry(System.IO.Compression.ZipArchiveEntry entry)
        {
            this.entry = entry;
        }

        public string FullName => entry.FullName;

        public Stream Open() => entry.Open();

        public void Dispose()
        {
        }
    }
}
