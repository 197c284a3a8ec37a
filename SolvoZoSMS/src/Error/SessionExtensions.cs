/*
 * Extension methods that test Loupe session summaries for age, novelty and severity.
 */
using System;
using System.Reflection;

namespace SolvoZo.SMS.Error
{
    public static class SessionExtensions
    {
        /// <summary>
        /// A running session never counts. The IsNew flag is read by reflection from a private
        /// field of the wrapped summary. If that read fails, a warning is logged and the session is
        /// treated as new. Example: a new session that ended five days ago returns true, and one
        /// that ended eight days ago returns false.
        /// </summary>
        public static bool IsNewAndRecent(this Gibraltar.Agent.SessionSummary session)
        {
            if (session.Status == Loupe.Extensibility.Data.SessionStatus.Running)
            {
                return false;
            }

            bool isNew = true;
            try
            {
                isNew = ((Loupe.Extensibility.Data.ISessionSummary)typeof(Gibraltar.Agent.SessionSummary)
                    .GetField("m_WrappedISessionSummary", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(session)).IsNew;
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, nameof(SessionExtensions), "Failed to get the IsNew flag from the session.");
            }

            if (isNew)
            {
                return session.EndDateTime > DateTime.Now.AddDays(-7);
            }
            return false;
        }

        public static bool IsVeryRecent(this Gibraltar.Agent.SessionSummary session)
        {
            return session.EndDateTime > DateTime.Now.AddDays(-2);
        }

        public static bool IsCriticalOrCrashed(this Gibraltar.Agent.SessionSummary session)
        {
            return session.CriticalCount > 0 || session.Status == Loupe.Extensibility.Data.SessionStatus.Crashed;
        }
    }
}
