/*
 * Runs read-only SQL through a database's controller and returns the rows either as objects filled
 * by field name or as strings from the first column. Each method takes a controller from
 * StandardQueries.getControllerFromType, builds one command and reads every row. It then disposes
 * the reader, the command and the controller, so no connection outlives a call. When execution
 * fails, the error goes to the collection-queries log and an empty list or null is returned
 * instead of an exception.
 */
using System.Collections.Generic;
using System;
using System.Data.SQLite;
using System.Reflection;
using System.Data;
using CyteRix.DatabaseV2;
using RalraRex.Utilities;

namespace RalraRex.DatabaseV2
{
    public class CollectionQueries
    {
        /// <summary>
        /// Builds one retObjType per row, so the type needs a public parameterless constructor.
        /// Each public field is filled from the column with the same name, so the SELECT should
        /// name or alias its columns as the fields are named.
        /// </summary>
        public static List<object> GetQueryResult(string sql, DB database, Type retObjType)
        {
            var dc = StandardQueries.getControllerFromType(database);

            SQLiteCommand cmd = dc.GetEmptyCommand();
            cmd.CommandText = sql;
            cmd.CommandType = CommandType.Text;
            SQLiteDataReader sqlDataReader;
            try
            {
                sqlDataReader = cmd.ExecuteReader();
            }
            catch (Exception e)
            {
                // A failed query yields an empty list, not null as in the two string-list methods.
                Logger.logException(e, Logger.LogFile.COLLECTION_QUERIES);
                dc.Dispose();
                cmd.Dispose();
                return new List<object>();
            }

            List<object> reList = new List<object>();
            int ordinal = 0;

            // The reader, command and controller are released even when a row cannot be read
            // into the type.
            try
            {
                while(sqlDataReader.Read())
                {
                    Object newObj = Activator.CreateInstance(retObjType);

                    foreach (FieldInfo fInfo in retObjType.GetFields())
                    {
                        ordinal = sqlDataReader.GetOrdinal(fInfo.Name);
                        // A field is set only when a non-negative column index is found and the
                        // value is not SQL NULL; otherwise it keeps the value the constructor gave
                        // it.
                        if (ordinal >= 0)
                        {
                            if (sqlDataReader.GetValue(ordinal) != DBNull.Value)
                            {
                                // Enum fields are parsed from the column's text, which may hold
                                // either a member name or its number.
                                if (fInfo.FieldType.BaseType == typeof(Enum))
                                {
                                    fInfo.SetValue(newObj, Enum.Parse(fInfo.FieldType, sqlDataReader.GetValue(ordinal).ToString()));
                                }
                                else
                                {
                                    // The reader returns the column's own type (an integer column
                                    // gives a 64-bit value), so it is converted to the field's type.
                                    fInfo.SetValue(newObj, Convert.ChangeType(sqlDataReader.GetValue(ordinal), fInfo.FieldType));
                                }
                            }
                        }
                    }

                    reList.Add(newObj);
                }
            }
            finally
            {
                sqlDataReader.Close();
                sqlDataReader.Dispose();
                dc.Dispose();
                cmd.Dispose();
            }
            return reList;
        }

        /// <summary>
        /// Returns the first column of each matching row as a string. QF.select builds the
        /// statement, so where and orderBy are raw SQL fragments without their keywords.
        /// </summary>
        public static string[] getStringListFromTable(DB database, string table, string column, string where = "", string orderBy = "")
        {
            var dc = StandardQueries.getControllerFromType(database);

            SQLiteCommand cmd = dc.GetEmptyCommand();

          

            cmd.CommandType = CommandType.Text;

            string sql = QF.select(table, column, where, orderBy);
            cmd.CommandText = sql;

            SQLiteDataReader sqlDataReader ;
            try 
            {
                sqlDataReader = cmd.ExecuteReader();
            }
            catch (Exception e)
            {
                Logger.logException(e, Logger.LogFile.COLLECTION_QUERIES);
                cmd.Dispose();
                dc.Dispose();

                // Null marks a failed query; a query that matches no rows gives an empty array.
                return null;
            }


            List<string> reList = new List<string>();

            while (sqlDataReader.Read())
            {
                // A SQL NULL becomes an empty string, because DBNull.ToString returns an empty
                // string.
                reList.Add(sqlDataReader.GetValue(0).ToString());
            }

            sqlDataReader.Close();
            sqlDataReader.Dispose();
            sqlDataReader = null;

            cmd.Dispose();
            cmd = null;

            dc.CloseDB();
            dc.Dispose();
            dc = null;

            return reList.ToArray();
        }

        /// <summary>
        /// Same as getStringListFromTable except that NULL values are skipped, so the array can be
        /// shorter than the row count. The values are still returned as strings.
        /// </summary>
        public static string[] getLongListFromTable(DB database, string table, string column, string where = "", string orderBy = "")
        {
            var dc = StandardQueries.getControllerFromType(database);

            SQLiteCommand cmd = dc.GetEmptyCommand();



            cmd.CommandType = CommandType.Text;

            string sql = QF.select(table, column, where, orderBy);
            cmd.CommandText = sql;

            SQLiteDataReader sqlDataReader;
            try
            {
                sqlDataReader = cmd.ExecuteReader();
            }
            catch (Exception e)
            {
                Logger.logException(e, Logger.LogFile.COLLECTION_QUERIES);
                cmd.Dispose();
                dc.Dispose();

                return null;
            }


            List<string> reList = new List<string>();

            while (sqlDataReader.Read())
            {
                if (sqlDataReader.GetValue(0) != System.DBNull.Value)
                {
                    reList.Add(sqlDataReader.GetValue(0).ToString());
                }
            }

            sqlDataReader.Close();
            sqlDataReader.Dispose();
            sqlDataReader = null;

            cmd.Dispose();
            cmd = null;

            dc.CloseDB();
            dc.Dispose();
            dc = null;

            return reList.ToArray();
        }
    }
}
