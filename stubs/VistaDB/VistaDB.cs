// Stand-in for the VistaDB embedded database provider (a paid library that no registry serves).
// It has only the members that 004's Database/ calls and hands the work on to Microsoft.Data.Sqlite:
// the database stays one file, "SELECT @@IDENTITY" reads SQLite's last row id, and packing the
// database runs VACUUM. SQLite keeps no password, so the Password key is accepted and not used.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using VistaDB.Diagnostic;

namespace VistaDB.Diagnostic
{
    /// <summary>
    /// A provider failure; its message starts with "Error &lt;code&gt;", which callers test for:
    /// 50 when the file is damaged and needs packing, 54 when it was written by a newer version.
    /// </summary>
    public class VistaDBException : DbException
    {
        public VistaDBException(int errorCode, string message, Exception inner = null)
            : base($"Error {errorCode}: {message}", inner)
        {
            ErrorId = errorCode;
        }

        public int ErrorId { get; }

        internal static Exception From(Exception ex) => ex switch
        {
            SqliteException s when s.SqliteErrorCode == 11 => new VistaDBException(50, s.Message, s),
            SqliteException s when s.Message.Contains("unsupported file format") => new VistaDBException(54, s.Message, s),
            SqliteException s => new VistaDBException(s.SqliteErrorCode, s.Message, s),
            _ => ex,
        };

        internal static T Wrap<T>(Func<T> action)
        {
            try { return action(); }
            catch (SqliteException ex) { throw From(ex); }
        }

        internal static async Task<T> WrapAsync<T>(Func<Task<T>> action)
        {
            try { return await action().ConfigureAwait(false); }
            catch (SqliteException ex) { throw From(ex); }
        }
    }
}

namespace VistaDB.Provider
{
    public class VistaDBConnection : DbConnection
    {
        private string connectionString;

        internal SqliteConnection Inner { get; private set; }

        public VistaDBConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Reads "Data Source" and "Open Mode" (…ReadOnly / …ReadWrite); the pool and password keys
        /// are accepted. A read-write open creates the file when it is missing.
        /// </summary>
        public override string ConnectionString
        {
            get => connectionString;
            set
            {
                var given = new DbConnectionStringBuilder { ConnectionString = value };
                string file = given.TryGetValue("Data Source", out var source) ? source.ToString() : "";
                string mode = given.TryGetValue("Open Mode", out var m) ? m.ToString() : "";
                var sqlite = new SqliteConnectionStringBuilder
                {
                    DataSource = file,
                    Mode = mode.EndsWith("ReadOnly", StringComparison.OrdinalIgnoreCase) ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
                    Pooling = !given.TryGetValue("Pooling", out var p) || !"False".Equals(p.ToString(), StringComparison.OrdinalIgnoreCase),
                };
                Inner?.Dispose();
                Inner = new SqliteConnection(sqlite.ToString());
                connectionString = value;
            }
        }

        public override string Database => Inner.Database;
        public override string DataSource => Inner.DataSource;
        public override string ServerVersion => Inner.ServerVersion;
        public override ConnectionState State => Inner.State;

        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);

        public override void Close() => Inner.Close();

        public override void Open() => VistaDBException.Wrap(() => { Inner.Open(); return 0; });

        public override Task OpenAsync(CancellationToken cancellationToken) =>
            VistaDBException.WrapAsync(async () => { await Inner.OpenAsync(cancellationToken); return 0; });

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
            VistaDBException.Wrap(() => new VistaDBTransaction(this, Inner.BeginTransaction(isolationLevel)));

        protected override DbCommand CreateDbCommand() => new VistaDBCommand(null, this);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }

        public static void ClearAllPools() => SqliteConnection.ClearAllPools();
    }

    public class VistaDBTransaction : DbTransaction
    {
        private readonly VistaDBConnection connection;

        internal SqliteTransaction Inner { get; }

        internal VistaDBTransaction(VistaDBConnection connection, SqliteTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        protected override DbConnection DbConnection => connection;
        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;
        public override void Commit() => VistaDBException.Wrap(() => { Inner.Commit(); return 0; });
        public override void Rollback() => VistaDBException.Wrap(() => { Inner.Rollback(); return 0; });

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public class VistaDBParameter : DbParameter
    {
        private object value;

        public VistaDBParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; } = true;
        public override string ParameterName { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override int Size { get; set; }

        /// <summary>A null value is stored as NULL.</summary>
        public override object Value
        {
            get => value;
            set => this.value = value ?? DBNull.Value;
        }

        public override void ResetDbType() => DbType = DbType.Object;
    }

    public class VistaDBParameterCollection : DbParameterCollection
    {
        private readonly List<DbParameter> items = new();

        public override int Count => items.Count;
        public override object SyncRoot => ((ICollection)items).SyncRoot;

        public override int Add(object value)
        {
            items.Add((DbParameter)value);
            return items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (var v in values)
                Add(v);
        }

        public override void Clear() => items.Clear();
        public override bool Contains(object value) => items.Contains((DbParameter)value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => items.GetEnumerator();
        public override int IndexOf(object value) => items.IndexOf((DbParameter)value);
        public override int IndexOf(string parameterName) => items.FindIndex(p => p.ParameterName == parameterName);
        public override void Insert(int index, object value) => items.Insert(index, (DbParameter)value);
        public override void Remove(object value) => items.Remove((DbParameter)value);
        public override void RemoveAt(int index) => items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => items.RemoveAt(IndexOf(parameterName));
        protected override DbParameter GetParameter(int index) => items[index];
        protected override DbParameter GetParameter(string parameterName) => items[IndexOf(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => items[index] = value;
        protected override void SetParameter(string parameterName, DbParameter value) => items[IndexOf(parameterName)] = value;
    }

    public class VistaDBCommand : DbCommand
    {
        private readonly VistaDBParameterCollection parameters = new();
        private VistaDBConnection connection;

        public VistaDBCommand(string commandText, VistaDBConnection connection)
        {
            CommandText = commandText;
            this.connection = connection;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get => connection;
            set => connection = (VistaDBConnection)value;
        }

        protected override DbParameterCollection DbParameterCollection => parameters;

        protected override DbTransaction DbTransaction { get; set; }

        public override void Cancel()
        {
        }

        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter() => new VistaDBParameter(null, null);

        /// <summary>The SQLite command that runs this one: same text, with @@IDENTITY read as SQLite's last row id.</summary>
        private SqliteCommand Build()
        {
            var command = connection.Inner.CreateCommand();
            command.CommandText = CommandText.Replace("@@IDENTITY", "last_insert_rowid()", StringComparison.OrdinalIgnoreCase);
            command.CommandTimeout = CommandTimeout;
            command.Transaction = (DbTransaction as VistaDBTransaction)?.Inner;
            foreach (DbParameter p in parameters)
                command.Parameters.AddWithValue(p.ParameterName, p.Value ?? DBNull.Value);
            return command;
        }

        public override int ExecuteNonQuery() => VistaDBException.Wrap(() => { using var c = Build(); return c.ExecuteNonQuery(); });

        public override object ExecuteScalar() => VistaDBException.Wrap(() => { using var c = Build(); return c.ExecuteScalar(); });

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => VistaDBException.Wrap(() => Build().ExecuteReader(behavior));

        public override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken) =>
            VistaDBException.WrapAsync(async () => { using var c = Build(); return await c.ExecuteNonQueryAsync(cancellationToken); });

        protected override Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken) =>
            VistaDBException.WrapAsync(async () => (DbDataReader)await Build().ExecuteReaderAsync(behavior, cancellationToken));
    }
}

namespace VistaDB.DDA
{
    /// <summary>What a long operation reports as it goes.</summary>
    public interface IVistaDBOperationCallbackStatus
    {
        string ObjectName { get; }
        string Operation { get; }
        int Progress { get; }
    }

    public delegate void OperationCallback(IVistaDBOperationCallbackStatus status);

    /// <summary>Direct (non-SQL) access to database files.</summary>
    public interface IVistaDBDDA : IDisposable
    {
        void PackDatabase(string fileName, string password, bool backup, OperationCallback callback);
    }

    public static class VistaDBEngine
    {
        public static class Connections
        {
            public static IVistaDBDDA OpenDDA() => new FileAccess();
        }

        private sealed record Status(string ObjectName, string Operation, int Progress) : IVistaDBOperationCallbackStatus;

        private sealed class FileAccess : IVistaDBDDA
        {
            /// <summary>
            /// Rebuilds the file with VACUUM, reporting 0 and 100 percent. The flag the caller passes
            /// has no SQLite counterpart and is not used.
            /// </summary>
            public void PackDatabase(string fileName, string password, bool backup, OperationCallback callback)
            {
                callback?.Invoke(new Status(fileName, "Pack", 0));
                VistaDBException.Wrap(() =>
                {
                    using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = fileName, Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
                    connection.Open();
                    using var command = connection.CreateCommand();
                    command.CommandText = "VACUUM";
                    return command.ExecuteNonQuery();
                });
                callback?.Invoke(new Status(fileName, "Pack", 100));
            }

            public void Dispose()
            {
            }
        }
    }
}
