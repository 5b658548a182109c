/*
 * Shared data-layer constants: the SQLite database file name, the three table names and the
 * connection pool size.
 */
namespace ObteVo.Data
{
    public static class DbConfig
    {
        //DB configs
        public const string DB_NAME = "obtevo.db";
        public const string TABLE_CERTIFICATE = "certificate";
        public const string TABLE_CONFIGURATION = "configuration";
        public const string TABLE_NOTIFICATION = "notification";

        public const int MAX_CONN_POOL = 5;
    }
}
