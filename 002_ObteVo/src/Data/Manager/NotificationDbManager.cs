using System;
using System.Collections.Generic;
using System.Data;
using Mono.Data.Sqlite;
using ObteVo.Data.Table;
using ObteVo.Utils;

namespace ObteVo.Data.Manager
{
    /// <summary>
    /// Single shared data-access object for the notification table. Every query result goes through
    /// Read, which maps columns by position.
    /// </summary>
    public class NotificationDbManager : BaseManager
    {
        private const string TABLE = "notification";
        /// <summary>
        /// Lazy creates the instance on first use of Instance, and its default mode lets only one
        /// thread run the factory.
        /// </summary>
        private static readonly Lazy<NotificationDbManager> lazy =
         new Lazy<NotificationDbManager>(() => new NotificationDbManager());

        public static NotificationDbManager Instance { get { return lazy.Value; } }

        public NotificationDbManager()
        {
        }

        /// <summary>
        /// Save new notification to table DB.
        /// </summary>
        /// <param name="n"></param>
        public void Add(TNotification n, bool tryReplace = false)
        {
            db.Insert(n, tryReplace);
        }

        /// <summary>
        /// Remove all entries related to a particular certificate
        /// </summary>
        /// <param name="uid"></param>
        public void RemoveByUid(string uid)
        {
            // The uid is sent as a bound parameter for the placeholder, so its value is never
            // spliced into the SQL text.
            string q = $"DELETE FROM {TABLE} WHERE uid=?";
            db.Execute(q, new object[] { uid });
        }

        /// <summary>
        /// Remove all entries related to a particular certificate
        /// </summary>
        /// <param name="serialNo"></param>
        public void RemoveBySerialNo(string serialNo)
        {
            string q = $"DELETE FROM {TABLE} WHERE serialNo=?";
            db.Execute(q, new object[] { serialNo });
        }
        /// <summary>
        /// Get notifications by uid
        /// </summary>
        /// <param name="uid"></param>
        public List<TNotification> GetByUid(string uid)
        {
            string q = $"SELECT * FROM {TABLE} where uid=?";
            return Read(q, new object[] { uid });
        }

        /// <summary>
        /// Get one notification by uid
        /// </summary>
        /// <param name="uid"></param>
        public TNotification GetOneByUid(string uid)
        {
            // LIMIT 1 means at most one row is read. The method returns null when no row matches.
            string q = $"SELECT * FROM {TABLE} where uid=? LIMIT 1";
            var _ = Read(q, new object[] { uid });
            if (_.IsNotNullNorEmpty())
            {
                return _[0];
            }
            return null;
        }

        /// <summary>
        /// Get notification by exact notificationId
        /// </summary>
        /// <param name="notificationId"></param>
        public TNotification GetByNotificationId(string notificationId)
        {
            // There is no LIMIT and no ORDER BY. If several rows share a notificationId, the first
            // row SQLite yields is returned. It returns null when none match.
            string q = $"SELECT * FROM {TABLE} where notificationId=?";
            var _ = Read(q, new object[] { notificationId });
            if (_.IsNotNullNorEmpty())
            {
                return _[0];
            }
            return null;
        }

        /// <summary>
        /// Get all notifications for given serialNo
        /// </summary>
        /// <param name="serialNo"></param>
        public List<TNotification> GetBySerialNo(string serialNo)
        {
            string q = $"SELECT * FROM {TABLE} where serialNo=?";
            return Read(q, new object[] { serialNo });
        }

        /// <summary>
        /// Gets all notifications
        /// </summary>
        public List<TNotification> GetAll()
        {
            // The SQLite-net table mapping builds the SELECT, so the table name comes from the
            // Table attribute on TNotification.
            var q = db.qHelper.Table<TNotification>().GenerateCommand("*").CommandText;
            return Read(q);
        }

        /// <summary>
        /// Read from DB
        /// </summary>
        /// <param name="q"></param>
        /// <param name="p"></param>
        private List<TNotification> Read(string q, object[] p = null)
        {

            var cp = db.GetConnection();
            log(q);
            using (var cmd = new SqliteCommand(q, cp.conn))
            {
                // p is null when called from GetAll.
                cmd.Parameters.AddParams(p);
                using (var reader = cmd.ExecuteReader())
                {
                    var list = new List<TNotification>();
                    while (reader.Read())
                    {
                        // The ordinals assume the table's columns run id, uid, notificationId,
                        // serialNo, message, triggerTime. Reordering the columns or the
                        // TNotification properties breaks this mapping.
                        var obj = new TNotification
                        {
                            id = reader.GetInt32(0),
                            uid = reader.GetStringVal(1),
                            notificationId = reader.GetStringVal(2),
                            serialNo = reader.GetStringVal(3),
                            message = reader.GetStringVal(4),
                            triggerTime = reader.GetInt64(5)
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
