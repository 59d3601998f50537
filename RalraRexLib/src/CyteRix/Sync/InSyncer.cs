using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using CyteRix.GlobalSettings;
using EvveLio;
using EvveLio.Request.RequestObjects;
using RalraRex;
using RalraRex.DatabaseV2;
using RalraRex.RemoteData.FileManagement;
using RalraRex.Sync;
using RalraRex.Utilities;

namespace CyteRix.Sync
{
    public interface IInSyncer : IDisposable
    {
        void sync(bool overridden);
    }

    /// <summary>
    /// Pulls the server's changes to the sync folder: compares them with the journal and queues
    /// the downloads and the folder renames, deletes and creations for the down worker.
    /// </summary>
    public class InSyncer : IInSyncer
    {
        private FileManagement _fileManagement = new FileManagement(DataSet.SYNC);
        private QueueMarshall _queueMarshall = new QueueMarshall(Initiator.IN_SYNCER);

        /// <summary>
        /// Asks for the changes since the last successful sync, or for all of them when overridden
        /// or when there is no prior sync information.
        /// </summary>
        public void sync(bool overridden)
        {
            try
            {
                // Returns the sync root's resource id, which the loop below skips.
                string rootId = _fileManagement.createFolder(Settings.GetSetting(Settings.SettingKey.SyncFolderPath).value);
                double since = 0;
                bool noPriorInfo;
                bool.TryParse(KVStore.GetValue(KVStore.KVKey.sync_no_prior_info).Value, out noPriorInfo);
                // since stays 0, meaning all changes, when overridden, when there is no prior
                // info, or when LastSyncSuccessTime fails to parse.
                if (!overridden && !noPriorInfo)
                {
                    double.TryParse(Settings.GetSetting(Settings.SettingKey.LastSyncSuccessTime).value, out since);
                }
                List<SyncItem> changes;
                using (ALTANIXClient client = new ALTANIXClient(SystemInfo.getResourceDir(), DataSet.SYNC, true))
                {
                    changes = client.getSyncChanges(since);
                }
                Logger.logMessage("in sync: " + changes.Count + " changes since " + since, Logger.LogFile.SYNC);
                // Deletes are left out because their path comes from the journal. Two non-delete
                // entries for one resource_id make ToDictionary throw, the catch logs it, and
                // nothing is queued.
                Dictionary<string, SyncItem> byId = changes.Where(c => c.action != "delete").ToDictionary(c => c.resource_id);

                // The remote path of a resource: its parent's path from this listing or the journal.
                string remotePath(string resourceId)
                {
                    SyncItem item;
                    // A resource outside this listing resolves through the journal, which ends the
                    // recursion.
                    if (!byId.TryGetValue(resourceId, out item))
                    {
                        return _fileManagement.fullPathFromResourceId(resourceId);
                    }
                    string parentPath = remotePath(item.parent_resource_id);
                    // An empty parent path means unknown and is passed down, so the child is
                    // skipped. A parent "Sync\Docs" with name "a.txt" gives "Sync\Docs\a.txt".
                    return parentPath == "" ? "" : parentPath + "\\" + item.name;
                }

                foreach (SyncItem item in changes)
                {
                    string known = _fileManagement.fullPathFromResourceId(item.resource_id);
                    string path = item.action == "delete" ? known : remotePath(item.resource_id);
                    ResourceType type = item.resource_type == "folder" ? ResourceType.FOLDER : ResourceType.FILE;
                    // Changes with no known path, the root itself, and changes the user has
                    // deleted locally at or after the server time are all skipped.
                    if (path == "" || item.resource_id == rootId || deletedSince(item))
                    {
                        continue;
                    }
                    string fsPath = _fileManagement.syncPathToFileSystemPath(path);
                    if (item.action == "delete")
                    {
                        _queueMarshall.addIncomingAction(item.resource_id, item.parent_resource_id, item.name, type, ActionType.DELETE, item.server_time, item.size, item.md5);
                    }
                    else if (type == ResourceType.FILE)
                    {
                        _queueMarshall.addToDownloadQueue(item.resource_id, item.parent_resource_id, item.size, item.name, item.md5, item.server_time);
                    }
                    else if (known == "")
                    {
                        _queueMarshall.addIncomingAction(item.resource_id, item.parent_resource_id, item.name, type, ActionType.MAKE_DIR, item.server_time, 0, "", "", fsPath);
                    }
                    else if (known != path)
                    {
                        _queueMarshall.addIncomingAction(item.resource_id, item.parent_resource_id, item.name, type, ActionType.RENAME, item.server_time, 0, "", _fileManagement.syncPathToFileSystemPath(known), fsPath);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.SYNC);
            }
            finally
            {
                // Signalled in finally, so a waiter is released even when the request or the
                // queueing fails.
                if (InSyncTimer.getSyncChangesDone != null)
                {
                    InSyncTimer.getSyncChangesDone.Set();
                }
            }
        }

        /// <summary>
        /// True when deleted_cache holds a local delete of the resource at or after the change.
        /// </summary>
        private bool deletedSince(SyncItem item)
        {
            using (DataController dc = StandardQueries.getControllerFromType(DB.file_cache))
            using (SQLiteCommand command = dc.GetEmptyCommand())
            {
                // A local delete at or after the server change time wins over that change.
                command.CommandText = "SELECT Count(*) FROM deleted_cache WHERE resourceId = @id AND servertime >= @time";
                command.Parameters.AddWithValue("@id", item.resource_id);
                command.Parameters.AddWithValue("@time", item.server_time);
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        public void Dispose()
        {
            _queueMarshall.Dispose();
            _fileManagement.Dispose();
        }
    }
}
