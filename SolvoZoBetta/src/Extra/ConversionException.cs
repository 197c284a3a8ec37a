/*
 * An exception for failed conversions that records the call stack at construction and reports that
 * stack from StackTrace.
 */
using System;
using System.Diagnostics;

namespace SolvoZo.Betta.Extra
{
    public class ConversionException : Exception
    {
        private const string LOGGER_CATEGORY_ERROR = "Error.ConversionException";
        private string? stackTrace;

        public ConversionException(string message) : base(message)
        {
            // Captured at construction, so StackTrace has a value even before the exception is
            // thrown.
            stackTrace = Environment.StackTrace;
        }
        public ConversionException(string message, Exception source)
            : base(message, source)
        {
            stackTrace = Environment.StackTrace;
        }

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
