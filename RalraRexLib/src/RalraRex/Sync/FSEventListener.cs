/*
 * Watches a sync folder tree and turns file system events into work for a QueueMarshall.
 * startListening records the path and starts a low-priority background thread. That thread's
 * listen method configures two FileSystemWatchers, one for files and one for directories, and then
 * returns; events arrive afterwards through the handlers below. Created or changed files are
 * queued for upload unless their path ends in tmp or conflict. Deletions, renames and new folders
 * become outgoing actions, each carrying a resource type, an action type, the new path and the old
 * path.
 */
using System;
using System.Threading;
using System.IO;
using RalraRex.Sync;
using EvveLio.Request.RequestObjects;
using RalraRex.RemoteData.FileManagement;
using RalraRex.Sync.Data;
using RalraRex.RemoteData.Delegates;

namespace RalraRex.Sync
{
    public class FSEventListener
    {
        protected Thread _listenerThread;
        protected QueueMarshall _queueMarshall;
        protected FileManagement _fileManagement;
        protected string _syncPath;

        public FSEventListener()
        {
            // All handlers share this one marshall, built once per listener with
            // Initiator.EVENTOR.
            this._queueMarshall = new QueueMarshall(Initiator.EVENTOR);
        }

        public bool isRunning()
        {
            if (this._listenerThread != null && this._listenerThread.IsAlive)
            {
                return true;
            }
            return false;
        }

        public void startListening(string syncPath)
        {
            // isRunning only sees the listener thread, which ends as soon as listen has enabled
            // both watchers.
            if (!this.isRunning())
            {
                this._syncPath = syncPath;
                this._listenerThread = new Thread(this.listen);
                this._listenerThread.IsBackground = true;
                this._listenerThread.Priority = ThreadPriority.Lowest;
                this._listenerThread.Name = "Eventor Thread";
                this._listenerThread.Start();
            }
        }

        private void listen()
        {
            FileSystemWatcher fileWatcher = new FileSystemWatcher();           //create a file watcher
            fileWatcher.InternalBufferSize = 65536;                            // Increase FSW buffer to maximum to reduce events lost
            fileWatcher.IncludeSubdirectories = true;                          //watch the subdirectories
            fileWatcher.Path = _syncPath;                                      //watch the sync directory
            // The file watcher omits DirectoryName, so directory creation, deletion and renaming
            // reach only folderWatcher.
            fileWatcher.NotifyFilter = NotifyFilters.LastWrite
                        | NotifyFilters.FileName;                              //watch for changes last write time
            fileWatcher.Changed += new FileSystemEventHandler(fileWatcher_Changed); //add handler for if its changed
            fileWatcher.Created += new FileSystemEventHandler(fileWatcher_Created); //add handler for if its created
            fileWatcher.Deleted += new FileSystemEventHandler(fileWatcher_Deleted); //add handler for if its deleted
            fileWatcher.Renamed += new RenamedEventHandler(fileWatcher_Renamed); //add rename handler
            fileWatcher.EnableRaisingEvents = true;                            //enable the filesystemwatcher
            fileWatcher.Error += new ErrorEventHandler(fileWatcher_Error);     //error handling
            //end of setting up the file event watching

            FileSystemWatcher folderWatcher = new FileSystemWatcher(_syncPath);
            folderWatcher.InternalBufferSize = 65536;                        // Increase FSW buffer to maximum to reduce events lost
            folderWatcher.NotifyFilter = NotifyFilters.DirectoryName;
            folderWatcher.IncludeSubdirectories = true;                      //watch the subdirectories aswell
            folderWatcher.Created += new FileSystemEventHandler(folderWatcher_Created);
            folderWatcher.Deleted += new FileSystemEventHandler(folderWatcher_Deleted);
            folderWatcher.Renamed += new RenamedEventHandler(folderWatcher_Renamed);
            folderWatcher.EnableRaisingEvents = true;
            folderWatcher.Error += new ErrorEventHandler(fileWatcher_Error);
            //end of setting up the folder event watching
        }

        //on file change
        private void fileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // This is a plain suffix match on the lowercased full path. Report.TMP and
            // notes.conflict are skipped, and so is any name ending in those letters without a
            // dot, such as xtmp.
            if (!(e.FullPath.ToLower().EndsWith("tmp")) && !(e.FullPath.ToLower().EndsWith("conflict")))
            {
                this._queueMarshall.addToUploadQueue(e.FullPath);
            }
        }

        //on file created
        private void fileWatcher_Created(object sender, FileSystemEventArgs e)
        {
            if (!(e.FullPath.ToLower().EndsWith("tmp")) && !(e.FullPath.ToLower().EndsWith("conflict")))
            {
                //add the file request to the queue
                this._queueMarshall.addToUploadQueue(e.FullPath);
            }
        }

        //on file delete
        private void fileWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            // The delete is queued only if nothing exists at that path when the event is handled,
            // so a file deleted and quickly recreated produces no delete action. The same path is
            // passed as both the new and the old path.
            if (!File.Exists(e.FullPath))
            {
                this._queueMarshall.addOutgoingAction(ResourceType.FILE, ActionType.DELETE, e.FullPath, e.FullPath, "");
            }
        }

        //on file rename
        private void fileWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            try
            {
                // FileInfo.Length throws when the new path is not an existing file, for example if
                // it was moved again before this runs. The empty catch then drops the rename with
                // no action queued.
                FileInfo fileInfo = new FileInfo(e.FullPath);
                // Renames pass through FileFilter with a newly constructed
                // SyncFilterConfiguration. Created and changed files get only the tmp and conflict
                // suffix check.
                if (FileFilter.fileIsAllowed(e.FullPath, new SyncFilterConfiguration(), fileInfo.Attributes, fileInfo.Length, null, false))
                {
                    // The new path comes first, then the old path, matching the folder rename
                    // call.
                    this._queueMarshall.addOutgoingAction(ResourceType.FILE, ActionType.RENAME, e.FullPath, e.OldFullPath, "");
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Folder events are queued without any filtering, so folders whose names end in tmp or
        /// conflict are still reported.
        /// </summary>
        private void folderWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            this._queueMarshall.addOutgoingAction(ResourceType.FOLDER, ActionType.RENAME, e.FullPath, e.OldFullPath, "");
        }

        private void folderWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            this._queueMarshall.addOutgoingAction(ResourceType.FOLDER, ActionType.DELETE, e.FullPath, e.FullPath, "");
        }

        private void folderWatcher_Created(object sender, FileSystemEventArgs e)
        {
            this._queueMarshall.addOutgoingAction(ResourceType.FOLDER, ActionType.MAKE_DIR, e.FullPath, e.FullPath, "");
        }

        /// <summary>
        /// Errors from both watchers, including internal buffer overflows, end here and are
        /// discarded.
        /// </summary>
        private void fileWatcher_Error(object sender, ErrorEventArgs e)
        {
        }
    }
}
