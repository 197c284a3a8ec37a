// Stand-in for the Gibraltar/Loupe logging agent (see README.md): the static Log that programs write to.
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Loupe.Agent;
using Loupe.Extensibility.Data;

namespace Gibraltar.Agent
{
    public sealed class LogInitializingEventArgs : EventArgs
    {
        internal LogInitializingEventArgs(AgentConfiguration configuration)
        {
            Configuration = configuration;
        }

        public AgentConfiguration Configuration { get; }
    }

    /// <summary>
    /// One session per process, written to a file as it goes (see <see cref="SessionFile"/>). The first
    /// use raises <see cref="Initializing"/> once, where the program sets product, application and listeners;
    /// the session opens with the first message or StartSession and closes with EndSession.
    /// </summary>
    public static class Log
    {
        private static readonly object sync = new object();
        private static AgentConfiguration configuration;
        private static SessionFile session;
        private static bool ended;

        public static event EventHandler<LogInitializingEventArgs> Initializing;

        internal static AgentConfiguration Configuration
        {
            get
            {
                lock (sync)
                {
                    if (configuration == null)
                    {
                        configuration = new AgentConfiguration();
                        configuration.Publisher.ProductName = configuration.Publisher.ApplicationName =
                            Assembly.GetEntryAssembly()?.GetName().Name ?? "Unknown";
                        Initializing?.Invoke(null, new LogInitializingEventArgs(configuration));
                    }
                    return configuration;
                }
            }
        }

        public static void StartSession(string reason) => Write("Information", "Session", "Session started", reason, null);

        public static void EndSession(string reason)
        {
            lock (sync)
            {
                if (session == null || ended)
                {
                    return;
                }
                Write("Information", "Session", "Session ended", reason, null);
                ended = true;
                session.Info.End = DateTime.Now;
                session.Info.Status = SessionStatus.Normal;
                session.SaveHeader();
            }
        }

        public static void RecordException(Exception exception, string category, bool canContinue) =>
            Write(canContinue ? "Error" : "Critical", category, exception.GetType().Name + ": " + exception.Message, null, exception.ToString());

        public static void Critical(string category, string caption, string description) => Write("Critical", category, caption, description, null);

        public static void Critical(Exception exception, string category, string caption, string description) =>
            Write("Critical", category, caption, description, exception?.ToString());

        public static void Error(string category, string caption, string description) => Write("Error", category, caption, description, null);

        public static void Error(Exception exception, string category, string caption, string description) =>
            Write("Error", category, caption, description, exception?.ToString());

        public static void Warning(string category, string caption, string description) => Write("Warning", category, caption, description, null);

        public static void Warning(Exception exception, string category, string caption, string description) =>
            Write("Warning", category, caption, description, exception?.ToString());

        public static void Information(string category, string caption, string description) => Write("Information", category, caption, description, null);

        public static void Information(Exception exception, string category, string caption, string description) =>
            Write("Information", category, caption, description, exception?.ToString());

        /// <summary>An information message with an XML block of details.</summary>
        public static void InformationDetail(string detailsXml, string category, string caption, string description = null) =>
            Write("Information", category, caption, description, detailsXml);

        private static void Write(string severity, string category, string caption, string description, string details)
        {
            lock (sync)
            {
                if (ended)
                {
                    return;
                }
                if (session == null)
                {
                    AgentConfiguration config = Configuration;
                    session = SessionFile.Create(config.Publisher.ProductName, config.Publisher.ApplicationName);
                    if (config.Listener.EnableConsole)
                    {
                        Console.SetOut(new ConsoleRecorder(Console.Out));
                    }
                }
                session.Write(severity, category, caption, description, details);
            }
        }

        /// <summary>Passes console output on and records each line written as a message.</summary>
        private sealed class ConsoleRecorder : TextWriter
        {
            private readonly TextWriter console;

            public ConsoleRecorder(TextWriter console)
            {
                this.console = console;
            }

            public override Encoding Encoding => console.Encoding;

            public override void Write(char value) => console.Write(value);

            public override void WriteLine(string value)
            {
                console.WriteLine(value);
                Information("Console", value, null);
            }
        }
    }
}
