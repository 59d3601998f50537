using System;
using System.IO;
using System.Data.SQLite;
using CyteRix.GlobalSettings;
using RalraRex.DatabaseV2;
using DataSet = EvveLio.Request.RequestObjects.DataSet;

namespace RalraRex.RemoteData.FileManagement
{
    /// <summary>
    /// Sync's gateway to the server and the local file journal. Journal paths of the sync folder
    /// have the form "{syncfolder}\dir\" with the file name beside it.
    /// </summary>
    public class FileManagement : IDisposable
    {
        public const string SYNC_ROOT = "{syncfolder}";

        private DataSet _dataSet;

        public FileManagement(DataSet dataSet)
        {
            _dataSet = dataSet;
        }

        /// <summary>
        /// The remote form of a local path in the sync folder, e.g. "/home/u/Sync/a/b.txt" gives
        /// "{syncfolder}\a\b.txt". A path outside the sync folder is returned as it is.
        /// </summary>
        public string convertToRemotePath(string fsPath)
        {
            string syncFolder = Settings.GetSetting(Settings.SettingKey.SyncFolderPath).value.TrimEnd('\\', '/');
            if (String.IsNullOrEmpty(syncFolder) || !fsPath.StartsWith(syncFolder, StringComparison.OrdinalIgnoreCase))
            {
                return fsPath;
            }
            return SYNC_ROOT + fsPath.Substring(syncFolder.Length).Replace('/', '\\');
        }

        /// <summary>
        /// The resource id the journal holds for a local file or folder, or "" when it holds none.
        /// </summary>
        public string getResourceIdByPath(string fsPath)
        {
            string remotePath = convertToRemotePath(fsPath).TrimEnd('\\');
            int split = remotePath.LastIndexOf('\\') + 1;
            using (DataController dc = StandardQueries.getControllerFromType(DB.file_cache))
            using (SQLiteCommand command = dc.GetEmptyCommand())
            {
                command.CommandText = "SELECT resourceId FROM file_journal WHERE (path = @dir AND fileName = @name) OR (path = @folder AND fileName = '') LIMIT 1";
                command.Parameters.AddWithValue("@dir", remotePath.Substring(0, split));
                command.Parameters.AddWithValue("@name", remotePath.Substring(split));
                command.Parameters.AddWithValue("@folder", remotePath + "\\");
                try
                {
                    object resourceId = command.ExecuteScalar();
                    return resourceId == null || resourceId == DBNull.Value ? "" : resourceId.ToString();
                }
                catch (Exception ex)
                {
                    RalraRex.Utilities.Logger.logException(ex, RalraRex.Utilities.Logger.LogFile.FILE_MANAGEMENT);
                    return "";
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
