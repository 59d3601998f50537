/*
 * Keeps four SQLite work queues in DB.queues in step with each other: down holds pending
 * downloads, up pending uploads, inAction remote changes to apply locally, and outAction local
 * changes to send. Each add method first checks the sync license, then calls resourceQueueState to
 * see which queues already hold the same resource id or path. It uses that answer to skip the new
 * entry, drop a conflicting one, or rewrite a pending row, so a resource is not both downloaded
 * and uploaded. Path-to-id lookups go through a FileManagement instance that the marshall owns and
 * Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyteRix.GlobalSettings;
using RalraRex.Database;
using RalraRex.Utilities;
using System.IO;
using System.Globalization;
using RalraRex.Global.Settings;
using RalraRex.ResourceLimits;
using RalraRex.DatabaseV2;
using RalraRex.InterApp.Remoting.Global.Data;
using EvveLio.Request.RequestObjects;
using RalraRex.InterApp.Remoting.ClientServer;
using RalraRex.InterApp.Remoting.RemotedObjects;
using MPCBClient.Data.SessionData;
using DataSet = EvveLio.Request.RequestObjects.DataSet;

using RalraRex.RemoteData.FileManagement;

namespace RalraRex.Sync
{
    public class QueueMarshall
    {
        /// <summary>
        /// Written as initiatedBy into up, inAction and outAction rows; for uploads, EVENTOR also
        /// decides whether the too-large signal is sent.
        /// </summary>
        private Initiator _initiator;
        private FileManagement _fileManagement;
        /// <summary>
        /// NONE is 1 rather than 0, so it is a bit of its own; resourceQueueState starts from it
        /// and clears it only when inAction matches, e.g. a resource queued only for download
        /// yields NONE|DOWNLOAD = 9.
        /// </summary>
        [Flags] public enum QueueState {NONE = 1, INACTION = 2, OUTACTION = 4, DOWNLOAD = 8, UPLOAD = 16}

        public QueueMarshall(Initiator initiator)
        {
            _initiator = initiator;
            // Scoped to the SYNC dataset and used to map file paths to resource ids.
            _fileManagement = new FileManagement(DataSet.SYNC);    
        }

        public int DownloadQueueCount()
        {
            // Counts only the down table; indexerShouldWait covers all four queues.
            return StandardQueries.countOnly("SELECT Count(*) FROM down", DB.queues);
        }

        public void addToDownloadQueue(string resourceId, string parentResourceId, 
            long size, string name, string checksum, double mtime)
        {
            // Every add method returns silently without a sync license, leaving the queues
            // unchanged.
            if (!ResourceLimits.ResourceLimits.syncLicenseCheck())
            {
                return;
            }

            // No file path is passed, so only rows with the same resourceId count here.
            QueueState res = resourceQueueState(resourceId);
            // if there is an upload action on this resource, do not add this download to the download queue, and 
            // do not remove the upload queue entry
            if ((res & QueueState.UPLOAD) != 0) 
            {
                return;
            }
            // if there's an inaction action, delete that because
            // it will be taken care of because of this queue operation
            StandardQueries.executeNonQuery(string.Format("DELETE FROM inAction WHERE resourceId = '{0}';", DBUtils.sqliteEscapeString(resourceId)), DB.queues);

            // InvariantCulture keeps the double mtime written with a dot decimal separator
            // whatever the machine locale; the name is stripped of illegal file characters first,
            // so the queued name may differ from the one passed in.
            string cmdstr = string.Format(CultureInfo.InvariantCulture, "INSERT INTO down " +
                "(resourceId, size, parentResourceId, name, checksum, mtime) VALUES " +
                "('{0}', {1}, '{2}', '{3}', '{4}', {5});",
                DBUtils.sqliteEscapeString(resourceId), size, DBUtils.sqliteEscapeString(parentResourceId), 
                DBUtils.sqliteEscapeString(StringUtil.cleanIllegalFileChars(name)), DBUtils.sqliteEscapeString(checksum), mtime);

            // execute the insert command
            StandardQueries.executeNonQuery(cmdstr, DB.queues);
        }

        public void addToUploadQueue(string filePath)
        {
            //if user's license type doesn't allow syncing, just quit
            if (!ResourceLimits.ResourceLimits.syncLicenseCheck())
            {
                return;
            }

            // A missing path is dropped with no log entry.
            if (!File.Exists(filePath))
                return;

            {
                FileInfo fi = new FileInfo(filePath);
                // A file larger than the remaining sync space is never queued, e.g. a 5,000-byte
                // file with 4,000 bytes remaining stops here.
                if (fi.Length > ResourceLimits.ResourceLimits.syncSpaceRemaining())
                {
                    if (_initiator == Initiator.EVENTOR)
                    {
                        //signal this so that I can warn the user
                        SingleInstanceServers.commands.signalFileTooLarge(filePath, FileTooLargeEventArgs.Dataset.SYNC);
                    }
                    // The flag is stored in settings so it outlives this call; nothing in this
                    // class sets it back to false.
                    Settings.SetValue(Settings.SettingKey.SyncFolderOutOfSpace, "true");
                    Logger.logMessage("not adding to upload queue: low space! file=" + filePath, Logger.LogFile.QUEUE_MARSHALL);
                    return;
                }

                string resourceId = _fileManagement.getResourceIdByPath(filePath);
                // With no journal row the file has never been recorded, so it is always treated as
                // changed and goes on to be queued.
                List<object> resourceInfo = CollectionQueries.GetQueryResult("SELECT * FROM file_journal WHERE resourceId='" + DBUtils.sqliteEscapeString(resourceId) + "'", DB.file_cache, typeof(file_journal));
                //check for the fact that we're already up to date
                if (resourceInfo.Count > 0)
                {
                    long mtimeOfFileInJournal = ((file_journal)resourceInfo[0]).mtime;
                    DateTime mtimeOfActualFile = File.GetLastWriteTime(filePath);
                    // ToBinary packs the DateTime kind together with its ticks, so this comparison
                    // only holds if the journal stores mtime in the same encoding.
                    long actualMtime = mtimeOfActualFile.ToBinary();
                    if (mtimeOfFileInJournal >= actualMtime)
                    {
                        return;
                    }
                }
                // if there's a download already pending on this file, terminate the download because we want to
                // upload this file.
                // if the resourceId is missing, the item is a new upload.
                QueueState res = resourceQueueState(resourceId, filePath);
                // The id check keeps a new file, whose id is empty, from deleting down rows that
                // also carry an empty resourceId.
                if (!string.IsNullOrEmpty(resourceId) && (res & QueueState.DOWNLOAD) != 0)
                {
                    expungeDown(resourceId);
                }
                // Size falls back to 0 if FileInfo throws, so the row is still inserted.
                long size = 0;
                try
                {
                    FileInfo fileInfo = new FileInfo(filePath);
                    size = fileInfo.Length;
                }
                catch (Exception) { } //can't get size of a directory

                // No culture is passed because every numeric value here is an integer.
                string cmdstr = string.Format("INSERT INTO up " +
                    "(initiatedBy, resourceId, size, filePath) VALUES " +
                    "({0}, '{1}', {2}, '{3}');",
                    (int)_initiator, DBUtils.sqliteEscapeString(resourceId), size, DBUtils.sqliteEscapeString(filePath)
                );
                StandardQueries.executeNonQuery(cmdstr, DB.queues);
            }
        }

        public void addIncomingAction(string resourceId, string parentResourceId, string name, ResourceType resourceType, ActionType actionType, double mtime, long size, string checksum,
            string oldPath = "", string newPath = "")
        {
            if (!ResourceLimits.ResourceLimits.syncLicenseCheck())
            {
                return;
            }
            
            // some actions are to be ignored, since there's already a queue item operating on this resource
            QueueState res = resourceQueueState(resourceId);
            // if there is another item in one of the other queues operating on the same resource, skip the action,
            // unless the action is a delete.
            if (res != QueueState.NONE && actionType != ActionType.DELETE) 
            {
                return;
            }

            // if the resource is in the incoming action queue, do not add another entry
            if ((res & QueueState.INACTION) != 0) 
            {
                return;
            }

            // InvariantCulture keeps the double mtime written with a dot decimal separator.
            string cmdstr = string.Format(CultureInfo.InvariantCulture, "INSERT INTO inAction " +
                "(initiatedBy, actionType, resourceId, name, resourceType, oldPath, newPath, mtime, parentResourceId, checksum, size) VALUES " +
                "({0},{1},'{2}','{3}',{4},'{5}','{6}',{7},'{8}','{9}',{10});",
                (int)_initiator, (int)actionType, 
                DBUtils.sqliteEscapeString(resourceId), DBUtils.sqliteEscapeString(name), 
                (int)resourceType, DBUtils.sqliteEscapeString(oldPath), DBUtils.sqliteEscapeString(newPath),
                mtime, DBUtils.sqliteEscapeString(parentResourceId), DBUtils.sqliteEscapeString(checksum), size
            );
            StandardQueries.executeNonQuery(cmdstr, DB.queues);
        }

        public void addOutgoingAction(ResourceType resourceType, ActionType actionType, string newPath, string oldPath, string resourceId = "")
        {
            if (!ResourceLimits.ResourceLimits.syncLicenseCheck())
            {
                return;
            }

            // Only DELETE resolves an id; for other action types resId stays empty, so the
            // inserted row carries no resourceId and queue matching relies on newPath.
            string resId = "";
            if (actionType == ActionType.DELETE)
            {
                if (string.IsNullOrEmpty(resourceId))
                {
                    resId = _fileManagement.getResourceIdByPath(newPath);
                    if (string.IsNullOrEmpty(resId) && actionType == ActionType.DELETE) // the file was uploaded moved and deleted (fast) EventNewCreated was queue-able but not yet queue from EventMoved
                    {
                        // Instead of queuing a second row, the pending outAction for this path is
                        // rewritten in place as a delete, with oldPath and newPath both set to the
                        // path and resourceId set to whatever this lookup returned.
                        resId = StandardQueries.executeScalarString(string.Format("SELECT resourceId FROM outAction WHERE newPath = '{0}';", DBUtils.sqliteEscapeString(newPath)), DB.queues);
                        StandardQueries.executeNonQuery(string.Format("UPDATE outAction SET actionType = {0}, oldPath = '{1}', newPath = '{1}', resourceId = '{2}' WHERE newPath LIKE '{3}' ESCAPE '^';", (int)actionType, DBUtils.sqliteEscapeString(newPath), DBUtils.sqliteEscapeString(resId), DBUtils.sqliteEscapeLike(newPath)), DB.queues);
                        return;
                    }
                }
                else
                {
                    resId = resourceId;
                }
                if (string.IsNullOrEmpty(resId))
                {
                    Logger.logMessage("adding outgoing action halted - no resourceId for: " + oldPath + "||" + newPath, Logger.LogFile.QUEUE_MARSHALL);
                    return;
                }    
            }

            // A download queued for the same id cancels the local change as well: the down row is
            // removed and no outAction is written.
            QueueState res = resourceQueueState(resId, newPath);
            // if there is a download on this item already, delete that instead
            if ((res & QueueState.DOWNLOAD) != 0)
            {
                expungeDown(resId);
                return;
            }

            string cmdstr = string.Format("INSERT INTO outAction " +
                "(initiatedBy, actionType, resourceId, resourceType, oldPath, newPath) VALUES " +
                "({0},{1},'{2}',{3},'{4}','{5}')",
                (int)_initiator, (int)actionType, DBUtils.sqliteEscapeString(resId),
                (int)resourceType, DBUtils.sqliteEscapeString(oldPath), DBUtils.sqliteEscapeString(newPath));
            StandardQueries.executeNonQuery(cmdstr, DB.queues);
        }

        /*
            checks all the queues to see are any actions queued up for a resource
            returns the union of the possible actions
        */
        public QueueState resourceQueueState(string resourceId, string filePath = "")
        {
            // The length guard switches the path branch off when filePath is empty, the default,
            // since an empty LIKE pattern would otherwise match every row whose newPath is empty;
            // then only resourceId matches.
            string whereClause = string.Format("resourceId='{0}' OR (newPath LIKE '{2}' ESCAPE '^' AND length('{1}')!=0)", DBUtils.sqliteEscapeString(resourceId), DBUtils.sqliteEscapeString(filePath), DBUtils.sqliteEscapeLike(filePath));
            QueueState state = QueueState.NONE;
            if (StandardQueries.countOnly(QF.select("inAction", "Count(*)", whereClause), DB.queues) != 0)
            {
                // Plain assignment here clears the NONE bit; the later checks OR their bits onto
                // whatever state holds.
                state = QueueState.INACTION;
            }

            if (StandardQueries.countOnly(QF.select("outAction", "Count(*)", whereClause), DB.queues) != 0)
            {
                state |= QueueState.OUTACTION;
            }
            
            // down rows are matched by resourceId alone; the path is not consulted.
            whereClause = string.Format("resourceId='{0}'", DBUtils.sqliteEscapeString(resourceId));
            if (StandardQueries.countOnly(QF.select("down", "Count(*)", whereClause), DB.queues) != 0)
            {
                state |= QueueState.DOWNLOAD;
            }

            // up keeps its path in filePath, so the path branch tests that column instead of
            // newPath.
            whereClause = string.Format("resourceId='{0}' OR (filePath LIKE '{2}' ESCAPE '^' AND length('{1}')!=0)", DBUtils.sqliteEscapeString(resourceId), DBUtils.sqliteEscapeString(filePath), DBUtils.sqliteEscapeLike(filePath));
            if (StandardQueries.countOnly(QF.select("up", "Count(*)", whereClause), DB.queues) != 0)
            {
                state |= QueueState.UPLOAD;
            }

            return state;
        }

        public void clearAllQueues()
        {
            // Empties all four queues with no license check, one DELETE per table.
            string[] qs = new string[] { "inAction", "outAction", "up", "down" };

            foreach (string s in qs)
            {
                StandardQueries.executeNonQuery("DELETE FROM " + s, DB.queues);
            }
        }

        private int expungeInAction(long resId)
        {
            string whereClause = string.Format("resourceId = '{0}'", resId);
            return expungeFromTable("inAction", whereClause);
        }

        private int expungeOutAction(long resId, string path)
        {
            string whereClause = string.Format("resourceId = '{0}' OR (newPath = '{1}' AND newPath != '')", resId, DBUtils.sqliteEscapeString(path));
            return expungeFromTable("outAction", whereClause);
        }

        private int expungeDown(string resId)
        {
            // Used when an upload or an outgoing action supersedes a pending download of the same
            // resource.
            string whereClause = string.Format("resourceId = '{0}'", DBUtils.sqliteEscapeString(resId));
            return expungeFromTable("down", whereClause);
        }

        private int expungeUp(long resId, string path)
        {
            string whereClause = string.Format("resourceId = '{0}' OR (newPath = '{1}' AND newPath != '')", resId, DBUtils.sqliteEscapeString(path));
            return expungeFromTable("up", whereClause);
        }

        /*
           generalized method for deleting items
        */
        private int expungeFromTable(string table, string where)
        {
            // Both table and where are formatted in as-is, so callers must escape any values
            // inside the clause.
            return StandardQueries.executeNonQuery(string.Format("DELETE FROM {0} WHERE {1};", table, where), DB.queues);
        }

        public bool indexerShouldWait()
        {
            // The four counts are summed, so a single row in any queue, e.g. one up row giving
            // count 1, makes the indexer wait.
            int count = 0;
            count += StandardQueries.countOnly("SELECT Count(*) FROM inAction", DB.queues);
            count += StandardQueries.countOnly("SELECT Count(*) FROM down", DB.queues);
            count += StandardQueries.countOnly("SELECT Count(*) FROM outAction", DB.queues);
            count += StandardQueries.countOnly("SELECT Count(*) FROM up", DB.queues);
            if (count > 0)
            {
                return true;
            }
            return false;
        }

        public void Dispose()
        {
            // Releases the FileManagement created in the constructor; the null check lets a second
            // call through without error only while the field is non-null.
            if (_fileManagement != null)
                _fileManagement.Dispose();
        }
    }
}
