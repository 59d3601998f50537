/*
 * Watches a sync folder tree and turns file-system events into entries on a QueueMarshall created
 * for the EVENTOR initiator. startListening records the path and starts a low-priority background
 * thread whose listen method builds two FileSystemWatchers and wires them to the handlers below:
 * one reports file names and writes, the other folder names. File creations and changes are queued
 * for upload, while deletions, renames and folder creations become outgoing actions that carry the
 * resource type and the paths.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using RalraRex.DatabaseV2;
using EvveLio;
using System.IO;
using RalraRex.Utilities;
using System.Threading;
using RalraRex.Sync.Processes;
using CyteRix.RemoteData.Backup.BackupRequest;
using RalraRex.RemoteData.FileManagement;
using RalraRex.InterApp.Remoting.ClientServer;

namespace RalraRex.Sync
{
    public class Eventor
    {        
        protected Thread _listenerThread = null;
        protected QueueMarshall _queueMarshall = null;
        protected FileManagement _fileManagement = null;
        protected string _syncPath;

        public Eventor()
        {
            _queueMarshall = new QueueMarshall(Initiator.EVENTOR);
        }

        /// <summary>
        /// Reports only whether the thread started by startListening is alive; listen returns as
        /// soon as the watchers are set up.
        /// </summary>
        public bool isRunning()
        {
            if (_listenerThread != null &&
                _listenerThread.IsAlive)
            {
                return true;
            }

            return false;
        }

        public void startListening(string syncPath)
        {
            // A call made while that thread is alive is ignored, so the first path is kept.
            if (!isRunning())
            {
                _syncPath = syncPath;
                _listenerThread = new Thread(new ThreadStart(listen));
                _listenerThread.IsBackground = true;
                _listenerThread.Priority = ThreadPriority.Lowest;
                _listenerThread.Name = "Eventor Thread";
                _listenerThread.Start();
            }
        }

        private void listen()
        {
            FileSystemWatcher fileWatcher = new FileSystemWatcher();
            // Raised from the 8 KB default so that bursts of events are less likely to overflow
            // the buffer before the handlers drain it.
            fileWatcher.InternalBufferSize = 64 * 1024;
            fileWatcher.IncludeSubdirectories = true;
            fileWatcher.Path = _syncPath;
            // FileName plus LastWrite gives file create, delete, rename and write events but no
            // directory events. Folders come from the second watcher, so each handler knows
            // whether it received a file or a folder event.
            fileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
            fileWatcher.Changed += new FileSystemEventHandler(fileWatcher_Changed);
            fileWatcher.Created += new FileSystemEventHandler(fileWatcher_Created);
            fileWatcher.Deleted += new FileSystemEventHandler(fileWatcher_Deleted);
            fileWatcher.Renamed += new RenamedEventHandler(fileWatcher_Renamed);
            fileWatcher.EnableRaisingEvents = true;
            fileWatcher.Error += new ErrorEventHandler(fileWatcher_Error);

            FileSystemWatcher folderWatcher = new FileSystemWatcher(_syncPath);
            folderWatcher.InternalBufferSize = 64 * 1024;
            // With DirectoryName only, this watcher reports folder creation, deletion and
            // renaming.
            folderWatcher.NotifyFilter = NotifyFilters.DirectoryName;
            folderWatcher.IncludeSubdirectories = true;
            folderWatcher.Created += new FileSystemEventHandler(folderWatcher_Created);
            folderWatcher.Deleted += new FileSystemEventHandler(folderWatcher_Deleted);
            folderWatcher.Renamed += new RenamedEventHandler(folderWatcher_Renamed);
            folderWatcher.EnableRaisingEvents = true;
            folderWatcher.Error += new ErrorEventHandler(fileWatcher_Error);
        }

        

        //----------------
        // Event Watchers 

        void fileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // A case-insensitive suffix test with no dot required, so "a.TMP" and "notes-conflict"
            // are skipped, and so is any name that merely ends in those letters, such as "mytmp".
            if (!e.FullPath.ToLower().EndsWith("tmp") && !e.FullPath.ToLower().EndsWith("conflict"))
            {
                _queueMarshall.addToUploadQueue(e.FullPath);
            }
        }

        void fileWatcher_Created(object sender, FileSystemEventArgs e)
        {
            // Applies the same suffix filter as the Changed handler, so a newly created file is
            // queued for upload exactly as a changed one is.
            if (!e.FullPath.ToLower().EndsWith("tmp") && !e.FullPath.ToLower().EndsWith("conflict"))
            {
                _queueMarshall.addToUploadQueue(e.FullPath);
            }
        }

        void fileWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            // A delete is queued only if the path is gone when the handler runs, so a file that is
            // deleted and at once recreated produces no delete action.
            if (!File.Exists(e.FullPath))
            {
                _queueMarshall.addOutgoingAction(ResourceType.FILE, ActionType.DELETE, e.FullPath, e.FullPath, "");
            }
        }

        void fileWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            // Reads the new path's attributes and length to apply the sync filter. Renames that
            // the filter rejects are dropped; accepted ones carry the new and old paths in that
            // order.
            if (FileFilter.fileIsAllowed(e.FullPath, new SyncFilterConfiguration(), new FileInfo(e.FullPath).Attributes, new FileInfo(e.FullPath).Length))
            {
                _queueMarshall.addOutgoingAction(ResourceType.FILE, ActionType.RENAME, e.FullPath, e.OldFullPath, "");
            }
        }

        void folderWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            // Folder events are not filtered, so every folder creation, deletion and rename under
            // the tree is queued.
            _queueMarshall.addOutgoingAction(ResourceType.FOLDER, ActionType.RENAME, e.FullPath, e.OldFullPath, "");
        }

        void folderWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            _queueMarshall.addOutgoingAction(ResourceType.FOLDER, ActionType.DELETE, e.FullPath, e.FullPath, "");
        }

        void folderWatcher_Created(object sender, FileSystemEventArgs e)
        {
            _queueMarshall.addOutgoingAction(ResourceType.FOLDER, ActionType.MAKE_DIR, e.FullPath, e.FullPath, "");
        }


        /// <summary>
        /// If there was an error, catch it, and dont stop execution
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void fileWatcher_Error(object sender, ErrorEventArgs e)
        {
        }
    }
}
