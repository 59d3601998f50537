/*
 * Runs one backup pass on a background thread as a two-stage pipeline. The controller thread walks
 * local drives and network shares and pushes the selected files into a filter queue. An analyser
 * thread pops them in chunks, looks each path up in the local file journal, drops files whose
 * modification time is unchanged, and feeds the rest into a priority queue that the upload
 * processor consumes. A manual-reset event pauses the walking and analysing loops, the _threadStop
 * flag ends them, and a second event holds back outside submitters until the queues exist. When
 * the processor signals completion, the controller stops any shadow-copy snapshot, records the
 * backup time and reports through the progress reporter.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;
using CyteRix.Models;
using CyteRix.Models.FileBrowser;
using CyteRix.GlobalSettings;
using Newtonsoft.Json;

using RalraRex.Models;
using RalraRex.Database;
using System.Data.SQLite;
using RalraRex.Utilities;
using CyteRix.RemoteData.Backup;
using CyteRix.Utilities;
using CyteRix.NetworkAccess.ImpersonatedExecution;
using RalraRex.Queues;
using EvveLio.Request.RequestObjects;
using EvveLio.Response.ResponseObjects;
using DataTransfer = EvveLio.DataTransfer;
using CyteRix.RemoteData.Queues;
using CyteRix.InterApp.Remoting.RemotedObjects;
using RalraRex.DatabaseV2;
using CyteRix.VSS;
using RalraRex.RemoteData.FileManagement;
using RalraRex.ResourceLimits;
using GetText;
using SettingKey = CyteRix.GlobalSettings.Settings.SettingKey;

namespace RalraRex.RemoteData.Backup {

    public class BackupAsync {
	/// <summary>
	/// Caps how many queued items the analyser pops per round, and so the number of SQL parameters
	/// and the LIMIT of each journal query.
	/// </summary>
	private const int QUERY_CHUNK_SIZE = 917;
	private FileBrowserStatePersistence _statePersistence;
	private Thread _backupThread;
	/// <summary>
	/// Signalled means running and reset means paused. The walker and the analyser block on it
	/// before each directory, file or chunk, and stopBackup sets it so that paused threads wake up
	/// and see the stop flag.
	/// </summary>
	public ManualResetEvent _pausingDone;
	/// <summary>
	/// Set by stopBackup and polled by the walker, the analyser and the progress timer. The
	/// controller clears it again once it has handled the stop, so the next run starts unstopped.
	/// </summary>
	public bool _threadStop;
	private BackupFilterConfiguration _backupFilter = null;
	/// <summary>
	/// Server-assigned id for this run. It is emptied at start and stays empty if all three
	/// initiate attempts fail; the processor is still created with it in that case.
	/// </summary>
	public string currentBackupId {
	    get;
	    set;
	}

	/// <summary>
	/// Held unsignalled until startBackup has built both queues and started the analyser, so
	/// addQueueItem callers block instead of adding to a missing or previous queue.
	/// </summary>
	private ManualResetEvent _filterQueueReady;
	/// <summary>
	/// First stage: candidate files waiting for the journal lookup.
	/// </summary>
	private DualBufferedQueue<BackupQueueItem> _filterQueueZipper;
	/// <summary>
	/// Second stage: items that still need uploading, consumed by the upload processor.
	/// </summary>
	private DualBufferedPriorityQueue<BackupQueueItem> _backupQueueZipper;

	/// <summary>
	/// Trial only: names of at most 20 oversized files, joined into the summary string at the end
	/// of a trial run.
	/// </summary>
	private List<string> synelioFailFiles;
	/// <summary>
	/// Static, so all instances share it. Each startBackup replaces it with an empty list, and this
	/// class reads it only when composing the trial summary.
	/// </summary>
	public static volatile List<BackupQueueItem> synelioSuccessFiles;

	/// <summary>
	/// Set from the subscription type inside startBackup. Trial runs cap the walk, prioritise
	/// uploads by size and skip shadow copies.
	/// </summary>
	private bool _isTrial = false;
	/// <summary>
	/// Bytes queued so far in a trial run, compared against twice the resource limit to end the
	/// walk early.
	/// </summary>
	private long trialQueueSize = 0;
	/// <summary>
	/// Trial only: a copy of every queued item, of which at most the first 1000 are sent to the
	/// server.
	/// </summary>
	private List<BackupQueueItem> riskFilesQueue;
	public bool isPaused {
	    get { //if NOT signalled
		return !_pausingDone.WaitOne(0, false);
	    }
	}
	public bool manuallyStarted {
	    get;
	    set;
	}

	private IBackupProgress progress;
	private IBackupProgressReporter progressReporter;
	private Thread _analyseThread;
	/// <summary>
	/// Reset once the backup id has been requested, just before the processor is created.
	/// </summary>
	public DateTime backupInitiatedTime = DateTime.UtcNow;

	/// <summary>
	/// Set true once drive and share walking finishes. The analyser keeps looping until this is
	/// true and the filter queue is empty.
	/// </summary>
	public volatile bool _queueingDone = false;
	private System.Threading.Timer progressTimer;
	/// <summary>
	/// Replaced in startBackup by the user setting or the cached file size limit. Files larger than
	/// this are never queued by the walk.
	/// </summary>
	private long maxUserFileSize = 5242880; //5mb
	internal IAsyncUploadProcessor processor;
	private bool _dragDropBackup = false;
	/// <summary>
	/// Environment.TickCount of the last site progress push, used to throttle pushes to one every
	/// 30 seconds.
	/// </summary>
	private long _lastSiteProgressUpdate = 0;

	/// <summary>
	/// Counts files skipped by limits. It is replaced at each start and sent to the remoting server
	/// by sendReportData.
	/// </summary>
	public UpsellCounter upsellCounter;

	/// <summary>
	/// Starts unpaused, with the pause event signalled, and with the filter queue gate closed.
	/// </summary>
	public BackupAsync(IBackupProgressReporter progressReporter, IBackupProgress progress) {
	    this.progressReporter = progressReporter;
	    this.progress = progress;
	    this._pausingDone = new ManualResetEvent(true);
	    this._filterQueueReady = new ManualResetEvent(false);
	    this.upsellCounter = new UpsellCounter();
	}

	public event EventHandler BackupStopped;
	public event EventHandler BackupPaused;
	public event EventHandler BackupRunning;

	/// <summary>
	/// Starts the controller thread and returns at once. Only one controller thread may be alive,
	/// and the license check must pass first. The risk-file list is replaced before the running
	/// check, so it is emptied even when ALREADY_RUNNING is returned.
	/// </summary>
	public RunBackupReturnCode runBackup(bool dragDropBackup) {
	    _dragDropBackup = dragDropBackup;
	    this.riskFilesQueue = new List<BackupQueueItem>();

	    if (_backupThread != null && _backupThread.IsAlive) {
		Logger.logMessage("backup thread already running - Aborting", Logger.LogFile.BACKUP);
		return RunBackupReturnCode.ALREADY_RUNNING;
	    }

	    if (!ResourceLimits.ResourceLimits.backupLicenseCheck()) {
		Logger.logMessage("not starting backup - license error", Logger.LogFile.BACKUP);
		return RunBackupReturnCode.LICENCE_ERROR;
	    }
	    Logger.logMessage("starting backup thread", Logger.LogFile.BACKUP);

	    _backupThread = new Thread(new ThreadStart(startBackupWithImpersonation));
	    _backupThread.Name = "BackupThread";
	    _backupThread.IsBackground = true;
	    _backupThread.Priority = ThreadPriority.BelowNormal;
	    try {
		_queueingDone = false;
		//make sure queue is not ready to block threads that may try to submit during setup
		_filterQueueReady.Reset();
		_backupThread.Start();
		return RunBackupReturnCode.OK;
	    } catch (Exception e) {
		Logger.logException(e, Logger.LogFile.BACKUP);
		return RunBackupReturnCode.ALREADY_RUNNING;
	    }
	}


	/// <summary>
	/// Running means the controller thread is alive, which lasts until startBackup returns after
	/// waiting for the processor.
	/// </summary>
	public bool isRunning() {
	    if (_backupThread != null && _backupThread.IsAlive) {
		return true;
	    } else {
		return false;
	    }
	}

	/// <summary>
	/// Resetting the event makes the walker and the analyser block at their next WaitOne. Nothing
	/// happens when no backup thread is alive.
	/// </summary>
	public void pauseBackup() {
	    if (isRunning()) {
		this.progressReporter.signalBackupPaused(this);
		this._pausingDone.Reset();
	    }
	}

	public void stopBackup() {
	    if (isRunning()) {
		try {
		    // The order matters. The processor is told to finish first and gets up to 2 s; then
		    // the pause event is set so that a paused walker or analyser can wake, see _threadStop
		    // and exit.
		    _threadStop = true;
		    processor?.setProcessingDone();
		    processor?.processingDone.WaitOne(2000, false); //spend 2 seconds trying to flush remaining data to db
		    _pausingDone.Set(); //make sure backup isn't paused so it can be shut down
		    progressReporter.signalBackupStopped(this);
		} catch (Exception) { }
	    }
	}

	/// <summary>
	/// The pause event is set even when no backup is running, so a later run starts unpaused. The
	/// persisted manual pause flag is cleared only for a live backup.
	/// </summary>
	public void resumeBackup() {
	    _pausingDone.Set();
	    if (isRunning()) {
		this.progressReporter.signalBackupRunning(this);
		KVStore.SetValue(KVStore.KVKey.ManualPauseState, false.ToString());
	    }
	}

	/// <summary>
	/// Runs every 100 ms from the timer created in startBackup. It pushes site progress only when
	/// more than 30000 ticks have passed: a last push at 100000 and a current tick of 130001 push
	/// again. After a stop it disposes the timer but still runs the throttled push for that tick.
	/// </summary>
	private void progressTimerCallBack(object o) {
	    if (_threadStop) {
		try {
		    progressTimer.Dispose();
		} catch (Exception) { }
	    }
	    if (Environment.TickCount - _lastSiteProgressUpdate > 30000 && processor != null) {
		processor.updateSiteBackupProgressAsync(progress);
		_lastSiteProgressUpdate = Environment.TickCount;
	    }
	}

	/// <summary>
	/// Runs startBackup under thread impersonation. Any exception that escapes is logged, so the
	/// thread ends without throwing.
	/// </summary>
	private void startBackupWithImpersonation() {
	    try {
		using (new ThreadImpersonation()) {
		    this.startBackup();
		}
	    } catch (Exception e) {
		Logger.logException(e, Logger.LogFile.BACKUP);
	    }
	}

	/// <summary>
	/// Controller body. It sets up state and queues, starts the analyser and the processor, walks
	/// the sources, then waits for the processor and wraps up. The abort, stop and completion
	/// endings each signal the reporter that the backup stopped and send report data.
	/// </summary>
	private void startBackup() {
	    try {
		Logger.logMessage("resetting progress", Logger.LogFile.BACKUP);
		progress.resetToDefaults();
		this.currentBackupId = "";
		Logger.logMessage("signalling gui backup started", Logger.LogFile.BACKUP);
		this.progressReporter.signalBackupRunning(this);
		upsellCounter = new UpsellCounter();
		if (!_isTrial) {
		    Logger.logMessage("starting performance monitor", Logger.LogFile.BACKUP);
		    PerformanceMonitor.startPerformanceMoniterAsync();
		}
		// The progress timer fires immediately and then every 100 ms.
		progressTimer = new System.Threading.Timer(progressTimerCallBack, null, 0, 100);
		// ResumeRequired marks an unfinished regular backup. The abort and stop endings set it
		// back to false.
		if (!_dragDropBackup) {
		    KVStore.SetValue(KVStore.KVKey.ResumeRequired, true.ToString());
		}
		Logger.logMessage("checking account settings", Logger.LogFile.BACKUP);

		// A run counts as a trial when the subscription type contains "trial", ignoring case.
		this._isTrial = Settings.GetSetting(CyteRix.GlobalSettings.Settings.SettingKey.SubscriptionType).value.ToLower().Contains("trial");
		Logger.logMessage("entered backup thread isTrial=" + _isTrial, Logger.LogFile.BACKUP);

		this.synelioFailFiles = new List<string>();
		BackupAsync.synelioSuccessFiles = new List<BackupQueueItem>();

		Logger.logMessage("creating filter queue", Logger.LogFile.BACKUP);

		this._filterQueueZipper = new DualBufferedQueue<BackupQueueItem>("backupFilterQueue", 2000);

		Logger.logMessage("creating backup priority queue", Logger.LogFile.BACKUP);

		this._backupQueueZipper = new DualBufferedPriorityQueue<BackupQueueItem>("backupQueue", 2000);

		Logger.logMessage("starting queue analyser", Logger.LogFile.BACKUP);
		// The analyser starts before queueing, so it filters items concurrently while the
		// drives are still being walked, and before submitters are released, so addQueueItem
		// finds it running instead of starting a second one.
		this.analyseQueueAsync();

		//queue is set up, release threads waiting to submit
		_filterQueueReady.Set();

		// Drag-drop runs do not walk drives, so they skip the exclusions, restrictions and
		// file-type filter set up here.
		if (!_dragDropBackup) {
		    this._statePersistence = null;
		    this._statePersistence = StatePersistence.getStatePersistence();
		    ExternalDeviceCheckRestriction externalDriveRestriction = new ExternalDeviceCheckRestriction();
		    externalDriveRestriction.RestrictionHit += new EventHandler(externalDriveRestriction_RestrictionHit);
		    this._statePersistence.CheckRestrictions.Add(externalDriveRestriction);
		    this._statePersistence.CheckRestrictions.Add(new VideoCheckRestriction());
		    this._statePersistence.CheckRestrictions.Add(new FileSizeCheckRestriction());
		    this._statePersistence.preProcessCheckRestrictions();
		    //add internal folder checks - these will never be unchecked but they are still checked for in the backup process
		    this._statePersistence.excludeFolders[Settings.GetSetting(CyteRix.GlobalSettings.Settings.SettingKey.SyncFolderPath).value.ToUpper()] = true;
		    this._statePersistence.excludeFiles[Environment.ExpandEnvironmentVariables("%homedrive%\\pagefile.sys")] = true;
		    this._statePersistence.excludeFiles[Environment.ExpandEnvironmentVariables("%homedrive%\\hiberfil.sys")] = true;
		    this._statePersistence.excludeFiles[Environment.ExpandEnvironmentVariables("%homedrive%\\swapfile.sys")] = true;

		    this._backupFilter = new BackupFilterConfiguration();
		    this._backupFilter.LoadUserSettings();

		    // exclude backup and sync dirs
		    this._backupFilter.disallowedFolders[Settings.GetSetting(CyteRix.GlobalSettings.Settings.SettingKey.SyncFolderPath).value.ToUpper()] = true;
		    this._backupFilter.disallowedFolders[SystemInfo.getAppPath().ToUpper()] = true;
		}
		string deviceId = CyteRix.GlobalSettings.Settings.GetSetting(CyteRix.GlobalSettings.Settings.SettingKey.ComputerSourceID).value;
		using (MPBClient _mpbClient = new MPBClient()) {

		    _mpbClient.deviceId = deviceId;
		    // The user limit is in megabytes: a setting of 100 gives 100*1024*1024 = 104857600
		    // bytes. Drag-drop runs, or a setting that does not parse, fall back to the cached
		    // FileSizeLimit.
		    if (!_dragDropBackup && long.TryParse(Settings.GetSetting(SettingKey.BackupUserMaxFileSize).value, out maxUserFileSize)) {
			maxUserFileSize = maxUserFileSize * 1024 * 1024;
		    } else {
			maxUserFileSize = Settings.cachedSettings.FileSizeLimit;
		    }
		    Logger.logMessage("max file size for backup: " + Converters.autoConvertBytes(maxUserFileSize), Logger.LogFile.BACKUP);
		    bool queueOk = false;
		    bool vssOk = false;
		    List<System.IO.DriveInfo> localDrives = new List<System.IO.DriveInfo>();
		    List<string> vssEnabledDrives = new List<string>();
		    if (!_dragDropBackup) {
			localDrives = DataTransfer.FileManager.getLocalDrives();
			List<string> selectedVssDrives = new List<string>();
			vssEnabledDrives = Settings.EnabledVSSDrives;
			//If VSS is available AND enabled
			if (!_isTrial && Settings.GetSetting(SettingKey.EnableVSS).value.ToLower().Contains("true") && vssEnabledDrives.Count > 0) {
			    // A drive is snapshotted only if it is not unchecked in the browser state and
			    // appears in the VSS-enabled list. vssOk records whether any drive qualified, but
			    // the snapshot is started with the list either way.
			    using (FileBrowserStatePersistence statePersistance = StatePersistence.getStatePersistence()) {
				foreach (System.IO.DriveInfo di in localDrives) {
				    if (statePersistance.getDirCheckState(di.Name) != CheckState.UNCHECKED && vssEnabledDrives.Contains(di.Name)) {
					vssOk = true;
					selectedVssDrives.Add(di.Name);
				    }
				}
			    }
			    VSSFileAccessor.startSnapshotAsync(selectedVssDrives);
			}
		    }

		    try {
			lock (progress) {
			    progress.miscAction = L._("Connecting to server...");
			}
			// Server-side deletions are applied to the local database before walking. Any failure
			// is logged and the backup continues.
			DeletedResourceCleaner.cleanDB(_mpbClient.getDeletedResources());
		    } catch (Exception e) {
			Logger.logMessage("Exception while retreiving deleted resources from remote server, proceeding with backup..." + Environment.NewLine + e.ToString(), Logger.LogFile.BACKUP);
		    }

		    // Makes up to three initiate attempts and stops at the first that returns a non-empty
		    // id. Each failure is logged.
		    for (int i = 0; string.IsNullOrEmpty(this.currentBackupId) && i < 3; i++) {
			try {
			    this.currentBackupId = _mpbClient.InititateBackup(_dragDropBackup ? BackupType.DRAGDROP : BackupType.REGULAR).backup_id;
			} catch (Exception e) {
			    Logger.logMessage("Backup initiate attempt " + (i + 1) + " failed", Logger.LogFile.BACKUP);
			    Logger.logException(e, Logger.LogFile.BACKUP);
			}
		    }
		    if (string.IsNullOrEmpty(this.currentBackupId)) {
			Logger.logMessage("Initiate backup call failed.. carrying on regardless", Logger.LogFile.BACKUP);
		    }

		    if (_isTrial) {
			try {
			    Logger.logMessage("sending debug data", Logger.LogFile.BACKUP);
			    List<DeviceDebugListItem> debugCollection = new List<DeviceDebugListItem>();
			    debugCollection.Add(new DeviceDebugListItem("app_backup_initiated", DateTime.UtcNow, ""));
			    _mpbClient.sendDeviceDebug(debugCollection);
			} catch (Exception) { }
		    }
		    lock (progress) {
			progress.miscAction = "";
		    }
		    backupInitiatedTime = DateTime.UtcNow;
		    Logger.logMessage("creating backup processor", Logger.LogFile.BACKUP);
		    // The processor starts before the walk, so uploads run while files are still being
		    // queued and analysed.
		    this.processor = new AsyncUploadProcessor(this, _isTrial, _backupQueueZipper, this.currentBackupId, vssOk, progress);
		    Logger.logMessage("starting backup processor", Logger.LogFile.BACKUP);
		    this.processor.startProcessing();

		    if (!_dragDropBackup) {
			Logger.logMessage("testing connection to network shares", Logger.LogFile.BACKUP);
			//test network share connectivity
			CyteRix.NetworkAccess.IE.refreshImperonations();

			try {
			    Logger.logMessage("Include/Exclude for current backup:" + Environment.NewLine + JsonConvert.SerializeObject(this._statePersistence), Logger.LogFile.BACKUP);
			    Logger.logMessage("Excluded file types for current backup:" + Environment.NewLine + JsonConvert.SerializeObject(this._backupFilter), Logger.LogFile.BACKUP);
			} catch {
			    //logging the configuration must not stop the backup
			}
			// Each drive and then each network share is walked in turn. Totals taken before and
			// after give the per-source log line, and a false return, which means a stop, ends
			// walking.
			foreach (System.IO.DriveInfo di in localDrives) {
			    long bytesQueuedStart = progress.bytesTotal;
			    long filesQueuedStart = progress.totalFiles;
			    Logger.logMessage("queueing files for drive: " + di.Name, Logger.LogFile.BACKUP);
			    queueOk = this.queueDirFiles(di.Name);
			    if (!queueOk) {
				Logger.logMessage("queueing aborted", Logger.LogFile.BACKUP);
				break;
			    } else {
				Logger.logMessage(String.Format("queued {0:N0} files ({1}) for drive {2}", (progress.totalFiles - filesQueuedStart), Converters.autoConvertBytes(progress.bytesTotal - bytesQueuedStart), di.Name), Logger.LogFile.BACKUP);
			    }
			}
			if (queueOk) {
			    foreach (NetworkShareCredential nsc in Settings.networkShareACL) {
				long bytesQueuedStart = progress.bytesTotal;
				long filesQueuedStart = progress.totalFiles;
				Logger.logMessage("queuing files for network share: " + nsc.sharePath, Logger.LogFile.BACKUP);
				queueOk = this.queueDirFiles(nsc.sharePath);
				if (!queueOk) {
				    Logger.logMessage("queueing aborted", Logger.LogFile.BACKUP);
				    break;
				} else {
				    Logger.logMessage(String.Format("queued {0:N0} files ({1}) for network drive {2}", (progress.totalFiles - filesQueuedStart),
								  Converters.autoConvertBytes(progress.bytesTotal - bytesQueuedStart), nsc.sharePath), Logger.LogFile.BACKUP);
				}
			    }
			}
			// Setting _queueingDone lets the analyser leave its loop once the filter queue is
			// empty.
			this._queueingDone = true;
			lock (progress) {
			    progress.queueingComplete = true;
			}

			_filterQueueZipper.finishBatch();
		    }

		    Logger.logMessage("finished queueing files", Logger.LogFile.BACKUP);
		    // queueOk stays false only when queueDirFiles returned false, which happens on a
		    // stop. Drag-drop backups skip queueing, so they never take this path.
		    if (!_dragDropBackup && !queueOk) {
			//backup was aborted during queueing
			Logger.logMessage("aborting for queue flag", Logger.LogFile.BACKUP);
			// On abort the controller returns without waiting for the processor. It clears the
			// resume flag, stamps the manual or scheduled backup time and clears _threadStop for
			// the next run.
			GC.Collect();
			KVStore.SetValue(KVStore.KVKey.ResumeRequired, false.ToString());
			if (manuallyStarted) {
			    Settings.SetValue(CyteRix.GlobalSettings.Settings.SettingKey.LastManualBackupTimeTimestamp, StackCommon.Timestamp(DateTime.UtcNow).ToString());
			} else {
			    Settings.SetValue(CyteRix.GlobalSettings.Settings.SettingKey.LastBackupTimeTimestamp, StackCommon.Timestamp(DateTime.UtcNow).ToString());
			}
			_threadStop = false;
			progressReporter.signalBackupStopped(this);
			if (!_isTrial) {
			    VSSFileAccessor.stopSnapshotAsync();
			}
			sendReportData();
			return;
		    }
		    if (!_dragDropBackup && !_isTrial && Settings.GetSetting(SettingKey.EnableVSS).value.ToLower().Contains("true") && vssEnabledDrives.Count > 0) {
			//if vss is on and we have vss drives show wait prompt while waiting for the processor to start a vss snapshot first
			lock (progress) {
			    progress.miscAction = L._("Initiating Volume Shadow Copy Snapshot");
			    progress.currentFileName = L._("Waiting for VSS...");
			}
		    }

		    // Trial only, and skipped when RiskFilesSent parses as true; a value that does not
		    // parse leaves sentFiles false. At most the first 1000 items are sent: 2500 queued
		    // gives takeSize 1000, 40 gives 40, and an empty list sends nothing.
		    if (_isTrial) {
			bool sentFiles = false;
			bool.TryParse(KVStore.GetValue(KVStore.KVKey.RiskFilesSent).Value, out sentFiles);
			if (!sentFiles) {
			    Logger.logMessage("sending rkfiles", Logger.LogFile.BACKUP);
			    int takeSize = riskFilesQueue.Count > 1000 ? 1000 : riskFilesQueue.Count;
			    if (takeSize > 0) {
				BackupQueueItem[] rkCopy = new BackupQueueItem[takeSize];
				try {
				    this.riskFilesQueue.CopyTo(0, rkCopy, 0, takeSize);
				    this.sendRiskFiles(rkCopy);
				} catch (Exception) {
				    Logger.logMessage("rkfiles failed", Logger.LogFile.BACKUP);
				}
			    }
			}
		    }

		    Logger.logMessage("backup controller work complte, waiting for backup processor", Logger.LogFile.BACKUP);
		    // Blocks until the processor signals it is done, whether it finished or was stopped.
		    processor.processingDone.WaitOne();
		    if (vssOk && !_isTrial) {
			VSSFileAccessor.stopSnapshotAsync();
		    }
		    // Stop ending: for regular runs it stamps the time and clears the resume flag, then
		    // resets _threadStop so the next run starts clean.
		    if (_threadStop) {
			if (!_dragDropBackup) {
			    if (manuallyStarted) {
				Settings.SetValue(CyteRix.GlobalSettings.Settings.SettingKey.LastManualBackupTimeTimestamp, StackCommon.Timestamp(DateTime.UtcNow).ToString());
			    } else {
				Settings.SetValue(CyteRix.GlobalSettings.Settings.SettingKey.LastBackupTimeTimestamp, StackCommon.Timestamp(DateTime.UtcNow).ToString());
			    }
			    KVStore.SetValue(KVStore.KVKey.ResumeRequired, false.ToString());
			}
			progressReporter.signalBackupStopped(this);
			_threadStop = false;
			GC.Collect();
			_mpbClient.Dispose();
			GC.Collect();
			sendReportData();
			return;
		    }
		    // Normal ending: only regular runs record a backup time, manual or scheduled according
		    // to manuallyStarted.
		    if (!_dragDropBackup) {
			if (manuallyStarted) {
			    Settings.SetValue(CyteRix.GlobalSettings.Settings.SettingKey.LastManualBackupTimeTimestamp, StackCommon.Timestamp(DateTime.UtcNow).ToString());
			} else {
			    Settings.SetValue(CyteRix.GlobalSettings.Settings.SettingKey.LastBackupTimeTimestamp, StackCommon.Timestamp(DateTime.UtcNow).ToString());
			}
		    }
		    progressReporter.signalBackupStopped(this);
		    Logger.logMessage("backup processing done", Logger.LogFile.BACKUP);
		    this.progressTimer.Dispose();
		    _mpbClient.Dispose();
		    // The trial summary is built only when some oversized files were recorded. Failed
		    // names are joined by ||, followed by one extra |, then each uploaded file as
		    // name|size, with |resourceId when found, each followed by ||. Trimming strips pipes
		    // at both ends, so failures a and b with upload c of 10 bytes and id R give
		    // a||b|||c|10|R.
		    if (_isTrial && synelioFailFiles.Count > 0) {
			string q = "";
			foreach (string f in this.synelioFailFiles) {
			    q = q + f + "||";
			}
			q = q + "|";

			using (FileManagement.FileManagement f = new FileManagement.FileManagement(default(EvveLio.Request.RequestObjects.DataSet))) {
			    foreach (BackupQueueItem b in BackupAsync.synelioSuccessFiles) {
				string resId = f.getResourceIdByPath(b.filePath);
				q = q + System.IO.Path.GetFileName(b.filePath) + "|" + b.size;
				if (!String.IsNullOrEmpty(resId)) {
				    q = q + "|" + resId;
				}
				q = q + "||";
			    }
			}

			string trimmedResult = q.TrimEnd('|');
			string trimmedResult2 = trimmedResult.TrimEnd('|');
			string trimmedResult3 = trimmedResult2.TrimStart('|');
			q = trimmedResult3.TrimStart('|');
			KVStore.SetValue(KVStore.KVKey.NickBFiles, q);
		    }
		    progressReporter.signalBackupStopped(this);

		    if (this._statePersistence != null) {
			this._statePersistence.Dispose();
		    }
		    GC.Collect();
		    sendReportData();
		}
	    } catch (Exception e) {
		Logger.logException(e, Logger.LogFile.BACKUP);
	    }
	}

	/// <summary>
	/// Regular runs only: hands the upsell counter result to the remoting server. Failures are
	/// ignored so that reporting cannot affect how the backup ends.
	/// </summary>
	private void sendReportData() {
	    if (!_dragDropBackup) {
		try {
		    RalraRex.InterApp.Remoting.ClientServer.SingleInstanceServers.commands.signalBackupCompleteReportDataReceived(upsellCounter.result());
		} catch (Exception) { }
	    }
	}
	/// <summary>
	/// Shows the external drive popup only the first time a restriction is hit. The popup is raised
	/// on a pool thread so the walk is not held up, and the persisted flag prevents repeats.
	/// </summary>
	private void externalDriveRestriction_RestrictionHit(object sender, EventArgs e) {
	    if (!Settings.cachedSettings.InitialExternalDrivePopDone) {
		System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(this.sendExternalPopMessage));
		Settings.SetValue(CyteRix.GlobalSettings.Settings.SettingKey.InitialExternalDrivePopDone, true.ToString());
	    }
	}

	/// <summary>
	/// Any remoting failure is logged to the remoting log.
	/// </summary>
	private void sendExternalPopMessage(object o = null) {
	    try {
		RalraRex.InterApp.Remoting.ClientServer.SingleInstanceServers.commands.signalExecuteExternalDrivePopup();
	    } catch (Exception e) {
		Logger.logException(e, Logger.LogFile.REMOTING);
	    }
	}
	/// <summary>
	/// Entry point for items submitted from outside the drive walk. It blocks until startBackup
	/// opens the gate, adds the item without size or filter checks, counts it into the progress
	/// totals, marks analysis incomplete and restarts the analyser if its thread has ended.
	/// </summary>
	public void addQueueItem(BackupQueueItem item) {
	    _filterQueueReady.WaitOne();
	    this._filterQueueZipper.Add(item);
	    progress.queueAnalysisComplete = false;
	    progress.incrementTotalFiles(1);
	    progress.incrementBytesTotal(item.size);
	    if ((_analyseThread == null) || !_analyseThread.IsAlive) {
		this.analyseQueueAsync();
	    }
	}

	/// <summary>
	/// Depth-first walk: subdirectories first, then this directory's files. It returns false only
	/// when a stop is seen; trial caps, unreadable files and listing errors all return true so the
	/// caller moves on. A subdirectory is entered unless it is unchecked or disallowed by the
	/// filter.
	/// </summary>
	private bool queueDirFiles(string dir) {
	    if (_threadStop) {
		return false;
	    }

	    // Trial caps end queueing at twice the trial file limit or twice the resource limit in
	    // bytes; a limit of 500 files stops at 1000.
	    if (_isTrial) {
		if (progress.totalFiles >= Settings.cachedSettings.TrialFileLimit * 2) {
		    return true;
		}
		if (this.trialQueueSize >= Settings.cachedSettings.ResourceLimitAsBytes * 2) {
		    return true;
		}
	    }
	    PerformanceMonitor.slowDownThread();
	    try {
		// A stop seen inside a child's walk is caught by the _threadStop check at the next child
		// or file.
		foreach (string childDir in Directory.GetDirectories(dir)) {
		    this._pausingDone.WaitOne();
		    if (_threadStop) {
			return false;
		    }
		    if (!String.IsNullOrEmpty(childDir) && this._statePersistence.getDirCheckState(childDir) != CheckState.UNCHECKED
			    && FileFilter.folderIsAllowed(childDir, this._backupFilter)) {
			try {
			    this.queueDirFiles(childDir);
			} catch (Exception) { }
		    }
		}
	    } catch (Exception e) {
		Logger.logMessage("unable list directories in: " + dir + " :: error: " + e.Message, Logger.LogFile.BACKUP);
	    }
	    string[] files = new string[] { };
	    try {
		files = Directory.GetFiles(dir);
	    } catch (Exception e) {
		Logger.logMessage("unable to list files in directory: " + dir + " error: " + e.Message, Logger.LogFile.BACKUP);
		// A listing failure skips this directory's files but lets the walk continue elsewhere.
		return true;
	    }
	    try {
		foreach (string file in files) {
		    this._pausingDone.WaitOne();
		    if (_threadStop) {
			return false;
		    }
		    // Trial runs look at every file so that oversized ones can be recorded, but only
		    // checked files are queued below. Regular runs look only at checked files.
		    if (_isTrial || _statePersistence.getFileCheckState(file)) {
			if (_isTrial) {
			    if (progress.totalFiles >= Settings.cachedSettings.TrialFileLimit * 2) {
				return true;
			    }
			    if (this.trialQueueSize >= Settings.cachedSettings.ResourceLimitAsBytes * 2) {
				return true;
			    }
			}
			if (!String.IsNullOrEmpty(file)) {

			    long fileSize = 0,
				 fileMtime = 0;
			    FileInfo fileInfo;
			    try {
				fileInfo = new FileInfo(file);
				fileSize = fileInfo.Length;
				// mtime is DateTime.ToBinary of the local write time. The analyser compares it for
				// equality with the journal's mtime.
				fileMtime = fileInfo.LastWriteTime.ToBinary();
			    } catch (Exception) {
				// Files whose size or time cannot be read are skipped.
				continue;
			    }
			    // Oversized files are never queued. They count toward the upsell counter when the
			    // active limit is the restricted one, no upgrade is held and the file would fit
			    // the upgraded limit; otherwise trial runs record up to 20 names.
			    if (fileSize > maxUserFileSize) {
				if (!Settings.cachedSettings.HasMaxFileSizeUpgrade && maxUserFileSize == Settings.cachedSettings.RestrictedFileSizeLimit && fileSize < Settings.cachedSettings.FileSizeLimitUpgradeableTo) {
				    upsellCounter.IncrementFailCounter(CounterType.FILEMAX5, 1, fileSize);
				} else if (_isTrial && synelioFailFiles.Count < 20) {
				    synelioFailFiles.Add(System.IO.Path.GetFileName(file));
				}
			    } else if ((!_isTrial || _statePersistence.getFileCheckState(file))
				       && FileFilter.fileIsAllowed(file, this._backupFilter, fileInfo.Attributes, fileInfo.Length, upsellCounter, false)) {
				if (_isTrial) {
				    this.riskFilesQueue.Add(new BackupQueueItem(file, fileSize, fileMtime, "", ""));
				}
				this._filterQueueZipper.Add(new BackupQueueItem(file, fileSize, fileMtime, "", ""));
				progress.incrementTotalFiles(1);
				progress.incrementBytesTotal(fileSize);
				if (_isTrial) {
				    this.trialQueueSize += fileSize;
				}
			    }
			}
		    }
		}
	    } catch (Exception) { }
	    return true;

	}

	/// <summary>
	/// Uses its own client carrying this device's id. Any failure is only logged.
	/// </summary>
	private void sendRiskFiles(object riskFiles) {
	    try {
		BackupQueueItem[] q = riskFiles as BackupQueueItem[];
		using (MPBClient _mpbClient = new MPBClient()) {
		    _mpbClient.deviceId = CyteRix.GlobalSettings.Settings.GetSetting(CyteRix.GlobalSettings.Settings.SettingKey.ComputerSourceID).value;
		    _mpbClient.sendRiskFiles(q);
		}
	    } catch (Exception) { Logger.logMessage("rkfiles func threw exception", Logger.LogFile.BACKUP); }
	}

	/// <summary>
	/// Starts the analyser on a below-normal background thread, replacing the reference to any
	/// earlier one. A failure to start is ignored.
	/// </summary>
	private void analyseQueueAsync() {
	    try {
		_analyseThread = new Thread(new ThreadStart(analyseQueueWithImpersonation));
		_analyseThread.Name = "backupFilterThread";
		_analyseThread.Priority = ThreadPriority.BelowNormal;
		_analyseThread.IsBackground = true;
		_analyseThread.Start();
	    } catch (Exception) { }
	}

	private void analyseQueueWithImpersonation() {
	    try {
		using (new ThreadImpersonation()) {
		    this.analyseQueue();
		}
	    } catch (Exception e) {
		Logger.logException(e, Logger.LogFile.BACKUP);
	    }
	}

	/// <summary>
	/// Second stage. It loops until stopped, or until walking is done and the filter queue is
	/// empty. Each round pops up to QUERY_CHUNK_SIZE items, sleeps 200 ms when none came, and looks
	/// their paths up in file_journal with one parameterised query.
	/// </summary>
	private void analyseQueue() {
	    using (MPBClient _mpbClient = new MPBClient()) {
		List<BackupQueueItem> itemPopped = new List<BackupQueueItem>();
		using (SQLiteCommand sqlCommand = StandardQueries.getControllerFromType(DB.file_cache).GetEmptyCommand()) {
		    while (!this._threadStop && (!_queueingDone || _filterQueueZipper.Count > 0)) {

			_pausingDone.WaitOne();
			PerformanceMonitor.slowDownThread();
			itemPopped.Clear();
			itemPopped.AddRange(this._filterQueueZipper.Pop(QUERY_CHUNK_SIZE));

			if (itemPopped.Count == 0) {
			    System.Threading.Thread.Sleep(200);
			}

			if (itemPopped.Count > 0) {
			    lock (progress) {
				progress.queueFilesAnalysed += itemPopped.Count;
			    }
			    // For three items the text ends in "in (@p0,@p1,@p2) limit 3". Both sides are
			    // lower-cased so that matching ignores case, and the values are converted to
			    // remote path form first.
			    StringBuilder sb = new StringBuilder("SELECT path || fileName as file, mtime, hash, resourceId from file_journal where ");

			    sqlCommand.Parameters.Clear();
			    bool firstItem = true;
			    int paramIndex = 0;
			    foreach (BackupQueueItem i in itemPopped) {
				string paramName = "@p" + paramIndex++;
				if (firstItem) {
				    sb.Append("lower(path) || lower(fileName) in (" + paramName);
				    firstItem = false;
				} else {
				    sb.Append("," + paramName);
				}
				sqlCommand.Parameters.AddWithValue(paramName, _mpbClient.PathUtils.convertToRemotePath(i.filePath).ToLower());
			    }
			    sb.Append(") limit " + itemPopped.Count);
			    List<AnalyseResultItem> analyseResult = new List<AnalyseResultItem>();
			    sqlCommand.CommandText = sb.ToString();
			    try {
				// A failed query leaves analyseResult empty, so every popped item goes on to
				// upload.
				using (SQLiteDataReader reader = sqlCommand.ExecuteReader()) {
				    while (reader.Read()) {
					analyseResult.Add(new AnalyseResultItem() {
					    mtime = reader.GetInt64(1),
						file = _mpbClient.PathUtils.convertToFileSystemPath(reader.GetString(0)),
						dbChecksum = reader.GetString(2),
						resourceId = reader.GetString(3)
					});
				    }
				}
			    } catch (Exception) { }
			    // Both loops run backwards so that RemoveAt skips nothing. A match copies the
			    // journal checksum and resource id; an equal mtime means unchanged, so the file
			    // counts as stored, uploaded and complete and is dropped. The matched row is
			    // removed so it cannot match a second item.
			    for (int i = itemPopped.Count - 1; i >= 0; i--) {
				for (int j = analyseResult.Count - 1; j >= 0; j--) {
				    if (itemPopped[i].filePath.ToLower() == analyseResult[j].file.ToLower()) {
					itemPopped[i].existingChecksum = analyseResult[j].dbChecksum;
					itemPopped[i].existingResourceId = analyseResult[j].resourceId;
					//remove the file from the todo list if the mtime matches
					if (itemPopped[i].mtime == analyseResult[j].mtime) {
					    progress.incrementBytesStored(itemPopped[i].size);
					    progress.incrementBytesUploaded(itemPopped[i].size);
					    progress.incrementFilesComplete(1);
					    itemPopped.RemoveAt(i);
					}
					analyseResult.RemoveAt(j);
					break;
				    }
				}
			    }

			    if (_isTrial) {
				foreach (BackupQueueItem item in itemPopped) {
				    // Trial items under 2097152 bytes (2 MiB) get priority 10 and larger ones 20.
				    // Regular runs add without a priority.
				    int priority = item.size < 2097152 ? 10 : 20;
				    this._backupQueueZipper.Add(item, priority);
				}
			    } else {
				foreach (BackupQueueItem item in itemPopped) {
				    this._backupQueueZipper.Add(item);
				}
			    }
			    analyseResult.Clear();

			    try {
				// Per-chunk site pushes happen only while queueAnalysisComplete is true. Errors
				// are ignored.
				if (progress.queueAnalysisComplete) {
				    processor.updateSiteBackupProgressAsync(progress);
				}
			    } catch (Exception) { }

			}
		    }
		}
	    }
	    // After the loop, the filter queue's batches are finished and flushed, analysis is marked
	    // complete, and a final site progress push is made if a processor exists.
	    this._filterQueueZipper.finishBatch();
	    this._filterQueueZipper.flushAllQueues();
	    lock (progress) {
		progress.queueAnalysisComplete = true;
	    }
	    if (processor != null) {
		processor.updateSiteBackupProgressAsync(progress);

	    }
	}

	/// <summary>
	/// Raises BackupStopped when it has subscribers.
	/// </summary>
	public void OnBackupStopped() {
	    if (this.BackupStopped != null) {
		this.BackupStopped(this, new EventArgs());
	    }
	}

	/// <summary>
	/// Raises BackupPaused when it has subscribers.
	/// </summary>
	public void OnBackupPaused() {
	    if (this.BackupPaused != null) {
		this.BackupPaused(this, new EventArgs());
	    }
	}

	/// <summary>
	/// Raises BackupRunning when it has subscribers.
	/// </summary>
	public void OnBackupResumed() {
	    if (this.BackupRunning != null) {
		this.BackupRunning(this, new EventArgs());
	    }
	}

    }
}
