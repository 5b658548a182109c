// Stands in for Mono.Data.Sqlite (the Mono ADO.NET provider for SQLite, not served for .NET 10):
// connection, command, reader and parameters with positional '?' binding, handing on to SQLitePCLRaw.
using System;
using System.Collections.Generic;
using SQLitePCL;

namespace Mono.Data.Sqlite
{
    /// <summary>
    /// Unlike Mono.Data.Sqlite, whose connection is an ADO.NET DbConnection, this class derives
    /// from nothing and offers only Open, Close and Dispose.
    /// </summary>
    public class SqliteConnection : IDisposable
    {
        static SqliteConnection()
        {
            Batteries_V2.Init();
        }

        private readonly string path;
        internal sqlite3 Handle { get; private set; }

        /// <summary>Takes "Data Source=FILE" (other keys are ignored) or a bare file path.</summary>
        public SqliteConnection(string connectionString)
        {
            path = connectionString;
            foreach (var part in connectionString.Split(';'))
            {
                var kv = part.Split('=', 2);
                if (kv.Length == 2 && kv[0].Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                    path = kv[1].Trim();
            }
        }

        public void Open()
        {
            if (Handle != null) return;
            int rc = raw.sqlite3_open_v2(path, out var db, raw.SQLITE_OPEN_READWRITE | raw.SQLITE_OPEN_CREATE, null);
            if (rc != raw.SQLITE_OK)
            {
                string msg = db == null ? "rc " + rc : raw.sqlite3_errmsg(db).utf8_to_string();
                db?.Dispose();
                throw new InvalidOperationException($"Cannot open '{path}': {msg}");
            }
            raw.sqlite3_busy_timeout(db, 30000);
            Handle = db;
        }

        public void Close()
        {
            Handle?.Dispose();
            Handle = null;
        }

        public void Dispose() => Close();

        /// <summary>
        /// Failures come as InvalidOperationException here, while Mono.Data.Sqlite throws its own
        /// SqliteException.
        /// </summary>
        internal Exception Error(int rc) =>
            new InvalidOperationException($"SQLite error {rc}: {raw.sqlite3_errmsg(Handle).utf8_to_string()}");
    }

    public class SqliteParameter
    {
        public object Value { get; set; }
    }

    public class SqliteParameterCollection
    {
        internal readonly List<SqliteParameter> items = new List<SqliteParameter>();

        public void Add(SqliteParameter p) => items.Add(p);
    }

    public class SqliteCommand : IDisposable
    {
        private readonly SqliteConnection connection;
        private SqliteDataReader reader;
        public string CommandText { get; set; }
        public SqliteParameterCollection Parameters { get; } = new SqliteParameterCollection();

        public SqliteCommand(string commandText, SqliteConnection connection)
        {
            CommandText = commandText;
            this.connection = connection;
        }

        /// <summary>Prepares the statement and binds the parameters in order to its '?' placeholders.</summary>
        public SqliteDataReader ExecuteReader()
        {
            var db = connection?.Handle ?? throw new InvalidOperationException("Connection is not open");
            // Only the first statement of CommandText is prepared and the rest is ignored, whereas
            // Mono.Data.Sqlite runs each statement of the text in turn.
            int rc = raw.sqlite3_prepare_v2(db, CommandText, out var stmt);
            if (rc != raw.SQLITE_OK) throw connection.Error(rc);
            // Parameters bind by position alone, as a parameter has no name here; Mono.Data.Sqlite
            // also binds named parameters.
            for (int i = 0; i < Parameters.items.Count; i++)
            {
                rc = Bind(stmt, i + 1, Parameters.items[i].Value);
                if (rc != raw.SQLITE_OK)
                {
                    stmt.Dispose();
                    throw connection.Error(rc);
                }
            }
            reader = new SqliteDataReader(connection, stmt);
            return reader;
        }

        private static int Bind(sqlite3_stmt stmt, int i, object v)
        {
            switch (v)
            {
                case null:
                case DBNull _:
                    return raw.sqlite3_bind_null(stmt, i);
                case string s:
                    return raw.sqlite3_bind_text(stmt, i, s);
                case bool b:
                    return raw.sqlite3_bind_int64(stmt, i, b ? 1 : 0);
                case byte[] bytes:
                    return raw.sqlite3_bind_blob(stmt, i, bytes);
                case float _:
                case double _:
                case decimal _:
                    return raw.sqlite3_bind_double(stmt, i, Convert.ToDouble(v));
                case Enum _:
                case IConvertible _ when v is not DateTime:
                    return raw.sqlite3_bind_int64(stmt, i, Convert.ToInt64(v));
                default:
                    return raw.sqlite3_bind_text(stmt, i, v.ToString());
            }
        }

        public void Dispose() => reader?.Dispose();
    }

    public class SqliteDataReader : IDisposable
    {
        private readonly SqliteConnection connection;
        private sqlite3_stmt stmt;

        internal SqliteDataReader(SqliteConnection connection, sqlite3_stmt stmt)
        {
            this.connection = connection;
            this.stmt = stmt;
        }

        /// <summary>Steps to the next row; false once the rows are done.</summary>
        public bool Read()
        {
            if (stmt == null) return false;
            int rc = raw.sqlite3_step(stmt);
            if (rc == raw.SQLITE_ROW) return true;
            if (rc == raw.SQLITE_DONE) return false;
            var e = connection.Error(rc);
            Dispose();
            throw e;
        }

        public bool IsDBNull(int i) => raw.sqlite3_column_type(stmt, i) == raw.SQLITE_NULL;
        public int GetInt32(int i) => raw.sqlite3_column_int(stmt, i);
        public long GetInt64(int i) => raw.sqlite3_column_int64(stmt, i);
        public bool GetBoolean(int i) => raw.sqlite3_column_int64(stmt, i) != 0;
        public string GetString(int i) => raw.sqlite3_column_text(stmt, i).utf8_to_string();

        public void Dispose()
        {
            stmt?.Dispose();
            stmt = null;
        }
    }
}
