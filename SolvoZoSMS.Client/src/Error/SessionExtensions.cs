/*
 * Predicates over Loupe session summaries, used to choose which sessions to package;
 * FatalErrorDisplay, for instance, uses IsVeryRecent. IsNewAndRecent never selects a running
 * session. It reads a non-public IsNew flag by reflection, and if that read fails it logs a
 * warning and treats the session as new.
 */
using System;
using System.Linq;
using System.Reflection;
using Gibraltar.Agent;
using Loupe.Extensibility.Data;

namespace SolvoZo.SMS.Error
{
    public static class SessionExtensions
    {
        public static bool IsNewAndRecent(this SessionSummary session)
        {
            // This session is still running so we want to keep it.
            if (session.Status == SessionStatus.Running)
                return false;

            bool isNew = true;
            try
            {
                // If the field is missing, GetValue on the resulting null throws. The catch below
                // then keeps isNew true.
                var field = typeof(SessionSummary).GetField("m_WrappedISessionSummary", BindingFlags.Instance | BindingFlags.NonPublic);
                isNew = ((ISessionSummary)field.GetValue(session)).IsNew;
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "SessionExtensions", "Failed to get the IsNew flag from the session.", null);
            }
            if (isNew)
                return session.EndDateTime > DateTime.Now.AddDays(-7);
            return false;
        }

        public static bool IsVeryRecent(this SessionSummary session)
        {
            return session.EndDateTime > DateTime.Now.AddDays(-2);
        }

        public static bool IsCriticalOrCrashed(this SessionSummary session)
        {
            // True for any session with at least one critical message, or whose status is Crashed.
            return session.CriticalCount > 0 || session.Status == SessionStatus.Crashed;
        }
    }
}
