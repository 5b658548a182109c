/*
 * Maps the SQLite configuration table to a class with an auto-incremented id, domain, renewal
 * period, server address and port. It also builds a one-line text form of these values for
 * logging.
 */
namespace ObteVo.Data.Table
{
    [SQLite.Table("configuration")]
    public class TConfiguration
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int id { get; set; }
        public string domain { get; set; }
        public int renewalPeriod { get; set; }
        public string serverIp { get; set; }
        public int port { get; set; }

        public TConfiguration() { }

        public override string ToString()
        {
            return $"id:{id}, domain:{domain}, renewalPeriod:{renewalPeriod}, serverIp:{serverIp}, port:{port}";
        }
    }
}
