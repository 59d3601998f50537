using System;
using System.Data.SQLite;
using RalraRex.Database;
using RalraRex.Utilities;

namespace RalraRex.DatabaseV2
{
    /// <summary>
    /// One-statement helpers. Each call opens its own connection and closes it when done; errors
    /// are logged and give 0 or "", never an exception.
    /// </summary>
    public static class StandardQueries
    {
        /// <summary>
        /// A new controller on the database's file; the caller disposes it.
        /// </summary>
        public static DataController getControllerFromType(DB database)
        {
            return new DataController(DBUtils.getDBPath(database), database);
        }

        public static int executeNonQuery(string sql, DB database)
        {
            try
            {
                using (DataController dc = getControllerFromType(database))
                using (SQLiteCommand command = dc.GetEmptyCommand())
                {
                    command.CommandText = sql;
                    return command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                Logger.logException(e, Logger.LogFile.STANDARD_QUERIES);
                return 0;
            }
        }

        private static object executeScalar(string sql, DB database)
        {
            try
            {
                using (DataController dc = getControllerFromType(database))
                using (SQLiteCommand command = dc.GetEmptyCommand())
                {
                    command.CommandText = sql;
                    object value = command.ExecuteScalar();
                    return value == DBNull.Value ? null : value;
                }
            }
            catch (Exception e)
            {
                Logger.logException(e, Logger.LogFile.STANDARD_QUERIES);
                return null;
            }
        }

        public static long executeScalarLong(string sql, DB database)
        {
            object value = executeScalar(sql, database);
            return value == null ? 0 : Convert.ToInt64(value);
        }

        public static int executeScalarInt(string sql, DB database)
        {
            object value = executeScalar(sql, database);
            return value == null ? 0 : Convert.ToInt32(value);
        }

        public static string executeScalarString(string sql, DB database)
        {
            object value = executeScalar(sql, database);
            return value == null ? "" : value.ToString();
        }

        /// <summary>
        /// The count a "SELECT Count(*) ..." statement returns.
        /// </summary>
        public static int countOnly(string sql, DB database)
        {
            return executeScalarInt(sql, database);
        }
    }
}
