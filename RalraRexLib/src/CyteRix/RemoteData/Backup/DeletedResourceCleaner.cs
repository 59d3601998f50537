/*
 * Removes deleted resources from the local file_journal cache in the file_cache database. cleanDB
 * looks up the journal rows for the given ids and deletes those rows by id. It then deletes every
 * row whose path lies under any of them that is a folder. It logs the counts and the elapsed time
 * to the backup log.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using RalraRex.Database;
using RalraRex.DatabaseV2;
using RalraRex.Utilities;

namespace CyteRix.RemoteData.Backup
{
    internal class DeletedResourceCleaner
    {
        /// <summary>
        /// Row shape for the lookup query; its field names match the selected columns resourceId,
        /// path (path joined with fileName) and hash.
        /// </summary>
        private class QRes
        {
            public string resourceId;
            public string path;
            public string hash;

            // Default constructor for initialising.
            public QRes() { }
        }

        /// <summary>
        /// The rows are read before any delete, since the id delete would remove the folder rows
        /// needed to build the path filter.
        /// </summary>
        public static void cleanDB(IEnumerable<string> deletedIds)
        {
            Logger.logMessage("starting cleanup of local cache", Logger.LogFile.BACKUP);

            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            List<string> folders = new List<string>();
            List<string> files = new List<string>();

            List<object> queryResult = CollectionQueries.GetQueryResult(string.Format("SELECT resourceId, path || fileName AS path, hash FROM file_journal WHERE resourceId IN ({0});", Converters.getCSVFromStringList(deletedIds.ToList(), true)), DB.file_cache, typeof(QRes));
            foreach (QRes x in queryResult)
            {
                // An empty hash marks a folder. Its path is given exactly one trailing backslash,
                // so 'C:\docs' and 'C:\docs\' both become 'C:\docs\', and the later prefix match
                // cannot catch a sibling such as 'C:\docs2'.
                if (x.hash.Length == 0)
                    folders.Add(x.path.TrimEnd('\\') + @"\");

                // Every found row, folder or file, is deleted by id; ids with no journal row are
                // dropped from this list.
                files.Add(x.resourceId);
            }

            if (files.Count > 0)
            {
                int count = StandardQueries.executeNonQuery(
                    string.Format("DELETE FROM file_journal WHERE resourceId IN ({0})",
                        Converters.getCSVFromStringList(files, true)),
                    DB.file_cache);

                Logger.logMessage(string.Format("removed {0:N0} files from local cache by single ID", count),
                    Logger.LogFile.BACKUP);
            }

            if (folders.Count > 0)
            {
                System.Text.StringBuilder sbQuery = new System.Text.StringBuilder();
                sbQuery.Append("DELETE FROM file_journal WHERE");
                bool isFirstItem = true;
                foreach (string x in folders)
                {
                    // Each folder adds an OR'd prefix match, so every row under a deleted folder
                    // is removed even if its own id was not in the list. A % or _ in the folder
                    // path is escaped, so it matches only itself.
                    sbQuery.Append(string.Format(" {0}path LIKE '{1}%' ESCAPE '^'", isFirstItem ? "" : "OR ", DBUtils.sqliteEscapeLike(x)));
                    isFirstItem = false;
                }
                int count = StandardQueries.executeNonQuery(sbQuery.ToString(), DB.file_cache);
                Logger.logMessage(string.Format("removed {0:N0} resources from local cache by path", count),
                    Logger.LogFile.BACKUP);
            }

            Logger.logMessage(string.Format("spent {0} cleaning deleted resources from local cache", stopWatch.Elapsed), Logger.LogFile.BACKUP);
        }
    }
}
