using System;
using System.IO;
using RalraRex.DatabaseV2;

namespace RalraRex.Database
{
    public class DBUtils
    {
        /// <summary>
        /// Doubles single quotes for use inside a quoted SQLite literal, e.g. O'Brien becomes
        /// O''Brien. Null and empty input both give an empty string.
        /// </summary>
        public static string sqliteEscapeString(string input)
        {
            if (String.IsNullOrEmpty(input))
            {
                return "";
            }
            string output = input.Replace("'", "''");
            return output;
        }
        
        public System.Data.SQLite.SQLiteConnection getConnection(string dbPath)
        {
            string connectionString = string.Format("data source={0}", dbPath);
            System.Data.SQLite.SQLiteConnection conn = new System.Data.SQLite.SQLiteConnection(connectionString);
            return conn;
        }

        public System.Data.SQLite.SQLiteCommand getCommand(string dbPath)
        {
            System.Data.SQLite.SQLiteConnection conn = getConnection(dbPath);
            System.Data.SQLite.SQLiteCommand command = conn.CreateCommand();
            command.CommandType = System.Data.CommandType.Text;
            return command;
        }

        /// <summary>
        /// Returns the number of affected rows, or 0 when opening fails or the statement throws.
        /// Execution errors are swallowed without logging.
        /// </summary>
        public int executeCommand(string dbPath, string commandText)
        {
            int rows = 0;

            System.Data.SQLite.SQLiteCommand command = getCommand(dbPath);
            command.CommandText = commandText;
            if (command.Connection.State == System.Data.ConnectionState.Closed)
            {
                try
                {
                    command.Connection.Open();
                }
                catch (Exception ex)
                {
                    VALVIBEXClient.Utilities.LoggerM.logException(ex, VALVIBEXClient.Utilities.LoggerM.LogFile.DB_UTILS);
                    return 0;
                }
            }
            try
            {
                rows = command.ExecuteNonQuery();
                // The close only happens after a successful execute. If the statement throws, the
                // connection is left open.
                command.Connection.Close();
            }
            catch (Exception)
            {

            }
            return rows;
        }

        /// <summary>
        /// Returns a reader that closes its connection when it is disposed. It returns null if
        /// execution throws. An Open failure is not caught and reaches the caller.
        /// </summary>
        public System.Data.SQLite.SQLiteDataReader executeReader(string dbPath, string commandText)
        {
            System.Data.SQLite.SQLiteCommand command = getCommand(dbPath);
            System.Data.SQLite.SQLiteDataReader dataReader = null;
            command.CommandText = commandText; 
            if (command.Connection.State == System.Data.ConnectionState.Closed)
            {
                command.Connection.Open();
            }

            try
            {
                dataReader = command.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
            }
            catch (Exception)
            {

            }
            return dataReader;
        }

        public static string getSettingsDBPath()
        {
            return System.IO.Path.Combine(getDBDir(), "valvibex_settings.db");
        }

        public static string getFileCacheDBPath()
        {
            return System.IO.Path.Combine(getDBDir(), "valvibex_file_cache.db");
        }

        public static string getBackupConfDBPath()
        {
            return System.IO.Path.Combine(getDBDir(), "valvibex_backup_conf.db");
        }

        public static string getQueuesDBPath()
        {
            return System.IO.Path.Combine(getDBDir(), "valvibex_queues.db");
        }

        public static string getSigCacheDBPath()
        {
            return System.IO.Path.Combine(getDBDir(), "valvibex_sig_cache.db");
        }

        /// <summary>
        /// Creates the file and schema on first access only. An existing file is assumed to already
        /// have the table and index.
        /// </summary>
        public static string getVersionQueueDBPath()
        {
            string dbPath = System.IO.Path.Combine(getDBDir(), "valvibex_version_queue.db");
            if (!File.Exists(dbPath))
            {
                System.Data.SQLite.SQLiteConnection.CreateFile(dbPath);
                StandardQueries.executeNonQuery(
@"CREATE TABLE IF NOT EXISTS version_queue (
                        resourceId      varchar(64) PRIMARY KEY NOT NULL,
                        version         integer NOT NULL,
                        mtime           float(50,4) NOT NULL,
                        checksum        varchar(32) NOT NULL,
                        sighash         varchar(32) NOT NULL,
                        size            integer NOT NULL,
                        signature       blob NOT NULL,
                        requestTime     float(50,4) NOT NULL,
                        path            varchar(500) NOT NULL,
                        validateAfter   float(50,4) NOT NULL
                    );", DB.version_queue);

                // Plain CREATE INDEX without IF NOT EXISTS. It runs only right after the file is
                // created, so it never meets an existing index.
                StandardQueries.executeNonQuery(
@"CREATE INDEX path_idx ON version_queue (path);", DB.version_queue);
            }
            return dbPath;
        }

        public static string getResumableDBPath()
        {
            string dbPath = System.IO.Path.Combine(getDBDir(), "valvibex_resumable.db");
            if (!File.Exists(dbPath))
            {
                System.Data.SQLite.SQLiteConnection.CreateFile(dbPath);
                // The unique index on (checksum, sighash) allows only one resumable upload row per
                // content pair.
                StandardQueries.executeNonQuery(
@"CREATE TABLE IF NOT EXISTS resumable_upload (
                        filePath    text,
                        checksum    varchar(32) NOT NULL,
                        sighash     varchar(32) NOT NULL,
                        url         text NOT NULL,
                        uploadKey   text NOT NULL,
                        bucket      text NOT NULL,
                        urlExpires  integer
                    );

                    CREATE INDEX filePath_idx ON resumable_upload (filePath);
                    CREATE UNIQUE INDEX datakey_idx ON resumable_upload (checksum, sighash);", DB.resumable_upload);
            }
            return dbPath;
        }

        /// <summary>
        /// All database files live in a Database folder next to the executing assembly, not in a
        /// per-user folder.
        /// </summary>
        public static string getDBDir()
        {
            return Path.Combine(getAssemblyPath(), "Database");
        }

        private static string getAssemblyPath()
        {
            return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }
    }
}
