/*   Indexer Class
 *   Conducts local index of sync folder, syncing this with the server
 *   and uploads any changes to the server.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using CyteRix;
using System.Timers;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using RalraRex;
using RalraRex.Utilities;

using EvveLio.Request.RequestObjects;

namespace RalraRex.Sync
{
    /// <summary>
    /// Scans the sync folder on a low-priority background thread, queueing new folders for creation
    /// and files for upload through a QueueMarshall. At most once an hour it first queues deletes
    /// for cached entries whose folders or files are gone from disk. After each completed pass with
    /// a subscriber, a repeating 2-minute timer starts the next pass.
    /// </summary>
    public class Indexer
    {
        protected string _syncPath;
        protected Thread _indexThread;
        /// <summary>
        /// Cooperative stop flag set by abortIndexing and checked between items in scanFolder.
        /// </summary>
        protected bool _stopThread;
        public event IndexerCompleteEvent IndexerComplete;
        public delegate void IndexerCompleteEvent(object sender, EventArgs e);
        RalraRex.RemoteData.FileManagement.FileManagement _fileManagement;
        QueueMarshall _queueMarshall;
        public Indexer()
        {
            // The path read here is the root the scan starts from and the one folder whose files
            // are always scanned.
            _fileManagement = new RemoteData.FileManagement.FileManagement(DataSet.ORIGINAL);
            _syncPath = CyteRix.GlobalSettings.Settings.GetSetting(CyteRix.GlobalSettings.Settings.SettingKey.SyncFolderPath).value;            
            _queueMarshall = new QueueMarshall(Initiator.INDEXER);
        }
        public void Dispose()
        {
            // Releases the timer, file management and queue; a running index thread is not stopped
            // here.
            if (_indexTimer != null)
                _indexTimer.Dispose();
            if (_fileManagement != null)
                _fileManagement.Dispose();           
            if (_queueMarshall != null)
                _queueMarshall.Dispose();
        }
        public bool isRunning()
        {
            if (_indexThread != null && _indexThread.IsAlive)
            {
                return true;
            }
            return false;
        }
        public void startIndexing()
        {
            if (isRunning())
            {
                return;
            }
            try
            {
                Logger.logMessage("starting sync index thread", Logger.LogFile.INDEXER);
                if (_indexThread != null)
                    if (_indexThread.IsAlive)
                        return;
                // Cleared so a flag left by an earlier abortIndexing does not end the new pass at
                // once.
                _stopThread = false;
                _indexThread = new Thread(new ThreadStart(index));
                _indexThread.IsBackground = true;
                _indexThread.Name = "IndexThread";
                // Lowest priority and background, so the scan yields to other work and does not
                // keep the process alive.
                _indexThread.Priority = ThreadPriority.Lowest;
                _indexThread.Start();
            }
            catch (Exception e)
            {
                Logger.logException(e, Logger.LogFile.SYNC);
            }

        }
        public void abortIndexing()
        {
            if (isRunning())
            {
                _stopThread = true;
                Logger.logMessage("index thread attempting abort", Logger.LogFile.INDEXER);
                try
                {
                    // The sleep and a join of up to 2 seconds give scanFolder time to see the
                    // flag, which it checks after each 100 ms pause; a thread still running then,
                    // for example inside a 10-second queue wait, is aborted.
                    Thread.Sleep(300);
                    _indexThread.Join(2000);
                    _indexThread.Abort();
                }
                catch (Exception)
                {
                }
            }
        }
        System.Timers.Timer _indexTimer;

        protected virtual void OnIndexerComplete(object sender, EventArgs e)
        {
            RalraRex.Utilities.Logger.logMessage("index completed", RalraRex.Utilities.Logger.LogFile.INDEXER); 
            // With no subscriber no timer is created, so indexing repeats only while something
            // listens to IndexerComplete.
            if (IndexerComplete != null)
            {
                RalraRex.Utilities.Logger.logMessage("index timer starting", RalraRex.Utilities.Logger.LogFile.INDEXER); 
                try
                {
                    // The previous timer is stopped and disposed first so only one repeating timer
                    // drives startIndexing.
                    if (_indexTimer != null)
                    {
                        _indexTimer.Stop();
                        _indexTimer.Dispose();
                    }
                }
                catch 
                {                    
                }
                try
                {
                    _indexTimer = new System.Timers.Timer();
                    // AutoReset keeps its default of true, so this fires every 2 minutes; a firing
                    // during a running pass does nothing because startIndexing returns early.
                    _indexTimer.Interval = 2 * 60 * 1000; //2 minutes
                    _indexTimer.Enabled = true;
                    _indexTimer.Elapsed += new ElapsedEventHandler(_indexTimer_Elapsed);
                    _indexTimer.Start();
                    RalraRex.Utilities.Logger.logMessage("index timer started", RalraRex.Utilities.Logger.LogFile.INDEXER); 
                    // Raised on the index thread, after the timer is running.
                    IndexerComplete(sender, e);
                }
                catch (Exception ex)
                {
                    Logger.logException(ex, Logger.LogFile.SYNC);
                }

            }
        }
        private void _indexTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            startIndexing();
        }
        /// <summary>
        /// Starts at DateTime.MinValue, so the first pass always runs the cache clean-up.
        /// </summary>
        DateTime _lastCacheClearup;
        protected void index()
        {
            try
            {
                RalraRex.Utilities.Logger.logMessage("index started", RalraRex.Utilities.Logger.LogFile.INDEXER);
                // Clean-up runs before the scan, so deletes for vanished entries are queued ahead
                // of this pass's new uploads.
                removeRedundantCache();
                RalraRex.Utilities.Logger.logMessage("Done removing redundant cache", RalraRex.Utilities.Logger.LogFile.INDEXER);
                
                RalraRex.Utilities.Logger.logMessage("scanning sync folder", RalraRex.Utilities.Logger.LogFile.INDEXER);
                scanFolder(_syncPath);
                RalraRex.Utilities.Logger.logMessage("Done scanning sync folder", RalraRex.Utilities.Logger.LogFile.INDEXER);
                // Also reached when scanFolder returned early on the stop flag; an exception in
                // either step skips it, so no new timer is set up.
                OnIndexerComplete(this, new EventArgs());
            }
            catch (Exception e)
            {
                Logger.logException(e, Logger.LogFile.SYNC);
            }            

        }
        protected void scanFolder(String folder)
        {
            // Returns before listing anything once a stop is requested, which unwinds the
            // recursion level by level.
            if (_stopThread)
                return;
            try
            {

                string[] subFolders = Directory.GetDirectories(folder);

                foreach (string subFolder in subFolders)
                {
                    // The 100 ms pause per subfolder throttles the scan; the stop flag is checked
                    // right after it.
                    Thread.Sleep(100);
                    if (_stopThread)
                    {
                        return;
                    }
                    // Blocks in 10-second steps while the queue asks the indexer to wait; the stop
                    // flag is not checked inside this loop.
                    while (_queueMarshall.indexerShouldWait())
                        Thread.Sleep(10000);
                    string resourceId = _fileManagement.getResourceIdByPath(subFolder);
                    // A folder still there with no resource id in the cache is treated as new and
                    // queued for creation before its children are scanned.
                    if (String.IsNullOrEmpty(resourceId) && Directory.Exists(subFolder))
                    {
                        _queueMarshall.addOutgoingAction(ResourceType.FOLDER, ActionType.MAKE_DIR, subFolder, "", "");
                    }
                    // Depth-first: each subfolder is fully scanned, files included, before the
                    // next sibling.
                    scanFolder(subFolder); //recusive sub folder excluding outside of the backup folder
                }
            }
            catch (Exception)
            {
               //There Can be no recurrsive in the folder therefore move on past this folder
            }
            /* only scan for files if folder has changed since lasat index time */
            if (_fileManagement.folderRequiresUpdate(folder) || folder == _syncPath)
            {
                // Reached only for the root or a folder the cache reports as changed, even when
                // listing its subfolders failed above; an unreadable folder leaves this empty and
                // nothing is queued.
                string[] files = new string[] { };
                try
                {
                    files = Directory.GetFiles(folder);
                }
                catch (Exception)
                {
                }
                foreach (string file in files)
                {
                    Thread.Sleep(100);
                    if (_stopThread)
                    {
                        // Ends the file loop, which is the last step here, so the stop unwinds to
                        // the caller.
                        break;
                    }
                    while (_queueMarshall.indexerShouldWait())
                        Thread.Sleep(10000);
                    // Every file of a changed folder is handed to the queue, which decides what
                    // happens to it.
                    _queueMarshall.addToUploadQueue(file);
                }
            }
        }
        /* Syncing with server is complicated, different scenarios where a client might have states
         * folders/files that do not exist on the server. Rather than have a sync scenario for all these
         * states which we are not neccessarily sure about we instead of out have an aggressive clean out
         * method. The fear here is that a client will lose files that are really uploaded even with an active
         * connection */
        protected void removeRedundantCache()
        {
            // If the last clean-up was under an hour ago, for example 40 minutes, the whole
            // clean-up is skipped.
            if ((DateTime.UtcNow - _lastCacheClearup).TotalHours < 1)
                return;
            _lastCacheClearup = DateTime.UtcNow;
            RalraRex.Utilities.Logger.logMessage("removing redundant cache", RalraRex.Utilities.Logger.LogFile.INDEXER);
            // Files directly in the sync root are checked first.
            removeRedundantFiles("{syncfolder}");
            {
                //** do not search all folders uploaded to, if parent folder has not uploaded its children will not */                
                String query = @"SELECT path || fileName as path, resourceId FROM file_journal WHERE (path like '{syncfolder}\' AND fileName not like '{syncfolder}\') AND length(hash)=0 AND path like '{syncfolder}\%';";
                // Selects cached rows directly under the sync root with an empty hash, read as
                // folders; deeper levels are not searched.
                List<object> folders = RalraRex.DatabaseV2.CollectionQueries.GetQueryResult(query, RalraRex.DatabaseV2.DB.file_cache, typeof(DatabaseV2.ResultObjects.iFolder)); 
                foreach (DatabaseV2.ResultObjects.iFolder iFolder in folders)
                {
                    string fsPath = _fileManagement.syncPathToFileSystemPath(iFolder.path);
                    // A missing folder is queued for deletion with its cached resource id and its
                    // files are not checked; an existing folder has its direct files checked.
                    if (!Directory.Exists(fsPath)) //owner has moved
                    {
                        _queueMarshall.addOutgoingAction(ResourceType.FOLDER, ActionType.DELETE, iFolder.path, "", iFolder.resourceId);
                    }
                    else 
                    {
                        removeRedundantFiles(iFolder.path);
                    }
                } /* foreach name */
                try
                {
                    folders = null;
                }
                catch (Exception) { }
            }
        } /* end function */
        /// <summary>
        /// Row shape for the file query in removeRedundantFiles, holding the joined path and the
        /// resource id.
        /// </summary>
        class iFile
        {
            public string resourceId { get; set; }
            public string path = "";
        };
        private void removeRedundantFiles(string parentFolder)
        {
            // Only folders that folderRequiresUpdate reports as changed are queried; others are
            // skipped entirely.
            if (_fileManagement.folderRequiresUpdate(parentFolder))
            {
                // The folder path is escaped before going into the query; rows with a 32-character
                // hash are the ones treated as files.
                string query = String.Format(@"SELECT path || fileName as path, resourceId FROM file_journal WHERE path like '{0}\' AND length(hash)=32", RalraRex.Database.DBUtils.sqliteEscapeString(parentFolder));
                List<object> results = RalraRex.DatabaseV2.CollectionQueries.GetQueryResult(query, RalraRex.DatabaseV2.DB.file_cache, typeof(iFile));
                foreach (iFile file in results)
                {
                    string fsPath = _fileManagement.syncPathToFileSystemPath(file.path);
                    // A cached file missing on disk is queued for deletion with its on-disk path
                    // and resource id.
                    if (!File.Exists(fsPath)) //owner has moved
                    {
                        _queueMarshall.addOutgoingAction(ResourceType.FILE, ActionType.DELETE, fsPath, "", file.resourceId);
                    }
                }
                results.Clear();
                results = null;
            } /* end if update */
        }
    };
}
