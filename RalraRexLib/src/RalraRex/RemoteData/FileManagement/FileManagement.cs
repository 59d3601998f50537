using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data.SQLite;
using System.Security.Cryptography;
using CyteRix.GlobalSettings;
using EvveLio;
using EvveLio.Request.RequestObjects;
using RalraRex.DatabaseV2;
using RalraRex.Sync;
using RalraRex.Utilities;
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

        public enum FileRenameResult { SUCCESS, NO_FILE, INUSE }

        private DataSet _dataSet;
        private ALTANIXClient _client;
        /// <summary>
        /// The write time of each folder when folderRequiresUpdate last looked at it.
        /// </summary>
        private Dictionary<string, DateTime> _folderWriteTimes = new Dictionary<string, DateTime>();

        public FileManagement(DataSet dataSet)
        {
            _dataSet = dataSet;
            _client = new ALTANIXClient(SystemInfo.getResourceDir(), dataSet, true);
        }

        private static string syncFolder
        {
            get { return Settings.GetSetting(Settings.SettingKey.SyncFolderPath).value.TrimEnd('\\', '/'); }
        }

        /// <summary>
        /// The remote form of a local path in the sync folder, e.g. "/home/u/Sync/a/b.txt" gives
        /// "{syncfolder}\a\b.txt". A path outside the sync folder is returned as it is.
        /// </summary>
        public string convertToRemotePath(string fsPath)
        {
            string folder = syncFolder;
            if (String.IsNullOrEmpty(folder) || !fsPath.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
            {
                return fsPath;
            }
            return SYNC_ROOT + fsPath.Substring(folder.Length).Replace('/', '\\');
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

        /// <summary>
        /// The local form of a remote path, e.g. "{syncfolder}\a\b.txt" gives "/home/u/Sync/a/b.txt".
        /// Any other path is returned as it is.
        /// </summary>
        public string syncPathToFileSystemPath(string remotePath)
        {
            if (remotePath == null || !remotePath.StartsWith(SYNC_ROOT))
            {
                return remotePath;
            }
            return syncFolder + remotePath.Substring(SYNC_ROOT.Length).Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// The remote path the journal holds for a resource, e.g. "{syncfolder}\a\b.txt", or "".
        /// </summary>
        public string fullPathFromResourceId(string resourceId)
        {
            try
            {
                using (DataController dc = StandardQueries.getControllerFromType(DB.file_cache))
                using (SQLiteCommand command = prepare(dc, "SELECT path || fileName FROM file_journal WHERE resourceId = @p0", resourceId))
                {
                    return (command.ExecuteScalar() ?? "").ToString().TrimEnd('\\');
                }
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.FILE_MANAGEMENT);
                return "";
            }
        }

        /// <summary>
        /// True when the folder (local or remote form) was written to since this instance last
        /// asked about it, or was never asked about.
        /// </summary>
        public bool folderRequiresUpdate(string folder)
        {
            DateTime written = Directory.GetLastWriteTimeUtc(syncPathToFileSystemPath(folder));
            DateTime seen;
            bool changed = !_folderWriteTimes.TryGetValue(folder, out seen) || seen != written;
            _folderWriteTimes[folder] = written;
            return changed;
        }

        /// <summary>
        /// Uploads the file, as a new file or a new version of the one at its path, and writes its
        /// journal row. On failure resId is "".
        /// </summary>
        public bool createFile(string fsPath, out string resId)
        {
            resId = "";
            try
            {
                string parentId = createFolder(Path.GetDirectoryName(fsPath));
                if (parentId == "" || !File.Exists(fsPath))
                {
                    return false;
                }
                FileInfo info = new FileInfo(fsPath);
                long size = info.Length;
                string md5 = fileMD5(fsPath);
                SyncItem item = _client.uploadSyncFile(parentId, info.Name, fsPath, md5);
                if (item == null)
                {
                    return false;
                }
                resId = item.resource_id;
                journal(resId, convertToRemotePath(fsPath), md5, size, info.LastWriteTime.ToBinary(), item.server_time);
                return true;
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.FILE_MANAGEMENT);
                return false;
            }
        }

        /// <summary>
        /// The folder's resource id. When the journal has none, the folder is made on the server
        /// (with any missing parents; the sync folder itself is the server's sync root), and also
        /// locally when the down worker is making it. "" on failure.
        /// </summary>
        public string createFolder(string fsPath)
        {
            fsPath = fsPath.TrimEnd('\\', '/');
            string resourceId = getResourceIdByPath(fsPath);
            string remotePath = convertToRemotePath(fsPath);
            if (resourceId != "" || !remotePath.StartsWith(SYNC_ROOT))
            {
                return resourceId;
            }
            try
            {
                SyncItem item = null;
                if (remotePath == SYNC_ROOT)
                {
                    item = _client.getSyncRoot();
                }
                else
                {
                    string parentId = createFolder(Path.GetDirectoryName(fsPath));
                    if (parentId != "")
                    {
                        item = _client.createSyncFolder(parentId, Path.GetFileName(fsPath));
                    }
                }
                if (item == null)
                {
                    return "";
                }
                journal(item.resource_id, remotePath, "", 0, 0, item.server_time);
                if (DownQueueProcessor.ignoreCreateList.Contains(fsPath))
                {
                    Directory.CreateDirectory(fsPath);
                }
                return item.resource_id;
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.FILE_MANAGEMENT);
                return "";
            }
        }

        public bool renameFile(string oldPath, string newPath)
        {
            return rename(oldPath, newPath);
        }

        public bool renameFolder(string oldPath, string newPath)
        {
            return rename(oldPath, newPath);
        }

        /// <summary>
        /// Renames or moves the resource on the server and in the journal. One the server does not
        /// hold yet is sent as new.
        /// </summary>
        private bool rename(string oldPath, string newPath)
        {
            string resourceId = getResourceIdByPath(oldPath);
            if (resourceId == "")
            {
                return Directory.Exists(newPath) ? createFolder(newPath) != "" : createFile(newPath, out resourceId);
            }
            try
            {
                string parentId = createFolder(Path.GetDirectoryName(newPath));
                if (parentId == "" || _client.moveSyncResource(resourceId, parentId, Path.GetFileName(newPath)) == null)
                {
                    return false;
                }
                setJournalPath(resourceId, newPath);
                return true;
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.FILE_MANAGEMENT);
                return false;
            }
        }

        /// <summary>
        /// Deletes the resources on the server (the value is true for a file) and drops those that
        /// are gone from the journal and from the outgoing delete queue. Gives the ids that are gone.
        /// </summary>
        public IEnumerable<string> massDelete(Dictionary<string, bool> resources)
        {
            List<string> gone = new List<string>();
            try
            {
                foreach (SyncItem item in _client.deleteSyncResources(resources.Keys.ToList()))
                {
                    forget(item.resource_id, item.server_time);
                    execute(DB.queues, "DELETE FROM outAction WHERE resourceId = @p0 AND actionType = @p1", item.resource_id, (int)ActionType.DELETE);
                    gone.Add(item.resource_id);
                }
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.FILE_MANAGEMENT);
            }
            return gone;
        }

        /// <summary>
        /// Downloads the file into its parent's local folder and writes its journal row. Gives the
        /// server time, or 0 on failure.
        /// </summary>
        public double getRemoteFile(string resourceId, string parentResourceId, string name, string checksum, double mtime)
        {
            string parentPath = fullPathFromResourceId(parentResourceId);
            if (parentPath == "")
            {
                return 0;
            }
            string fsPath = Path.Combine(syncPathToFileSystemPath(parentPath), name);
            // The watcher skips names ending in "tmp". The journal row is written before the file
            // is put in place, so the watcher finds it up to date and does not send it back.
            string temp = fsPath + ".tmp";
            try
            {
                if (!_client.downloadSyncFile(resourceId, temp) || !String.Equals(fileMD5(temp), checksum, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(temp);
                    return 0;
                }
                FileInfo info = new FileInfo(temp);
                journal(resourceId, convertToRemotePath(fsPath), checksum, info.Length, info.LastWriteTime.ToBinary(), mtime);
                if (File.Exists(fsPath))
                {
                    File.Replace(temp, fsPath, null);
                }
                else
                {
                    File.Move(temp, fsPath);
                }
                return mtime;
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.FILE_MANAGEMENT);
                return 0;
            }
        }

        /// <summary>
        /// Moves the local folder, with no server call.
        /// </summary>
        public bool renameDir(string oldPath, string newPath)
        {
            try
            {
                if (oldPath != newPath && Directory.Exists(oldPath))
                {
                    Directory.Move(oldPath, newPath);
                }
                return Directory.Exists(newPath);
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.FILE_MANAGEMENT);
                return false;
            }
        }

        /// <summary>
        /// Moves the local file, with no server call. Its journal row points at the new path first,
        /// so the watcher sends no delete for the old one. SUCCESS only when the file holds the
        /// given content; NO_FILE tells the caller to download it.
        /// </summary>
        public FileRenameResult renameFileNoAPI(string oldPath, string newPath, string hash)
        {
            string resourceId = getResourceIdByPath(oldPath);
            if (resourceId == "" || !File.Exists(oldPath))
            {
                return FileRenameResult.NO_FILE;
            }
            if (oldPath != newPath)
            {
                setJournalPath(resourceId, newPath);
                try
                {
                    File.Move(oldPath, newPath);
                }
                catch (IOException)
                {
                    setJournalPath(resourceId, oldPath);
                    return FileRenameResult.INUSE;
                }
            }
            return String.Equals(fileMD5(newPath), hash, StringComparison.OrdinalIgnoreCase) ? FileRenameResult.SUCCESS : FileRenameResult.NO_FILE;
        }

        public void insertFolderNoAPI(string newPath, string resourceId)
        {
            setJournalPath(resourceId, newPath);
        }

        public void insertFileNoAPI(string resourceId, string newPath)
        {
            setJournalPath(resourceId, newPath);
        }

        /// <summary>
        /// Deletes the local file, with no server call, and drops it from the journal. Gives the
        /// server time, or 0 on failure.
        /// </summary>
        public double deleteFileNoAPI(string resourceId, string parentResourceId, string name, double mtime)
        {
            try
            {
                string fsPath = syncPathToFileSystemPath(fullPathFromResourceId(resourceId));
                if (File.Exists(fsPath))
                {
                    File.Delete(fsPath);
                }
                forget(resourceId, mtime);
                return mtime;
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.FILE_MANAGEMENT);
                return 0;
            }
        }

        /// <summary>
        /// Deletes the local folder and all in it, with no server call, and drops them from the
        /// journal.
        /// </summary>
        public bool deleteFolderNoAPI(string resourceId, string parentResourceId, string name, double mtime)
        {
            try
            {
                string fsPath = syncPathToFileSystemPath(fullPathFromResourceId(resourceId));
                if (Directory.Exists(fsPath))
                {
                    Directory.Delete(fsPath, true);
                }
                forget(resourceId, mtime);
                return true;
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.FILE_MANAGEMENT);
                return false;
            }
        }

        /// <summary>
        /// Drops the resource and all below it from the journal, and notes in deleted_cache when it
        /// was deleted.
        /// </summary>
        private void forget(string resourceId, double servertime)
        {
            execute(DB.file_cache, "DELETE FROM file_journal WHERE resourceId = @p0 OR substr(path, 1, length(@p1)) = @p1", resourceId, fullPathFromResourceId(resourceId) + "\\");
            execute(DB.file_cache, "INSERT OR REPLACE INTO deleted_cache (resourceId, servertime) VALUES (@p0, @p1)", resourceId, servertime);
        }

        /// <summary>
        /// Points the resource's journal row, and the rows below it, at the new local path.
        /// </summary>
        private void setJournalPath(string resourceId, string fsPath)
        {
            string oldPath = fullPathFromResourceId(resourceId) + "\\";
            string newPath = convertToRemotePath(fsPath).TrimEnd('\\');
            int split = newPath.LastIndexOf('\\') + 1;
            execute(DB.file_cache, "UPDATE file_journal SET path = @p1, fileName = @p2 WHERE resourceId = @p0", resourceId, newPath.Substring(0, split), newPath.Substring(split));
            execute(DB.file_cache, "UPDATE file_journal SET path = @p1 || substr(path, length(@p0) + 1) WHERE substr(path, 1, length(@p0)) = @p0", oldPath, newPath + "\\");
        }

        /// <summary>
        /// Writes the journal row of a synced file or folder (a folder has no hash). The server time
        /// is stored rounded up to whole seconds.
        /// </summary>
        private void journal(string resourceId, string remotePath, string hash, long size, long mtime, double servertime)
        {
            int split = remotePath.LastIndexOf('\\') + 1;
            execute(DB.file_cache, "INSERT OR REPLACE INTO file_journal (resourceId, path, fileName, hash, size, mtime, ctime, servertime) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, 0, @p6)",
                resourceId, remotePath.Substring(0, split), remotePath.Substring(split), hash, size, mtime, (long)Math.Ceiling(servertime));
        }

        private static SQLiteCommand prepare(DataController dc, string sql, params object[] values)
        {
            SQLiteCommand command = dc.GetEmptyCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return command;
        }

        private static void execute(DB database, string sql, params object[] values)
        {
            using (DataController dc = StandardQueries.getControllerFromType(database))
            using (SQLiteCommand command = prepare(dc, sql, values))
            {
                command.ExecuteNonQuery();
            }
        }

        private static string fileMD5(string fsPath)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(fsPath))
            {
                return String.Concat(md5.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
