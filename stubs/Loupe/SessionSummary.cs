// Stand-in for the Gibraltar/Loupe logging agent (see README.md): what a packager's predicate sees of a session.
using System;
using Loupe.Extensibility.Data;

namespace Gibraltar.Agent
{
    public sealed class SessionSummary
    {
        // Private on purpose: callers read IsNew from it by reflection.
        private readonly ISessionSummary m_WrappedISessionSummary;

        internal SessionSummary(SessionFile session)
        {
            m_WrappedISessionSummary = session;
        }

        private SessionFile Session => (SessionFile)m_WrappedISessionSummary;

        public SessionStatus Status => Session.Status;

        public DateTime EndDateTime => Session.EndDateTime;

        public int CriticalCount => Session.CriticalCount;
    }
}
