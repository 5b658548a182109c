using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Data.Sqlite;
using ObteVo.Data.Table;
using ObteVo.Helpers;
using ObteVo.Utils;

namespace ObteVo.Data.Manager
{
    /// <summary>
    /// Single shared data-access object for the certificate table. Every query result goes through
    /// Read, which maps columns by position and fills the fields that are not stored.
    /// </summary>
    public class CertificateManager : BaseManager
    {
        private const string TABLE = DbConfig.TABLE_CERTIFICATE;
        private static readonly Lazy<CertificateManager> lazy =
         new Lazy<CertificateManager>(() => new CertificateManager());

        public static CertificateManager Instance { get { return lazy.Value; } }

        public CertificateManager()
        {
        }

        /// <summary>
        /// Save new certificate to table DB.
        /// </summary>
        /// <param name="c"></param>
        public void AddCert(TCertificate c)
        {
            db.Insert(c, false);
        }

        /// <summary>
        /// Remove the certificate row with this id
        /// </summary>
        /// <param name="id"></param>
        public void RemoveCert(int id)
        {
            string q = $"DELETE FROM {TABLE} WHERE id=?";
            db.Execute(q, new object[] { id });
        }

        /// <summary>
        /// Store a new status (CertStatus) for the certificate with this id
        /// </summary>
        public void UpdateStatus(int id, CertStatus status)
        {
            string q = $"UPDATE {TABLE} SET status=? WHERE id=?";
            db.Execute(q, new object[] { status.IntVal(), id });
        }

        /// <summary>
        /// Number of certificates stored
        /// </summary>
        public int GetCount()
        {
            string q = $"SELECT COUNT(*) FROM {TABLE}";
            var cp = db.GetConnection();
            log(q);
            using (var cmd = new SqliteCommand(q, cp.conn))
            using (var reader = cmd.ExecuteReader())
            {
                int count = reader.Read() ? reader.GetInt32(0) : 0;
                cp.Close();
                return count;
            }
        }

        /// <summary>
        /// Gets all certificates
        /// </summary>
        public List<TCertificate> GetAll()
        {
            var q = db.qHelper.Table<TCertificate>().GenerateCommand("*").CommandText;
            return Read(q);
        }

        /// <summary>
        /// Get one certificate by serial number, or null
        /// </summary>
        /// <param name="serialNo"></param>
        public TCertificate GetCertificateBySerialNo(string serialNo)
        {
            string q = $"SELECT * FROM {TABLE} where serialNo=? LIMIT 1";
            return Read(q, new object[] { serialNo }).FirstOrDefault();
        }

        /// <summary>
        /// Get the certificates of a uid except the one with this serial number
        /// </summary>
        public List<TCertificate> GetOtherCertsByUid(string uid, string serialNo)
        {
            string q = $"SELECT * FROM {TABLE} where uid=? AND serialNo<>?";
            return Read(q, new object[] { uid, serialNo });
        }

        /// <summary>
        /// Get the most recently added certificate of a uid, or null
        /// </summary>
        /// <param name="uid"></param>
        public TCertificate GetLatestCertificateByUid(string uid)
        {
            string q = $"SELECT * FROM {TABLE} where uid=? ORDER BY id DESC LIMIT 1";
            return Read(q, new object[] { uid }).FirstOrDefault();
        }

        /// <summary>
        /// Get the certificates whose serial number is in the list
        /// </summary>
        public List<TCertificate> GetMatchingCertsBySerialNos(List<string> serialNos)
        {
            string marks = string.Join(",", serialNos.Select(_ => "?"));
            string q = $"SELECT * FROM {TABLE} where serialNo IN ({marks})";
            return Read(q, serialNos.Cast<object>().ToArray());
        }

        /// <summary>
        /// Get the certificates whose stored status is VALID
        /// </summary>
        public List<TCertificate> GetValidCerts()
        {
            string q = $"SELECT * FROM {TABLE} where status=?";
            return Read(q, new object[] { CertificateStatus.VALID });
        }

        /// <summary>
        /// Read from DB
        /// </summary>
        /// <param name="q"></param>
        /// <param name="p"></param>
        private List<TCertificate> Read(string q, object[] p = null)
        {
            var cp = db.GetConnection();
            log(q);
            using (var cmd = new SqliteCommand(q, cp.conn))
            {
                cmd.Parameters.AddParams(p);
                using (var reader = cmd.ExecuteReader())
                {
                    var list = new List<TCertificate>();
                    while (reader.Read())
                    {
                        // The ordinals follow the TCertificate properties, which is the column
                        // order the table was created with.
                        var obj = new TCertificate
                        {
                            id = reader.GetInt32(0),
                            name = reader.GetStringVal(1),
                            uid = reader.GetStringVal(2),
                            certProvider = reader.GetStringVal(3),
                            organization = reader.GetStringVal(4),
                            validityTime = reader.GetInt64(5),
                            validUpto = reader.GetStringVal(6),
                            certificate = reader.GetStringVal(7),
                            mobile = reader.GetStringVal(8),
                            country = reader.GetStringVal(9),
                            email = reader.GetStringVal(10),
                            createdDate = reader.GetStringVal(11),
                            serialNo = reader.GetStringVal(12),
                            renewalPeriod = reader.GetInt32(13),
                            canRevoke = reader.GetBoolVal(14),
                            status = reader.GetInt32(15)
                        };
                        list.Add(obj);
                    }
                    cp.Close();
                    // The stored certificate gives the type; the ignored fields are then computed
                    // from it and the expiry.
                    list.ForEach(c =>
                    {
                        c.CertType = CertHelper.GetCertType(c.certificate);
                        c.CalculateValidity();
                    });
                    return list;
                }
            }
        }
    }
}
