// Stand-in for the client of the outside support-case service (see README.md) that 002
// FatalErrorDisplay falls back on when its crash report cannot be posted. The service itself
// is not rebuilt: each case is filed as files in a local folder, where support can pick it up.
using System;
using System.IO;
using System.Text.Json;

namespace VerintCasesService
{
    public static class CasesClient
    {
        /// <summary>The folder the cases are filed in: VerintCases in the temp folder.</summary>
        public static string Folder => Path.Combine(Path.GetTempPath(), "VerintCases");

        /// <summary>
        /// Files one case: &lt;id&gt;.json with the reporter, notes and exception, and &lt;id&gt;.sessionz
        /// with the attached package, copied from the stream's current position.
        /// </summary>
        public static void Send(Guid id, string name, string email, string notes, Exception exception, Stream attachment)
        {
            Directory.CreateDirectory(Folder);
            var report = new
            {
                Id = id,
                Name = name,
                Email = email,
                Notes = notes,
                Time = DateTime.Now,
                Type = exception?.GetType().FullName,
                Message = exception?.Message,
                StackTrace = exception?.StackTrace
            };
            File.WriteAllText(Path.Combine(Folder, id + ".json"), JsonSerializer.Serialize(report));
            using (FileStream file = File.Create(Path.Combine(Folder, id + ".sessionz")))
            {
                attachment.CopyTo(file);
            }
        }
    }
}
