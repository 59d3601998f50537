using System.Collections.Generic;
using System.Data.SQLite;
using RalraRex.DatabaseV2;

namespace RalraRex.Models
{
    /// <summary>
    /// Keeps the user's backup selection (the included and excluded folders and files) in the
    /// backup configuration database.
    /// </summary>
    public static class StatePersistence
    {
        /// <summary>
        /// Each pair is a table and its path column, in the same order as lists(). The names are
        /// concatenated into the SQL, so only these fixed strings may go there.
        /// </summary>
        private static readonly string[][] TABLES = {
            new[] { "includeDir", "dirPath" }, new[] { "excludeDir", "dirPath" },
            new[] { "includeFile", "filePath" }, new[] { "excludeFile", "filePath" } };

        /// <summary>
        /// The index of each dictionary must match its row in TABLES; both methods pair them by
        /// position.
        /// </summary>
        private static Dictionary<string, bool>[] lists(FileBrowserStatePersistence state)
        {
            return new[] { state.includeFolders, state.excludeFolders, state.includeFiles, state.excludeFiles };
        }

        public static FileBrowserStatePersistence getStatePersistence()
        {
            FileBrowserStatePersistence state = new FileBrowserStatePersistence();
            Dictionary<string, bool>[] targets = lists(state);
            using (DataController dc = StandardQueries.getControllerFromType(DB.backup_conf))
            using (SQLiteCommand command = dc.GetEmptyCommand())
            {
                for (int i = 0; i < TABLES.Length; i++)
                {
                    command.CommandText = "SELECT " + TABLES[i][1] + " FROM " + TABLES[i][0];
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Only the keys matter. A path stored twice ends up as one key.
                            targets[i][reader.GetString(0)] = true;
                        }
                    }
                }
            }
            // A selection that was just loaded counts as unchanged.
            state.changesMade = false;
            return state;
        }

        /// <summary>Replaces the stored selection with the given one.</summary>
        public static void saveStatePersistence(FileBrowserStatePersistence state)
        {
            Dictionary<string, bool>[] sources = lists(state);
            using (DataController dc = StandardQueries.getControllerFromType(DB.backup_conf))
            using (SQLiteCommand command = dc.GetEmptyCommand())
            using (SQLiteTransaction transaction = dc.db.BeginTransaction())
            {
                for (int i = 0; i < TABLES.Length; i++)
                {
                    // Clears the previous table's @path so that DELETE runs with no parameters.
                    command.Parameters.Clear();
                    command.CommandText = "DELETE FROM " + TABLES[i][0];
                    command.ExecuteNonQuery();
                    command.CommandText = "INSERT INTO " + TABLES[i][0] + " (" + TABLES[i][1] + ") VALUES (@path)";
                    // Every key is written, whether its value is true or false.
                    foreach (string path in sources[i].Keys)
                    {
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@path", path);
                        command.ExecuteNonQuery();
                    }
                }
                // All four tables are replaced in one transaction. If any statement throws, the
                // transaction is disposed without a commit and the stored selection stays as it
                // was.
                transaction.Commit();
            }
            state.changesMade = false;
        }
    }
}
