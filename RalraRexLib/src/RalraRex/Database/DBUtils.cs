/*
 * Provides SQLite helpers: quote escaping for SQL literals and LIKE patterns, a fresh connection
 * and command for each call, and the paths of each database file. Every database lives in a
 * Database folder beside the executing assembly. Its getter creates the file and its schema the
 * first time the file is missing. getDBPath maps the DB enum to the matching getter.
 */
using System;
using System.IO;
using RalraRex.DatabaseV2;

namespace RalraRex.Database
{
    public class DBUtils
    {
        /// <summary>
        /// Doubles single quotes for use inside a quoted literal: O'Brien becomes O''Brien. Null or
        /// empty input gives an empty string.
        /// </summary>
        public static string sqliteEscapeString(string input)
        {
            if (String.IsNullOrEmpty(input))
            {
                return "";
            }
            return input.Replace("'", "''");
        }

        /// <summary>
        /// Escapes a value as sqliteEscapeString does, for a LIKE pattern written with ESCAPE '^':
        /// ^, % and _ then match only themselves.
        /// </summary>
        public static string sqliteEscapeLike(string input)
        {
            // The ^ is doubled first so the carets added before % and _ are not doubled again. For
            // example, 5%_a^ becomes 5^%^_a^^.
            return sqliteEscapeString(input).Replace("^", "^^").Replace("%", "^%").Replace("_", "^_");
        }
        
        /// <summary>
        /// The connection string names only the file; the connection is returned unopened, and the
        /// caller owns it.
        /// </summary>
        public System.Data.SQLite.SQLiteConnection getConnection(string dbPath)
        {
            string connectionString = string.Format("data source={0}", dbPath);
            return new System.Data.SQLite.SQLiteConnection(connectionString);
        }

        /// <summary>
        /// Each call makes its own unopened connection, reachable through command.Connection.
        /// </summary>
        public System.Data.SQLite.SQLiteCommand getCommand(string dbPath)
        {
            System.Data.SQLite.SQLiteConnection conn = getConnection(dbPath);
            System.Data.SQLite.SQLiteCommand command = conn.CreateCommand();
            command.CommandType = System.Data.CommandType.Text;
            return command;
        }

        /// <summary>
        /// Returns the affected row count. It returns 0 when the open fails, in which case the
        /// error is logged, and 0 when the command throws, in which case it is not logged.
        /// </summary>
        public int executeCommand(string dbPath, string commandText)
        {
            int rows = 0;

            System.Data.SQLite.SQLiteCommand command = getCommand(dbPath);
            command.CommandText = commandText;
            // For a connection made by getCommand this is always true.
            if (command.Connection.State == System.Data.ConnectionState.Closed)
            {
                try
                {
                    command.Connection.Open();
                }
                catch (Exception ex)
                {
                    RalraRex.Utilities.Logger.logException(ex, RalraRex.Utilities.Logger.LogFile.STANDARD_QUERIES);
                    return 0;
                }
            }
            try
            {
                rows = command.ExecuteNonQuery();
                command.Connection.Close();
            }
            catch (Exception)
            {

            }
            return rows;
        }

        /// <summary>
        /// CloseConnection ties the connection to the reader, so closing the reader closes it. The
        /// caller must close the reader. It returns null when ExecuteReader throws, while a failed
        /// open throws to the caller.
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

        /// <summary>
        /// Holds two key/value tables, settings and KeyValueStore; KVStore reads this file.
        /// </summary>
        public static string getSettingsDBPath()
        {
            return createOnFirstAccess("valvibex_settings.db", DB.settings,
@"CREATE TABLE IF NOT EXISTS settings (key varchar(255) PRIMARY KEY NOT NULL, value text);
CREATE TABLE IF NOT EXISTS KeyValueStore (Key varchar(255) PRIMARY KEY NOT NULL, Value text);");
        }

        public static string getFileCacheDBPath()
        {
            // journal_path_idx indexes path, which serves lookups of cached entries by path.
            return createOnFirstAccess("valvibex_file_cache.db", DB.file_cache,
@"CREATE TABLE IF NOT EXISTS file_journal (
                        resourceId  varchar(64) PRIMARY KEY NOT NULL,
                        path        text NOT NULL,
                        fileName    text NOT NULL,
                        hash        varchar(65),
                        size        bigint,
                        mtime       bigint,
                        ctime       bigint,
                        servertime  bigint
                    );
CREATE INDEX IF NOT EXISTS journal_path_idx ON file_journal (path);
CREATE TABLE IF NOT EXISTS deleted_cache (resourceId varchar(64) PRIMARY KEY NOT NULL, servertime float(50,4));");
        }

        public static string getBackupConfDBPath()
        {
            // Four id-keyed tables list the directories and files to include in or exclude from
            // backup.
            return createOnFirstAccess("valvibex_backup_conf.db", DB.backup_conf,
@"CREATE TABLE IF NOT EXISTS includeDir (id integer PRIMARY KEY, dirPath text NOT NULL);
CREATE TABLE IF NOT EXISTS excludeDir (id integer PRIMARY KEY, dirPath text NOT NULL);
CREATE TABLE IF NOT EXISTS includeFile (id integer PRIMARY KEY, filePath text NOT NULL);
CREATE TABLE IF NOT EXISTS excludeFile (id integer PRIMARY KEY, filePath text NOT NULL);");
        }

        public static string getQueuesDBPath()
        {
            // The up and outAction tables have no primary key, so duplicate rows are allowed in
            // them.
            return createOnFirstAccess("valvibex_queues.db", DB.queues,
@"CREATE TABLE IF NOT EXISTS up (initiatedBy int NOT NULL, resourceId varchar(64), size bigint, filePath text NOT NULL);
CREATE TABLE IF NOT EXISTS down (
                        resourceId        varchar(64) PRIMARY KEY NOT NULL,
                        size              bigint NOT NULL,
                        parentResourceId  varchar(64) NOT NULL,
                        name              varchar(120) NOT NULL,
                        checksum          varchar(32) NOT NULL,
                        mtime             float(50,4) NOT NULL
                    );
CREATE TABLE IF NOT EXISTS inAction (
                        initiatedBy       int NOT NULL,
                        actionType        int NOT NULL,
                        resourceId        varchar(64) NOT NULL,
                        name              varchar(120) NOT NULL,
                        resourceType      int NOT NULL,
                        oldPath           text,
                        newPath           text,
                        parentResourceId  varchar(64) NOT NULL,
                        mtime             float(50,4) NOT NULL,
                        checksum          varchar(32),
                        size              bigint NOT NULL
                    );
CREATE TABLE IF NOT EXISTS outAction (initiatedBy int NOT NULL, actionType int NOT NULL, resourceId varchar(64), resourceType int NOT NULL, oldPath text, newPath text);");
        }

        public static string getSigCacheDBPath()
        {
            return createOnFirstAccess("valvibex_sig_cache.db", DB.sig_cache,
@"CREATE TABLE IF NOT EXISTS signature (resourceId varchar(64) PRIMARY KEY NOT NULL, hash varchar(65), sig blob, sigHash varchar(32));");
        }

        /// <summary>
        /// Creates the file and its tables on first access only, as the version queue does.
        /// </summary>
        private static string createOnFirstAccess(string fileName, DB database, string schema)
        {
            // The schema runs only when the file is missing. An existing file is returned as it
            // stands, even if its tables are absent.
            string dbPath = System.IO.Path.Combine(getDBDir(), fileName);
            if (!File.Exists(dbPath))
            {
                // The file exists before the schema runs, so any path lookup for this database
                // made meanwhile finds it and does not create it again.
                System.Data.SQLite.SQLiteConnection.CreateFile(dbPath);
                StandardQueries.executeNonQuery(schema, database);
            }
            return dbPath;
        }

        public static string getDBPath(DB database)
        {
            // DB.settings and any value not listed fall to the default, the settings file.
            switch (database)
            {
                case DB.file_cache: return getFileCacheDBPath();
                case DB.sig_cache: return getSigCacheDBPath();
                case DB.version_queue: return getVersionQueueDBPath();
                case DB.queues: return getQueuesDBPath();
                case DB.resumable_upload: return getResumableDBPath();
                case DB.backup_conf: return getBackupConfDBPath();
                default: return getSettingsDBPath();
            }
        }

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

                // This CREATE INDEX has no IF NOT EXISTS, but it runs only right after the file is
                // created, when the index cannot exist yet.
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
                // The unique index on (checksum, sighash) allows one row per pair, so a second
                // insert for the same pair fails.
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

        public static string getDBDir()
        {
            // CreateDirectory returns the existing folder without error, so the folder is made on
            // demand on each call.
            return Directory.CreateDirectory(Path.Combine(getAssemblyPath(), "Database")).FullName;
        }

        private static string getAssemblyPath()
        {
            // Location is the file of the assembly running this code, so the databases sit beside
            // it.
            return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }
    }
}
