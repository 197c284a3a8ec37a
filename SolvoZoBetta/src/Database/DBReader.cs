/*
 * Wraps a provider command and its data reader. DBConnection.ExecuteReader calls Execute before
 * handing one out; until then the reader is null, and every member except Dispose relies on it.
 * The typed getters even out differences between providers: on SQL Server, integer getters accept
 * Int64 or Decimal columns and turn NULL into 0, and GetBool accepts Int32. Some getters map NULL
 * to a default, while others pass NULL straight to the provider.
 */
using System.IO;
using System.Threading.Tasks;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using System;

namespace SolvoZo.Betta.Database;

public class DBReader : IDisposable
{
    private DbDataReader reader;
    private DbCommand command;

    /// <summary>
    /// Both indexers return DBNull.Value rather than null for a NULL column.
    /// </summary>
    public object this[int index] => reader[index];

    public object this[string name] => reader[name];

    internal DBReader(DbCommand command)
    {
        this.command = command;
    }

    public async Task Execute()
    {
        reader = await command.ExecuteReaderAsync();
    }

    public bool HasRows()
    {
        return reader.HasRows;
    }

    public bool Read()
    {
        return reader.Read();
    }

    public void Close()
    {
        reader.Close();
    }

    /// <summary>
    /// Also handles a reader that never executed, which is how ExecuteReader cleans up after a
    /// failed Execute. The owned command is disposed in every case.
    /// </summary>
    public void Dispose()
    {
        reader?.Close();
        reader?.Dispose();
        command.Dispose();
    }

    public int ColumnCount => reader.FieldCount;

    public bool GetBool(int index)
    {
        // A SQL Server Int32 column is true only when it equals 1, so 2 reads as false.
        if (reader is SqlDataReader && reader.GetFieldType(index).Name == "Int32")
        {
            return reader.GetInt32(index) == 1;
        }
        return reader.GetBoolean(index);
    }

    public byte GetByte(int index)
    {
        return reader.GetByte(index);
    }

    public long GetBytes(int index, long dataOffset, byte[] buffer, int bufferOffset, int length)
    {
        return reader.GetBytes(index, dataOffset, buffer, bufferOffset, length);
    }

    /// <summary>
    /// Returns null for NULL. Otherwise it reads in 1 MiB chunks until GetBytes returns 0: a 2.5
    /// MiB value takes reads of 1 MiB, 1 MiB and 0.5 MiB, then a fourth read returning 0 ends the
    /// loop.
    /// </summary>
    public byte[] GetAllBytes(int index)
    {
        if (reader.IsDBNull(index))
        {
            return null;
        }
        using MemoryStream memory = new MemoryStream();
        byte[] buffer = new byte[1048576];
        int read = 0;
        long offset = 0L;
        do
        {
            read = (int)GetBytes(index, offset, buffer, 0, buffer.Length);
            if (read == 0)
            {
                break;
            }
            memory.Write(buffer, 0, read);
            offset += read;
        }
        while (read > 0);
        return memory.ToArray();
    }

    public char GetChar(int index)
    {
        return reader.GetChar(index);
    }

    public DateTime GetDateTime(int index)
    {
        if (reader.IsDBNull(index))
        {
            return default(DateTime);
        }
        return reader.GetDateTime(index);
    }

    public double GetDouble(int index)
    {
        if (reader.IsDBNull(index))
        {
            return 0.0;
        }
        return reader.GetDouble(index);
    }

    public decimal GetDecimal(int index)
    {
        return reader.GetDecimal(index);
    }

    /// <summary>
    /// Reads the column as double and narrows it to float; unlike GetFloatNullable, it does not
    /// check for NULL.
    /// </summary>
    public float GetFloat(int index)
    {
        return (float)reader.GetDouble(index);
    }

    public float? GetFloatNullable(int index)
    {
        if (reader.IsDBNull(index))
        {
            return null;
        }
        return (float)reader.GetDouble(index);
    }

    /// <summary>
    /// On SQL Server, NULL returns 0, and Int64 or Decimal columns are cast, so a Decimal 3.7
    /// becomes 3. With VistaDB the call goes straight to GetInt32 without a NULL check.
    /// </summary>
    public int GetInt(int index)
    {
        if (reader is SqlDataReader)
        {
            if (reader.IsDBNull(index))
            {
                return 0;
            }
            string typeName = reader.GetFieldType(index).Name;
            if (typeName == "Int64")
            {
                return (int)reader.GetInt64(index);
            }
            if (typeName == "Decimal")
            {
                return (int)reader.GetDecimal(index);
            }
        }
        return reader.GetInt32(index);
    }

    /// <summary>
    /// Mirrors GetInt: on SQL Server NULL gives 0, Int32 widens and Decimal is cast to long. With
    /// VistaDB the call goes straight to GetInt64.
    /// </summary>
    public long GetLong(int index)
    {
        if (reader is SqlDataReader)
        {
            if (reader.IsDBNull(index))
            {
                return 0L;
            }
            string typeName = reader.GetFieldType(index).Name;
            if (typeName == "Int32")
            {
                return reader.GetInt32(index);
            }
            if (typeName == "Decimal")
            {
                return (long)reader.GetDecimal(index);
            }
        }
        return reader.GetInt64(index);
    }

    public Guid GetGuid(int index)
    {
        return reader.GetGuid(index);
    }

    /// <summary>
    /// NULL returns null. On SQL Server a non-string column is converted with ToString, so an int
    /// 42 becomes "42".
    /// </summary>
    public string GetString(int index)
    {
        if (reader.IsDBNull(index))
        {
            return null;
        }
        if (reader is SqlDataReader && reader.GetFieldType(index).Name != "String")
        {
            return reader.GetValue(index).ToString();
        }
        return reader.GetString(index);
    }

    public bool IsNull(int index)
    {
        return reader.IsDBNull(index);
    }

    public string GetName(int index)
    {
        return reader.GetName(index);
    }

    /// <summary>
    /// Returns the column's CLR type; ExportSQL compares its Name against "String" and "Byte[]".
    /// </summary>
    public Type GetType(int index)
    {
        return reader.GetFieldType(index);
    }
}
