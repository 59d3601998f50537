/*
 * Runs a low-priority background thread that applies server-side changes to the local sync folder.
 * Those changes arrive in two SQLite queue tables, inAction (folder renames, deletes and new
 * folders) and down (file downloads), and each table has a failed_ copy for retries. Each pass
 * picks the queue whose oldest row has the earliest mtime and works through that queue. Most
 * handlers first remove the resource from both the live and the failed table, then re-insert it
 * into the failed table if applying it fails. Success is recorded as LastSyncSuccessTime. The
 * static ignore lists are shared with UpQueueProcessor, which drops the filesystem events caused
 * by the local changes made here. The constructor creates the failed tables, so it must run before
 * processing starts.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Logger = RalraRex.Utilities.Logger;
using DBUtils = RalraRex.Database.DBUtils;
using EvveLio.Request.RequestObjects;
using System.Threading;
using RalraRex.Utilities;
using RalraRex.DatabaseV2;
using Settings = CyteRix.GlobalSettings;
using System.Linq;
using RalraRex.RemoteData.FileManagement;
using RalraRex.Win32;
using System.IO;
using System.Globalization;

namespace RalraRex.Sync
{
    public class DownQueueProcessor
    {
        /// <summary>
        /// Built on DataSet.HISTORY. It does the local file work, the server downloads and the
        /// conversions between resource ids, sync paths and filesystem paths.
        /// </summary>
        private FileManagement _fileManagement;
        private Thread _downQueueThread;
        private QueueMarshall _queueMarshall;

        /// <summary>
        /// Set by abort() and read by process() and processDownload() between items.
        /// startDownQueueProcessor clears it before it starts a new thread.
        /// </summary>
        private bool _abort;
        /// <summary>
        /// Holds new paths of local renames made by this processor while they happen.
        /// UpQueueProcessor treats a rename or new folder at such a path as an echo and drops it.
        /// The list is created lazily on the first read. Every read returns a new synchronized
        /// wrapper over the same list, so single calls such as Add, Contains and Remove are locked,
        /// but a Contains followed by a Remove is not one atomic step.
        /// </summary>
        public static ArrayList ignoreRenameList
        {
            get
            {
                if (_ignoreRenameList == null)
                {
                    _ignoreRenameList = new ArrayList();
                }
                return ArrayList.Synchronized(_ignoreRenameList);
            }
        }
        /// <summary>
        /// Holds resource ids of folders and files being deleted locally by this processor, so that
        /// UpQueueProcessor drops the matching delete instead of sending it to the server. It uses
        /// the same lazy creation and per-call synchronized wrapper as ignoreRenameList.
        /// </summary>
        public static ArrayList ignoreDeleteList
        {
            get
            {
                if (_ignoreDeleteList == null)
                {
                    _ignoreDeleteList = new ArrayList();
                }
                return ArrayList.Synchronized(_ignoreDeleteList);
            }
        }
        /// <summary>
        /// Holds paths of folders being created locally by this processor. UpQueueProcessor checks
        /// both uploads and new-folder actions against it and removes an entry once it has matched
        /// it.
        /// </summary>
        public static ArrayList ignoreCreateList
        {
            get
            {
                if (_ignoreCreateList == null)
                {
                    _ignoreCreateList = new ArrayList(); ;
                }
                return ArrayList.Synchronized(_ignoreCreateList);
            }
        }
        private static ArrayList _ignoreRenameList;
        private static ArrayList _ignoreDeleteList;
        private static ArrayList _ignoreCreateList;

        /// <summary>
        /// Creates failed_down and failed_inAction when sqlite_master shows no object of that name.
        /// resourceId is the primary key in both tables, so a resource can sit in a failed table
        /// only once. The handlers below expunge a resource from both tables before they re-insert
        /// it.
        /// </summary>
        public DownQueueProcessor()
        {
            int num = StandardQueries.executeScalarInt("select count(*) from sqlite_master where name='failed_down';"
                                                         , DB.queues);
            if (num <= 0)
            {
                StandardQueries.executeNonQuery(@"CREATE TABLE failed_down (
                  resourceId        varchar(64) PRIMARY KEY NOT NULL UNIQUE,
                  size              bigint NOT NULL,
                  parentResourceId  varchar(64) NOT NULL,
                  name              varchar(120) NOT NULL,
                  checksum          varchar(32) NOT NULL,
                  mtime             float(50,4) NOT NULL
                );"
                , DB.queues);
            }
            num = StandardQueries.executeScalarInt("select count(*) from sqlite_master where name='failed_inAction';"
                                                    , DB.queues);
            if (num <= 0)
            {
                StandardQueries.executeNonQuery(@"CREATE TABLE failed_inAction (
                      initiatedBy       int NOT NULL,
                      actionType        int NOT NULL,
                      resourceId        varchar(64) PRIMARY KEY NOT NULL,
                      name              varchar(120) NOT NULL,
                      resourceType      int NOT NULL,
                      oldPath           varchar(255),
                      newPath           varchar(255),
                      parentResourceId  varchar(64) NOT NULL,
                      mtime             float(50,4) NOT NULL,
                      checksum          varchar(32),
                      size              bigint NOT NULL
                    );"
                , DB.queues);
            }

            _fileManagement = new FileManagement(DataSet.HISTORY);
            _queueMarshall = new QueueMarshall(Initiator.DOWN_QUEUE_PROCESSOR);
        }

        /// <summary>
        /// This only sets a flag, and the loop stops at its next check, so an item already in
        /// progress finishes. A later start clears the flag.
        /// </summary>
        public void abort()
        {
            if (isRunning())
            {
                _abort = true;
            }
        }

        /// <summary>
        /// This is the body of the worker thread. Each pass waits one second, asks getNextQueue
        /// which queue to work, and handles one whole batch of that queue. An exception is logged
        /// and the loop goes on with the next pass.
        /// </summary>
        public void process()
        {
            while (!_abort)
            {
                Thread.Sleep(1000);

                try
                {
                    string nextQueue = getNextQueue();

                    switch (nextQueue)
                    {
                        case "inaction":
                            processActions();
                            // The continue skips the extra 200 ms idle wait below, so a busy queue
                            // is polled about once a second.
                            continue;
                        case "down":
                            processDownload();
                            continue;
                    }

                    // When no queue has work, the loop checks the abort flag before the extra wait
                    // so that stopping is not delayed.
                    if (_abort) break;
                    Thread.Sleep(200);
                }
                catch (Exception ex)
                {
                    Logger.logException(ex, Logger.LogFile.SYNC);
                }
            }
        }

        public bool isRunning()
        {
            if (_downQueueThread != null && _downQueueThread.IsAlive)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts a new thread only when none is alive, so repeated calls do not start a second
        /// worker. The thread is a background thread, so it does not keep the process alive on
        /// exit.
        /// </summary>
        public void startDownQueueProcessor()
        {
            if (!isRunning())
            {
                _abort = false;
                _downQueueThread = new
                Thread(this.process);
                _downQueueThread.IsBackground = true;
                _downQueueThread.Priority = ThreadPriority.Lowest;
                _downQueueThread.Name = "Download Queue Thread";
                _downQueueThread.Start();
            }
        }

        /// <summary>
        /// Picks the queue to work next by comparing the oldest mtime in each. A time of 0 stands
        /// for "nothing found", so a row whose mtime really is 0 counts as absent. The failed
        /// tables are only read when their live table is empty. Example: oldest inAction 100 and
        /// oldest down 90 give "down". Equal times give "inaction".
        /// </summary>
        private string getNextQueue()
        {
            // Each of these stays 0 when its table is empty or its query throws. A failed table is
            // only read when its live table is empty.
            double inActionNext = 0;
            double inActionFailedNext = 0;
            double downNext = 0;
            double downFailedNext = 0;

            try
            {
                List<Object> list = CollectionQueries.GetQueryResult("SELECT * FROM inAction ORDER BY mtime LIMIT 1", DB.queues, typeof(inAction));

                if (list.Count > 0)
                    inActionNext = (list[0] as inAction).mtime;
                else
                {
                    list = CollectionQueries.GetQueryResult("SELECT * FROM failed_inAction ORDER BY mtime LIMIT 1", DB.queues, typeof(failed_inAction));
                    if (list.Count > 0)
                    {
                        inActionFailedNext = (list[0] as failed_inAction).mtime;
                    }
                }
            }
            catch (Exception)
            {

            }

            try
            {
                List<Object> list = CollectionQueries.GetQueryResult("SELECT * FROM down ORDER BY mtime LIMIT 1", DB.queues, typeof(down));
    
                if (list.Count > 0)
                    downNext = (list[0] as down).mtime;
                else
                {
                    list = CollectionQueries.GetQueryResult("SELECT * FROM failed_down ORDER BY mtime LIMIT 1", DB.queues, typeof(failed_down));
                    if (list.Count > 0)
                    {
                        downFailedNext = (list[0] as failed_down).mtime;
                    }
                }
            }
            catch (Exception)
            {
            }


            if (inActionNext == 0 && downNext == 0 && inActionFailedNext == 0 && downFailedNext == 0)
            {
                return "no queues";
            }
            // Here only the failed tables hold rows. Failed actions win when they are older or
            // equal, or when failed_down is empty. Example: failed inAction 70 and failed down 0
            // give "inaction".
            if (inActionNext == 0 && downNext == 0 && inActionFailedNext != 0 && (downFailedNext == 0 || inActionFailedNext <= downFailedNext))
            {
                return "inaction";
            }
            // Example: failed inAction 70 and failed down 50 give "down". If failed inAction is 0
            // and failed down is 50, this test is false (0 > 50), and the next test returns
            // "down".
            if (inActionNext == 0 && downNext == 0 && inActionFailedNext > downFailedNext)
            {
                return "down";
            }
            // A live queue beats the other side's failed queue. Example: live inAction empty,
            // failed inAction 50 and live down 100 give "down", because downNext is non-zero and
            // the failed-only branches above are skipped.
            if (inActionNext == 0)
            {
                return "down";
            }
            if (downNext == 0)
            {
                return "inaction";
            }
            if (inActionNext <= downNext)
            {
                return "inaction";
            }
            if (downNext < inActionNext)
            {
                return "down";
            }

            return "no queues";
        }

        /// <summary>
        /// Loads every live download oldest first. If there are none, it loads every failed
        /// download and waits 30 seconds first, so failed items are not retried in a tight loop.
        /// Each item is expunged from both tables, then it is skipped if the journal shows the
        /// local copy is current, renamed locally if only its name changed, and downloaded
        /// otherwise. Several outcomes return from the whole method after one item. Items not yet
        /// reached were not expunged, so they stay queued for the next pass.
        /// </summary>
        private void processDownload()
        {
            List<Object> list = CollectionQueries.GetQueryResult("SELECT * FROM down ORDER BY mtime;", DB.queues, typeof(down));
            if (list.Count == 0)
            {
                list = CollectionQueries.GetQueryResult("SELECT * FROM failed_down ORDER BY mtime;", DB.queues, typeof(failed_down));
                if (list.Count > 0)
                {
                    System.Threading.Thread.Sleep(30 * 1000); //30 secs
                }
            }

            foreach (Object o in list)
            {
                try
                {
                    // Checked before each item, so an abort leaves the remaining rows in their
                    // tables.
                    if (_abort)
                        return;

                    down currentDown = o as down;

                    //remove any with the same resid
                    expungeDownload(currentDown.resourceId);

                    // Looks up the file_journal row for this resource in the file cache. An
                    // existing row tells whether the local copy only needs a rename or may already
                    // match the server.
                    List<Object> lo = CollectionQueries.GetQueryResult("SELECT * FROM file_journal WHERE resourceId like '" + DBUtils.sqliteEscapeString(currentDown.resourceId) + "'", DB.file_cache, typeof(file_journal));
                    if (lo.Count > 0)
                    {
                        file_journal fj = lo[0] as file_journal;
                        // The server name differs from the journal name, so the file is renamed in
                        // place. If the rename does not return SUCCESS, the code falls through to
                        // the general path below, which tries the rename again and then downloads.
                        if (fj.fileName != currentDown.name)
                        {
                            if (processFileRename(currentDown) == FileManagement.FileRenameResult.SUCCESS)
                            {
                                Settings.Settings.SetValue(Settings.Settings.SettingKey.LastSyncSuccessTime, currentDown.mtime.ToString());
                                return;
                            }
                        }
                        else
                        {
                            String localFilePath = _fileManagement.syncPathToFileSystemPath(fj.path + fj.fileName);
                            // The checksums are compared without regard to case, and the file must
                            // also exist on disk. A matching hash alone does not count if the
                            // local file was removed.
                            if (fj.hash.ToUpper() == currentDown.checksum.ToUpper()
                                && File.Exists(localFilePath))
                            {
                                Settings.Settings.SetValue(Settings.Settings.SettingKey.LastSyncSuccessTime, currentDown.mtime.ToString());
                                return;
                            }
                        }

                    }

                    // A second rename attempt covers resources that have no journal row. INUSE
                    // means the local file is locked, so the item waits in failed_down. NO_FILE
                    // and other results fall through to the download.
                    FileManagement.FileRenameResult renameResult = processFileRename(currentDown);
                    if (renameResult == FileManagement.FileRenameResult.INUSE)
                    {
                        putDownIntoFailedQueue(currentDown);
                        return;
                    }

                    // A journal servertime at or after this item's mtime means the local copy is
                    // already as new, so nothing is fetched. The mtime is formatted with the
                    // invariant culture so the SQL always gets '.' as the decimal separator.
                    if (StandardQueries.countOnly("SELECT Count(*) FROM file_journal WHERE resourceId like '" + DBUtils.sqliteEscapeString(currentDown.resourceId) + "'" +
                                  " AND servertime >= " + currentDown.mtime.ToString(CultureInfo.InvariantCulture), DB.file_cache) != 0)
                    {
                        Settings.Settings.SetValue(Settings.Settings.SettingKey.LastSyncSuccessTime, currentDown.mtime.ToString());
                        return;
                    }


                    // getRemoteFile returning 0 is treated as a failed download.
                    if (_fileManagement.getRemoteFile(currentDown.resourceId, currentDown.parentResourceId, currentDown.name, currentDown.checksum, currentDown.mtime) == 0)
                    {
                        //shove it into the failed queue
                        putDownIntoFailedQueue(currentDown);
                    }
                    else
                    {
                        Settings.Settings.SetValue(Settings.Settings.SettingKey.LastSyncSuccessTime, currentDown.mtime.ToString());
                    }
                }
                catch (Exception ex)
                {
                    // The item was already removed from the queues, so it goes to the retry queue.
                    Logger.logException(ex, Logger.LogFile.SYNC);
                    // If this insert throws, for example because the resource is already in
                    // failed_down, the exception leaves the loop and is logged by process().
                    putDownIntoFailedQueue(o as down);
                }
            }
        }

        /// <summary>
        /// Strings are escaped and numbers are formatted with the invariant culture, so an mtime of
        /// 1.5 is written as 1.5 and never as 1,5. The resourceId primary key makes a second insert
        /// for the same resource throw.
        /// </summary>
        private void putDownIntoFailedQueue(down down)
        {
            StandardQueries.executeNonQuery(String.Format(CultureInfo.InvariantCulture, @"INSERT INTO failed_down (resourceId, size, parentResourceId, name, checksum, mtime) VALUES ('{0}',{1},'{2}','{3}','{4}',{5});",
                                                          DBUtils.sqliteEscapeString(down.resourceId),
                                                          down.size,
                                                          DBUtils.sqliteEscapeString(down.parentResourceId),
                                                          DBUtils.sqliteEscapeString(down.name),
                                                          DBUtils.sqliteEscapeString(down.checksum),
                                                          down.mtime),
                                            DB.queues);
        }

        /// <summary>
        /// Enum fields are stored as their int values. oldPath, newPath and checksum are written as
        /// quoted strings.
        /// </summary>
        private void putActionIntoFailedQueue(inAction action)
        {
            StandardQueries.executeNonQuery(String.Format(CultureInfo.InvariantCulture, @"INSERT INTO failed_inAction (initiatedBy, actionType, resourceId, name, resourceType, oldPath, newPath, parentResourceId, mtime, checksum, size) VALUES ({0},{1},'{2}','{3}',{4},'{5}','{6}','{7}',{8},'{9}',{10});",
                                                          (int)action.initiatedBy,
                                                          (int)action.actionType,
                                                          DBUtils.sqliteEscapeString(action.resourceId),
                                                          DBUtils.sqliteEscapeString(action.name),
                                                          (int)action.resourceType,
                                                          DBUtils.sqliteEscapeString(action.oldPath),
                                                          DBUtils.sqliteEscapeString(action.newPath),
                                                          DBUtils.sqliteEscapeString(action.parentResourceId),
                                                          action.mtime,
                                                          DBUtils.sqliteEscapeString(action.checksum),
                                                          action.size)
                                            ,DB.queues);
        }

        /// <summary>
        /// Handles every live action oldest first. Failed actions are used only when no live ones
        /// exist; they are read without ORDER BY and without the 30-second pause that failed
        /// downloads get. Names and paths are stripped of illegal characters before they are used.
        /// File names get the path rules and other resources get the file-name rules.
        /// </summary>
        private void processActions()
        {
            List<Object> list = CollectionQueries.GetQueryResult("SELECT * FROM inAction ORDER BY mtime", DB.queues, typeof(inAction));
            inAction[] actions = list.ConvertAll(o => o as inAction).ToArray();

            if (actions.Length == 0)
            {
                list = CollectionQueries.GetQueryResult("SELECT * FROM failed_inAction", DB.queues, typeof(inAction));
                actions = list.ConvertAll(o => o as inAction).ToArray();
            }

            foreach (inAction action in actions)
            {
                if (action.resourceType == ResourceType.FILE)
                    action.name = StringUtil.cleanIllegalPathChars(action.name);
                else
                    action.name = StringUtil.cleanIllegalFileChars(action.name);

                action.newPath = StringUtil.cleanIllegalPathChars(action.newPath);
                action.oldPath = StringUtil.cleanIllegalPathChars(action.oldPath);

                // Only rename, delete and make-dir are dispatched. A row with any other action
                // type is left in its table.
                switch (action.actionType)
                {
                    case ActionType.RENAME:
                        {
                            processFolderRename(action, action.resourceType);
                            break;
                        }
                    case ActionType.DELETE:
                        {
                            processDelete(action, action.resourceType);
                            break;
                        }
                    case ActionType.MAKE_DIR:
                        {
                            processNewDir(action, action.resourceType);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// newPath stays on ignoreCreateList while the folder is made, so the upload side drops the
        /// create event. When the parent resource has no local path, the action is expunged and not
        /// re-queued, so it is dropped. An empty resource id from createFolder counts as failure.
        /// </summary>
        private void processNewDir(inAction action, ResourceType resType)
        {
            DownQueueProcessor.ignoreCreateList.Add(action.newPath);

            expungeAction(action.resourceId);

            var parentPath = _fileManagement.fullPathFromResourceId(action.parentResourceId);

            if (!String.IsNullOrEmpty(parentPath))
            {
                var successResId = _fileManagement.createFolder(action.newPath);

                if (String.IsNullOrEmpty(successResId))
                {
                    //if we fail this, we try again next time. if we fail and re-add it, we'll retry this instantly
                    putActionIntoFailedQueue(action);
                }
            }

            DownQueueProcessor.ignoreCreateList.Remove(action.newPath);
        }

        /// <summary>
        /// The resource id stays on ignoreDeleteList during the delete so the upload side drops the
        /// echo. A folder counts as done when deleteFolderNoAPI succeeds or when deleted_cache
        /// already has it at a servertime at or after this mtime. A file counts as done when
        /// deleteFileNoAPI returns a non-zero value.
        /// </summary>
        private void processDelete(inAction action, ResourceType resType)
        {
            expungeAction(action.resourceId);

            if (resType == ResourceType.DIR)
            {
                DownQueueProcessor.ignoreDeleteList.Add(action.resourceId);
                if (_fileManagement.deleteFolderNoAPI(action.resourceId, action.parentResourceId, action.name, action.mtime) ||
                    StandardQueries.countOnly("SELECT Count(*) FROM deleted_cache WHERE resourceId like '" + DBUtils.sqliteEscapeString(action.resourceId) + "'" +
                              " AND servertime>=" + action.mtime.ToString(CultureInfo.InvariantCulture), DB.file_cache) != 0)
                {
                    // For folders the success time is written without a check, unlike the file
                    // branch below.
                    Settings.Settings.SetValue(Settings.Settings.SettingKey.LastSyncSuccessTime, action.mtime.ToString());
                }
                else
                {
                    putActionIntoFailedQueue(action);
                }

                DownQueueProcessor.ignoreDeleteList.Remove(action.resourceId);
            }
            else if (resType == ResourceType.FILE)
            {
                DownQueueProcessor.ignoreDeleteList.Add(action.resourceId);
                double deleteResult = _fileManagement.deleteFileNoAPI(action.resourceId, action.parentResourceId, action.name, action.mtime);

                if (deleteResult != 0)
                {
                    // LastSyncSuccessTime is only moved forward. Example: a stored 200 and an
                    // mtime of 150 keep 200. A stored value that is missing or cannot be parsed
                    // leaves 0, so 150 is written.
                    double lastSuccessTime = 0; double.TryParse(Settings.Settings.GetSetting(CyteRix.GlobalSettings.Settings.SettingKey.LastSyncSuccessTime).value, out lastSuccessTime);
                    if (lastSuccessTime <= 0 || action.mtime >= lastSuccessTime)
                        Settings.Settings.SetValue(Settings.Settings.SettingKey.LastSyncSuccessTime, action.mtime.ToString());
                }
                else
                {
                    putActionIntoFailedQueue(action);
                }

                DownQueueProcessor.ignoreDeleteList.Remove(action.resourceId);
            }
        }


        /// <summary>
        /// Only folders are handled here. After renameDir succeeds and the path really changed, the
        /// folder is recorded under its new path, and every file_journal path under the old remote
        /// prefix is rewritten. Both prefixes are forced to end in one backslash so "A\B" does not
        /// match "A\BC\".
        /// </summary>
        private void processFolderRename(inAction action, ResourceType resType)
        {
            if (resType == ResourceType.DIR)
            {
                expungeAction(action.resourceId);
                DownQueueProcessor.ignoreRenameList.Add(action.newPath);

                if (_fileManagement.renameDir(action.oldPath, action.newPath))
                {
                    //if it was a rename we need to update the local database
                    if (action.newPath != action.oldPath)
                    {
                        _fileManagement.insertFolderNoAPI(action.newPath, action.resourceId);
                        if (!String.IsNullOrEmpty(action.oldPath) && !String.IsNullOrEmpty(action.newPath))
                        {
                            string remoteOldPath = _fileManagement.convertToRemotePath(action.oldPath).TrimEnd(new char[] { '\\' }) + "\\";
                            string remoteNewPath = _fileManagement.convertToRemotePath(action.newPath).TrimEnd(new char[] { '\\' }) + "\\";

                            // Example: old "A\B\" and new "A\C\" turn the path "A\B\x\" into
                            // "A\C\" plus SUBSTR(path, 5, ...), which is "A\C\x\". The LIKE
                            // pattern comes from sqliteEscapeLike and uses '^' as its escape
                            // character.
                            string q = String.Format("UPDATE file_journal SET path = '{0}' || SUBSTR(path, LENGTH('{1}')+1, LENGTH(path)-LENGTH('{1}'))  WHERE path LIKE '{2}%' ESCAPE '^'", 
                                                        DBUtils.sqliteEscapeString(remoteNewPath), DBUtils.sqliteEscapeString(remoteOldPath), DBUtils.sqliteEscapeLike(remoteOldPath));
                            StandardQueries.executeNonQuery(q, DB.file_cache);
                        }
                    }

                    // The success time only moves forward, as in processDelete.
                    double lastSuccessTime = 0; double.TryParse(Settings.Settings.GetSetting(CyteRix.GlobalSettings.Settings.SettingKey.LastSyncSuccessTime).value, out lastSuccessTime);
                    if (lastSuccessTime <= 0 || action.mtime >= lastSuccessTime)
                        Settings.Settings.SetValue(Settings.Settings.SettingKey.LastSyncSuccessTime, action.mtime.ToString());
                }
                else
                {
                    //if we fail this, we try again next time. if we fail and re-add it, we'll retry this instantly
                    putActionIntoFailedQueue(action);
                }

                DownQueueProcessor.ignoreRenameList.Remove(action.newPath); //removing this gives the queue time to catch up
            }
        }

        /// <summary>
        /// Returns NO_FILE when the resource has no local path or when any exception occurs. The
        /// caller then downloads instead. The target is the server name in the parent folder.
        /// </summary>
        private FileManagement.FileRenameResult processFileRename(down down)
        {
            try
            {
                var parentPath = _fileManagement.fullPathFromResourceId(down.parentResourceId);
                var fullPath = _fileManagement.fullPathFromResourceId(down.resourceId);
                FileManagement.FileRenameResult ret = FileManagement.FileRenameResult.NO_FILE;

                // When fullPath is empty but the parent is known, the method also ends with
                // NO_FILE at the bottom, because only a resource that is already local can be
                // renamed.
                if (String.IsNullOrEmpty(parentPath) && String.IsNullOrEmpty(fullPath))
                {
                    return FileManagement.FileRenameResult.NO_FILE;
                }

                if (!String.IsNullOrEmpty(fullPath))
                {
                    var newPath = Path.Combine(_fileManagement.syncPathToFileSystemPath(parentPath), down.name);

                    var oldPath = _fileManagement.syncPathToFileSystemPath(fullPath);

                    // While the rename runs, newPath is on ignoreRenameList, so
                    // UpQueueProcessor.processRename drops the resulting local rename instead of
                    // sending it back.
                    ignoreRenameList.Add(newPath);
                    ret = tryRenameFile(oldPath, newPath, down.resourceId, down.checksum);
                    ignoreRenameList.Remove(newPath); //removing this gives the queue time to catch up
                    return ret;
                }
            }
            catch
            {

            }
            return FileManagement.FileRenameResult.NO_FILE;
        }

        /// <summary>
        /// Only a SUCCESS result records the new path for the resource through insertFileNoAPI.
        /// Other results leave the local database as it was.
        /// </summary>
        private FileManagement.FileRenameResult tryRenameFile(string oldPath, string newPath, string resourceId, string hash)
        {
            FileManagement.FileRenameResult ret = _fileManagement.renameFileNoAPI(oldPath, newPath, hash);
            if (ret == FileManagement.FileRenameResult.SUCCESS)
            {
                _fileManagement.insertFileNoAPI(resourceId, newPath);
            }
            return ret;
        }

        /// <summary>
        /// Removes the resource from both inAction and failed_inAction, so whatever happens next it
        /// is only queued again by an explicit re-insert. Then it refreshes the shell icon.
        /// </summary>
        private void expungeAction(string resourceId)
        {
            StandardQueries.executeNonQuery("DELETE FROM inAction WHERE resourceId like '" + DBUtils.sqliteEscapeString(resourceId) +"'", RalraRex.DatabaseV2.DB.queues);
            StandardQueries.executeNonQuery("DELETE FROM failed_inAction WHERE resourceId like '" + DBUtils.sqliteEscapeString(resourceId) +"'", RalraRex.DatabaseV2.DB.queues);
            refreshFileIcon(resourceId);
        }

        /// <summary>
        /// Removes the resource from both down and failed_down, then refreshes the shell icon.
        /// </summary>
        private void expungeDownload(string resourceId)
        {
            StandardQueries.executeNonQuery("DELETE FROM down WHERE resourceId like '" + DBUtils.sqliteEscapeString(resourceId) + "'", RalraRex.DatabaseV2.DB.queues);
            StandardQueries.executeNonQuery("DELETE FROM failed_down WHERE resourceId like '" + DBUtils.sqliteEscapeString(resourceId) + "'", RalraRex.DatabaseV2.DB.queues);

            refreshFileIcon(resourceId);
        }

        /// <summary>
        /// File.Exists is false for directories, so only file resources trigger the shell
        /// notification.
        /// </summary>
        private void refreshFileIcon(string resourceId)
        {
            string linkPath = _fileManagement.fullPathFromResourceId(resourceId);
            linkPath = _fileManagement.syncPathToFileSystemPath(linkPath);

            if (File.Exists(linkPath))
                Shell.SHChangeNotify(linkPath);
        }
    }
}
