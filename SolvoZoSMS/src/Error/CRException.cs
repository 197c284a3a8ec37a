namespace SolvoZo.SMS.Error;

/// <summary>
/// Base of the exceptions that carry a title and a description for the user, shown by the error
/// display in place of the raw message.
/// </summary>
public abstract class CRException : Exception
{
    protected CRException()
    {
    }

    protected CRException(string message)
        : base(message)
    {
    }

    protected CRException(string message, Exception inner)
        : base(message, inner)
    {
    }

    public virtual string Title => GetType().Name;

    public virtual string Description => Message;
}
