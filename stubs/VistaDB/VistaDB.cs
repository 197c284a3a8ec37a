// Stand-in for the VistaDB embedded database provider (a paid library that no registry serves).
// It has only the members that 004's Database/ calls and hands the work on to Microsoft.Data.Sqlite:
// the database stays one file, "SELECT @@IDENTITY" reads SQLite's last row id, an IDENTITY column
// of a CREATE TABLE is SQLite's own row number, a column is read back with the type its table
// declares, a NaN is kept (as text), and packing the database runs VACUUM. SQLite keeps no
// password, so the Password key is accepted and not used.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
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

        /// <summary>
        /// Only a SqliteException is translated; any other exception passes through unchanged. A
        /// SQLite failure that matches neither case keeps SQLite's own error code as its ErrorId
        /// and in its "Error &lt;code&gt;" text, so codes other than 50 and 54 follow SQLite's
        /// numbering, not VistaDB's.
        /// </summary>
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

        /// <summary>"INT IDENTITY(1,1)": a key column that the database numbers.</summary>
        private static readonly Regex IdentityColumn = new(@"\b(TINYINT|SMALLINT|INT|BIGINT)\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", RegexOptions.IgnoreCase);

        /// <summary>
        /// The SQLite command that runs this one: same text, with @@IDENTITY read as SQLite's last row
        /// id and an IDENTITY column made an INTEGER key, which SQLite numbers from 1.
        /// </summary>
        private SqliteCommand Build()
        {
            var command = connection.Inner.CreateCommand();
            // The text is not parsed as VistaDB SQL; only these two textual rewrites are made, and
            // the IDENTITY seed and step are dropped. For example, "Id INT IDENTITY(100,1) PRIMARY
            // KEY" becomes "Id INTEGER PRIMARY KEY", so the first row gets SQLite's first row id
            // rather than 100.
            command.CommandText = IdentityColumn.Replace(CommandText.Replace("@@IDENTITY", "last_insert_rowid()", StringComparison.OrdinalIgnoreCase), "INTEGER");
            command.CommandTimeout = CommandTimeout;
            command.Transaction = (DbTransaction as VistaDBTransaction)?.Inner;
            // SQLite keeps no NaN ("no level"), so it is stored as the text NaN, which reads back as NaN.
            foreach (DbParameter p in parameters)
                command.Parameters.AddWithValue(p.ParameterName, p.Value is double.NaN or float.NaN ? "NaN" : p.Value ?? DBNull.Value);
            return command;
        }

        public override int ExecuteNonQuery() => VistaDBException.Wrap(() => { using var c = Build(); return c.ExecuteNonQuery(); });

        public override object ExecuteScalar() => VistaDBException.Wrap(() => { using var c = Build(); return c.ExecuteScalar(); });

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => VistaDBException.Wrap(() => new VistaDBDataReader(Build().ExecuteReader(behavior)));

        public override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken) =>
            VistaDBException.WrapAsync(async () => { using var c = Build(); return await c.ExecuteNonQueryAsync(cancellationToken); });

        protected override Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken) =>
            VistaDBException.WrapAsync(async () => (DbDataReader)new VistaDBDataReader(await Build().ExecuteReaderAsync(behavior, cancellationToken)));
    }

    /// <summary>
    /// The rows of a query as VistaDB gives them: each column has the type its table declares
    /// (DATETIME a DateTime, BIT a bool, INT an int, UNIQUEIDENTIFIER a Guid...), where SQLite keeps
    /// only text, integers, reals and blobs; a value that is not text is read as text in its own
    /// ToString form, as DBReader reads one from SQL Server.
    /// </summary>
    public class VistaDBDataReader : DbDataReader
    {
        private readonly SqliteDataReader inner;

        internal VistaDBDataReader(SqliteDataReader inner)
        {
            this.inner = inner;
        }

        /// <summary>
        /// The type comes from the column's declared type name alone, with any size cut off before
        /// the match. For example, "NVARCHAR(50)" becomes NVARCHAR and gives string. A name not in
        /// this list, such as DECIMAL(10,2), falls back to the type SQLite reports for the value it
        /// holds.
        /// </summary>
        public override Type GetFieldType(int ordinal) => inner.GetDataTypeName(ordinal).Split('(')[0].Trim().ToUpperInvariant() switch
        {
            "DATETIME" or "DATE" => typeof(DateTime),
            "BIT" => typeof(bool),
            "TINYINT" => typeof(byte),
            "SMALLINT" or "INT" => typeof(int),
            "BIGINT" or "INTEGER" => typeof(long),
            "REAL" => typeof(float),
            "FLOAT" => typeof(double),
            "UNIQUEIDENTIFIER" => typeof(Guid),
            "IMAGE" or "VARBINARY" => typeof(byte[]),
            "NVARCHAR" or "VARCHAR" or "NCHAR" or "CHAR" or "NTEXT" or "TEXT" => typeof(string),
            _ => inner.GetFieldType(ordinal),
        };

        public override object GetValue(int ordinal)
        {
            if (inner.IsDBNull(ordinal))
                return DBNull.Value;
            Type type = GetFieldType(ordinal);
            if (type == typeof(DateTime)) return inner.GetDateTime(ordinal);
            if (type == typeof(bool)) return inner.GetBoolean(ordinal);
            if (type == typeof(byte)) return inner.GetByte(ordinal);
            if (type == typeof(int)) return inner.GetInt32(ordinal);
            if (type == typeof(long)) return inner.GetInt64(ordinal);
            if (type == typeof(float)) return GetFloat(ordinal);
            if (type == typeof(double)) return GetDouble(ordinal);
            if (type == typeof(Guid)) return inner.GetGuid(ordinal);
            return inner.GetValue(ordinal);
        }

        public override string GetString(int ordinal) => GetFieldType(ordinal) == typeof(string) ? inner.GetString(ordinal) : Convert.ToString(GetValue(ordinal));

        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override int Depth => inner.Depth;
        public override int FieldCount => inner.FieldCount;
        public override bool HasRows => inner.HasRows;
        public override bool IsClosed => inner.IsClosed;
        public override int RecordsAffected => inner.RecordsAffected;
        public override bool GetBoolean(int ordinal) => inner.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => inner.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => inner.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => inner.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => inner.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => inner.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => IsNaN(ordinal) ? double.NaN : inner.GetDouble(ordinal);
        public override float GetFloat(int ordinal) => IsNaN(ordinal) ? float.NaN : inner.GetFloat(ordinal);
        private bool IsNaN(int ordinal) => inner.GetFieldType(ordinal) == typeof(string) && inner.GetString(ordinal) == "NaN";
        public override Guid GetGuid(int ordinal) => inner.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => inner.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => inner.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => inner.GetInt64(ordinal);
        public override string GetName(int ordinal) => inner.GetName(ordinal);
        public override int GetOrdinal(string name) => inner.GetOrdinal(name);
        public override bool IsDBNull(int ordinal) => inner.IsDBNull(ordinal);
        public override bool NextResult() => VistaDBException.Wrap(inner.NextResult);
        public override bool Read() => VistaDBException.Wrap(inner.Read);
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);
        public override void Close() => inner.Close();

        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++)
                values[i] = GetValue(i);
            return count;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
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
                    // Mode is ReadWrite without Create, so a missing file raises an error (wrapped
                    // as a VistaDBException) rather than an empty database being made and packed.
                    // Pooling is off, so disposing the connection releases the file instead of
                    // leaving it open in a pool.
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
