/*
 * Gives managers shared access to the DbManager singleton and its query logging.
 */
namespace ObteVo.Data.Manager
{
    public class BaseManager
    {
        internal DbManager db { get { return DbManager.Instance; } }
        internal void log(string q)
        {
            db.log(q);
        }
    }
}
