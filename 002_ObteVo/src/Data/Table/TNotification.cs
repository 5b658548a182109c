/*
 * Maps rows of the SQLite notification table: an auto-incremented id, the uid, notification id and
 * serial number it belongs to, a message and a trigger time. The trigger time is stored as a long
 * and is converted through ToDateTime only for the text form.
 */
using ObteVo.Utils;
namespace ObteVo.Data.Table
{
    [SQLite.Table("notification")]
    public class TNotification
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int id { get; set; }

        public string uid { get; set; }
        public string notificationId { get; set; }
        public string serialNo { get; set; }
        public string message { get; set; }
        public long triggerTime { get; set; }

        public TNotification() { }
        public override string ToString()
        {
            return $"id:{id}, uid:{uid}, notificationId:{notificationId}, serialNo:{serialNo}, triggerTime: {triggerTime.ToDateTime()}";
        }
    }
}
