/*
 * Base for record classes that map their public fields to columns of a SQLite table named after
 * the concrete class. Each subclass caches a TypeInfo that is built once by reflection, and the
 * constructor pulls it in through getTypeInfo. Save writes every field with INSERT OR REPLACE, and
 * Load reads one row back using SB_Where, with all field values bound as parameters. Both take a
 * caller's DataController and leave its connection open.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Reflection;
using RalraRex.Utilities;
using System.Data;

namespace RalraRex
{
    using CyteRix.DatabaseV2;

    public abstract class StackBase
    {
        protected abstract TypeInfo getTypeInfo();
        private TypeInfo _classTypeInfo;
        public string SB_Where = "";
        private static object INIT_LOCK = new Object();
        public StackBase()
        {
            // This runs before the subclass constructor body. On a type's first instance,
            // getTypeInfo calls initTypeInfo, which builds the info because _classTypeInfo is
            // still null; later instances get the cached copy.
            _classTypeInfo = getTypeInfo();
            // _classTypeInfo is already set by now, so this call only returns it.
            initTypeInfo();
        }

        protected TypeInfo initTypeInfo()
        {
            if (_classTypeInfo == null)
            {
                lock (INIT_LOCK)
                {
                    _classTypeInfo = new TypeInfo();

                    _classTypeInfo.Type = this.GetType();
                    _classTypeInfo.FieldInfos = new List<FieldInfo>();
                    foreach (FieldInfo fieldInfo in _classTypeInfo.Type.GetFields())
                    {
                        // Public fields whose names start with SB_ are bookkeeping, not columns.
                        if (!fieldInfo.Name.StartsWith("SB_"))
                        {
                            _classTypeInfo.FieldInfos.Add(fieldInfo);
                        }
                    }
                    // The table name is the bare class name, so failed_down maps to its own table
                    // even though it inherits down's fields.
                    _classTypeInfo.Name = _classTypeInfo.Type.Name;
                }
            }
            return _classTypeInfo;
        }

        /// <summary>
        /// Requires that FieldInfos be populated
        /// </summary>
        /// <param name="dc"></param>
        /// <returns></returns>
        public int Save(DataController dc)
        {
            try
            {
                string sql = string.Format("INSERT OR REPLACE INTO {0}", _classTypeInfo.Name);

                using (SQLiteCommand command = dc.GetEmptyCommand())
                {
                    // GetEmptyCommand already tries to open the connection and swallows failure;
                    // opening it here throws instead, into the catch below.
                    if (dc.db.State == ConnectionState.Closed)
                    {
                        dc.db.Open();
                    }

                    string fieldNames = "";
                    string fieldParams = "";
                    foreach (FieldInfo fieldInfo in _classTypeInfo.FieldInfos)
                    {
                        fieldNames += fieldInfo.Name + ",";
                        fieldParams += "@" + fieldInfo.Name + ",";

                        if (fieldInfo.FieldType == typeof(Enum))
                        {
                            command.Parameters.Add(new SQLiteParameter("@" + fieldInfo.Name,fieldInfo.GetValue(this)));
                        }
                        else
                        {
                            command.Parameters.Add(new SQLiteParameter("@" + fieldInfo.Name, fieldInfo.GetValue(this)));
                        }
                    }

                    fieldParams = fieldParams.TrimEnd(new char[] { ',' });
                    fieldNames = fieldNames.TrimEnd(new char[] { ',' });

                    // For KeyValueStore this gives, for example, "INSERT OR REPLACE INTO
                    // KeyValueStore (Key,Value) VALUES (@Key,@Value);".
                    command.CommandText = string.Format("{0} ({1}) VALUES ({2});", sql, fieldNames, fieldParams);
                    
                    // Returns the affected row count; any failure is logged and gives 0.
                    return command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                Logger.logException(e, Logger.LogFile.STACK_BASE);
                return 0;
            }
        }

        /// <summary>
        /// SB_Where NEEDS to be set according to the columns
        /// </summary>
        /// <param name="dc"></param>
        /// <returns></returns>
        public bool Load(DataController dc)
        {
            try
            {
                using (SQLiteCommand command = dc.GetEmptyCommand())
                {
                    if (dc.db.State == ConnectionState.Closed)
                    {
                        dc.db.Open();
                    }

                    string fieldNames = "";
                    foreach (FieldInfo fieldInfo in _classTypeInfo.FieldInfos)
                    {
                        fieldNames += fieldInfo.Name + ", ";
                        // Every field is bound as a parameter with its value at call time, so
                        // SB_Where may refer to any of them.
                        command.Parameters.Add(new SQLiteParameter("@" + fieldInfo.Name, fieldInfo.GetValue(this)));
                    }

                    fieldNames = fieldNames.TrimEnd(new char[] { ',', ' '});

                    // For settings this reads "SELECT key, value FROM settings WHERE key = @key;".
                    command.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2};", fieldNames, _classTypeInfo.Name, SB_Where);
                    using (SQLiteDataReader sqlDataReader = command.ExecuteReader())
                    {
                        bool hasRows = sqlDataReader.HasRows;
                        if (sqlDataReader.Read())
                        {
                            int i = 0;
                            // Column i matches field i because the SELECT list was built from the
                            // same FieldInfos in the same order.
                            foreach (FieldInfo fieldInfo in _classTypeInfo.FieldInfos)
                            {
                                // A NULL column leaves the field with its current value.
                                if (sqlDataReader.GetValue(i) != DBNull.Value && sqlDataReader.GetValue(i) != null)
                                {
                                    Type fieldType = fieldInfo.FieldType;
                                    if (fieldType.BaseType == typeof(Enum))
                                    {
                                        fieldInfo.SetValue(this, Enum.Parse(fieldType, sqlDataReader.GetValue(i).ToString()));
                                    }
                                    else
                                    {
                                        // The reader returns the column's own type (an integer
                                        // column gives a 64-bit value), so it is converted to the
                                        // field's type.
                                        fieldInfo.SetValue(this, Convert.ChangeType(sqlDataReader.GetValue(i), fieldType));
                                    }
                                }

                                i++;
                            }
                        }

                        // Reports whether any row matched. Only the first row is read, and when no
                        // row matches every field is left as it was.
                        return hasRows;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.logException(e, Logger.LogFile.STACK_BASE);
                // Any failure, such as a connection that will not open, is logged and returns
                // false, the same result as no matching row.
                return false;
            }
        }
    }
}
