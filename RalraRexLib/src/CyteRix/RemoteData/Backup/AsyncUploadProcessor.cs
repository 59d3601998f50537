/*
 * Runs a backup as a chain of worker threads joined by queues. Items move from the filtered queue
 * to a server data check, then to upload (resumable for large content), upload finalising, remote
 * folder creation, file store or versioning, and finally a batched write to the local SQLite
 * caches. Each stage has one lock, which it holds from popping a batch until that batch's results
 * are pushed to the next queue. backupIsComplete relies on this: it takes every lock at once to
 * prove that no batch is in flight. startProcessing must be called after construction to start the
 * threads. The run ends when setProcessingDone reports completion, disposes the processor, sets
 * disposed, which ends every loop, and signals processingDone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Data;
using RalraRex;
using RalraRex.DatabaseV2;
using RalraRex.Queues;
using RalraRex.RemoteData.Backup;
using RalraRex.Utilities;
using BplusDotNet;
using GetText;
using EvveLio.Async;
using EvveLio.DataTransfer;
using EvveLio.Request.RequestObjects;
using EvveLio.Utilities;
using Newtonsoft.Json;
using CyteRix.Debuggers;
using CyteRix.InterApp.Remoting.RemotedObjects;
using CyteRix.RemoteData.FileManagement;

namespace CyteRix.RemoteData.Backup
{
    /// <summary>
    /// Owns every queue, worker thread, lock and counter for one run. setProcessingDone disposes
    /// the instance and sets disposed, which ends all worker loops, so an instance serves a single
    /// backup. The threads share the queues and progress object, and they coordinate only through
    /// the per-stage locks, the key cache lock and the controller's stop and pause signals.
    /// </summary>
    class AsyncUploadProcessor : IAsyncUploadProcessor
    {
        #region PathCheckQueryResultItem Class

        /// <summary>
        /// A plain pair of a resource id and a path. The constructor stores both public fields as
        /// given and does no checking.
        /// </summary>
        internal class PathCheckQueryResultItem
        {
            public string resourceId;
            public string path;

            public PathCheckQueryResultItem(string resourceId, string path)
            {
                this.resourceId = resourceId;
                this.path = path;
            }
        }
        #endregion
        #region Variables
        /// <summary>
        /// 20971520 bytes is 20 × 1024 × 1024. Files or deltas at or above this size get a
        /// resumable URL instead of a single signed upload.
        /// </summary>
        private static long RESUMABLE_UPLOAD_SIZE = 20971520;

        /// <summary>
        /// Set at the very end of setProcessingDone. Every worker loop tests it to exit, and
        /// progress updates are skipped once it is true, so nothing writes to the progress object
        /// after completion.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// The caller's queue and the pipeline's source. Only populateCheckData pops from it, and
        /// its Count is part of allQueuesAreEmpty, so the run can't finish while it still holds
        /// items.
        /// </summary>
        private CyteRix.RemoteData.Queues.IQueue<BackupQueueItem> filteredQueue;
        /// <summary>
        /// Holds DataCheckQueueItems built by populateCheckData. processDataChecks drains it in
        /// batches, and populateCheckData stops feeding it while it holds more than 200 items.
        /// </summary>
        private RalraRex.Queues.DualBufferedQueue<DataCheckQueueItem> dataCheckQueue;
        /// <summary>
        /// Normal uploads, and also the retry target of most failure paths: failed uploads, failed
        /// data checks, and delta versions that fall back to a whole-file upload. processDataChecks
        /// and populateCheckData pause while it holds more than 100 items.
        /// </summary>
        private RalraRex.Queues.DualBufferedQueue<UploadQueueItem> uploadQueue;
        /// <summary>
        /// Content at or above RESUMABLE_UPLOAD_SIZE found missing by the data check. Items here
        /// start with no signed request, and processUploads always empties this queue before taking
        /// from uploadQueue.
        /// </summary>
        private RalraRex.Queues.DualBufferedQueue<UploadQueueItem> resumableUploadQueue;
        /// <summary>
        /// Uploaded non-version items waiting for the batched complete call in finaliseUploads.
        /// handleFinaliserFailure puts retries back here.
        /// </summary>
        private RalraRex.Queues.DualBufferedQueue<UploadQueueItem> uploadFinaliserQueue;
        /// <summary>
        /// Items whose content is confirmed on the server. They still need the resource id of their
        /// parent folder, which processFolderCreation finds locally or creates remotely.
        /// </summary>
        private RalraRex.Queues.DualBufferedQueue<FolderCreateQueueItem> folderCreateQueue;
        /// <summary>
        /// New-file items that already have a parent folder id. The storeNewFiles thread drains
        /// this queue, and handleCompleteFailure requeues non-version retries here.
        /// </summary>
        private RalraRex.Queues.DualBufferedQueue<CompleteQueueItem> completeQueue;
        /// <summary>
        /// Version items with a parent folder id. The processVersions thread drains it. It is also
        /// fed straight from processUploads, finaliseUploads, processFolderCreation, and
        /// storeNewFiles for 412 results.
        /// </summary>
        private RalraRex.Queues.DualBufferedQueue<CompleteQueueItem> versionQueue;
        /// <summary>
        /// Items that a complete handler accepted. processDBInserts writes them to file_journal and
        /// signature in batches of 10, then disposes them.
        /// </summary>
        private RalraRex.Queues.DualBufferedQueue<CompleteQueueItem> dbInsertQueue;

        /// <summary>
        /// One thread per stage, each created and started in startProcessing as a background
        /// thread. completeThread and completeVersionThread run the same processCompletes loop with
        /// different start parameters.
        /// </summary>
        private Thread populateDataCheckThread;
        private Thread processDataCheckThread;
        private Thread uploadThread;
        private Thread uploadFinaliserThread;
        private Thread processFolderThread;
        private Thread completeThread;
        private Thread completeVersionThread;
        private Thread insertDBThread;

        /// <summary>
        /// dataCheckPop is the number of items taken from the filtered queue per pass, not a
        /// request limit.
        /// </summary>
        private int dataCheckPop = 1; //once we get enough or get the done signal
        private int dataCheckPopulatePop = 100; //the max we can send in a single datacheck request
        private int uploadFinalizePop = 20; //the max we can send in a single upload complete request
        private int folderCreatePop = 100; //the max we can send in a single folder create request
        private int completePop = 20; //the max we can send in a single complete request
        private int versionPop = 20; //the max we can send in a single upload complete request

        /// <summary>
        /// One lock per stage. Each worker holds its lock from popping a batch until the results
        /// are queued onward, so backupIsComplete can tell that no batch is in flight only when it
        /// holds them all.
        /// </summary>
        private object DATA_CHECK_POPULATE_LOCK = new object();
        private object DATA_CHECK_LOCK = new object();
        private object UPLOAD_LOCK = new object();
        private object RESUMABLE_UPLOAD_LOCK = new object();
        private object UPLOAD_COMPLETE_LOCK = new object();
        private object FOLDER_CREATE_LOCK = new object();
        private object COMPLETE_LOCK = new object();
        private object VERSION_COMPLETE_LOCK = new object();
        private object DB_INSERT_LOCK = new object();

        //parameters
        private BplusTree keyCacheDictionary;
        /// <summary>
        /// Shared progress sink. Its text fields are written inside lock(progress). The increment
        /// calls are made without that lock, from several threads.
        /// </summary>
        private IBackupProgress progress;
        /// <summary>
        /// Totals sent with every setBackupState call. filesAdded and filesUpdated are raised with
        /// Interlocked.Add by the complete handlers, and foldersAdded by processFolderCreation
        /// after a successful commit.
        /// </summary>
        private long filesAdded;
        private long filesUpdated;
        private long foldersAdded;
        private bool isTrial;
        private bool usingVss;
        /// <summary>
        /// Sent to the server with folder creates, file stores, version requests and both backup
        /// state updates.
        /// </summary>
        private string backupId;
        /// <summary>
        /// Supplies _threadStop, _pausingDone, _queueingDone, upsellCounter and stopBackup. Every
        /// worker loop checks its stop flag and waits on its pause handle.
        /// </summary>
        private BackupAsync _backupController;
        /// <summary>
        /// A plain read of a counter that the storeNewFiles thread raises with Interlocked.Add.
        /// </summary>
        public long getFilesAdded()
        {
            return filesAdded;
        }

        /// <summary>
        /// A plain read of a counter that the processVersions thread raises with Interlocked.Add.
        /// </summary>
        public long getFilesUpdated()
        {
            return filesUpdated;
        }

        /// <summary>
        /// The re-entry guard for setProcessingDone. It is a plain bool set before the work starts,
        /// so callers that arrive later return at once.
        /// </summary>
        private bool _settingProcessingDone = false;
        /// <summary>
        /// Raised by a 413 under the size rules or by the trial limit. The populate, data check,
        /// upload and finalise loops stop on it. Folder creation and DB insert ignore it. The
        /// storeNewFiles complete thread turns it into stopBackup.
        /// </summary>
        private bool _outOfSpace = false;
        /// <summary>
        /// Created unsignalled in the constructor. setProcessingDone sets it as its very last step,
        /// after disposal.
        /// </summary>
        private ManualResetEvent _processingDone;
        /// <summary>
        /// Status codes for which processUploads retries the same transfer after a back-off,
        /// without counting a failed attempt. Any other status clears the signed URLs and counts as
        /// a failure.
        /// </summary>
        private List<int> _retryErrorCodes = new List<int>() {
            408, 500, 502, 503, 504, 2, 3, 4, 5, 6, 8, 9
        };
        /// <summary>
        /// Lets a caller wait for the end of the run. If the handle is replaced, setProcessingDone
        /// signals whichever handle is held at that moment.
        /// </summary>
        public ManualResetEvent processingDone
        {
            get { return _processingDone; }
            set { _processingDone = value; }
        }

        /// <summary>
        /// Chosen once in the constructor. Most file reads in the pipeline go through it, but the
        /// FileInfo check in processUploads and the signature read in addQueuedVersionsToDB use the
        /// file system directly.
        /// </summary>
        private VSS.IFileAccessor _fileAccessor;

        private bool _fullTrace = false;

        /// <summary>
        /// The Environment.TickCount value of the last site update that was sent. It starts at 0,
        /// so the first call is not held back by the 2000 ms window.
        /// </summary>
        private long lastSiteUpdate = 0;
        /// <summary>
        /// The highest percent already reported as RUNNING. updateSiteBackupProgress sends only
        /// values above it.
        /// </summary>
        private int lastPercentSent = 0;
        /// <summary>
        /// Created lazily by updateSiteBackupProgress or setProcessingDone. It is disposed in
        /// setProcessingDone and again in Dispose.
        /// </summary>
        private MPBClient progressClient;
        private Thread siteProgressThread;

        //queue monitor stuff
        private BackupQueueMonitorDebugger queueCounter;
        #endregion
        #region Constructor/Init
        /// <summary>
        /// Builds every queue and chooses the batch sizes, the file accessor and the key cache, but
        /// starts no threads, so startProcessing must follow. A failure to open the key cache is
        /// not fatal: the field stays null and every cache lookup then fails inside its own try.
        /// </summary>
        public AsyncUploadProcessor(BackupAsync backupController, bool isTrial, CyteRix.RemoteData.Queues.IQueue<BackupQueueItem> backupQueue, string backupId, bool usingVss, IBackupProgress progress)
        {
            try
            {
                // The presence of this file turns on the extra queue, lock and pop tracing.
                if (File.Exists(Path.Combine(SystemInfo.getAppPath(), "fulltrace.txt")))
                {
                    _fullTrace = true;
                }
            }
            catch (Exception) { }

            _backupController = backupController;
            // Created here rather than in startProcessing, so a caller can wait on processingDone
            // as soon as the object exists.
            _processingDone = new ManualResetEvent(false);

            this.progress = progress;
            this.filteredQueue = backupQueue;
            this.dataCheckQueue = new RalraRex.Queues.DualBufferedQueue<DataCheckQueueItem>("dataCheckQueue", 200);
            this.uploadQueue = new RalraRex.Queues.DualBufferedQueue<UploadQueueItem>("uploadQueue", 10);
            this.resumableUploadQueue = new RalraRex.Queues.DualBufferedQueue<UploadQueueItem>("uploadQueue", 10);
            this.uploadFinaliserQueue = new RalraRex.Queues.DualBufferedQueue<UploadQueueItem>("uploadFinaliserQueue", 40);
            this.folderCreateQueue = new RalraRex.Queues.DualBufferedQueue<FolderCreateQueueItem>("folderCreateQueue", 100);
            this.completeQueue = new RalraRex.Queues.DualBufferedQueue<CompleteQueueItem>("completeQueue", 20);
            this.dbInsertQueue = new RalraRex.Queues.DualBufferedQueue<CompleteQueueItem>("dbInsertQueue", 20);
            this.versionQueue = new RalraRex.Queues.DualBufferedQueue<CompleteQueueItem>("completeVersionQueue", 10);
            // In trial mode every batch size drops to one item, so each request carries a single
            // file.
            if (isTrial)
            {
                dataCheckPop = 1;
                dataCheckPopulatePop = 1;
                uploadFinalizePop = 1;
                folderCreatePop = 1;
                completePop = 1;
                versionPop = 1;
            }
            this.isTrial = isTrial;
            this.backupId = backupId;
            this.usingVss = usingVss;
            // When VSS is used, populateCheckData also waits for VSS startup before it reads any
            // file.
            if (usingVss)
            {
                _fileAccessor = VSS.FileAccessorFactory.getFileAccessor(EvveLio.Request.RequestObjects.DataSet.BACKUP);
            }
            else
            {
                _fileAccessor = new VSS.StandardFile();
            }

            try
            {
                // If the cache can't be opened, the failure is only logged. Every later access to
                // it sits inside try blocks.
                keyCacheDictionary = CyteRix.PersistentDictionary.PersistentDictionary.initializeDictionary("backupKeyCache", true);
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.KEYCACHE);
            }
        }

        /// <summary>
        /// Starts the eight stage threads in pipeline order. Any exception is only logged, so
        /// threads already started keep running even if a later one failed to start. The two
        /// complete threads receive their queue, handler, pop size, lock and log id through
        /// CompleteProcessorStartParams.
        /// </summary>
        public void startProcessing()
        {
            try
            {
                populateDataCheckThread = new Thread(populateCheckDataWithImpersonation);
                populateDataCheckThread.IsBackground = true;
                populateDataCheckThread.Start();
                processDataCheckThread = new Thread(processDataChecksWithImpersonation);
                processDataCheckThread.IsBackground = true;
                processDataCheckThread.Start();
                uploadThread = new Thread(processUploadsWithImpersonation);
                uploadThread.IsBackground = true;
                uploadThread.Start();
                uploadFinaliserThread = new Thread(finaliseUploadsWithImpersonation);
                uploadFinaliserThread.IsBackground = true;
                uploadFinaliserThread.Start();
                processFolderThread = new Thread(processFolderCreationWithImpersonation);
                processFolderThread.IsBackground = true;
                processFolderThread.Start();
                insertDBThread = new Thread(processDBInsertsWithImpersonation);
                insertDBThread.IsBackground = true;
                insertDBThread.Start();
                completeThread = new Thread(processCompletesWithImpersonation);
                completeThread.IsBackground = true;
                // responsibleForBackupComplete makes this thread call stopBackup when space runs
                // out, and call setProcessingDone when its loop ends for any reason.
                completeThread.Start(new CompleteProcessorStartParams()
                {
                    completeHandler = this.storeNewFiles,
                    queuePopCount = completePop,
                    completeQueue = completeQueue,
                    responsibleForBackupComplete = true,
                    LOCK_OBJECT = COMPLETE_LOCK,
                    id = "storeNewFiles"
                });
                // The same loop as completeThread, fed from versionQueue and handled by
                // processVersions.
                completeVersionThread = new Thread(processCompletesWithImpersonation);
                completeVersionThread.IsBackground = true;
                // responsibleForBackupComplete is left at false, so this thread just exits on
                // out-of-space and never signals completion.
                completeVersionThread.Start(new CompleteProcessorStartParams()
                {
                    completeHandler = this.processVersions,
                    queuePopCount = versionPop,
                    completeQueue = versionQueue,
                    LOCK_OBJECT = VERSION_COMPLETE_LOCK,
                    id = "processVersions"
                });
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.BACKUP);
            }
        }
        #endregion

        #region Impersonation Wrapping Methods

        /// <summary>
        /// Each wrapper runs its stage inside a ThreadImpersonation scope, which is disposed when
        /// the stage returns. It logs any exception that escapes, so a stage error ends only that
        /// thread and leaves the process running.
        /// </summary>
        private void processDataChecksWithImpersonation()
        {
            try
            {
                using (new CyteRix.NetworkAccess.ImpersonatedExecution.ThreadImpersonation())
                {
                    processDataChecks();
                }
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.BACKUP);
            }
        }

        /// <summary>
        /// Takes the boxed CompleteProcessorStartParams from Thread.Start and passes it on
        /// unchanged to processCompletes.
        /// </summary>
        private void processCompletesWithImpersonation(object obj)
        {
            try
            {
                using (new CyteRix.NetworkAccess.ImpersonatedExecution.ThreadImpersonation())
                {
                    processCompletes(obj);
                }
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.BACKUP);
            }
        }

        private void processDBInsertsWithImpersonation()
        {
            try
            {
                using (new CyteRix.NetworkAccess.ImpersonatedExecution.ThreadImpersonation())
                {
                    processDBInserts();
                }
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.BACKUP);
            }
        }
        private void processFolderCreationWithImpersonation()
        {
            try
            {
                using (new CyteRix.NetworkAccess.ImpersonatedExecution.ThreadImpersonation())
                {
                    processFolderCreation();
                }
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.BACKUP);
            }
        }

        private void finaliseUploadsWithImpersonation()
        {
            try
            {
                using (new CyteRix.NetworkAccess.ImpersonatedExecution.ThreadImpersonation())
                {
                    finaliseUploads();
                }
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.BACKUP);
            }
        }

        private void populateCheckDataWithImpersonation()
        {
            try
            {
                using (new CyteRix.NetworkAccess.ImpersonatedExecution.ThreadImpersonation())
                {
                    populateCheckData();
                }
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.BACKUP);
            }
        }
        private void processUploadsWithImpersonation()
        {
            try
            {
                using (new CyteRix.NetworkAccess.ImpersonatedExecution.ThreadImpersonation())
                {
                    processUploads();
                }
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.BACKUP);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// First stage. Moves items from the filtered queue to dataCheckQueue, one pass of
        /// dataCheckPop items at a time, wrapping each in a DataCheckQueueItem. It ends on stop,
        /// out-of-space or dispose, or once a pass finds nothing and backupIsComplete confirms that
        /// the whole pipeline is empty.
        /// </summary>
        private void populateCheckData()
        {
            //wait for vss to start
            if (usingVss)
            {
                try
                {
                    // progress is locked for the text fields because the upload thread writes them
                    // too.
                    lock (progress)
                    {
                        progress.miscAction = GetText.L._("Waiting for VSS service...");
                    }
                    // Nothing is read from disk until VSS has finished starting. A failed wait is
                    // ignored.
                    VSS.VSSFileAccessor.startingDone.WaitOne();
                }
                catch (Exception) { }
            }
            lock (progress)
            {
                progress.miscAction = "";
            }

            // Set after an empty pop. The next pass then checks for completion and sleeps 500 ms
            // before popping again, so an idle thread polls twice a second.
            var noItemsToPopulate = false;
            while (!_backupController._threadStop && !_outOfSpace && !disposed)
            {
                // Blocks while the backup is paused. Stop is tested again right after, because a
                // stop can arrive during the pause.
                _backupController._pausingDone.WaitOne();
                if (_backupController._threadStop)
                {
                    break;
                }
                if (noItemsToPopulate)
                {
                    if (backupIsComplete())
                    {
                        break;
                    }
                    Thread.Sleep(500);
                }

                // Back-pressure: population pauses while either downstream queue is over its
                // threshold.
                if (dataCheckQueue.Count > 200 || uploadQueue.Count > 100)
                {
                    Thread.Sleep(500);
                    continue;
                }
                PerformanceMonitor.slowDownThread();
                try
                {
                    lock (DATA_CHECK_POPULATE_LOCK)
                    {
                        // With dataCheckPop at 1, each pass moves at most one item. The loop then
                        // runs again at once unless a queue is over its threshold.
                        var filteredItems = filteredQueue.Pop(dataCheckPop);
                        if (filteredItems.Count == 0)
                        {
                            noItemsToPopulate = true;
                            continue;
                        }
                        noItemsToPopulate = false;
                        foreach (var item in filteredItems)
                        {
                            try
                            {
                                // If building the check item throws, the file is dropped here. Its
                                // size is still added to bytes uploaded and bytes stored, and it
                                // counts as one file complete, so the progress totals still reach
                                // their end.
                                var checkItem = new DataCheckQueueItem(item, this._fileAccessor);
                                dataCheckQueue.Add(checkItem);
                            }
                            catch (Exception)
                            {
                                if (!disposed)
                                {
                                    progress.incrementFilesComplete(1);
                                    progress.incrementBytesUploaded(item.size);
                                    progress.incrementBytesStored(item.size);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure of the whole pass, for example in Pop, is logged and followed by a
                    // 500 ms pause. The pass is then retried.
                    Logger.logException(ex, Logger.LogFile.BACKUP);
                    Thread.Sleep(500);
                    continue;
                }
            }
            Logger.logMessage("datacheck populate queue finished processing", Logger.LogFile.BACKUP);
        }

        /// <summary>
        /// Second stage. It pops batches from dataCheckQueue, sends items with the fixed checksum
        /// straight to folder creation, and asks the server about keys the local cache doesn't
        /// hold. Each item is then routed to resumable upload, normal upload, or folder creation
        /// when its content is already stored. One MPBClient serves the thread for its whole life
        /// and is disposed when the loop ends.
        /// </summary>
        private void processDataChecks()
        {
            using (var client = new MPBClient())
            {
                bool noItemsToProcess = false;
                while (!_backupController._threadStop && !_outOfSpace && !disposed)
                {
                    _backupController._pausingDone.WaitOne();
                    if (_backupController._threadStop)
                    {
                        break;
                    }
                    if (noItemsToProcess)
                    {
                        if (backupIsComplete())
                        {
                            break;
                        }
                        Thread.Sleep(500);
                    }

                    // Data checks pause while the upload queue holds more than 100 items.
                    if (uploadQueue.Count > 100)
                    {
                        Thread.Sleep(500);
                        continue;
                    }
                    PerformanceMonitor.slowDownThread();
                    lock (DATA_CHECK_LOCK)
                    {
                        // Pops up to dataCheckPopulatePop items: 100 normally, or 1 in trial mode.
                        // The same limit bounds the keys in one fileDataCheck request.
                        var queueItems = dataCheckQueue.Pop(dataCheckPopulatePop);
                        if (queueItems.Count == 0)
                        {
                            noItemsToProcess = true;
                            continue;
                        }
                        noItemsToProcess = false;
                        // keysToCheck holds the distinct uncached keys to send. dataCheckResponses
                        // maps each datakey returned by the server to its result.
                        var keysToCheck = new List<string>();
                        var dataCheckResponses = new Dictionary<string, FileDataCheckResponseItem>();

                        try
                        {
                            // Items with this checksum skip the data check and the upload, and go
                            // straight to folder creation.
                            var emptyFiles = (from o in queueItems where o.checksum == "d41d8cd98f00b204e9800998ecf8427e" select o).ToList();
                            queueItems.RemoveAll(o => o.checksum == "d41d8cd98f00b204e9800998ecf8427e");

                            foreach (var item in emptyFiles)
                            {
                                // These items carry no signed request. client.deviceId is recorded
                                // on every FolderCreateQueueItem built in this stage.
                                folderCreateQueue.Add(new FolderCreateQueueItem(new UploadQueueItem(item, this._fileAccessor, null), client.deviceId));
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.logException(ex, Logger.LogFile.BACKUP);
                        }

                        // Trial mode skips the server data check and the key cache, and uploads
                        // every item.
                        if (isTrial)
                        {
                            foreach (var item in queueItems)
                            {
                                // Trial items carry no signed request, so processUploads fetches
                                // one for each item before sending it.
                                uploadQueue.Add(new UploadQueueItem(item, _fileAccessor, null));
                            }
                            continue;
                        }

                        //create the list of data keys that we need to check against the server
                        foreach (var item in queueItems)
                        {
                            try
                            {
                                // The key list is de-duplicated, and keys already in the local
                                // cache are not sent to the server.
                                if (!keysToCheck.Contains(item.key))
                                {
                                    lock (keyCacheDictionary)
                                    {
                                        if (!keyCacheDictionary.ContainsKey(item.key))
                                        {
                                            keysToCheck.Add(item.key);
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // If the cache lookup throws, for example when the cache is null,
                                // the key is sent to the server. A key is never added twice,
                                // because the Contains check above already passed.
                                keysToCheck.Add(item.key);
                            }
                        }

                        //perform the data check
                        try
                        {
                            if (keysToCheck.Count > 0)
                            {
                                // A single request covers the whole batch. When every key was
                                // cached, no request is made and every item follows the
                                // found-in-cache path below.
                                var response = client.fileDataCheck(keysToCheck);
                                foreach (var responseItem in response.check_results)
                                {
                                    // Add throws if the response repeats a datakey. That exception
                                    // ends the batch in the outer catch, which only logs it.
                                    dataCheckResponses.Add(responseItem.datakey, responseItem);
                                }
                            }
                            foreach (var item in queueItems)
                            {
                                // The cache is read again per item, because the first loop skipped
                                // the lookup for keys that were already in keysToCheck.
                                bool foundInCache = false;
                                try
                                {
                                    lock (keyCacheDictionary)
                                    {
                                        foundInCache = keyCacheDictionary.ContainsKey(item.key);
                                    }
                                }
                                catch (Exception) { }
                                try
                                {
                                    // An upload is needed only when the server didn't report the
                                    // key as found and the local cache doesn't hold it. Otherwise
                                    // the key is cached and the file goes directly to folder
                                    // creation.
                                    if (!dataCheckResponses.ContainsKey(item.key) || !dataCheckResponses[item.key].found)
                                    {
                                        if (!foundInCache)
                                        {
                                            // An example at the 20971520-byte limit: a
                                            // 31457280-byte file goes to the resumable queue with
                                            // no signed request, while a 1048576-byte file takes
                                            // the normal queue with the request from the data
                                            // check.
                                            if (item.size >= RESUMABLE_UPLOAD_SIZE)
                                            {
                                                resumableUploadQueue.Add(new UploadQueueItem(item, _fileAccessor, null));
                                                continue;
                                            }
                                            // If the key has no entry in dataCheckResponses, this
                                            // indexer throws. The catch below then queues the item
                                            // with no signed request, and processUploads fetches
                                            // one itself.
                                            uploadQueue.Add(new UploadQueueItem(item, _fileAccessor, UploadRequest.fromDataCheckItem(dataCheckResponses[item.key])));
                                            continue;
                                        }
                                    }
                                    try
                                    {
                                        lock (keyCacheDictionary)
                                        {
                                            // Marking the key here lets later items with the same
                                            // content skip their upload at the cache checks in
                                            // processUploads and finaliseUploads.
                                            keyCacheDictionary[item.key] = string.Empty;
                                        }
                                    }
                                    catch { }
                                    var folderUploadItem = new FolderCreateQueueItem(new UploadQueueItem(item, _fileAccessor, null), client.deviceId);
                                    if (!disposed)
                                    {
                                        // The content is already stored, so its size is credited
                                        // as uploaded even though no bytes were sent.
                                        progress.incrementBytesUploaded(folderUploadItem.uploadQueueItem.getUploadedBytesIncrement(item.size, true));
                                    }
                                    folderCreateQueue.Add(folderUploadItem);
                                }
                                catch (Exception e)
                                {
                                    Logger.logException(e, Logger.LogFile.BACKUP);
                                    // Any routing error falls back to a normal upload with no
                                    // signed request. processUploads then fetches one itself.
                                    uploadQueue.Add(new UploadQueueItem(item, _fileAccessor, null));
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            // This catch covers a failed fileDataCheck call or a duplicate
                            // datakey. The popped items are not requeued from here.
                            Logger.logException(ex, Logger.LogFile.BACKUP);
                            Logger.logMessage("backup inhandled exception #1", Logger.LogFile.BACKUP_UNHANDLED);
                        }
                    }
                }
                Logger.logMessage("datacheck queue finished processing", Logger.LogFile.BACKUP);
            }
        }

        /// <summary>
        /// Third stage. It takes one item at a time, resumable queue first, and makes sure the item
        /// has an unexpired signed request. Whole files are re-checked for changes on disk and
        /// against the key cache. The file or delta is then streamed through Uploader, with
        /// in-place retries for listed status codes and socket errors. A successful version goes to
        /// versionQueue and any other upload to uploadFinaliserQueue. A failure returns the item to
        /// uploadQueue until its fifth failure.
        /// </summary>
        private void processUploads()
        {
            using (var client = new MPBClient())
            {
                // Set after both queues came up empty. The next pass then clears the current-file
                // display, checks for completion and sleeps 500 ms.
                bool dontProcessUpload = false;
                while (!_backupController._threadStop && !_outOfSpace && !disposed)
                {
                    _backupController._pausingDone.WaitOne();
                    if (_backupController._threadStop)
                    {
                        // Stop is checked again after the pause wait, since the backup may have
                        // been stopped while paused.
                        break;
                    }

                    if (dontProcessUpload)
                    {
                        if (backupIsComplete())
                        {
                            break;
                        }
                        if (!disposed)
                        {
                            lock (progress)
                            {
                                progress.currentFilePath = "";
                                progress.currentFileSize = 0;
                                progress.currentFileBytesComplete = 0;
                                progress.currentFileName = "";
                            }
                        }

                        Thread.Sleep(500);
                    }
                    // Both upload locks are held for the whole transfer, which can take a long
                    // time. backupIsComplete therefore fails to take them while any file is being
                    // sent.
                    lock (UPLOAD_LOCK)
                    {
                        lock (RESUMABLE_UPLOAD_LOCK)
                        {
                            // The resumable queue is always drained before the normal upload
                            // queue.
                            var nextUpload = resumableUploadQueue.Pop();
                            // Resumable items are taken one at a time from their own queue first,
                            // so small files wait until no large one is queued.
                            if (nextUpload == null)
                            {
                                nextUpload = uploadQueue.Pop();
                            }
                            if (nextUpload == null)
                            {
                                dontProcessUpload = true;
                                continue;
                            }

                            dontProcessUpload = false;
                            if (!disposed)
                            {
                                lock (progress)
                                {
                                    progress.currentFilePath = nextUpload.filePath;
                                    progress.currentFileName = nextUpload.fileName;
                                    progress.currentFileSize = nextUpload.size;
                                    progress.currentFileBytesComplete = 0;
                                }
                            }

                            // These hold whichever content is being sent, either the delta or the
                            // whole file, so the code from the cache check on treats both the same
                            // way.
                            long sizeToUpload = 0;
                            UploadRequest uploadItem = null;
                            string uploadFilePath;
                            string objectKey;
                            string checksum;

                            // Delta version uploads send the delta file under the key
                            // "deltaChecksum.deltaSighash". Whole-file uploads send the file
                            // itself under its own key.
                            if (nextUpload.isVersionUpload && !nextUpload.isWholeFileVersionUpload)
                            {
                                uploadFilePath = nextUpload.pathToDelta;
                                objectKey = nextUpload.deltaChecksum + "." + nextUpload.deltaSighash;
                                checksum = nextUpload.deltaChecksum;
                                sizeToUpload = nextUpload.deltaSize;

                                // A signed URL is reused until its expiry time and is refreshed
                                // only when it is missing or expired.
                                if (nextUpload.deltaSignedUpload == null || nextUpload.deltaSignedUpload.UrlExpiry <= DateTime.UtcNow)
                                {
                                    try
                                    {
                                        if (sizeToUpload >= RESUMABLE_UPLOAD_SIZE)
                                        {
                                            nextUpload.deltaSignedUpload = ResumableHelper.getResumableUrl(nextUpload.deltaChecksum, nextUpload.deltaSighash, nextUpload.pathToDelta, client);
                                        }
                                        else
                                        {
                                            var checkKeys = new List<string>();
                                            checkKeys.Add(objectKey);
                                            FileDatacheckResponse response = client.fileDataCheck(checkKeys);
                                            if (response.check_results == null || response.check_results.Count == 0)
                                            {
                                                Logger.logMessage(JsonConvert.SerializeObject(response), Logger.LogFile.BACKUP);
                                                throw new NullReferenceException("Datacheck response returned from server was invalid");
                                            }
                                            nextUpload.deltaSignedUpload = UploadRequest.fromDataCheckItem(response.check_results[0]);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.logMessage(string.Format("datacheck failed ({0}) : {1}", objectKey, ex.ToString()), Logger.LogFile.BACKUP);
                                    }
                                }
                                uploadItem = nextUpload.deltaSignedUpload;
                            }
                            else
                            {
                                try
                                {
                                    // The last-write time is compared with the one recorded at
                                    // queue time. A changed file is rebuilt from its current
                                    // length and time. After three failed attempts the file is
                                    // counted as complete and skipped, so progress can still reach
                                    // its end.
                                    if (nextUpload.failedUploadAttempts < 3)
                                    {
                                        // The file on disk is read directly here, not through
                                        // _fileAccessor.
                                        var changedFile = new FileInfo(nextUpload.filePath);
                                        var modifiedTime = changedFile.LastWriteTime;
                                        if (modifiedTime.ToBinary() != nextUpload.mtime)
                                        {
                                            // The rebuilt item keeps the old signed request, the
                                            // existing checksum and the existing resource id. Its
                                            // failedUploadAttempts is one higher, so a file that
                                            // keeps changing reaches the limit of three and is
                                            // then skipped.
                                            UploadQueueItem changedUpload = new UploadQueueItem(new DataCheckQueueItem(new BackupQueueItem(nextUpload.filePath, changedFile.Length, changedFile.LastWriteTime.ToBinary(), nextUpload.existingChecksum, nextUpload.existingResourceId), _fileAccessor), _fileAccessor, nextUpload.signedUpload) { failedUploadAttempts = nextUpload.failedUploadAttempts + 1 };
                                            if (!disposed)
                                            {
                                                // The byte total is adjusted by the difference
                                                // between the new and old sizes, e.g. 1500 − 1000
                                                // adds 500.
                                                progress.incrementBytesTotal(changedFile.Length - nextUpload.size);
                                            }
                                            nextUpload.Dispose();
                                            nextUpload = changedUpload;
                                        }
                                    }
                                    else
                                    {
                                        if (!disposed)
                                        {
                                            progress.incrementFilesComplete(1);
                                            progress.incrementBytesUploaded(nextUpload.size);
                                        }
                                        Logger.logMessage("could not upload file: " + nextUpload.filePath + Environment.NewLine + "The file was modified by another process", Logger.LogFile.BACKUP);
                                        nextUpload.Dispose();
                                        continue;
                                    }
                                }
                                catch
                                {
                                    try
                                    {
                                        if (!disposed)
                                        {
                                            progress.incrementFilesComplete(1);
                                            progress.incrementBytesUploaded(nextUpload.size);
                                        }
                                        Logger.logMessage("failed to generate checksum/sighash data for file: " + nextUpload.filePath, Logger.LogFile.BACKUP);
                                        nextUpload.Dispose();
                                        continue;
                                    }
                                    catch(Exception) { }
                                }
                                uploadFilePath = nextUpload.filePath;
                                objectKey = nextUpload.key;
                                checksum = nextUpload.checksum;
                                sizeToUpload = nextUpload.size;
                                // The same reuse rule as for deltas: a new signed request is
                                // fetched only when none is held or its UrlExpiry is not in the
                                // future in UTC.
                                if (nextUpload.signedUpload == null || nextUpload.signedUpload.UrlExpiry <= DateTime.UtcNow)
                                {
                                    // Records which call was in progress, so the log line below
                                    // can name the step that failed.
                                    string methodFailed = "";
                                    try
                                    {
                                        if (nextUpload.size >= RESUMABLE_UPLOAD_SIZE)
                                        {
                                            methodFailed = "start/upload";
                                            nextUpload.signedUpload = ResumableHelper.getResumableUrl(checksum, nextUpload.sighash, nextUpload.filePath, client);
                                        }
                                        else
                                        {
                                            methodFailed = "datacheck";
                                            var checkKeys = new List<string>();
                                            checkKeys.Add(objectKey);
                                            // check_results[0] is read without a count check. An
                                            // empty result throws, the catch below logs it, and
                                            // signedUpload keeps its old value.
                                            FileDataCheckResponseItem dataCheckResponse = client.fileDataCheck(checkKeys).check_results[0];
                                            nextUpload.signedUpload = UploadRequest.fromDataCheckItem(dataCheckResponse);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // When no request could be fetched, uploadItem stays null
                                        // or expired. The transfer below then fails, and the outer
                                        // catch counts one failed attempt.
                                        Logger.logMessage(string.Format("{0} failed ({1}) : {2}", methodFailed, objectKey, ex.ToString()), Logger.LogFile.BACKUP);
                                    }
                                }
                                uploadItem = nextUpload.signedUpload;
                            }
                            try
                            {
                                // If another item with the same content key finished meanwhile, no
                                // bytes are sent and the item goes straight to folder creation.
                                // Version uploads skip this check.
                                if (!nextUpload.isVersionUpload)
                                {
                                    // Lets a duplicate skip its upload when another item with the
                                    // same key finished after this one was queued.
                                    lock (keyCacheDictionary)
                                    {
                                        if (keyCacheDictionary.ContainsKey(objectKey))
                                        {
                                            if (!disposed)
                                            {
                                                progress.incrementBytesUploaded(nextUpload.getUploadedBytesIncrement(nextUpload.size, true));
                                            }
                                            folderCreateQueue.Add(new FolderCreateQueueItem(nextUpload, client.deviceId));
                                            continue;
                                        }
                                    }
                                }
                            }
                            catch (Exception) { }

                            try
                            {
                                // An empty checksum is treated as an upload failure and so counts
                                // towards the attempt limit.
                                if (string.IsNullOrEmpty(checksum))
                                {
                                    throw new Exception("Unable to create checksum");
                                }
                                if (!disposed)
                                {
                                    lock (progress)
                                    {
                                        progress.miscAction = GetText.L._("File Upload:");
                                    }
                                }
                                // One back-off timer serves all the in-place retries of this item
                                // inside the loop below.
                                ExponentialBackoff backOffTimer = new ExponentialBackoff();
                                while (!_backupController._threadStop && !_outOfSpace && !disposed)
                                {
                                    try
                                    {
                                        // A new stream is opened for every attempt, and the using
                                        // block closes it whether the upload succeeds or throws.
                                        using (var fileStream = _fileAccessor.getFileStream(uploadFilePath))
                                        {
                                            // The pause handle lets the uploader block while the
                                            // backup is paused. UserState is read back in
                                            // uploader_UploadProgressChanged and is cleared
                                            // afterwards so the request object holds no reference
                                            // to the item.
                                            uploadItem.PauseHandle = _backupController._pausingDone;
                                            uploadItem.Checksum = checksum;
                                            uploadItem.UserState = nextUpload;
                                            try
                                            {
                                                using (var uploader = new Uploader(uploadItem))
                                                {
                                                    // Uploader reports progress through
                                                    // uploader_UploadProgressChanged, which throws
                                                    // AbortUploadException on stop or dispose. That
                                                    // exception leaves through the catches below.
                                                    uploader.upload(uploader_UploadProgressChanged, fileStream);
                                                }
                                            }
                                            catch
                                            {
                                                throw;
                                            }
                                            finally
                                            {
                                                uploadItem.UserState = null;
                                                uploadItem.PauseHandle = null;
                                            }
                                        }
                                        // Leaves the retry loop after a transfer that didn't
                                        // throw.
                                        break;
                                    }
                                    catch (Exception e)
                                    {
                                        // Status codes in _retryErrorCodes are retried after a
                                        // back-off. Any other status clears both signed URLs and
                                        // the resumable record, then rethrows. The outer catch
                                        // then counts a failed attempt, and the next try fetches a
                                        // fresh URL.
                                        if (e is WebException)
                                        {
                                            bool notRetryable = false;
                                            try
                                            {
                                                var we = (WebException)e;
                                                var wr = (HttpWebResponse)we.Response;
                                                Logger.logMessage(string.Format("web exception occured during upload (status: {0}) -> {1}", (int)wr.StatusCode, we.Message), Logger.LogFile.BACKUP);
                                                if (!_retryErrorCodes.Contains((int)wr.StatusCode))
                                                {
                                                    nextUpload.signedUpload = null;
                                                    nextUpload.deltaSignedUpload = null;
                                                    ResumableHelper.expungeResumableUpload(objectKey);
                                                    notRetryable = true;
                                                    throw;
                                                }
                                            }
                                            catch
                                            {
                                                // An exception while reading the status, for example
                                                // when there is no response, is swallowed here and
                                                // the upload is retried. Only the deliberate rethrow
                                                // above escapes.
                                                if (notRetryable)
                                                {
                                                    throw;
                                                }
                                            }
                                            // The while condition is tested again after each
                                            // back-off, so a stop ends the retries.
                                            backOffTimer.Sleep();
                                            continue;
                                        }
                                        if (e is IOException)
                                        {
                                            // Only socket-level IO errors are retried. Other IO
                                            // errors go straight to the failed-attempt handling.
                                            if (e.InnerException != null && e.InnerException is System.Net.Sockets.SocketException)
                                            {
                                                Logger.logMessage("Socket exception occured during upload, the upload will be retried" + e.Message, Logger.LogFile.BACKUP);
                                                backOffTimer.Sleep();
                                                continue;
                                            }
                                            else
                                            {
                                                throw;
                                            }
                                        }
                                        // The log payload is serialised inside its own try, so a
                                        // serialisation failure can't replace the original
                                        // exception, which is rethrown next.
                                        try
                                        {
                                            var logDictionary = new Dictionary<string, object>();
                                            logDictionary["uploadFilePath"] = uploadFilePath;
                                            logDictionary["objectKey"] = objectKey;
                                            logDictionary["checksum"] = checksum;
                                            logDictionary["signedUpload"] = uploadItem;
                                            logDictionary["exception"] = e;
                                            Logger.logMessage(string.Format("upload error: {0}", JsonConvert.SerializeObject(logDictionary)), Logger.LogFile.BACKUP);
                                        }
                                        catch
                                        {
                                        }
                                        throw;
                                    }
                                }
                                if (!disposed)
                                {
                                    lock (progress)
                                    {
                                        progress.miscAction = "";
                                    }
                                }
                                // The bucket is recorded here because the complete and version
                                // requests need it later.
                                nextUpload.uploadBucket = uploadItem.Bucket;
                                // Version uploads skip the finaliser and go straight to the
                                // version stage. The folder id argument is empty.
                                if (nextUpload.isVersionUpload)
                                {
                                    versionQueue.Add(new CompleteQueueItem(new FolderCreateQueueItem(nextUpload, client.deviceId), ""));
                                }
                                else
                                {
                                    uploadFinaliserQueue.Add(nextUpload);
                                }
                                // In trial mode, TrialFileDelay adds a pause of that many
                                // milliseconds after each successful upload.
                                if (isTrial && GlobalSettings.Settings.cachedSettings.TrialFileDelay > 0)
                                {
                                    try
                                    {
                                        Thread.Sleep((int)GlobalSettings.Settings.cachedSettings.TrialFileDelay);
                                    }
                                    catch (Exception) { }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Each failure past this point increments the attempt count. The
                                // item is dropped after its fifth failure and otherwise goes back
                                // on uploadQueue, whatever queue it came from.
                                nextUpload.failedUploadAttempts++;
                                // A resumable session is discarded on failure so that the retry
                                // starts a new one rather than resuming a broken one.
                                if (uploadItem != null && uploadItem.IsResumableUrl)
                                {
                                    ResumableHelper.expungeResumableUpload(objectKey);
                                }
                                Logger.logException(ex, Logger.LogFile.BACKUP);
                                if (nextUpload.failedUploadAttempts > 4)
                                {
                                    nextUpload.Dispose();
                                    Logger.logMessage("Upload failed after 3 attempts for file: " + nextUpload.filePath, Logger.LogFile.BACKUP);
                                }
                                else
                                {
                                    uploadQueue.Add(nextUpload);
                                }
                            }
                            // Clears the current-file display after each item, whether it
                            // succeeded, was requeued or was dropped.
                            if (!disposed)
                            {
                                lock (progress)
                                {
                                    progress.currentFilePath = "";
                                    progress.currentFileName = "";
                                    progress.currentFileSize = 0;
                                    progress.currentFileBytesComplete = 0;
                                }
                            }
                        }
                    }
                }
                Logger.logMessage("upload queue finished processing", Logger.LogFile.BACKUP);
            }
        }

        /// <summary>
        /// Fourth stage. It pops up to uploadFinalizePop uploaded items. Version items and keys
        /// already cached move on with no server call. One completeUploads request goes out for the
        /// distinct remaining keys. Successful items go to folder creation, their keys are cached
        /// and their resumable_upload rows deleted. A 413 follows the out-of-space rule, and every
        /// other item left over goes to handleFinaliserFailure.
        /// </summary>
        private void finaliseUploads()
        {
            using (var client = new MPBClient())
            {
                bool noItemsToFinish = false;
                while (!_backupController._threadStop && !_outOfSpace && !disposed)
                {
                    _backupController._pausingDone.WaitOne();
                    if (_backupController._threadStop)
                    {
                        break;
                    }
                    if (noItemsToFinish)
                    {
                        if (backupIsComplete())
                        {
                            break;
                        }
                        Thread.Sleep(500);
                    }
                    PerformanceMonitor.slowDownThread();
                    lock (UPLOAD_COMPLETE_LOCK)
                    {
                        // Pops up to 20 items, or 1 in trial mode.
                        var nextFinishers = uploadFinaliserQueue.Pop(uploadFinalizePop);
                        if (nextFinishers.Count == 0)
                        {
                            noItemsToFinish = true;
                            continue;
                        }
                        noItemsToFinish = false;

                        var finishKeys = new Dictionary<string, UploadCompleteGoogleResponseItem>();

                        var completeItems = new List<UploadCompleteGoogleRequestItem>();
                        //loop through the items to create the completeRequestItems
                        for (int i = nextFinishers.Count - 1; i >= 0; i--)
                        {
                            string objectKey = "";
                            long size = 0;
                            string checksum = "";

                            if (nextFinishers[i].isVersionUpload)
                            {
                                versionQueue.Add(new CompleteQueueItem(new FolderCreateQueueItem(nextFinishers[i], client.deviceId), ""));
                                nextFinishers.RemoveAt(i);
                                continue;
                            }
                            else
                            {
                                objectKey = nextFinishers[i].key;
                                size = nextFinishers[i].size;
                                checksum = nextFinishers[i].checksum;
                            }
                            bool foundInCache = false;
                            try
                            {
                                lock (keyCacheDictionary)
                                {
                                    foundInCache = keyCacheDictionary.ContainsKey(objectKey);
                                }
                            }
                            catch (Exception) { }
                            // Another item with the same key finished earlier, so this one needs
                            // no complete call.
                            if (foundInCache)
                            {
                                folderCreateQueue.Add(new FolderCreateQueueItem(nextFinishers[i], client.deviceId));
                                nextFinishers.RemoveAt(i);
                                continue;
                            }
                            // Duplicate keys within one batch are sent to the server once. Every
                            // item with that key is matched to the same result below.
                            if (!finishKeys.ContainsKey(objectKey))
                            {
                                finishKeys.Add(objectKey, null);
                                // The request carries the bucket recorded after the upload,
                                // whether multipart upload was used, and the signed request's
                                // UploadKey.
                                completeItems.Add(new UploadCompleteGoogleRequestItem(objectKey, nextFinishers[i].uploadBucket, size, checksum, nextFinishers[i].usedMultiPartUpload, nextFinishers[i].signedUpload.UploadKey));
                            }
                        }
                        var successfulFinishedUploadSighashs = new List<string>();
                        if (completeItems.Count > 0)
                        {
                            try
                            {
                                // A failure of the whole request leaves every item unmatched, so
                                // all of them go to handleFinaliserFailure.
                                var response = client.completeUploads(completeItems);
                                foreach (var result in response.upload_results)
                                {
                                    try
                                    {
                                        // The try around the indexer swallows a bad result item,
                                        // so that one result can't stop the others from being
                                        // recorded.
                                        finishKeys[result.datakey] = result;
                                    }
                                    catch (Exception) { }
                                }

                                //loop through our processing queue and match our original item with the response item
                                for (int i = nextFinishers.Count - 1; i >= 0; i--)
                                {
                                    try
                                    {
                                        // Version items were already removed by the first loop, so
                                        // at this point the plain key is always the one chosen.
                                        var completedKey = nextFinishers[i].isVersionUpload ? nextFinishers[i].deltaChecksum + "." + nextFinishers[i].deltaSighash : nextFinishers[i].key;
                                        // Items without a result, or with a failure other than
                                        // 413, stay in nextFinishers and are handled as finaliser
                                        // failures.
                                        if (finishKeys.ContainsKey(completedKey) && finishKeys[completedKey] != null)
                                        {
                                            //the upload was completed, so pass it on to the folder creation
                                            if (finishKeys[completedKey].operation_result != OperationResult.FAILED)
                                            {
                                                folderCreateQueue.Add(new FolderCreateQueueItem(nextFinishers[i], client.deviceId));
                                                if (nextFinishers[i].signedUpload != null)
                                                {
                                                    // The key is checksum + sighash concatenated, to
                                                    // match the "checksum || sighash" expression in the
                                                    // DELETE below.
                                                    successfulFinishedUploadSighashs.Add(nextFinishers[i].checksum + nextFinishers[i].sighash);
                                                }
                                                nextFinishers.RemoveAt(i);
                                                try
                                                {
                                                    lock (keyCacheDictionary)
                                                    {
                                                        keyCacheDictionary[completedKey] = string.Empty;
                                                    }
                                                }
                                                catch (Exception) { }
                                                continue;
                                            }
                                            //if the file is too large, then set _outOfSpace to true (will finish uploads in progress then stop)
                                            if (finishKeys[completedKey].error.code == 413)
                                            {
                                                long checkSize = nextFinishers[i].isVersionUpload && !nextFinishers[i].isWholeFileVersionUpload ? nextFinishers[i].deltaSize : nextFinishers[i].size;
                                                // A 413 on a file under 512000 bytes, or any 413 in
                                                // trial mode, means the account is full, so the
                                                // pipeline stops taking new work. A larger file is
                                                // only logged and dropped, because smaller ones may
                                                // still fit.
                                                if (checkSize < 512000 || isTrial)
                                                {
                                                    // For example, a 400000-byte file sets the flag in
                                                    // any mode, while a 600000-byte file outside trial
                                                    // mode only gets the log line below.
                                                    _outOfSpace = true;
                                                }
                                                Logger.logMessage("(" + Converters.autoConvertBytes(nextFinishers[i].size) + ") Not enough space to backup: " + nextFinishers[i].filePath, Logger.LogFile.BACKUP);
                                                nextFinishers.RemoveAt(i);
                                            }
                                        }
                                    }
                                    catch (Exception) { }
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.logException(e, Logger.LogFile.BACKUP);
                            }
                        }
                        if (successfulFinishedUploadSighashs.Count > 0)
                        {
                            try
                            {
                                // Resumable session rows for the finished uploads are deleted in
                                // one statement. A failure is only logged.
                                using (var cmd = StandardQueries.getControllerFromType(DB.resumable_upload).GetEmptyCommand())
                                {
                                    var keyPlaceholders = new List<string>();
                                    for (int p = 0; p < successfulFinishedUploadSighashs.Count; p++)
                                    {
                                        keyPlaceholders.Add("@key" + p);
                                        cmd.Parameters.AddWithValue("@key" + p, successfulFinishedUploadSighashs[p]);
                                    }
                                    // There is one placeholder per key, so the values stay
                                    // parameters. For example, three keys give IN (@key0, @key1,
                                    // @key2).
                                    cmd.CommandText = string.Format("DELETE FROM resumable_upload WHERE checksum || sighash IN ({0});", string.Join(", ", keyPlaceholders));
                                    cmd.ExecuteNonQuery();
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.logException(ex, Logger.LogFile.BACKUP);
                            }
                        }
                        //handle any failures
                        if (nextFinishers.Count > 0)
                        {
                            // This catches items with no result, with a failed result that isn't
                            // 413, or whose batch request failed.
                            handleFinaliserFailure(nextFinishers);
                        }
                    }
                }
                Logger.logMessage("upload finalizer finished processing", Logger.LogFile.BACKUP);
            }
        }

        /// <summary>
        /// Decides for each failed item whether to retry finalising or give it up. A given-up item
        /// is logged and counted as complete, with its full size stored and credited as uploaded,
        /// then disposed. The others return to uploadFinaliserQueue. Progress is updated once for
        /// the whole batch.
        /// </summary>
        private void handleFinaliserFailure(List<UploadQueueItem> failedItems)
        {
            try
            {
                var failedNames = new StringBuilder();
                int totalCompleted = 0;
                long bytesStored = 0;
                long bytesUploaded = 0;

                foreach (var item in failedItems)
                {
                    try
                    {
                        // After three finaliser retries the file is given up but counted as stored
                        // and uploaded, so the progress totals still complete.
                        if (item.failedUploadAttempts >= 3)
                        {
                            failedNames.AppendLine(item.filePath);

                            if (item.failedUploadAttempts >= 3)
                            {
                                bytesStored += item.size;

                                bytesUploaded += item.getUploadedBytesIncrement(item.size, true);

                                totalCompleted++;
                            }
                            item.Dispose();
                        }
                        else
                        {
                            // Retries go back to the same queue with the attempt count raised.
                            item.failedUploadAttempts++;
                            uploadFinaliserQueue.Add(item);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.logException(ex, Logger.LogFile.BACKUP);
                    }
                }
                if (!disposed)
                {
                    progress.incrementFilesComplete(totalCompleted);
                    progress.incrementBytesStored(bytesStored);
                    progress.incrementBytesUploaded(bytesUploaded);
                }

                if (failedNames.Length > 0)
                {
                    Logger.logMessage("Upload complete failed for: " + failedNames.ToString(), Logger.LogFile.BACKUP);
                }
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.BACKUP);
            }
        }

        /// <summary>
        /// Fifth stage. For each batch it looks up the parent folder ids in the local file_journal.
        /// Parents still missing are found through nearestKnownFolder and created with one
        /// createFolders request. Results are journaled in one transaction. Each waiting item goes
        /// to completeQueue or versionQueue with its folder's resource id, and leftovers go to
        /// handleFolderFailures.
        /// </summary>
        private void processFolderCreation()
        {
            using (var client = new MPBClient())
            {
                bool noFoldersToCreate = false;
                // Unlike the earlier stages, this loop ignores _outOfSpace, so already uploaded
                // files still get their folders and records.
                while (!_backupController._threadStop && !disposed)
                {
                    _backupController._pausingDone.WaitOne();
                    if (_backupController._threadStop)
                    {
                        break;
                    }
                    if (noFoldersToCreate)
                    {
                        if (backupIsComplete())
                        {
                            break;
                        }
                        Thread.Sleep(500);
                    }
                    PerformanceMonitor.slowDownThread();
                    lock (FOLDER_CREATE_LOCK)
                    {
                        // Pops up to 100 items, or 1 in trial mode.
                        var foldersToCreate = folderCreateQueue.Pop(folderCreatePop);
                        if (foldersToCreate.Count == 0)
                        {
                            noFoldersToCreate = true;
                            continue;
                        }
                        noFoldersToCreate = false;

                        #region Get Folder Resource Ids From Db
                        // Used as a set, so each distinct parent path appears once in the query.
                        var folderPathKeyDictionary = new Dictionary<string, bool>();
                        foreach (var folder in foldersToCreate)
                        {
                            // Trailing backslashes are trimmed so that paths compare equal to
                            // "path || fileName" in file_journal.
                            folderPathKeyDictionary[folder.remoteParentPath.TrimEnd('\\')] = true;
                        }
                        var folderPaths = folderPathKeyDictionary.Keys.ToList();
                        var pathPlaceholders = new List<string>();
                        for (int p = 0; p < folderPaths.Count; p++)
                        {
                            pathPlaceholders.Add("@path" + p);
                        }
                        // For example, two distinct parents give "in (@path0, @path1)". Each value
                        // is bound as a parameter below.
                        string queryString = string.Format("SELECT resourceId, path || fileName AS fullPath FROM file_journal where path || fileName in ({0})", string.Join(", ", pathPlaceholders));
                        try
                        {
                            using (var cmd = StandardQueries.getControllerFromType(DB.file_cache).GetEmptyCommand())
                            {
                                cmd.CommandText = queryString;
                                for (int p = 0; p < folderPaths.Count; p++)
                                {
                                    cmd.Parameters.AddWithValue("@path" + p, folderPaths[p]);
                                }
                                var resultDictionary = new Dictionary<string, string>();
                                using (var reader = cmd.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        // Column 1 is the full path and column 0 is the resource
                                        // id, so the map goes from folder path to its id.
                                        resultDictionary[reader.GetString(1)] = reader.GetString(0);
                                    }
                                }
                                // Items whose parent folder is already in the local journal skip
                                // folder creation and go directly to the complete or version queue
                                // with that folder's id.
                                for (int i = foldersToCreate.Count - 1; i >= 0; i--)
                                {
                                    var parentPath = foldersToCreate[i].remoteParentPath.TrimEnd('\\');
                                    if (resultDictionary.ContainsKey(parentPath))
                                    {
                                        if (foldersToCreate[i].uploadQueueItem.isVersionUpload)
                                        {
                                            versionQueue.Add(new CompleteQueueItem(foldersToCreate[i], resultDictionary[parentPath]));
                                        }
                                        else
                                        {
                                            completeQueue.Add(new CompleteQueueItem(foldersToCreate[i], resultDictionary[parentPath]));
                                        }
                                        foldersToCreate.RemoveAt(i);
                                    }
                                }
                            }
                        }
                        catch (Exception) { }
                        #endregion

                        // If the lookup threw, any items not yet matched are still in the list and
                        // go on to remote creation.
                        if (foldersToCreate.Count == 0)
                        {
                            continue;
                        }

                        #region Create Remote Folders
                        // Keyed by the trimmed parentPath, so a batch sends at most one create
                        // request per parent.
                        var remoteFoldersToCreate = new Dictionary<string, FolderCreateRequestItem>();

                        for (int i = foldersToCreate.Count - 1; i >= 0; i--)
                        {
                            // Only one create request is built per parent path. Other items with
                            // the same parent are resolved by the result loop below.
                            if (!remoteFoldersToCreate.ContainsKey(foldersToCreate[i].parentPath.TrimEnd('\\')))
                            {
                                #region Get Nearest Parent Folder
                                NearestParentResult nearestParent = client.PathUtils.nearestKnownFolder(foldersToCreate[i].uploadQueueItem.filePath, false);
                                // If the nearest known folder is the parent itself, nothing needs
                                // to be created.
                                if (nearestParent.nearestParentPath == foldersToCreate[i].parentPath.TrimEnd('\\'))
                                {
                                    if (foldersToCreate[i].uploadQueueItem.isVersionUpload)
                                    {
                                        versionQueue.Add(new CompleteQueueItem(foldersToCreate[i], nearestParent.nearestParentResourceId));
                                    }
                                    else
                                    {
                                        completeQueue.Add(new CompleteQueueItem(foldersToCreate[i], nearestParent.nearestParentResourceId));
                                    }
                                    foldersToCreate.RemoveAt(i);
                                    continue;
                                }
                                // The request is rooted at the nearest folder the server already
                                // knows.
                                FolderCreateRequestItem remoteNearestParent = new FolderCreateRequestItem(nearestParent.nearestParentPath, new List<SubFolder>());
                                // The missing child folders are built as a single nested chain
                                // under the nearest known parent, each new one inside the
                                // previous. An empty name ends the chain.
                                if (nearestParent.nearestParentChildFolders.Length > 0)
                                {
                                    SubFolder currentSubFolder = null;
                                    // For example, child names "a", "b", "c" give the chain
                                    // nearest → a → b → c, so the deepest name is created inside
                                    // the one before it.
                                    foreach (var childFolderName in nearestParent.nearestParentChildFolders)
                                    {
                                        if (string.IsNullOrEmpty(childFolderName))
                                        {
                                            break;
                                        }
                                        if (currentSubFolder == null)
                                        {
                                            currentSubFolder = new SubFolder(childFolderName);
                                            remoteNearestParent.folders.Add(currentSubFolder);
                                            continue;
                                        }
                                        SubFolder newSubFolder = new SubFolder(childFolderName);
                                        currentSubFolder.folders.Add(newSubFolder);
                                        currentSubFolder = newSubFolder;
                                    }
                                }
                                remoteFoldersToCreate[foldersToCreate[i].parentPath.TrimEnd('\\')] = remoteNearestParent;
                                #endregion
                            }
                        }
                        // This is empty when every remaining item was resolved through
                        // nearestKnownFolder. Those items have already been queued.
                        if (remoteFoldersToCreate.Count == 0)
                        {
                            continue;
                        }
                        try
                        {
                            // One request creates every missing parent in the batch. An empty
                            // result is turned into an exception, so the items go to the failure
                            // path.
                            var result = client.createFolders(remoteFoldersToCreate.Values.ToList(), backupId);
                            if (result.paths == null || result.paths.Count == 0)
                            {
                                throw new Exception("No result items received from folder create");
                            }
                            using (var conn = StandardQueries.getControllerFromType(DB.file_cache).db)
                            {
                                if (conn.State != ConnectionState.Open)
                                {
                                    conn.Open();
                                }
                                using (var trans = conn.BeginTransaction())
                                {
                                    using (var cmd = conn.CreateCommand())
                                    {
                                        #region Generate Parameterized Command
                                        // Folders are journaled with an empty hash, size 0 and
                                        // zero times, which tells them apart from file rows.
                                        cmd.CommandText = "INSERT OR REPLACE INTO [file_journal] ([resourceId], [path], [fileName], [hash], [size], [mtime], [ctime], [servertime]) VALUES (?, ?, ?, ?, ?, ?, ?, ?)";
                                        // The parameters are positional, and their order below
                                        // matches the column list in the INSERT.
                                        var resourceIdParam = new System.Data.SQLite.SQLiteParameter();
                                        var pathParam = new System.Data.SQLite.SQLiteParameter();
                                        var folderParam = new System.Data.SQLite.SQLiteParameter();
                                        var checksumParam = new System.Data.SQLite.SQLiteParameter();
                                        // The hash, size and servertime are fixed for every folder
                                        // row, so they are set once outside the loop.
                                        checksumParam.Value = "";
                                        var sizeParam = new System.Data.SQLite.SQLiteParameter();
                                        sizeParam.Value = 0;
                                        var mTimeParam = new System.Data.SQLite.SQLiteParameter();
                                        var cTimeParam = new System.Data.SQLite.SQLiteParameter();
                                        var servertimeParam = new System.Data.SQLite.SQLiteParameter();
                                        servertimeParam.Value = 0;
                                        cmd.Parameters.Add(resourceIdParam);
                                        cmd.Parameters.Add(pathParam);
                                        cmd.Parameters.Add(folderParam);
                                        cmd.Parameters.Add(checksumParam);
                                        cmd.Parameters.Add(sizeParam);
                                        cmd.Parameters.Add(mTimeParam);
                                        cmd.Parameters.Add(cTimeParam);
                                        cmd.Parameters.Add(servertimeParam);
                                        #endregion

                                        int newFolderCreates = 0;

                                        foreach (var resultItem in result.paths)
                                        {
                                            if (resultItem.operation_result != OperationResult.FAILED)
                                            {
                                                // EXISTS still gets its row and id recorded but
                                                // isn't counted as a newly added folder.
                                                if (resultItem.operation_result != OperationResult.EXISTS)
                                                {
                                                    newFolderCreates++;
                                                }
                                                resourceIdParam.Value = resultItem.resource_id;
                                                // The path column holds the parent of the result
                                                // path and fileName holds the folder's name. A later
                                                // batch's lookup of path || fileName then finds this
                                                // folder.
                                                pathParam.Value = client.PathUtils.getParentPath(resultItem.path);
                                                folderParam.Value = resultItem.folder_name;
                                                mTimeParam.Value = 0;
                                                cTimeParam.Value = 0;
                                                cmd.ExecuteNonQuery();
                                                // Only results whose path matches a requested parent
                                                // path release the waiting items. Results for
                                                // intermediate folders are only journaled.
                                                if (remoteFoldersToCreate.ContainsKey(resultItem.path))
                                                {
                                                    // Walks backwards so that RemoveAt keeps the
                                                    // remaining indexes valid while several items can
                                                    // match the same folder.
                                                    for (int i = foldersToCreate.Count - 1; i >= 0; i--)
                                                    {
                                                        if (resultItem.path == foldersToCreate[i].parentPath.TrimEnd('\\'))
                                                        {
                                                            if (foldersToCreate[i].uploadQueueItem.isVersionUpload)
                                                            {
                                                                versionQueue.Add(new CompleteQueueItem(foldersToCreate[i], resultItem.resource_id));
                                                            }
                                                            else
                                                            {
                                                                completeQueue.Add(new CompleteQueueItem(foldersToCreate[i], resultItem.resource_id));
                                                            }
                                                            foldersToCreate.RemoveAt(i);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // The commit comes before the folder count is added, so
                                        // the count isn't raised when the transaction fails.
                                        trans.Commit();
                                        Interlocked.Add(ref foldersAdded, newFolderCreates);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The transaction is disposed without a commit. Items already moved to
                            // the complete or version queues before the failure stay there.
                            Logger.logException(ex, Logger.LogFile.BACKUP);
                        }
                        // Items left over after the request or the commit failed are retried up to
                        // three times. After that they are counted as complete for progress.
                        if (foldersToCreate.Count > 0)
                        {
                            handleFolderFailures(foldersToCreate);
                        }
                        #endregion
                    }
                }
                Logger.logMessage("finished creating folders", Logger.LogFile.BACKUP);
            }
        }

        /// <summary>
        /// Counts one failure per item on each call. An item requeued with counts 1, 2 and 3 is
        /// given up when its fourth failure makes the count 4. It is then logged by parent path,
        /// counted as complete with its full size, and disposed.
        /// </summary>
        private void handleFolderFailures(List<FolderCreateQueueItem> failedFolders)
        {
            try
            {
                var failedNames = new StringBuilder();
                int totalCompleted = 0;
                long bytesStored = 0;
                long bytesUploaded = 0;

                foreach (var folder in failedFolders)
                {
                    folder.failedFolderAttempts++;
                    if (folder.failedFolderAttempts > 3)
                    {
                        failedNames.AppendLine(folder.parentPath);

                        bytesStored += folder.uploadQueueItem.size;
                        bytesUploaded += folder.uploadQueueItem.getUploadedBytesIncrement(folder.uploadQueueItem.size, true);
                        totalCompleted++;
                        folder.Dispose();
                    }
                    else
                    {
                        folderCreateQueue.Add(folder);
                    }
                }
                if (failedNames.Length > 0)
                {
                    Logger.logMessage("Failed to create the following folders after 3 attempts: " + failedNames.ToString(), Logger.LogFile.BACKUP);
                }
                if (!disposed)
                {
                    // Progress is touched only when something was given up, which saves an empty
                    // update on pure retries.
                    if (totalCompleted > 0 || bytesStored > 0)
                    {
                        progress.incrementBytesStored(bytesStored);
                        progress.incrementFilesComplete(totalCompleted);
                        progress.incrementBytesUploaded(bytesUploaded);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Start parameters for one processCompletes thread. They are passed boxed through
        /// Thread.Start and unboxed as a copy in processCompletes.
        /// </summary>
        private struct CompleteProcessorStartParams
        {
            public RalraRex.Queues.DualBufferedQueue<CompleteQueueItem> completeQueue;
            /// <summary>
            /// Sends a batch to the server and returns the items to write to the local DB.
            /// </summary>
            public ProcessCompleteItemHandler completeHandler;
            public int queuePopCount;
            public bool responsibleForBackupComplete;
            /// <summary>
            /// The stage lock. backupIsComplete tries to take it too, so it must be one of the lock
            /// fields.
            /// </summary>
            public object LOCK_OBJECT;
            public string id;
        }

        /// <summary>
        /// The shared loop of both complete threads. Under its own lock it pops up to queuePopCount
        /// items and hands them to storeFiles with its handler. Unlike the earlier stages, it
        /// checks out-of-space and the trial limit itself before waiting on pause.
        /// </summary>
        private void processCompletes(object startParams)
        {
            var parameters = (CompleteProcessorStartParams)startParams;
            using (var client = new MPBClient())
            {
                //process the files
                bool noCompletesFound = false;
                while (!_backupController._threadStop && !disposed)
                {
                    // Only the thread responsible for completion stops the backup when space runs
                    // out. The version thread just exits.
                    if (_outOfSpace)
                    {
                        if (!parameters.responsibleForBackupComplete)
                        {
                            break;
                        }
                        _backupController.stopBackup();
                        break;
                    }
                    // Reaching the trial limit is handled like running out of space. The flag also
                    // stops the other stages.
                    if (isTrial && RalraRex.ResourceLimits.ResourceLimits.trialLimitationReached())
                    {
                        Logger.logMessage("trial limit reached", Logger.LogFile.BACKUP);
                        _outOfSpace = true;
                        if (!parameters.responsibleForBackupComplete)
                        {
                            break;
                        }
                        _backupController.stopBackup();
                        break;
                    }
                    _backupController._pausingDone.WaitOne();
                    if (_backupController._threadStop)
                    {
                        break;
                    }
                    if (noCompletesFound)
                    {
                        if (backupIsComplete())
                        {
                            break;
                        }
                        Thread.Sleep(500);
                    }
                    lock (parameters.LOCK_OBJECT)
                    {
                        // Pops up to 20 items, or 1 in trial mode, whichever queue this thread
                        // serves.
                        var storeItems = parameters.completeQueue.Pop(parameters.queuePopCount);
                        if (_fullTrace)
                        {
                            Logger.logMessage(string.Format("popped {0} items from {1} queue", storeItems.Count, parameters.id), Logger.LogFile.COMPLETE_PROCESSOR);
                        }

                        if (storeItems.Count == 0)
                        {
                            noCompletesFound = true;
                            continue;
                        }
                        noCompletesFound = false;
                        storeFiles(storeItems, client, parameters.completeHandler);
                    }
                }
                Logger.logMessage(parameters.id + " queue finished processing", Logger.LogFile.BACKUP);
                // Completion is signalled only after the storeNewFiles thread exits, whatever the
                // reason.
                if (parameters.responsibleForBackupComplete)
                {
                    setProcessingDone();
                }
            }
        }

        /// <summary>
        /// Both handlers here return the items that were accepted and should be cached locally.
        /// They deal with every other item themselves.
        /// </summary>
        public delegate List<CompleteQueueItem> ProcessCompleteItemHandler(List<CompleteQueueItem> items, MPBClient client);

        /// <summary>
        /// Runs the handler, queues each returned item for the DB insert, and credits its size as
        /// stored and uploaded, with one progress update per batch. Items are not disposed here.
        /// processDBInserts disposes them after writing. If the handler throws, the batch is only
        /// logged.
        /// </summary>
        private void storeFiles(List<CompleteQueueItem> storeItems, MPBClient client, ProcessCompleteItemHandler handler)
        {
            try
            {
                var dbStores = handler.Invoke(storeItems, client);

                long totalComplete = 0;
                long bytesStored = 0;
                long bytesUploaded = 0;

                // Only the items the handler returns are written to the local DB and counted in
                // progress. Failures are counted inside the handler.
                foreach (var item in dbStores)
                {
                    dbInsertQueue.Add(item);
                    bytesStored += item.folderCreateQueueItem.uploadQueueItem.size;
                    totalComplete++;
                    bytesUploaded += item.folderCreateQueueItem.uploadQueueItem.getUploadedBytesIncrement(item.folderCreateQueueItem.uploadQueueItem.size, true);
                }
                if (!disposed)
                {
                    if (totalComplete > 0 || bytesStored > 0)
                    {
                        progress.incrementFilesComplete(totalComplete);
                        progress.incrementBytesStored(bytesStored);
                        progress.incrementBytesUploaded(bytesUploaded);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.BACKUP);
            }
        }

        /// <summary>
        /// Store files in the DB in blocks of 10
        /// Inserting to the database one-by-one becomes taxing as the db grows large
        /// </summary>
        private void processDBInserts()
        {
            // This loop ignores pause, out-of-space and queue completion. It runs until stop or
            // dispose so that queued records are always written.
            bool sleep = false;
            while (!_backupController._threadStop && !disposed)
            {
                if (sleep)
                {
                    Sleeper.Sleep(500);
                    sleep = false;
                }
                // Holding this lock while writing lets backupIsComplete see an insert in progress.
                lock (DB_INSERT_LOCK)
                {
                    // Records are written in batches of up to 10 in one transaction, as the method
                    // summary explains.
                    var itemsToInsert = dbInsertQueue.Pop(10);
                    if (itemsToInsert == null || itemsToInsert.Count == 0)
                    {
                        sleep = true;
                        continue;
                    }
                    try
                    {
                        insertItemsToDB(itemsToInsert);
                    }
                    catch (Exception ex)
                    {
                        Logger.logException(ex, Logger.LogFile.BACKUP);
                    }
                    try
                    {
                        //have the version validator immediately check these before they expunge from the queue
                        VersionValidator.expungeVersionQueueItems(itemsToInsert.ConvertAll<string>(o => o.folderCreateQueueItem.uploadQueueItem.existingResourceId));
                    }
                    catch (Exception ex)
                    {
                        Logger.logException(ex, Logger.LogFile.QUEUE_VERSION);
                    }
                    // Items are disposed whether or not the insert succeeded, which ends their
                    // life in the pipeline.
                    disposeItems(itemsToInsert);
                }
            }
        }

        /// <summary>
        /// Writes one file_journal row and one signature row per item. Each goes through its own
        /// connection and transaction, with positional parameters reused across rows. Any exception
        /// propagates to processDBInserts, and the using blocks dispose the transactions without
        /// committing them.
        /// </summary>
        private void insertItemsToDB(List<CompleteQueueItem> itemsToInsert)
        {
            using (var dbConn = StandardQueries.getControllerFromType(DB.file_cache).db)
            {
                if (dbConn.State != ConnectionState.Open)
                    dbConn.Open();

                using (var trans = dbConn.BeginTransaction())
                {
                    using (var sigConn = StandardQueries.getControllerFromType(DB.sig_cache).db)
                    {
                        if (sigConn.State != ConnectionState.Open)
                            try { sigConn.Open(); } catch (Exception) { }

                        using (var sigTrans = sigConn.BeginTransaction())
                        {
                            using (var cmdInsert = dbConn.CreateCommand())
                            using (var cmdInsertSig = sigConn.CreateCommand())
                            {
                                //add the file to the cache once the file is fully stored

                                // build insert command for files
                                cmdInsert.CommandText = "INSERT OR REPLACE INTO [file_journal] ([resourceId], [fileName], [hash], [mtime], [ctime], [path], [servertime], [size]) VALUES (?, ?, ?, ?, ?, ?, ?, ?)";
                                // build insert command for sigs
                                cmdInsertSig.CommandText = "INSERT OR REPLACE INTO [signature] ([resourceId], [hash], [sig], [sigHash]) VALUES (?, ?, ?, ?)";

                                // file insert
                                var resIdParam = new System.Data.SQLite.SQLiteParameter();
                                var nameParam = new System.Data.SQLite.SQLiteParameter();
                                var hashParam = new System.Data.SQLite.SQLiteParameter();
                                var mtimeParam = new System.Data.SQLite.SQLiteParameter();
                                var ctimeParam = new System.Data.SQLite.SQLiteParameter();
                                var serverTimeParam = new System.Data.SQLite.SQLiteParameter();
                                var pathParam = new System.Data.SQLite.SQLiteParameter();
                                var sizeParam = new System.Data.SQLite.SQLiteParameter();

                                cmdInsert.Parameters.Add(resIdParam);
                                cmdInsert.Parameters.Add(nameParam);
                                cmdInsert.Parameters.Add(hashParam);
                                cmdInsert.Parameters.Add(mtimeParam);
                                cmdInsert.Parameters.Add(ctimeParam);
                                cmdInsert.Parameters.Add(pathParam);
                                cmdInsert.Parameters.Add(serverTimeParam);
                                cmdInsert.Parameters.Add(sizeParam);

                                // sig insert
                                var sigResIdParam = new System.Data.SQLite.SQLiteParameter();
                                var sigParam = new System.Data.SQLite.SQLiteParameter();
                                var sigHashParam = new System.Data.SQLite.SQLiteParameter();

                                cmdInsertSig.Parameters.Add(sigResIdParam);
                                // hashParam is shared with the file command, so the signature row
                                // gets the same checksum as the file row.
                                cmdInsertSig.Parameters.Add(hashParam);
                                cmdInsertSig.Parameters.Add(sigParam);
                                cmdInsertSig.Parameters.Add(sigHashParam);

                                //file table
                                ctimeParam.Value = 0;
                                serverTimeParam.Value = 0; //this will get replaced by the server on the first sync (as this file should be being downloaded), doesnt need to be accurate

                                //insert the actual fille in file_cache.db
                                foreach (var item in itemsToInsert)
                                {
                                    // The resource id was set by the complete handler from the
                                    // server's result.
                                    resIdParam.Value = item.folderCreateQueueItem.uploadQueueItem.existingResourceId;
                                    nameParam.Value = item.folderCreateQueueItem.uploadQueueItem.fileName;
                                    hashParam.Value = item.folderCreateQueueItem.uploadQueueItem.checksum;
                                    mtimeParam.Value = item.folderCreateQueueItem.uploadQueueItem.mtime;
                                    pathParam.Value = item.folderCreateQueueItem.remoteParentPath;
                                    sizeParam.Value = item.folderCreateQueueItem.uploadQueueItem.size;

                                    //sig table
                                    sigResIdParam.Value = item.folderCreateQueueItem.uploadQueueItem.existingResourceId;
                                    // The signature bytes are read through the file accessor for
                                    // every row.
                                    sigParam.Value = FileManager.getByteArrayFromFile(item.folderCreateQueueItem.uploadQueueItem.pathToSig, _fileAccessor);
                                    sigHashParam.Value = item.folderCreateQueueItem.uploadQueueItem.sighash;

                                    // excecute both the commands
                                    cmdInsert.ExecuteNonQuery();
                                    cmdInsertSig.ExecuteNonQuery();
                                }

                                // The signature transaction commits before the file transaction.
                                // Both run on separate connections, so they aren't atomic
                                // together.
                                sigTrans.Commit();
                                trans.Commit();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Disposes each item separately, so one Dispose that throws doesn't stop the rest.
        /// </summary>
        private void disposeItems(List<CompleteQueueItem> itemsToDispose)
        {
            foreach (var item in itemsToDispose)
            {
                try
                {
                    item.Dispose();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The handler for completeQueue. It sends one commitFileStore request for the batch and
        /// sorts each result. A 412 turns the item into a whole-file version and moves it to
        /// versionQueue. A 413 on a small file, or any 413 in trial mode, disposes the item and
        /// raises _outOfSpace. Any other result that isn't FAILED gets the server's resource id and
        /// is returned for the DB insert. Whatever is left in storeDictionary goes to
        /// handleCompleteFailure.
        /// </summary>
        private List<CompleteQueueItem> storeNewFiles(List<CompleteQueueItem> newFiles, MPBClient client)
        {
            var dbStoreItems = new List<CompleteQueueItem>();
            var storeRequestItems = new List<FileStoreItem>();
            // Maps each request key to its item. Removing an entry marks the item as handled, so
            // what remains at the end counts as failed.
            var storeDictionary = new Dictionary<string, CompleteQueueItem>();
            int newKeys = 0;
            foreach (var item in newFiles)
            {
                // Request keys are "a0", "a1" and so on. The server echoes them back as ikey so
                // each result can be matched to its item.
                var key = "a" + newKeys.ToString();
                var uploadItem = item.folderCreateQueueItem.uploadQueueItem;
                storeRequestItems.Add(new FileStoreItem(key, uploadItem.fileName, item.parentFolderId, uploadItem.size, uploadItem.checksum, uploadItem.sighash, backupId, uploadItem.filePath));

                storeDictionary.Add(key, item);
                newKeys++;
            }
            //get the file store result and validate each attached item in the response
            try
            {
                var result = client.commitFileStore(storeRequestItems);
                int newFileCount = 0;
                foreach (var resultItem in result.files)
                {
                    try
                    {
                        //this means the file was found on the server and it just needs to be versioned
                        if (resultItem.error.code == 412)
                        {
                            // The dictionary indexer throws for an unknown or repeated ikey. The
                            // per-result catch logs it, and any item still in the dictionary is
                            // treated as failed.
                            var completeItem = storeDictionary[resultItem.ikey];
                            completeItem.folderCreateQueueItem.uploadQueueItem.isVersionUpload = true;
                            completeItem.folderCreateQueueItem.uploadQueueItem.isWholeFileVersionUpload = true;
                            completeItem.folderCreateQueueItem.uploadQueueItem.existingResourceId = resultItem.resource_id;
                            storeDictionary.Remove(resultItem.ikey);
                            completeItem.folderCreateQueueItem.uploadQueueItem.uploadBucket = "unknown";
                            // The item skips folder creation, since it already has its parent
                            // folder id.
                            versionQueue.Add(completeItem);
                            continue;
                        }

                        //if the file is too large, then set _outOfSpace to true (will finish uploads in progress then stop)
                        if (resultItem.error.code == 413)
                        {
                            // The same out-of-space rule as in finaliseUploads. A large file with
                            // a 413 falls through to the FAILED check and is retried as a failure.
                            if (storeDictionary[resultItem.ikey].folderCreateQueueItem.uploadQueueItem.size < 512000 || isTrial)
                            {
                                _outOfSpace = true;
                                storeDictionary[resultItem.ikey].Dispose();
                                storeDictionary.Remove(resultItem.ikey);
                                continue;
                            }
                        }
                        if (resultItem.operation_result != OperationResult.FAILED)
                        {
                            var completeItem = storeDictionary[resultItem.ikey];
                            storeDictionary.Remove(resultItem.ikey);

                            //this file needs to be added to the db cache
                            completeItem.folderCreateQueueItem.uploadQueueItem.existingResourceId = resultItem.resource_id;
                            dbStoreItems.Add(completeItem);
                            // EXISTS results are still cached locally but don't count as new
                            // files.
                            if (resultItem.operation_result != OperationResult.EXISTS)
                            {
                                _backupController.upsellCounter.IncrementBackedUp(completeItem.folderCreateQueueItem.uploadQueueItem.filePath, completeItem.folderCreateQueueItem.uploadQueueItem.size);
                                //only increment file complete count if the file wasnt already on the server
                                newFileCount++;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.logException(ex, Logger.LogFile.BACKUP);
                    }
                }
                // Only results other than EXISTS add to filesAdded.
                Interlocked.Add(ref filesAdded, newFileCount);
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.BACKUP);
            }

            var failedCompleteItems = new List<CompleteQueueItem>();
            // Any item that no result removed from storeDictionary, including every item when the
            // request itself failed, is treated as a failure.
            foreach (var item in storeDictionary)
            {
                failedCompleteItems.Add(item.Value);
            }
            //if we made it here then an exception was thrown or we have missed an item, for now just add to the top of the complete queue with failedCompleteAttempts += 1
            handleCompleteFailure(failedCompleteItems);

            return dbStoreItems;
        }

        /// <summary>
        /// The handler for versionQueue. Delta versions go out with queueFileVersion and whole-file
        /// versions with storeFileVersion, and both share one "a"-numbered key space in
        /// failedCompletes. Every success takes its item out of failedCompletes, and what remains
        /// goes to handleCompleteFailure. New delta versions go to version_queue and aren't
        /// returned, while existing deltas and all successful whole files are returned for the
        /// local DB.
        /// </summary>
        private List<CompleteQueueItem> processVersions(List<CompleteQueueItem> deltaFiles, MPBClient client)
        {
            // Maps each newly queued delta item to its response, so addQueuedVersionsToDB can read
            // the version number.
            var storeDictionary = new Dictionary<CompleteQueueItem, FileQueueVersionResponseItem>();
            var deltaFilesToVersion = new List<FileQueueVersionRequestItem>();
            var fullFilesToVersion = new List<FileStoreVersionRequestItem>();
            var failedCompletes = new Dictionary<string, CompleteQueueItem>();
            List<CompleteQueueItem> queuedCompletes = new List<CompleteQueueItem>();

            int newKeys = 0;
            foreach (var item in deltaFiles)
            {
                var key = "a" + newKeys.ToString();
                var uploadItem = item.folderCreateQueueItem.uploadQueueItem;
                // Whole-file versions and delta versions go through different server calls, but
                // share one key sequence and one failure map.
                if (uploadItem.isWholeFileVersionUpload)
                {
                    fullFilesToVersion.Add(new FileStoreVersionRequestItem(key, uploadItem.existingResourceId, false, null, null, null, null, uploadItem.size, uploadItem.checksum, uploadItem.sighash, backupId, uploadItem.uploadBucket));
                }
                else
                {
                    deltaFilesToVersion.Add(new FileQueueVersionRequestItem(key, uploadItem.existingResourceId, uploadItem.deltaChecksum, uploadItem.deltaSighash, uploadItem.existingChecksum, uploadItem.existingSighash, uploadItem.size, uploadItem.deltaSize, uploadItem.checksum, uploadItem.sighash, backupId, uploadItem.uploadBucket));
                }

                // Every item starts out as a failure and is removed only when a result accounts
                // for it.
                failedCompletes.Add(key, item);
                newKeys++;
            }

            int totalCompletes = 0;
            try
            {
                if (deltaFilesToVersion.Count > 0)
                {
                    var result = client.queueFileVersion(deltaFilesToVersion);
                    long bytesStored = 0;
                    foreach (var resultItem in result.files)
                    {
                        try
                        {
                            //if the file is too large, then set _outOfSpace to true (will finish uploads in progress then stop)
                            if (resultItem.error.code == 413)
                            {
                                var uploadItem = failedCompletes[resultItem.ikey].folderCreateQueueItem.uploadQueueItem;
                                long checkSize = uploadItem.isVersionUpload && !uploadItem.isWholeFileVersionUpload ? uploadItem.deltaSize : uploadItem.size;
                                // The size threshold here is 51200 bytes, unlike the 512000 used
                                // for new files and finalising.
                                if (checkSize < 51200 || isTrial)
                                {
                                    // For example, a 40000-byte delta sets the flag in any mode,
                                    // while a 60000-byte one outside trial mode falls through to
                                    // the result check below.
                                    _outOfSpace = true;

                                    failedCompletes[resultItem.ikey].Dispose();
                                    failedCompletes.Remove(resultItem.ikey);
                                    continue;
                                }
                            }
                            if (resultItem.operation_result != OperationResult.FAILED)
                            {
                                var completeItem = failedCompletes[resultItem.ikey];
                                failedCompletes.Remove(resultItem.ikey);
                                completeItem.folderCreateQueueItem.uploadQueueItem.existingResourceId = resultItem.resource_id;
                                // A delta version that already exists is written to the local DB
                                // at once. New ones are recorded in version_queue to be validated
                                // later.
                                if (resultItem.operation_result == OperationResult.EXISTS)
                                {
                                    queuedCompletes.Add(completeItem);

                                }
                                else
                                {
                                    storeDictionary[completeItem] = resultItem;
                                    totalCompletes++;
                                    bytesStored += completeItem.folderCreateQueueItem.uploadQueueItem.size;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.logException(ex, Logger.LogFile.BACKUP);
                        }
                    }
                    if (!disposed)
                    {
                        // Only new delta versions are counted here. Returned items are counted
                        // again in storeFiles.
                        progress.incrementFilesComplete(totalCompletes);
                        progress.incrementBytesStored(bytesStored);
                    }

                    // Called only when the delta request succeeded. If that request throws, this
                    // is skipped and every delta item stays in failedCompletes.
                    addQueuedVersionsToDB(storeDictionary);
                }
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.BACKUP);
            }

            try
            {
                if (fullFilesToVersion.Count > 0)
                {
                    var result = client.storeFileVersion(fullFilesToVersion);
                    foreach (var resultItem in result.files)
                    {
                        try
                        {
                            //if the file is too large, then set _outOfSpace to true (will finish uploads in progress then stop)
                            if (resultItem.error.code == 413)
                            {
                                var uploadItem = failedCompletes[resultItem.ikey].folderCreateQueueItem.uploadQueueItem;
                                long checkSize = uploadItem.isVersionUpload && !uploadItem.isWholeFileVersionUpload ? uploadItem.deltaSize : uploadItem.size;
                                if (checkSize < 51200 || isTrial)
                                {
                                    _outOfSpace = true;

                                    failedCompletes[resultItem.ikey].Dispose();
                                    failedCompletes.Remove(resultItem.ikey);
                                    continue;
                                }
                            }
                            if (resultItem.operation_result != OperationResult.FAILED)
                            {
                                // EXISTS is still accepted and returned, but it doesn't add to
                                // filesUpdated.
                                if (resultItem.operation_result != OperationResult.EXISTS)
                                {
                                    totalCompletes++;
                                }
                                var completeItem = failedCompletes[resultItem.ikey];
                                failedCompletes.Remove(resultItem.ikey);
                                completeItem.folderCreateQueueItem.uploadQueueItem.existingResourceId = resultItem.resource_id;
                                queuedCompletes.Add(completeItem);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.logException(ex, Logger.LogFile.BACKUP);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.BACKUP);
            }

            if (totalCompletes > 0)
            {
                Interlocked.Add(ref filesUpdated, totalCompletes);
            }

            //if we made it here then an exception was thrown or we have missed an item, for now just add to the top of the complete queue with failedCompleteAttempts += 1
            handleCompleteFailure(failedCompletes.Values.ToList());

            return queuedCompletes;
        }

        /// <summary>
        /// Writes one version_queue row per newly queued delta version, all in a single
        /// transaction. requestTime and validateAfter are computed once, so every row in a batch
        /// shares them. Any error rolls back the batch and is only logged.
        /// </summary>
        private void addQueuedVersionsToDB(Dictionary<CompleteQueueItem, FileQueueVersionResponseItem> queuedVersionRequests)
        {
            using (var conn = StandardQueries.getControllerFromType(DB.version_queue).db)
            {
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                using (var trans = conn.BeginTransaction())
                {
                    try
                    {
                        using (var insertCommand = conn.CreateCommand())
                        {
                            insertCommand.CommandType = CommandType.Text;
                            // The parameters are positional, and their order in AddRange below
                            // matches this column list.
                            insertCommand.CommandText = "INSERT OR REPLACE INTO [version_queue] ([resourceId], [checksum], [sighash], [mtime], [signature], [requestTime], [version], [path], [validateAfter], [size]) VALUES (?,?,?,?,?,?,?,?,?,?)";
                            var resourceIdParam = insertCommand.CreateParameter();
                            var checksumParam = insertCommand.CreateParameter();
                            var sighashParam = insertCommand.CreateParameter();
                            var mTimeParam = insertCommand.CreateParameter();
                            var sigParam = insertCommand.CreateParameter();
                            var requestTimeParam = insertCommand.CreateParameter();
                            requestTimeParam.Value = StackCommon.Timestamp(DateTime.UtcNow);
                            var versionParam = insertCommand.CreateParameter();
                            var pathParam = insertCommand.CreateParameter();
                            var validateAfterParam = insertCommand.CreateParameter();
                            // Queued versions become eligible for validation five minutes after
                            // the request.
                            validateAfterParam.Value = StackCommon.Timestamp(DateTime.UtcNow.AddMinutes(5));
                            var sizeParam = insertCommand.CreateParameter();

                            insertCommand.Parameters.AddRange(new System.Data.SQLite.SQLiteParameter[] { resourceIdParam, checksumParam, sighashParam, mTimeParam, sigParam, requestTimeParam, versionParam, pathParam, validateAfterParam, sizeParam });

                            foreach (var item in queuedVersionRequests.Keys)
                            {
                                resourceIdParam.Value = item.folderCreateQueueItem.uploadQueueItem.existingResourceId;
                                checksumParam.Value = item.folderCreateQueueItem.uploadQueueItem.checksum;
                                sighashParam.Value = item.folderCreateQueueItem.uploadQueueItem.sighash;
                                mTimeParam.Value = item.folderCreateQueueItem.uploadQueueItem.mtime;
                                // The signature file is read from disk for each row. A read
                                // failure rolls back the whole batch.
                                sigParam.Value = File.ReadAllBytes(item.folderCreateQueueItem.uploadQueueItem.pathToSig);
                                // The version number comes from the server response stored for
                                // this item.
                                versionParam.Value = queuedVersionRequests[item].version_number;
                                pathParam.Value = item.folderCreateQueueItem.uploadQueueItem.filePath;
                                sizeParam.Value = item.folderCreateQueueItem.uploadQueueItem.size;
                                insertCommand.ExecuteNonQuery();
                            }
                        }
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            trans.Rollback();
                        }
                        catch (Exception) { }
                        Logger.logException(ex, Logger.LogFile.BACKUP);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when queueing and analysis are finished, every queue is empty, and all
        /// nine stage locks could be taken at once. The last case also calls setProcessingDone. Any
        /// stage that finds its queue empty calls it, so several threads may run it concurrently.
        /// </summary>
        private bool backupIsComplete()
        {
            // Work can't be declared finished while files are still being queued or analysed, even
            // if every queue is momentarily empty.
            if (!_backupController._queueingDone || !progress.queueAnalysisComplete)
            {
                return false;
            }
            // A cheap check without locks, which skips the lock chain while there is obviously
            // work left.
            if (!allQueuesAreEmpty())
            {
                return false;
            }
            bool datacheck = false, datacheckpopulate = false, upload = false, uploadcomplete = false, foldercreate = false, version = false, complete = false, resumableupload = false, dbInsert = false;
            try
            {
                // Each lock is tried with a 1 ms timeout, and only after the one before it was
                // taken. Holding all nine means no worker is between popping a batch and pushing
                // its results on, so empty queues really mean nothing is in flight.
                datacheck = Monitor.TryEnter(DATA_CHECK_LOCK, 1);
                datacheckpopulate = datacheck ? Monitor.TryEnter(DATA_CHECK_POPULATE_LOCK, 1) : false;
                upload = datacheckpopulate ? Monitor.TryEnter(UPLOAD_LOCK, 1) : false;
                // This TryEnter has no timeout argument, so it returns at once if the lock is
                // held.
                resumableupload = upload ? Monitor.TryEnter(RESUMABLE_UPLOAD_LOCK) : false;
                uploadcomplete = resumableupload ? Monitor.TryEnter(UPLOAD_COMPLETE_LOCK, 1) : false;
                foldercreate = uploadcomplete ? Monitor.TryEnter(FOLDER_CREATE_LOCK, 1) : false;
                version = foldercreate ? Monitor.TryEnter(VERSION_COMPLETE_LOCK, 1) : false;
                complete = version ? Monitor.TryEnter(COMPLETE_LOCK, 1) : false;
                dbInsert = complete ? Monitor.TryEnter(DB_INSERT_LOCK, 1) : false;
                if (dbInsert)
                {
                    // The queues are checked again under the locks because a worker may have moved
                    // items between queues after the first check and before the locks were taken.
                    if (allQueuesAreEmpty())
                    {
                        // Completion is signalled from here as well as from the storeNewFiles
                        // thread. The _settingProcessingDone guard makes the second call a no-op.
                        setProcessingDone();
                        return true;
                    }
                }
                else
                {
                    if (_fullTrace)
                    {
                        string str = string.Format("datacheck:{0} datacheckpopulate:{1} upload:{2} resumableupload:{3} uploadcomplete:{4} foldercreate:{5} version:{6} complete:{7} dbinsert:{8}", datacheck, datacheckpopulate, upload, resumableupload, uploadcomplete, foldercreate, version, complete, dbInsert);
                        Logger.logMessage(str, Logger.LogFile.BACKUP_LOCKS);
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                // Only the locks that were actually entered are released, so a chain that stopped
                // early leaves the rest untouched.
                if (datacheck)
                {
                    Monitor.Exit(DATA_CHECK_LOCK);
                }
                if (datacheckpopulate)
                {
                    Monitor.Exit(DATA_CHECK_POPULATE_LOCK);
                }
                if (upload)
                {
                    Monitor.Exit(UPLOAD_LOCK);
                }
                if (resumableupload)
                {
                    Monitor.Exit(RESUMABLE_UPLOAD_LOCK);
                }
                if (uploadcomplete)
                {
                    Monitor.Exit(UPLOAD_COMPLETE_LOCK);
                }
                if (foldercreate)
                {
                    Monitor.Exit(FOLDER_CREATE_LOCK);
                }
                if (complete)
                {
                    Monitor.Exit(COMPLETE_LOCK);
                }
                if (version)
                {
                    Monitor.Exit(VERSION_COMPLETE_LOCK);
                }
                if (dbInsert)
                {
                    Monitor.Exit(DB_INSERT_LOCK);
                }
            }
            // Reached when a lock was busy or the queues had refilled. Callers sleep 500 ms and
            // ask again.
            return false;
        }

        /// <summary>
        /// Reads the nine queue counts one after another without locking, so the answer is only a
        /// snapshot. With full tracing enabled, a false answer also logs each count.
        /// </summary>
        private bool allQueuesAreEmpty()
        {
            if (completeQueue.Count == 0 && uploadFinaliserQueue.Count == 0 && uploadQueue.Count == 0 && folderCreateQueue.Count == 0 && dataCheckQueue.Count == 0 && filteredQueue.Count == 0 && versionQueue.Count == 0 && resumableUploadQueue.Count == 0 && dbInsertQueue.Count == 0)
            {
                return true;
            }
            if (_fullTrace)
            {
                string inProgress = string.Format("complete:{0} upload:{1} uploadFinalize:{2} folderCreate:{3} datacheck:{4} filtered:{5} version:{6} resumable:{7} sbInsert:{8}", completeQueue.Count, uploadQueue.Count, uploadFinaliserQueue.Count, folderCreateQueue.Count, dataCheckQueue.Count, filteredQueue.Count, versionQueue.Count, resumableUploadQueue.Count, dbInsertQueue.Count);
                Logger.logMessage(inProgress, Logger.LogFile.BACKUP_QUEUES);
            }
            return false;
        }

        /// <summary>
        /// Handles items the complete handlers couldn't finish. It counts failures per item and
        /// requeues by type, and it updates progress once per batch. For example, an item with a
        /// count of 0 is requeued with 1, 2 and 3, and its fourth failure takes the branch below.
        /// </summary>
        private void handleCompleteFailure(List<CompleteQueueItem> failed)
        {
            try
            {
                var failedNames = new StringBuilder();
                int totalCompleted = 0;
                long bytesStored = 0;
                long bytesUploaded = 0;
                foreach (var item in failed)
                {
                    try
                    {
                        // After three failed completes, a delta version is retried once as a
                        // whole-file upload. Anything else is dropped and counted as complete for
                        // progress.
                        if (item.failedCompleteCount >= 3)
                        {
                            if (item.folderCreateQueueItem.uploadQueueItem.isVersionUpload && !item.folderCreateQueueItem.uploadQueueItem.isWholeFileVersionUpload)
                            {
                                item.folderCreateQueueItem.uploadQueueItem.isWholeFileVersionUpload = true;
                                item.folderCreateQueueItem.uploadQueueItem.deltaSignedUpload = null;   //just in case the upload was a resumable one as it no longer will be
                                uploadQueue.Add(item.folderCreateQueueItem.uploadQueueItem);          //its a delta upload not a full upload so will send to wholefile
                            }
                            else
                            {
                                failedNames.AppendLine(item.folderCreateQueueItem.uploadQueueItem.filePath);
                                bytesStored += item.folderCreateQueueItem.uploadQueueItem.size;
                                bytesUploaded += item.folderCreateQueueItem.uploadQueueItem.getUploadedBytesIncrement(item.folderCreateQueueItem.uploadQueueItem.size, true);
                                totalCompleted++;
                                item.Dispose();
                            }
                        }
                        else
                        {
                            item.failedCompleteCount++;
                            if (item.folderCreateQueueItem.uploadQueueItem.isVersionUpload)
                            {
                                versionQueue.Add(item);
                            }
                            else
                            {
                                completeQueue.Add(item);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.logException(ex, Logger.LogFile.BACKUP);
                    }
                }
                if (failedNames.Length > 0)
                {
                    Logger.logMessage("the following files failed to complete after 3 attempts: " + Environment.NewLine + failedNames.ToString(), Logger.LogFile.BACKUP);
                }
                // The progress totals are incremented even when they are zero, unlike in
                // handleFolderFailures.
                if (!disposed)
                {
                    progress.incrementFilesComplete(totalCompleted);
                    progress.incrementBytesStored(bytesStored);
                    progress.incrementBytesUploaded(bytesUploaded);
                }
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.BACKUP);
            }
        }

        /// <summary>
        /// Progress callback from Uploader, with userState set to the UploadQueueItem before the
        /// transfer. For a delta, the transferred bytes are scaled to the full file size. For
        /// example, 5000 of a 10000-byte delta for a 100000-byte file reports 5000 × 10 = 50000.
        /// </summary>
        private void uploader_UploadProgressChanged(object sender, UploadProgressEventArgs e)
        {
            try
            {
                if (!disposed)
                {
                    var uploadItem = (UploadQueueItem)e.userState;
                    if (uploadItem.isVersionUpload && !uploadItem.isWholeFileVersionUpload)
                    {
                        //convert bytes progressed to relative bytes progressed
                        long progressedBytes = (long)(e.transferred * ((float)uploadItem.size / uploadItem.deltaSize));
                        progress.currentFileBytesComplete = progressedBytes;
                        progress.incrementBytesUploaded(uploadItem.getUploadedBytesIncrement(progressedBytes, false));
                    }
                    else
                    {
                        progress.currentFileBytesComplete = e.transferred;
                        progress.incrementBytesUploaded(uploadItem.getUploadedBytesIncrement(e.transferred, false));
                    }
                }
            }
            catch (Exception) { }
            // Throwing from the progress callback is how a running upload is aborted on stop or
            // dispose. This happens even if the progress update above failed.
            if (_backupController._threadStop || disposed)
            {
                throw new AbortUploadException();
            }
        }

        /// <summary>
        /// Final step of the run. In trial mode it sends a device debug event. It reports COMPLETE
        /// at 100 with the three counters, disposes the progress client, then disposes the
        /// processor, marks disposed, and signals processingDone. Server failures are swallowed, so
        /// completion is always signalled.
        /// </summary>
        public void setProcessingDone()
        {
            // The flag makes completion run once even though several threads may call it.
            if (_settingProcessingDone)
            {
                return;
            }
            _settingProcessingDone = true;
            // A run that never sent a site update has no client yet, so one is made here.
            if (progressClient == null)
            {
                progressClient = new MPBClient();
            }
            try
            {
                if (this.isTrial)
                {
                    try
                    {
                        var debugItems = new List<DeviceDebugListItem>();
                        debugItems.Add(new DeviceDebugListItem("app_backup_complete", DateTime.UtcNow, ""));
                        progressClient.sendDeviceDebug(debugItems);
                    }
                    catch (Exception) { }
                }

                try
                {
                    progressClient.setBackupState(backupId, BackupStatus.COMPLETE, 100, null, filesAdded, filesUpdated, foldersAdded, 0);
                }
                catch
                {
                }
            }
            finally
            {
                try
                {
                    progressClient.Dispose();
                }
                catch
                {
                }
            }
            try
            {
                // Disposing flushes every queue and disposes progressClient a second time. Any
                // exception it throws is swallowed.
                this.Dispose();
            }
            catch (Exception) { }
            // disposed is set after Dispose so that workers and progress updates stop touching the
            // progress object. processingDone is signalled last.
            disposed = true;
            processingDone.Set();
        }

        /// <summary>
        /// Logs, calls flushAllQueues on every queue, then disposes progressClient. It neither
        /// stops the threads nor sets disposed. setProcessingDone does both after calling it.
        /// </summary>
        public void Dispose()
        {
            Logger.logMessage("backup processor is disposing", Logger.LogFile.BACKUP);
            uploadQueue.flushAllQueues();
            resumableUploadQueue.flushAllQueues();
            completeQueue.flushAllQueues();
            versionQueue.flushAllQueues();
            dataCheckQueue.flushAllQueues();
            folderCreateQueue.flushAllQueues();
            dataCheckQueue.flushAllQueues();
            filteredQueue.flushAllQueues();
            uploadFinaliserQueue.flushAllQueues();
            dbInsertQueue.flushAllQueues();
            progressClient.Dispose();
        }


        /// <summary>
        /// Starts at most one background send at a time, and only when more than 2000 ms have
        /// passed since the last send. lastSiteUpdate changes only when a send happens, so while
        /// the percentage doesn't rise, each call past the window starts a new thread that sends
        /// nothing.
        /// </summary>
        public void updateSiteBackupProgressAsync(IBackupProgress progress)
        {
            // Site updates are throttled to one every 2000 ms of TickCount, and never more than
            // one thread at a time.
            if (Environment.TickCount - lastSiteUpdate > 2000)
            {
                try
                {
                    if (siteProgressThread != null && siteProgressThread.IsAlive)
                    {
                        return;
                    }
                    siteProgressThread = new Thread(updateSiteBackupProgress);
                    siteProgressThread.IsBackground = true;
                    // The percent is totalPercent × 100, rounded. For example, 0.374 becomes 37.
                    siteProgressThread.Start((int)Math.Round(progress.totalPercent * 100));
                }
                catch (Exception) { }
            }
        }
        private void updateSiteBackupProgress(object arg)
        {
            // The argument is the boxed int rounded percent passed to Thread.Start.
            int percentComplete = (int)arg;
            if (progressClient == null)
            {
                progressClient = new MPBClient();
            }
            // Only increases are sent, so the reported percentage never goes backwards.
            if (percentComplete > lastPercentSent)
            {
                try
                {
                    // Reports RUNNING with the current counters. Failures are swallowed and leave
                    // lastSiteUpdate and lastPercentSent unchanged.
                    progressClient.setBackupState(backupId, BackupStatus.RUNNING, percentComplete, null, filesAdded, filesUpdated, foldersAdded, 0);
                    lastSiteUpdate = Environment.TickCount;
                    lastPercentSent = percentComplete;
                }
                catch (Exception) { }
            }
        }

        #region queueMonitor
        /// <summary>
        /// The thread isn't marked as background, so it keeps the process alive while the monitor
        /// form stays open.
        /// </summary>
        private void initiateQueueMonitor()
        {

            Thread t = new Thread(new ThreadStart(launchMonitorForm));
            // Windows Forms needs an STA thread to run the form's message loop.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>
        /// Creates the form, starts a background thread to refresh it, then blocks in
        /// Application.Run until the form closes.
        /// </summary>
        private void launchMonitorForm()
        {
            queueCounter = new CyteRix.Debuggers.BackupQueueMonitorDebugger();
            Thread updateThread = new Thread(monitor);
            updateThread.IsBackground = true;
            updateThread.Start();
            System.Windows.Forms.Application.Run(queueCounter);
        }

        /// <summary>
        /// Refreshes eight queue-count labels every 50 ms through Invoke, which runs the update on
        /// the form's thread. Errors from a closed or disposing form are swallowed, and the loop's
        /// condition ends it.
        /// </summary>
        private void monitor()
        {
            System.Windows.Forms.MethodInvoker methodInvokerDelegate = null;
            // "{0:N0}" formats a number as a whole number with group separators for the current
            // culture, so 12345 shows as "12,345" under an English culture.
            const string format = "{0:N0}";
            // The loop runs until the complete thread ends or the form is closed. It also keeps
            // running while that thread hasn't been created yet.
            while (completeThread == null || (completeThread.IsAlive && !queueCounter.IsDisposed))
            {
                try
                {
                    // The UI delegate is created once and reused on every tick.
                    queueCounter.Invoke(methodInvokerDelegate ?? (methodInvokerDelegate = delegate()
                        {
                            try
                            {
                                queueCounter.datacheckPopulateLabel.Text = string.Format(format, filteredQueue.Count);
                                queueCounter.dataCheckProcessLabel.Text = string.Format(format, dataCheckQueue.Count);
                                queueCounter.uploadQueueLabel.Text = string.Format(format, uploadQueue.Count);
                                queueCounter.resumableUploadQueueLabel.Text = string.Format(format, resumableUploadQueue.Count);
                                queueCounter.uploadFinalizerLabel.Text = string.Format(format, uploadFinaliserQueue.Count);
                                queueCounter.folderCreateLabel.Text = string.Format(format, folderCreateQueue.Count);
                                queueCounter.fileStoreLabel.Text = string.Format(format, completeQueue.Count);
                                queueCounter.versionQueueLabel.Text = string.Format(format, versionQueue.Count);
                            }
                            catch (Exception)
                            {
                            }
                        }));
                }
                catch (Exception)
                {
                }
                Thread.Sleep(50);
            }
        }
        #endregion
        #endregion
    }
}
