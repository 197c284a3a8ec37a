/*
 * Static entry point for logging that forwards each call to the LoggerBase implementation held in
 * LoggerClass. The logging methods do nothing while LoggerClass is null, so code can log before a
 * logger is configured. Start and Stop have no such check and need LoggerClass assigned first. The
 * expected order is: set LoggerClass, call Start, log, then call Stop.
 */
using System;

namespace SolvoZo.SMS.Error
{
    public static class Logger
    {
        /// <summary>
        /// Holds the chosen implementation, such as a LoupeLogger. Assigning a new one neither
        /// stops the old instance nor starts the new one.
        /// </summary>
        public static LoggerBase LoggerClass { get; set; }

        public static void Start(string productName, string applicationName)
        {
            // Throws NullReferenceException if LoggerClass was never set.
            LoggerClass.Start(productName, applicationName);
        }

        public static void Stop()
        {
            LoggerClass.Stop();
        }


        public static void Exception(Exception ex, string category)
        {
            if (LoggerClass == null)
            {
                return;
            }
            LoggerClass.Exception(ex, category);
        }

        /// <summary>
        /// Each severity has a plain overload and an exception overload. The description defaults
        /// to null and is passed on unchanged.
        /// </summary>
        public static void Critical(string category, string caption, string description = null)
        {
            if (LoggerClass == null)
            {
                return;
            }
            LoggerClass.Critical(category, caption, description);
        }

        public static void Critical(Exception ex, string category, string caption, string description = null)
        {
            if (LoggerClass == null)
            {
                return;
            }
            LoggerClass.Critical(ex, category, caption, description);
        }


        public static void Error(string category, string caption, string description = null)
        {
            if (LoggerClass == null)
            {
                return;
            }
            LoggerClass.Error(category, caption, description);
        }

        public static void Error(Exception ex, string category, string caption, string description = null)
        {
            if (LoggerClass == null)
            {
                return;
            }
            LoggerClass.Error(ex, category, caption, description);
        }

        public static void Warning(string category, string caption, string description = null)
        {
            if (LoggerClass == null)
            {
                return;
            }
            LoggerClass.Warning(category, caption, description);
        }

        public static void Warning(Exception ex, string category, string caption, string description = null)
        {
            if (LoggerClass == null)
            {
                return;
            }
            LoggerClass.Warning(ex, category, caption, description);
        }

        public static void Information(string category, string caption, string description = null)
        {
            if (LoggerClass == null)
            {
                return;
            }
            LoggerClass.Information(category, caption, description);
        }

        public static void Information(Exception ex, string category, string caption, string description = null)
        {
            if (LoggerClass == null)
            {
                return;
            }
            LoggerClass.Information(ex, category, caption, description);
        }
    }
}
