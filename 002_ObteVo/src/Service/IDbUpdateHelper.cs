/*
 * Supplies the SQL update statements for a given database version.
 */
using System.Collections.Generic;

namespace ObteVo.Service
{
    public interface IDbUpdateHelper
    {
        List<string> GetUpdateQueries(int version);
    }
}
