// Stand-in for the Gibraltar/Loupe logging agent (see README.md): the settings that a
// Log.Initializing handler sets. Only the members that the callers set are here.
namespace Loupe.Agent
{
    public sealed class AgentConfiguration
    {
        public ListenerConfiguration Listener { get; } = new ListenerConfiguration();
        public PerformanceConfiguration Performance { get; } = new PerformanceConfiguration();
        public PackagerConfiguration Packager { get; } = new PackagerConfiguration();
        public PublisherConfiguration Publisher { get; } = new PublisherConfiguration();
    }

    /// <summary>What the agent records besides the messages; with EnableConsole, console output is recorded too.</summary>
    public sealed class ListenerConfiguration
    {
        public bool EnableAssemblyEvents { get; set; }
        public bool EnableAssemblyLoadFailureEvents { get; set; }
        public bool EnableConsole { get; set; }
        public bool EnableNetworkEvents { get; set; }
        public bool EnableGCEvents { get; set; }
    }

    public sealed class PerformanceConfiguration
    {
        public bool Enabled { get; set; } = true;
    }

    /// <summary>Where packages may go; this stand-in only writes files.</summary>
    public sealed class PackagerConfiguration
    {
        public bool AllowFile { get; set; } = true;
        public bool AllowRemovableMedia { get; set; }
        public bool AllowEmail { get; set; }
        public bool AllowServer { get; set; }
    }

    /// <summary>The product and application a session is filed under.</summary>
    public sealed class PublisherConfiguration
    {
        public string ProductName { get; set; }
        public string ApplicationName { get; set; }
    }
}

namespace Loupe.Extensibility.Data
{
    public enum SessionStatus
    {
        Unknown,
        Running,
        Normal,
        Crashed
    }

    public interface ISessionSummary
    {
        /// <summary>True until a packager has sent the session with markAsRead.</summary>
        bool IsNew { get; }
    }
}
