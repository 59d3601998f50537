/*
 * Builds plain SELECT statement text from a table name and optional clause fragments.
 */
using RalraRex.Utilities;
using CyteRix.DatabaseV2;
using System.Data.SQLite;

namespace RalraRex.DatabaseV2
{
    public static class QF
    {
        public static string select(string table, string fields = "", string where = "", string orderBy = "")
        {
            if (string.IsNullOrEmpty(fields))
            {
                fields = "*";
            }

            if (!string.IsNullOrEmpty(where))
            {
                where = " WHERE " + where;
            }

            if (!string.IsNullOrEmpty(orderBy))
            {
                orderBy = " ORDER BY " + orderBy;
            }

            // Example: select("down", "name", "size > 0", "mtime") gives "SELECT name FROM down
            // WHERE size > 0 ORDER BY mtime"; with only a table it gives "SELECT * FROM down".
            return string.Format("SELECT {0} FROM {1}{2}{3}", fields, table, where, orderBy);
        }
    }
}
