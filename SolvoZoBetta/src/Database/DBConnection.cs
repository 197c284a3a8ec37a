/*
 * Wraps either a VistaDB file connection or a SQL Server connection behind one API; the
 * constructor used decides which. Callers Open the connection, then run Execute, ExecuteReader or
 * ExecuteAll. These pass through BuildCommand, which turns a DBCommand and an optional
 * DBTransaction into a provider command. Close and Dispose end the connection. Provider exceptions
 * are rethrown as DBException, except in Close and Dispose, which log them. GetInfo and
 * ExecuteScript open and close the connection themselves. Pack compacts the database file on a
 * separate thread and reports through events. ExportSQL writes a table's rows as INSERT
 * statements.
 */
using System;
using System.Data.Common;
using SolvoZo.SMS.Error;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using VistaDB.Provider;
using VistaDB.DDA;
using VistaDB.Diagnostic;
using Microsoft.Data.SqlClient;
using System.Text;

namespace SolvoZo.Betta.Database;

public class DBConnection : IDisposable
{
    /// <summary>
    /// Holds the file path for VistaDB or the database name for SQL Server. Setting it does not
    /// rebuild the live connection; it only affects later Copy, IsNetwork and Pack calls.
    /// </summary>
    public string DatabaseFile { get { return database; } set { database = value; } }

    private const string LOGGER_CATEGORY_ERROR = "Error.DBConnection";

    /// <summary>
    /// Either a VistaDBConnection or a SqlConnection, assigned only by the constructors.
    /// BuildCommand, Copy and IsServerBased branch on its runtime type.
    /// </summary>
    private DbConnection connection;
    /// <summary>
    /// These four fields are kept so Copy can build an equivalent connection; server and username
    /// are only set by the SQL Server constructor.
    /// </summary>
    private string database;
    private string password;
    private string server;
    private string username;

    public DBConnection(string database, string password, bool readOnly)
    {
        this.database = database;
        this.password = password;
        try
        {
            // Open mode joins the locality with the access mode: a path on a fixed or removable
            // drive opened read-only gives "SingleProcessReadOnly", while a path IsLocalFile
            // rejects, opened writable, gives "MultiProcessReadWrite".
            bool isLocal = IsLocalFile(database);
            string connectionString = $"Data Source=\"{database}\"; Open Mode={((isLocal ? "SingleProcess" : "MultiProcess") + (readOnly ? "ReadOnly" : "ReadWrite"))};";
            // The password clause is added only when it is non-null; the two-argument constructor
            // passes null, so no clause is written.
            if (password != null)
            {
                connectionString += " Password=\"" + password + "\";";
            }
            connectionString += " Min Pool Size=5; Max Pool Size=50; Pooling=True;";
            connection = new VistaDBConnection(connectionString);
        }
        catch (VistaDBException ex)
        {
            throw new DBException("Error occured when creating database connection", ex);
        }
        catch (Exception ex)
        {
            throw new DBException("Error occured when creating database connection", ex);
        }
    }

    /// <summary>
    /// Convenience form with no password, read-write by default.
    /// </summary>
    public DBConnection(string databaseFile, bool readOnly = false)
        : this(databaseFile, (string)null, readOnly)
    {
    }

    /// <summary>
    /// Only the exact, case-sensitive type "MSSQL" is accepted; any other value throws DBException.
    /// </summary>
    public DBConnection(string type, string database, string server, string username, string password)
    {
        this.database = database;
        this.password = password;
        this.server = server;
        this.username = username;
        try
        {
            if (type == "MSSQL")
            {
                string connectionString = $"Server={server}; Database={database};";
                // Integrated Security is used only when both username and password are null or
                // empty. If just one is supplied, both are still written as User ID and Password.
                connectionString += ((string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password))
                    ? " Integrated Security=True;"
                    : $" User ID={username}; Password={password};");
                connectionString += " MultipleActiveResultSets=True; Encrypt=True; TrustServerCertificate=False; Connection Timeout=60; ConnectRetryCount=3; ConnectRetryInterval=5; Min Pool Size=5; Pooling=True;";
                SqlConnection sqlConn = new SqlConnection(connectionString);

                // SqlClient's exponential retry provider: up to 3 tries, starting from a 3-second
                // delta and capped at 20 seconds between attempts.
                SqlRetryLogicOption opts = new SqlRetryLogicOption()
                {
                    NumberOfTries = 3,
                    DeltaTime = TimeSpan.FromSeconds(3),
                    MaxTimeInterval = TimeSpan.FromSeconds(20),
                };
                sqlConn.RetryLogicProvider = SqlConfigurableRetryFactory.CreateExponentialRetryProvider(opts);
                connection = sqlConn;
            }
            else
            {
                // This DBException is neither a DbException nor a FileNotFoundException, so it
                // leaves the constructor as is. Other failures, such as an ArgumentException from
                // the connection string, also propagate without wrapping.
                throw new DBException("Database connection type not supported");
            }
        }
        catch (DbException ex)
        {
            throw new DBException("Error occured when creating database connection", ex);
        }
        catch (FileNotFoundException ex)
        {
            throw new DBException("Database connection not supported", ex);
        }
    }

    /// <summary>
    /// Produces a new, unopened connection with the same settings, read-write by default.
    /// </summary>
    public DBConnection Copy()
    {
        return Copy(false);
    }

    public DBConnection Copy(bool readOnly)
    {
        // For SQL Server the readOnly flag has no effect; the stored server, credentials and
        // database are reused.
        if (connection is SqlConnection)
        {
            return new DBConnection("MSSQL", database, server, username, password);
        }
        return new DBConnection(database, password, readOnly);
    }

    /// <summary>
    /// The connection must be closed beforehand; opening an already open connection fails and comes
    /// back as DBException. Two VistaDB message codes are mapped to the short messages "PACK" and
    /// "NEWER", so callers can tell those cases apart by Message.
    /// </summary>
    public async Task Open()
    {
        try
        {
            await connection.OpenAsync();
        }
        catch (VistaDBException ex)
        {
            if (ex.Message.Contains("Error 50"))
            {
                throw new DBException("PACK", ex);
            }
            if (ex.Message.Contains("Error 54"))
            {
                throw new DBException("NEWER", ex);
            }
            throw new DBException("Error occured when opening database", ex);
        }
        catch (DbException ex)
        {
            throw new DBException("Error occured when opening database", ex);
        }
        catch (Exception ex)
        {
            throw new DBException("Error occured when opening database", ex);
        }
    }

    /// <summary>
    /// Never throws. Provider failures are logged under the error category and swallowed, which
    /// lets it run in finally blocks and in Dispose.
    /// </summary>
    public void Close()
    {
        try
        {
            connection.Close();
            return;
        }
        catch (VistaDBException ex)
        {
            Logger.Error(ex, "Error.DBConnection", "Error occured when closing database", null);
            return;
        }
        catch (DbException ex)
        {
            Logger.Error(ex, "Error.DBConnection", "Error occured when closing database", null);
            return;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error.DBConnection", "Error occured when closing database", null);
        }
    }

    /// <summary>
    /// Closes first, then disposes the provider connection; errors in either step are logged, not
    /// thrown.
    /// </summary>
    public void Dispose()
    {
        Close();
        try
        {
            connection.Dispose();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error.DBConnection", "Error occured when disposing database", null);
        }
    }

    /// <summary>
    /// Clears the pools of both providers in turn; if the first call throws, the second is skipped
    /// and the error is only logged.
    /// </summary>
    public static void ClearAllPools()
    {
        try
        {
            VistaDBConnection.ClearAllPools();
            SqlConnection.ClearAllPools();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error.DBConnection", "Error occurred when clearing connection pools", null);
        }
    }

    public bool IsOpen
    {
        get
        {
            // Only the Open state counts, so states such as Connecting or Broken report false.
            return connection.State == System.Data.ConnectionState.Open;
        }
    }

    public bool IsNetwork
    {
        get
        {
            // True only for a file-based connection whose path IsLocalFile rejects; a SQL Server
            // connection never counts as network.
            return !IsLocalFile(database) && !IsServerBased;
        }
    }

    public bool IsServerBased
    {
        get
        {
            return connection is SqlConnection;
        }
    }

    /// <summary>
    /// Needs an open connection; the provider's failure on a closed one is wrapped as DBException
    /// like any other error.
    /// </summary>
    public DBTransaction BeginTransaction()
    {
        try
        {
            return new DBTransaction(connection.BeginTransaction());
        }
        catch (VistaDBException ex)
        {
            throw new DBException("Error beginning Transaction", ex);
        }
        catch (DbException ex)
        {
            throw new DBException("Error beginning Transaction", ex);
        }
        catch (Exception ex)
        {
            throw new DBException("Error beginning Transaction", ex);
        }
    }

    /// <summary>
    /// The returned DBReader owns the provider command, so disposing the reader disposes the
    /// command too. The caller must dispose it. If execution fails, the reader, and with it the
    /// command, is disposed before the error is rethrown. The connection must already be open.
    /// </summary>
    public async Task<DBReader> ExecuteReader(DBCommand command, DBTransaction transaction)
    {
        try
        {
            DBReader reader = new DBReader(BuildCommand(command, transaction));
            try
            {
                await reader.Execute();
            }
            catch
            {
                reader.Dispose();
                throw;
            }
            return reader;
        }
        catch (NullReferenceException nullRef)
        {
            throw new DBException("Error occurred when executing query", nullRef);
        }
        catch (VistaDBException ex)
        {
            throw new DBException("Error occured when executing query", ex);
        }
        catch (DbException ex)
        {
            throw new DBException("Error occured when executing query", ex);
        }
        catch (Exception ex)
        {
            throw new DBException("Error occured when executing query", ex);
        }
    }

    public Task<DBReader> ExecuteReader(DBCommand command)
    {
        return ExecuteReader(command, (DBTransaction)null);
    }

    /// <summary>
    /// Returns the affected-row count from ExecuteNonQueryAsync. The command is disposed in
    /// finally, and errors from disposal are swallowed so they cannot replace the result or the
    /// DBException already in flight.
    /// </summary>
    public async Task<int> Execute(DBCommand command, DBTransaction transaction = null)
    {
        DbCommand cmd = null;
        try
        {
            cmd = BuildCommand(command, transaction);
            // ConfigureAwait(false) lets the rest of this method continue on any thread rather
            // than the caller's context.
            return await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        catch (VistaDBException ex)
        {
            throw new DBException("Error occured when executing query", ex);
        }
        catch (DbException ex)
        {
            throw new DBException("Error occured when executing query", ex);
        }
        catch (Exception ex)
        {
            throw new DBException("Error occured when executing query", ex);
        }
        finally
        {
            try
            {
                cmd?.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// With useTransaction, every command runs in one transaction. Because the inner ExecuteAll
    /// keeps going after a failed command, a DBException rolls back statements that succeeded as
    /// well. The success flag stops the finally block from committing after that rollback. A
    /// failing Commit surfaces as DBException.
    /// </summary>
    public async Task<int[]> ExecuteAll(DBCommand[] commands, bool useTransaction)
    {
        DBTransaction transaction = null;
        bool success = true;
        if (useTransaction)
        {
            transaction = BeginTransaction();
        }
        try
        {
            return await ExecuteAll(commands, transaction);
        }
        catch (DBException)
        {
            if (useTransaction && transaction != null)
            {
                transaction.Rollback();
            }
            success = false;
            throw;
        }
        finally
        {
            if (useTransaction && transaction != null && success)
            {
                transaction.Commit();
            }
        }
    }

    /// <summary>
    /// Runs every command even after failures. Each failed slot in res stays 0, and once the loop
    /// ends the last DBException is rethrown, so earlier failures and all counts are lost to the
    /// caller. Example: with three commands where the second fails, the first and third still run,
    /// then the second's exception is thrown. Its creation stack survives the rethrow because
    /// DBException reports its own captured trace.
    /// </summary>
    public async Task<int[]> ExecuteAll(DBCommand[] commands, DBTransaction transaction)
    {
        int[] res = new int[commands.Length];
        Exception lastException = null;
        int i = 0;
        while (i < commands.Length)
        {
            try
            {
                res[i] = await Execute(commands[i], transaction);
            }
            catch (DBException e)
            {
                lastException = e;
            }
            i++;
        }
        if (lastException != null)
        {
            throw lastException;
        }
        return res;
    }

    /// <summary>
    /// Without a transaction, each command runs independently and a failure does not undo the
    /// others.
    /// </summary>
    public Task<int[]> ExecuteAll(DBCommand[] commands)
    {
        return ExecuteAll(commands, false);
    }

    /// <summary>
    /// Chooses the provider by the connection's runtime type and copies each parameter entry under
    /// its key name. Keys must be strings, because the foreach casts them. The transaction is
    /// attached with "as", so a transaction from the other provider becomes null.
    /// </summary>
    private DbCommand BuildCommand(DBCommand command, DBTransaction transaction)
    {
        if (connection is VistaDBConnection)
        {
            VistaDBCommand vistaDBCommand = new VistaDBCommand(command.CommandText, connection as VistaDBConnection);
            foreach (string parameterName in command.Parameters.Keys)
            {
                VistaDBParameter parameter = new VistaDBParameter(parameterName, command.Parameters[parameterName]);
                vistaDBCommand.Parameters.Add(parameter);
            }
            if (transaction != null)
            {
                vistaDBCommand.Transaction = transaction.Transaction as VistaDBTransaction;
            }
            return vistaDBCommand;
        }
        if (connection is SqlConnection)
        {
            SqlCommand sqlCommand = new SqlCommand(command.CommandText, connection as SqlConnection);
            foreach (string parameterName2 in command.Parameters.Keys)
            {
                SqlParameter parameter2 = new SqlParameter(parameterName2, command.Parameters[parameterName2]);
                // On SQL Server, a value that is a byte array, or any parameter whose name
                // contains "Picture", is typed as Image. Such a parameter must hold a byte array
                // or null. Both null and a zero-length array become DBNull: for example,
                // "@Picture" holding new byte[0] is sent as NULL.
                if (parameter2.Value is byte[] || parameter2.ParameterName.Contains("Picture"))
                {
                    parameter2.SqlDbType = System.Data.SqlDbType.Image;
                    if (parameter2.Value == null || ((byte[])parameter2.Value).Length == 0)
                    {
                        parameter2.Value = DBNull.Value;
                    }
                }
                else if (parameter2.Value == null)
                {
                    // SqlClient treats a null Value as a missing parameter, so null is sent as
                    // DBNull to mean SQL NULL.
                    parameter2.Value = DBNull.Value;
                }
                sqlCommand.Parameters.Add(parameter2);
            }
            if (transaction != null)
            {
                sqlCommand.Transaction = transaction.Transaction as SqlTransaction;
            }
            return sqlCommand;
        }
        throw new DBException("connection is not valid");
    }

    /// <summary>
    /// Expects a closed connection, because Open is called here. The whole string runs as one
    /// parameterless command, and the connection is closed in finally whether it succeeds or fails.
    /// </summary>
    public async Task ExecuteScript(string sql)
    {
        try
        {
            await Open();
            DBCommand command = new DBCommand(sql);
            await Execute(command);
        }
        finally
        {
            Close();
        }
    }

    public async Task<int> GetLastIdentifier(DBTransaction transaction = null)
    {
        DBCommand command = new DBCommand("SELECT @@IDENTITY");
        using (DBReader reader = await ExecuteReader(command, transaction))
        {
            reader.Read();
            return reader.GetInt(0);
        }
    }

    /// <summary>
    /// Same query as GetLastIdentifier, read through GetLong, which converts a SQL Server Decimal
    /// result to long.
    /// </summary>
    public async Task<long> GetLastIdentifierLong(DBTransaction transaction = null)
    {
        DBCommand command = new DBCommand("SELECT @@IDENTITY");
        using (DBReader reader = await ExecuteReader(command, transaction))
        {
            reader.Read();
            return reader.GetLong(0);
        }
    }

    public Task<string> GetVersion()
    {
        return GetInfo("Version");
    }

    public Task<string> GetId()
    {
        return GetInfo("ID");
    }

    /// <summary>
    /// Opens, reads the Info row with the given Name, then closes. The result is that row's Value,
    /// null when the column is NULL, or "" when no row matches or any DBException occurs. If the
    /// connection was already open, Open fails, the error is swallowed, "" is returned and finally
    /// still closes the connection.
    /// </summary>
    public async Task<string> GetInfo(string name)
    {
        try
        {
            await Open();
            DBCommand command = new DBCommand("SELECT Value FROM Info WHERE Name = @Name");
            command.AddParameter("@Name", name);
            using DBReader reader = await ExecuteReader(command);
            if (reader.Read())
            {
                return reader.GetString(0);
            }
        }
        catch (DBException)
        {
        }
        finally
        {
            Close();
        }
        return "";
    }

    /// <summary>
    /// PackStatus, PackComplete and PackError are raised on the packing thread, not on the thread
    /// that called Pack.
    /// </summary>
    public event EventHandler<PackStatusEventArgs> PackStatus;

    public event EventHandler PackComplete;

    public event EventHandler<UnhandledExceptionEventArgs> PackError;

    /// <summary>
    /// Starts a new thread that opens a VistaDB direct data access connection and packs the file
    /// named by database using the stored password. It reports progress through PackStatus, then
    /// raises either PackComplete or PackError. Exceptions are logged and turned into PackError,
    /// never rethrown. The thread is returned so the caller can Join it; Thread defaults to
    /// foreground, so it keeps the process alive until packing ends.
    /// </summary>
    public Thread Pack()
    {
        Thread thread = new Thread(delegate ()
        {
            try
            {
                using (IVistaDBDDA ddaConnection = VistaDBEngine.Connections.OpenDDA())
                {
                    ddaConnection.PackDatabase(database, password, true, InvokePackStatus);
                }
                this.PackComplete?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Database", "Failed to pack database", null);
                this.PackError?.Invoke(this, new UnhandledExceptionEventArgs(ex, isTerminating: false));
            }
        });
        thread.Name = "Database Packing Thread";
        thread.Start();
        return thread;
    }

    private void InvokePackStatus(IVistaDBOperationCallbackStatus hookInfo)
    {
        // Status text is the object name and the operation joined by " - "; Progress is passed
        // through unchanged.
        this.PackStatus?.Invoke(this, new PackStatusEventArgs(hookInfo.ObjectName + " - " + hookInfo.Operation, hookInfo.Progress));
    }

    public delegate void PackStatusCallback(object sender, PackStatusEventArgs e);

    /// <summary>
    /// Values are set only through the constructor.
    /// </summary>
    public class PackStatusEventArgs : EventArgs
    {
        public string Status { get; private set; }

        public int Progress { get; private set; }

        public PackStatusEventArgs(string status, int progress)
        {
            Status = status;
            Progress = progress;
        }
    }

    public delegate void PackCompleteCallback(object sender, EventArgs e);

    public delegate void PackErrorCallback(object sender, UnhandledExceptionEventArgs e);

    /// <summary>
    /// Opens the given connection and selects every row of the table; the table name is
    /// concatenated unquoted. Each row becomes one INSERT line in a UTF-8 file that replaces any
    /// existing content. The "ID" column is left out of both lists. Example: columns ID, Name, Data
    /// with the row (7, "it's", {0x01, 0x02}) become INSERT INTO T ([Name],[Data]) VALUES
    /// ('it''s',0x0102);.
    /// </summary>
    public static async Task ExportSQL(string tablename, DBConnection connection, string fileName)
    {
        await connection.Open();
        using (DBReader reader = await connection.ExecuteReader(new DBCommand("SELECT * FROM " + tablename)))
        {
            using (StreamWriter writer = new StreamWriter(fileName, append: false, Encoding.UTF8))
            {
                // With no "ID" column, identCol stays -1 and every column is written to both the
                // column list and VALUES.
                int identCol = -1;
                while (reader.Read())
                {
                    StringBuilder insert = new StringBuilder();
                    insert.Append("INSERT INTO ");
                    insert.Append(tablename);
                    insert.Append(" (");
                    for (int i = 0; i < reader.ColumnCount; i++)
                    {
                        if (reader.GetName(i) == "ID")
                        {
                            identCol = i;
                            continue;
                        }
                        insert.Append("[");
                        insert.Append(reader.GetName(i));
                        insert.Append("],");
                    }
                    // Drops the comma after the last column name; the same is done after the last
                    // value.
                    insert.Length--;
                    insert.Append(") VALUES (");
                    for (int j = 0; j < reader.ColumnCount; j++)
                    {
                        if (j == identCol)
                        {
                            continue;
                        }
                        object value = reader[j];
                        // A null in a byte-array column is replaced by an empty array, which is
                        // then written as a bare 0x.
                        if (value == null && reader.GetType(j).Name == "Byte[]")
                        {
                            value = Array.Empty<byte>();
                        }
                        if (reader.GetType(j).Name == "String")
                        {
                            insert.Append("'");
                            // Single quotes are doubled so the text stays one SQL string literal.
                            insert.Append(value?.ToString().Replace("'", "''"));
                            insert.Append("'");
                        }
                        else if (value is byte[] bytes)
                        {
                            // Convert.ToHexString yields uppercase hex with no separators, so
                            // {0x0A, 0xFF} is written as 0x0AFF.
                            insert.Append("0x").Append(Convert.ToHexString(bytes));
                        }
                        else
                        {
                            // Other values go through StringBuilder.Append(object), which uses the
                            // value's ToString under the current culture.
                            insert.Append(value);
                        }
                        insert.Append(",");
                    }
                    insert.Length--;
                    insert.Append(");");
                    writer.WriteLine(insert.ToString());
                }
                connection.Close();
            }
        }
    }

    /// <summary>
    /// True only when the path's root is a fixed or removable drive. A null path gives a null root,
    /// and DriveInfo then throws ArgumentNullException; as a subclass of ArgumentException it is
    /// caught here and gives false.
    /// </summary>
    internal static bool IsLocalFile(string file)
    {
        try
        {
            DriveInfo info = new DriveInfo(Path.GetPathRoot(file));
            if (info == null)
            {
                return false;
            }
            return info.DriveType == DriveType.Fixed || info.DriveType == DriveType.Removable;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public static void RegisterLoupeLogger()
    {
    }
}
