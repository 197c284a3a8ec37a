// Stand-in for the Gibraltar/Loupe logging agent (see README.md): how a session is kept on disk.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Loupe.Extensibility.Data;

namespace Gibraltar.Agent
{
    /// <summary>
    /// One session in <c>&lt;LocalApplicationData&gt;/Loupe/&lt;product&gt;/&lt;id&gt;.glf</c> (on Linux
    /// <c>$XDG_DATA_HOME</c>, else <c>~/.local/share</c>). The first line is the header as JSON, each further
    /// line a message: time, severity, category, caption and description split by tabs; the lines of a
    /// longer text (details, exception) follow it, each starting with a tab.
    /// </summary>
    internal sealed class SessionFile : ISessionSummary
    {
        internal sealed class Header
        {
            public Guid Id { get; set; }
            public string Product { get; set; }
            public string Application { get; set; }
            public int ProcessId { get; set; }
            public DateTime Start { get; set; }
            public DateTime? End { get; set; }
            public SessionStatus Status { get; set; }
            public bool IsNew { get; set; } = true;
        }

        public Header Info { get; private set; }
        public string FilePath { get; private set; }
        public string Text { get; private set; }
        public int CriticalCount { get; private set; }

        public bool IsNew => Info.IsNew;

        /// <summary>A session left Running by a process that is gone has crashed.</summary>
        public SessionStatus Status => Info.Status == SessionStatus.Running && !IsAlive(Info.ProcessId) ? SessionStatus.Crashed : Info.Status;

        public DateTime EndDateTime => Info.End ?? File.GetLastWriteTime(FilePath);

        public static string Folder(string product) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Loupe", product);

        public static SessionFile Create(string product, string application)
        {
            var session = new SessionFile
            {
                Info = new Header { Id = Guid.NewGuid(), Product = product, Application = application, ProcessId = Environment.ProcessId, Start = DateTime.Now, Status = SessionStatus.Running }
            };
            Directory.CreateDirectory(Folder(product));
            session.FilePath = Path.Combine(Folder(product), session.Info.Id + ".glf");
            File.WriteAllText(session.FilePath, JsonSerializer.Serialize(session.Info) + "\n");
            return session;
        }

        /// <summary>Reads a session file; null when it is not one.</summary>
        public static SessionFile Load(string path)
        {
            try
            {
                string text = ReadShared(path);
                string[] lines = text.Split('\n');
                return new SessionFile
                {
                    FilePath = path,
                    Text = text,
                    Info = JsonSerializer.Deserialize<Header>(lines[0]),
                    CriticalCount = lines.Skip(1).Count(l => l.Split('\t').ElementAtOrDefault(1) == "Critical")
                };
            }
            catch (Exception e) when (e is IOException || e is JsonException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }

        public void Write(string severity, string category, string caption, string description, string details)
        {
            string text = string.Join("\t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), severity, category, caption, description);
            if (details != null)
            {
                text += "\n" + details;
            }
            File.AppendAllText(FilePath, text.ReplaceLineEndings("\n\t") + "\n");
        }

        /// <summary>Writes the header back in front of the messages the file holds now, replacing the file at once for its readers.</summary>
        public void SaveHeader()
        {
            string text = ReadShared(FilePath);
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(Info) + text.Substring(text.IndexOf('\n')));
            File.Move(FilePath + ".tmp", FilePath, true);
        }

        private static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        private static bool IsAlive(int processId)
        {
            try
            {
                using (var process = Process.GetProcessById(processId))
                {
                    return !process.HasExited;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
