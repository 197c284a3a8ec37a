/*
 * Wraps database-layer failures. Each instance logs itself under "Error.DBException" as soon as it
 * is constructed and captures the call stack at that point. StackTrace returns that captured
 * stack, so a later rethrow doesn't lose where the exception was created.
 */
using System;
using SolvoZo.SMS.Error;

namespace SolvoZo.Betta.Database;

public class DBException : Exception
{
    private const string LOGGER_CATEGORY_ERROR = "Error.DBException";
    private string stackTrace;

    public override string StackTrace
    {
        get
        {
            if (stackTrace != null)
            {
                return stackTrace;
            }
            return base.StackTrace;
        }
    }

    public DBException(string message)
        : base(message)
    {
        stackTrace = Environment.StackTrace;
        Logger.Exception(this, "Error.DBException");
    }

    public DBException(string message, Exception inner)
        : base(message, inner)
    {
        stackTrace = Environment.StackTrace;
        Logger.Exception(this, "Error.DBException");
    }
}
