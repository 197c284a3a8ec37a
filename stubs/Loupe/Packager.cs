// Stand-in for the Gibraltar/Loupe logging agent (see README.md): packs a product's sessions into one file.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Gibraltar.Agent
{
    public sealed class Packager : IDisposable
    {
        private readonly string productName;

        /// <summary>Packages the sessions of the product this process logs as.</summary>
        public Packager() : this(Log.Configuration.Publisher.ProductName)
        {
        }

        public Packager(string productName)
        {
            this.productName = productName;
        }

        /// <summary>
        /// Writes the product's sessions that the predicate keeps into a zip package; a name without an
        /// extension gets <c>.glp</c>; with no session kept the package is empty. With markAsRead the packed sessions are no longer new.
        /// </summary>
        public void SendToFile(Predicate<SessionSummary> sessionMatchPredicate, bool markAsRead, string fullFileNamePath)
        {
            string folder = SessionFile.Folder(productName);
            List<SessionFile> sessions = Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.glf").Select(SessionFile.Load)
                    .Where(s => s != null && sessionMatchPredicate(new SessionSummary(s))).ToList()
                : new List<SessionFile>();
            string file = Path.HasExtension(fullFileNamePath) ? fullFileNamePath : fullFileNamePath + ".glp";
            using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                foreach (SessionFile session in sessions)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(Path.GetFileName(session.FilePath)).Open()))
                    {
                        writer.Write(session.Text);
                    }
                }
            }

            if (markAsRead)
            {
                foreach (SessionFile session in sessions)
                {
                    session.Info.IsNew = false;
                    session.SaveHeader();
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
