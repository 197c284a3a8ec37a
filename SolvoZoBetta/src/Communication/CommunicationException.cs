/*
 * Wraps a communication failure as a CRException whose title is a fixed localised heading and
 * whose description is the message run through StringManager, followed by localised advice. The
 * constructors that take a message record the current stack when the exception is built, and
 * StackTrace returns that record in place of the base value.
 */
using SolvoZo.Localisation;
using SolvoZo.SMS.Error;
using SolvoZo.Squid.Languages;
using System;

namespace SolvoZo.Betta.Communication
{
    public class CommunicationException : CRException
    {
        const string LOGGER_CATEGORY_ERROR = "Error.CommunicationException";

        string stackTrace = null;

        /// <summary>
        /// No stack is recorded here, so StackTrace falls back to the base value.
        /// </summary>
        public CommunicationException()
        {
        }

        public CommunicationException(string message)
            : base(message)
        {
            stackTrace = Environment.StackTrace;
        }

        public CommunicationException(string message, Exception inner)
            : base(message, inner)
        {
            stackTrace = Environment.StackTrace;
        }

        public override String Title
        {
            get { return Language.CommunicationError; }
        }

        public override String Description
        {
            get { return StringManager.GetString(Message) + "\n" + Language.CommunicationErrorAdvice; }
        }

        public override string StackTrace
        {
            get
            {
                if (stackTrace != null)
                    return stackTrace;
                else
                    return base.StackTrace;
            }
        }
    }
}
