/*
 * Timeout exception that, when built with a message, records the call stack at construction and
 * passes itself to Logger.Exception under the Error.BusyException category.
 */
namespace SolvoZo.Betta.Instrument
{
    using System;

    using SolvoZo.SMS.Error;

    public class BusyException : TimeoutException
    {
        // Logger
        private const string LOGGER_CATEGORY_ERROR = "Error.BusyException";
        private string stackTrace;

        /// <summary>
        /// The parameterless form skips both capture and logging, so StackTrace falls back to the
        /// base trace.
        /// </summary>
        public BusyException()
        { }

        public BusyException(string message)
            : base(message)
        {
            // Captured because the base trace is only filled once the exception is thrown; the
            // override prefers this copy.
            this.stackTrace = Environment.StackTrace;
            Logger.Exception((Exception)this, LOGGER_CATEGORY_ERROR);
        }

        public BusyException(string message, Exception inner)
            : base(message, inner)
        {
            this.stackTrace = Environment.StackTrace;
            Logger.Exception((Exception)this, LOGGER_CATEGORY_ERROR);
        }

        public override string StackTrace
        {
            get
            {
                return this.stackTrace ?? base.StackTrace;
            }
        }
    }
}
