/*
 * Runs a low-priority background thread that sends local changes to the server. It reads the "up"
 * table (files to upload through createFile) and the "outAction" table (local renames, deletes and
 * new folders). Each pass uploads at most one file and walks every pending action. Deletes are
 * gathered in massDeleteQueue and sent together once half a second passes with no new delete.
 * Before acting it checks DownQueueProcessor's static ignore lists; a match means the change came
 * from the download side's own local work, so the row is dropped instead of being sent back. Files
 * that have an Office owner file next to them are skipped on each pass until that file is gone.
 */
using System;
using System.Threading;
using System.Collections;
using System.IO;
using Logger = RalraRex.Utilities.Logger;
using DBUtils = RalraRex.Database.DBUtils;
using RalraRex.Win32;
using RalraRex.DatabaseV2;
using RalraRex.RemoteData.FileManagement;
using EvveLio.Request.RequestObjects;
using System.Collections.Generic;

namespace RalraRex.Sync
{
    public class UpQueueProcessor
    {
        private FileManagement _fileManagement;
        private Thread _upQueueThread;
        private bool _abort;

        public UpQueueProcessor()
        {
            _fileManagement = new FileManagement(DataSet.HISTORY);
        }

        public bool isRunning()
        {
            if (_upQueueThread != null && _upQueueThread.IsAlive)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts a thread only when none is alive. An exception while setting up the thread is
        /// logged, not thrown.
        /// </summary>
        public void startUpQueueProcessor()
        {
            if (!isRunning())
            {
                try
                {
                    _abort = false;
                    _upQueueThread = new
                    Thread(new ThreadStart(this.process));
                    _upQueueThread.IsBackground = true;
                    _upQueueThread.Priority = ThreadPriority.Lowest;
                    _upQueueThread.Name = "Upload Queue Thread";
                    _upQueueThread.Start();
                }
                catch (Exception e)
                {
                    Logger.logException(e, Logger.LogFile.SYNC);
                }
            }
        }

        /// <summary>
        /// The time the last new key went into massDeleteQueue. The batch is sent only after 500 ms
        /// pass without a new key.
        /// </summary>
        private DateTime lastMassDeleteAdded;
        /// <summary>
        /// Maps a resource id to true for a file and false for anything else. It is created on the
        /// first pass that has actions. An entry leaves only when massDelete returns its id, so an
        /// unreturned delete stays for the next batch.
        /// </summary>
        private Dictionary<string, bool> massDeleteQueue;

        /// <summary>
        /// Both processors run on every pass because &amp;= does not short-circuit. The extra
        /// 2-second wait happens only when both report no rows. A pass where every upload is
        /// blocked by an Office file still counts as busy.
        /// </summary>
        private void process()
        {
            bool empty = false;
            while (!_abort)
            {
                Thread.Sleep(1000);

                try
                {
                    empty = !processUpload();
                    empty &= !processActions();

                    if (empty)
                    {
                        if (_abort) break;
                        System.Threading.Thread.Sleep(2000);
                    }
                }
                catch (Exception e)
                {
                    Logger.logException(e, Logger.LogFile.SYNC);
                }
            }
        }

        /// <summary>
        /// Returns false only when "up" is empty. It takes the first row without an Office owner
        /// file and returns true without uploading anything if every row has one.
        /// </summary>
        private bool processUpload()
        {
            List<Object> uploadList = CollectionQueries.GetQueryResult("SELECT * FROM up", DB.queues, typeof(up));

            if (uploadList.Count == 0) return false;

            if (uploadList.Count > 0)
            {
                int i = 0;

                up fileToSync = uploadList[0] as up;

                while (hasAssociatedOfficeTempFile(fileToSync.filePath))
                {
                    i++;
                    if (i >= uploadList.Count) { return true; }
                    fileToSync = uploadList[i] as up;
                }

                string resId = "";
                string thisPath = fileToSync.filePath;

                // A path on ignoreCreateList was created by the download side. The ignore entry is
                // consumed here, and resId is still empty, so only outAction rows matching this
                // path are removed.
                if (DownQueueProcessor.ignoreCreateList.Contains(thisPath))
                {
                    expungeAction(resId, thisPath);
                    DownQueueProcessor.ignoreCreateList.Remove(thisPath);
                    return true;
                }

                bool result = _fileManagement.createFile(thisPath, out resId);
                // The up row is deleted when createFile reports success or leaves resId empty, and
                // the shell is told about the path.
                if (result == true || resId == "")
                {
                    StandardQueries.executeNonQuery("DELETE FROM up WHERE filePath LIKE '" + DBUtils.sqliteEscapeLike(thisPath) + "' ESCAPE '^'", DB.queues);
                    Shell.SHChangeNotify(thisPath);

                }
                // If the file no longer exists, outAction rows for its path or resource are
                // dropped too.
                if (!File.Exists(thisPath))
                {
                    expungeAction(resId, thisPath);
                }

            }

            return true;
        }

        /// <summary>
        /// Returns false only when outAction is empty. Delete rows are not expunged here, so they
        /// are read again on later passes. ContainsKey keeps a repeated delete from resetting the
        /// timer.
        /// </summary>
        private bool processActions()
        {
            List<Object> actionList = CollectionQueries.GetQueryResult("SELECT * FROM outAction", DB.queues, typeof(outAction));
            outAction[] outActions = actionList.ConvertAll(o => o as outAction).ToArray();

            if (outActions.Length == 0)
            {
                return false;
            }

            if (massDeleteQueue == null)
            {
                massDeleteQueue = new Dictionary<string, bool>();
                lastMassDeleteAdded = DateTime.UtcNow;
            }

            foreach (outAction action in outActions)
            {
                if (hasAssociatedOfficeTempFile(action.newPath)) continue;

                ActionType actionType = action.actionType;
                ResourceType resType = action.resourceType;

                switch (actionType)
                {
                    case ActionType.RENAME:
                        {
                            processRename(action, resType);
                            break;
                        }
                    case ActionType.DELETE:
                        {
                            // The download side already deleted this resource locally, so the row
                            // is only removed.
                            if (DownQueueProcessor.ignoreDeleteList.Contains(action.resourceId))
                                expungeAction(action.resourceId, "");
                            else
                            {
                                if(!massDeleteQueue.ContainsKey(action.resourceId)) //do a mass delete - more efficient
                                {
                                    massDeleteQueue[action.resourceId]= resType == ResourceType.FILE;
                                    lastMassDeleteAdded = DateTime.UtcNow;
                                }
                            }
                            break;
                        }
                    case ActionType.MAKE_DIR:
                        {
                            processNewDir(action, resType);
                            break;
                        }

                }
            }

            // Example: deletes added at 0 ms and 300 ms are sent together by the first pass after
            // 800 ms.
            if ((DateTime.UtcNow - lastMassDeleteAdded).TotalMilliseconds > 500 && massDeleteQueue.Count > 0)
            {//execute threshold - half a second since the last mass delete queue item was added
                foreach (var removedResId in _fileManagement.massDelete(massDeleteQueue))
                    massDeleteQueue.Remove(removedResId);
           }

            return true;
        }

        /// <summary>
        /// A path on either ignore list was created or renamed by the download side. The row is
        /// removed and both ignore entries are consumed. Otherwise the row is removed only when
        /// createFolder returns a non-empty resource id, so a failed create is retried on the next
        /// pass.
        /// </summary>
        private void processNewDir(outAction action, ResourceType resType)
        {
            if (DownQueueProcessor.ignoreCreateList.Contains(action.newPath) ||
                DownQueueProcessor.ignoreRenameList.Contains(action.newPath))
            {
                expungeAction(action.resourceId, action.newPath);
                DownQueueProcessor.ignoreCreateList.Remove(action.newPath);
                DownQueueProcessor.ignoreRenameList.Remove(action.newPath);
                return;
            }

            Logger.logMessage("OUT: create folder " + action.newPath, Logger.LogFile.SYNC);
            String resId = _fileManagement.createFolder(action.newPath);

            if (resId != "")
            {
                expungeAction(action.resourceId, action.newPath);
            }
        }

        /// <summary>
        /// Looks for an Office owner file ("~$" plus the name) next to the file. It tries the full
        /// name, then the name with its first character dropped when it is exactly 12 characters
        /// long, or its first two dropped when it is longer. Example: "report2024.docx" (15
        /// characters) also checks "~$port2024.docx". Names that already start with "~$", and an
        /// empty path such as a delete's, return false.
        /// </summary>
        private bool hasAssociatedOfficeTempFile(string filePath)
        {
            // check for temp office file
            var fileName = Path.GetFileName(filePath);
            if (String.IsNullOrEmpty(fileName) || fileName.StartsWith("~$"))
            {
                return false;
            }

            // The folder is normalized to end in exactly one backslash before the owner-file name
            // is appended.
            var folderPath = Path.GetDirectoryName(filePath).TrimEnd(new char[] { '\\' }) + "\\";
            var officeTempPath = folderPath + "~$" + fileName;
            if (File.Exists(officeTempPath))
            {
                return true;
            }

            int charsToTrim = 0;

            if (fileName.Length == 12)
            {
                charsToTrim = 1;
            }

            if (fileName.Length > 12)
            {
                charsToTrim = 2;
            }

            fileName = fileName.Substring(charsToTrim, fileName.Length - charsToTrim);

            officeTempPath = folderPath + "~$" + fileName;

            if (File.Exists(officeTempPath))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A new path on ignoreRenameList means the download side made the rename, so no server
        /// call is made. For folders and files the row is removed whatever the rename call does, so
        /// a rename is never retried. The shell is notified for newPath even for other resource
        /// types.
        /// </summary>
        private void processRename(outAction action, ResourceType resType)
        {
            switch (resType)
            {
                case ResourceType.DIR:
                    {
                        if (!DownQueueProcessor.ignoreRenameList.Contains(action.newPath))
                            _fileManagement.renameFolder(action.oldPath, action.newPath);
                        expungeAction(action.resourceId, action.newPath);
                        break;
                    }
                case ResourceType.FILE:
                    {
                        if (!DownQueueProcessor.ignoreRenameList.Contains(action.newPath))
                            _fileManagement.renameFile(action.oldPath, action.newPath);
                        expungeAction(action.resourceId, action.newPath);
                        break;
                    }
            }
            Shell.SHChangeNotify(action.newPath);
        }

        private void expungeAction(string resId, string path)
        {
            // An empty resId or an empty path matches nothing on its side, because of the length
            // and NOT LIKE '' tests. Example: ("", p) removes only rows whose newPath matches p.
            // The path goes through sqliteEscapeLike, and '^' is the escape character.
            string removeQuery = String.Format("DELETE FROM outAction WHERE (resourceId = '{0}' AND length(resourceId) > 0) OR (newPath LIKE '{1}' ESCAPE '^' AND newPath NOT LIKE '');",
                                                DBUtils.sqliteEscapeString(resId), DBUtils.sqliteEscapeLike(path));
            StandardQueries.executeNonQuery(removeQuery, DB.queues);
        }

        /// <summary>
        /// Sets the stop flag only. The loop notices it at its next check, and
        /// startUpQueueProcessor clears it.
        /// </summary>
        public void abort()
        {
            if (isRunning())
            {
                _abort = true;
            }
        }
    }
}
