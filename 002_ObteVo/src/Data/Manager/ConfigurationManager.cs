using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Data.Sqlite;
using ObteVo.Data.Table;
using ObteVo.Utils;

namespace ObteVo.Data.Manager
{
    /// <summary>
    /// Single shared data-access object for the configuration table, which keeps one row per
    /// e-mail domain.
    /// </summary>
    public class ConfigurationManager : BaseManager
    {
        private const string TABLE = DbConfig.TABLE_CONFIGURATION;
        private static readonly Lazy<ConfigurationManager> lazy =
         new Lazy<ConfigurationManager>(() => new ConfigurationManager());

        public static ConfigurationManager Instance { get { return lazy.Value; } }

        public ConfigurationManager()
        {
        }

        /// <summary>
        /// Save new configuration to table DB.
        /// </summary>
        /// <param name="cfg"></param>
        public void AddConfig(TConfiguration cfg)
        {
            db.Insert(cfg, false);
        }

        /// <summary>
        /// Get the configuration of the email's domain, or null
        /// </summary>
        /// <param name="email"></param>
        public TConfiguration GetConfigForEmail(string email)
        {
            string q = $"SELECT * FROM {TABLE} where domain=? LIMIT 1";
            return Read(q, new object[] { email.GetDomain() }).FirstOrDefault();
        }

        /// <summary>
        /// Set the renewal period (days) of the email's domain
        /// </summary>
        public void UpdateRenewalDaysByEmail(string email, int days)
        {
            string q = $"UPDATE {TABLE} SET renewalPeriod=? WHERE domain=?";
            db.Execute(q, new object[] { days, email.GetDomain() });
        }

        /// <summary>
        /// Read from DB
        /// </summary>
        /// <param name="q"></param>
        /// <param name="p"></param>
        private List<TConfiguration> Read(string q, object[] p = null)
        {
            var cp = db.GetConnection();
            log(q);
            using (var cmd = new SqliteCommand(q, cp.conn))
            {
                cmd.Parameters.AddParams(p);
                using (var reader = cmd.ExecuteReader())
                {
                    var list = new List<TConfiguration>();
                    while (reader.Read())
                    {
                        // Ordinals follow the TConfiguration properties: id, domain,
                        // renewalPeriod, serverIp, port.
                        var obj = new TConfiguration
                        {
                            id = reader.GetInt32(0),
                            domain = reader.GetStringVal(1),
                            renewalPeriod = reader.GetInt32(2),
                            serverIp = reader.GetStringVal(3),
                            port = reader.GetInt32(4)
                        };
                        list.Add(obj);
                    }
                    cp.Close();
                    return list;
                }
            }
        }
    }
}
