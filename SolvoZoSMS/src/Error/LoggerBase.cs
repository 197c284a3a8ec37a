/*
 * Abstract contract that Logger forwards to. It covers a session lifecycle through Start and Stop,
 * exception recording, and four severities from Critical to Information, each with and without an
 * attached exception. Implementations can receive a null description, because Logger's overloads
 * default it to null.
 */
using System;

namespace SolvoZo.SMS.Error
{
    public abstract class LoggerBase
    {
        public abstract void Start(string productName, string applicationName);
        public abstract void Stop();


        public abstract void Exception(Exception ex, string category);

        public abstract void Critical(string category, string caption, string description);
        public abstract void Critical(Exception ex, string category, string caption, string description);

        public abstract void Error(string category, string caption, string description);
        public abstract void Error(Exception ex, string category, string caption, string description);

        public abstract void Warning(string category, string caption, string description);
        public abstract void Warning(Exception ex, string category, string caption, string description);

        public abstract void Information(string category, string caption, string description);
        public abstract void Information(Exception ex, string category, string caption, string description);
    }
}
