using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Mono.Data.Sqlite;
using ObteVo.Data.Table;
using ObteVo.IrpRef.Util;

namespace ObteVo.Data.Manager
{
    /// <summary>
    /// Owns obtevo.db in the app's data folder. Tables are created from the SQLite-net mappings of
    /// the table classes, so their columns follow the property order the readers rely on. Writes go
    /// through one SQLite-net connection; readers borrow one of DbConfig.MAX_CONN_POOL open
    /// connections and give it back with Close.
    /// </summary>
    public class DbManager
    {
        private const string TAG = nameof(DbManager);
        private static readonly Lazy<DbManager> lazy =
         new Lazy<DbManager>(() => new DbManager());

        public static DbManager Instance { get { return lazy.Value; } }

        private readonly string dbPath;
        private readonly SQLite.SQLiteConnection dbConn;
        private readonly SemaphoreSlim poolSlots = new SemaphoreSlim(DbConfig.MAX_CONN_POOL);
        private readonly ConcurrentBag<PooledConnection> idle = new ConcurrentBag<PooledConnection>();

        /// <summary>
        /// Builds SQL from the table mappings; it runs nothing itself.
        /// </summary>
        public QueryHelper qHelper { get; }

        public DbManager()
        {
            var dir = Android.App.Application.Context.FilesDir.AbsolutePath;
            Directory.CreateDirectory(dir);
            dbPath = Path.Combine(dir, DbConfig.DB_NAME);
            dbConn = new SQLite.SQLiteConnection(dbPath);
            dbConn.BusyTimeout = TimeSpan.FromSeconds(30);
            dbConn.CreateTable<TCertificate>();
            dbConn.CreateTable<TConfiguration>();
            dbConn.CreateTable<TNotification>();
            qHelper = new QueryHelper(dbConn);
            Log.D(TAG, "Database ready: " + dbPath);
        }

        /// <summary>
        /// Inserts the row (REPLACE when tryReplace) and sets its new id on it.
        /// </summary>
        public int Insert(object row, bool tryReplace = false)
        {
            log($"INSERT {row}");
            return tryReplace ? dbConn.InsertOrReplace(row) : dbConn.Insert(row);
        }

        /// <summary>
        /// Runs a statement whose values are bound in order to its '?' placeholders. Returns the
        /// number of rows changed.
        /// </summary>
        public int Execute(string q, object[] args = null)
        {
            log(q);
            return dbConn.Execute(q, args ?? new object[0]);
        }

        /// <summary>
        /// Waits for a free pool slot and hands out an open connection. Close gives it back.
        /// </summary>
        public PooledConnection GetConnection()
        {
            poolSlots.Wait();
            if (!idle.TryTake(out var cp))
            {
                try
                {
                    var conn = new SqliteConnection("Data Source=" + dbPath);
                    conn.Open();
                    cp = new PooledConnection(this, conn);
                }
                catch
                {
                    poolSlots.Release();
                    throw;
                }
            }
            return cp;
        }

        private void Release(PooledConnection cp)
        {
            idle.Add(cp);
            poolSlots.Release();
        }

        public void log(string q)
        {
            Log.D(TAG, q);
        }

        /// <summary>
        /// One pooled reader connection.
        /// </summary>
        public class PooledConnection
        {
            private readonly DbManager owner;
            public SqliteConnection conn { get; }

            internal PooledConnection(DbManager owner, SqliteConnection conn)
            {
                this.owner = owner;
                this.conn = conn;
            }

            /// <summary>
            /// Returns the connection to the pool; it stays open.
            /// </summary>
            public void Close()
            {
                owner.Release(this);
            }
        }
    }

    /// <summary>
    /// SQL text built from the SQLite-net mapping of a table class.
    /// </summary>
    public class QueryHelper
    {
        private readonly SQLite.SQLiteConnection conn;

        internal QueryHelper(SQLite.SQLiteConnection conn)
        {
            this.conn = conn;
        }

        public TableQuery<T> Table<T>()
        {
            return new TableQuery<T>(conn, conn.GetMapping<T>());
        }
    }

    public class TableQuery<T>
    {
        private readonly SQLite.SQLiteConnection conn;
        private readonly SQLite.TableMapping map;

        internal TableQuery(SQLite.SQLiteConnection conn, SQLite.TableMapping map)
        {
            this.conn = conn;
            this.map = map;
        }

        /// <summary>
        /// A command selecting selectionList from every row of the table; it is not run here.
        /// </summary>
        public SQLite.SQLiteCommand GenerateCommand(string selectionList)
        {
            return conn.CreateCommand($"select {selectionList} from \"{map.TableName}\"");
        }
    }
}
