/*
 * Exception for instrument failures that logs itself through Logger as soon as it is built with a
 * message and reports the stack from its point of construction.
 */
using SolvoZo.SMS.Error;
using System;

namespace SolvoZo.Betta.Instrument
{
    public class InstrumentException : Exception
    {
        const string LOGGER_CATEGORY_ERROR = "Error.InstrumentException";

        public InstrumentException() : base() { }

        public InstrumentException(string message) : base(message)
        {
            // Capturing the trace here makes StackTrace useful even before the exception is
            // thrown; the parameterless constructor skips both capture and logging.
            stackTrace = Environment.StackTrace;
            Logger.Exception(this, LOGGER_CATEGORY_ERROR);
        }

        public InstrumentException(string message, Exception inner) : base(message, inner)
        {
            stackTrace = Environment.StackTrace;
            Logger.Exception(this, LOGGER_CATEGORY_ERROR);
        }

        string stackTrace;
        public override string StackTrace
        {
            get
            {
                if (stackTrace != null)
                    return stackTrace;

                return base.StackTrace;
            }
        }
    }
}
