// Stand-in for Telerik UI for WPF (see README.md): Telerik's zip archive, handing on to
// System.IO.Compression.
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Telerik.Windows.Zip
{
    public class ZipArchive : System.IO.Compression.ZipArchive
    {
        public ZipArchive(Stream stream, ZipArchiveMode mode, bool leaveOpen, Encoding entryNameEncoding)
            : base(stream, mode, leaveOpen, entryNameEncoding)
        {
        }

        /// <summary>Opens the archive in the stream for reading; disposing it closes the stream.</summary>
        public static ZipArchive Read(Stream stream) => new ZipArchive(stream, ZipArchiveMode.Read, false, null);
    }
}
