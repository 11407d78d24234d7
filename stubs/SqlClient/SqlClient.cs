// Stand-in for System.Data.SqlClient (SqlConnection, SqlCommand, SqlDataReader), as SQL Server cannot be had here.
// Written from its caller (Garbedor.Infra.Sensor.Sql's SQL sensor): the same namespace and types with only the members it calls. The work is
// handed to PostgreSQL through Npgsql: the SQL Server connection string is carried over key by key (Data Source
// "host[,port]" -> Host and Port, Initial Catalog -> Database, User ID -> Username, Password, Connect Timeout -> Timeout;
// any other key goes to Npgsql as it is, which refuses one it does not know), and the statement is run as PostgreSQL SQL.
// Failures are Npgsql's exceptions (e.g. PostgresException "28P01: password authentication failed ...").
using System.Collections.Generic;
using System.Data.Common;
using Npgsql;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        private static readonly Dictionary<string, string> Keys = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Data Source"] = "Host", ["Server"] = "Host", ["Address"] = "Host", ["Addr"] = "Host", ["Network Address"] = "Host",
            ["Initial Catalog"] = "Database", ["User ID"] = "Username", ["UID"] = "Username", ["PWD"] = "Password",
            ["Connect Timeout"] = "Timeout", ["Connection Timeout"] = "Timeout",
        };

        internal NpgsqlConnection Connection { get; }

        public SqlConnection(string connectionString)
        {
            Connection = new NpgsqlConnection(ToNpgsql(connectionString));
        }

        public void Open() => Connection.Open();

        public void Close() => Connection.Close();

        public void Dispose() => Connection.Dispose();

        private static string ToNpgsql(string connectionString)
        {
            var source = new DbConnectionStringBuilder { ConnectionString = connectionString };
            var target = new NpgsqlConnectionStringBuilder();
            foreach (string key in source.Keys)
            {
                string value = Convert.ToString(source[key]);
                string name = Keys.TryGetValue(key, out string mapped) ? mapped : key;
                if (name == "Host" && value.Contains(','))
                {
                    target.Port = int.Parse(value[(value.IndexOf(',') + 1)..].Trim());
                    value = value[..value.IndexOf(',')].Trim();
                }
                target[name] = value;
            }
            return target.ConnectionString;
        }
    }

    public sealed class SqlCommand : IDisposable
    {
        private readonly NpgsqlCommand _command;

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            _command = new NpgsqlCommand(cmdText, connection.Connection);
        }

        public SqlDataReader ExecuteReader() => new SqlDataReader(_command.ExecuteReader());

        public void Dispose() => _command.Dispose();
    }

    public sealed class SqlDataReader : IDisposable
    {
        private readonly NpgsqlDataReader _reader;

        internal SqlDataReader(NpgsqlDataReader reader)
        {
            _reader = reader;
        }

        public bool Read() => _reader.Read();

        /// <summary>The named column's value in the current row (DBNull.Value for NULL); IndexOutOfRangeException for an unknown name.</summary>
        public object this[string name] => _reader[name];

        public void Dispose() => _reader.Dispose();
    }
}
