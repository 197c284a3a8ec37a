/*
 * Holds SQL text plus a name-to-value parameter table that DBConnection turns into a provider
 * command. ToString puts the SQL on its own line, followed by each name=value pair.
 */
using System.Text;
using System;
using System.Collections;

namespace SolvoZo.Betta.Database;

[Serializable]
public class DBCommand
{
    private string commandText;

    private Hashtable parameters;

    public DBCommand()
    {
        commandText = "";
        parameters = new Hashtable();
    }
    public DBCommand(string commandText)
        : this()
    {
        CommandText = commandText;
    }
    public string CommandText
    {
        get
        {
            return commandText;
        }
        set
        {
            commandText = value;
        }
    }
    public Hashtable Parameters
    {
        get
        {
            return parameters;
        }
        set
        {
            parameters = value;
        }
    }
    /// <summary>
    /// Hashtable.Add throws ArgumentException on a duplicate key, so a repeated name is ignored and
    /// the first value stays. A null name throws ArgumentNullException, which is a subclass, so it
    /// is swallowed too.
    /// </summary>
    public void AddParameter(string parameterName, object value)
    {
        try
        {
            parameters.Add(parameterName, value);
        }
        catch (ArgumentException)
        {
        }
    }
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine(commandText);
        // Hashtable keys come out in no fixed order, and every pair, including the last, ends with
        // ", ".
        foreach (object o in parameters.Keys)
        {
            sb.Append(o);
            sb.Append('=');
            sb.Append(parameters[o]);
            sb.Append(", ");
        }
        return sb.ToString();
    }
}
