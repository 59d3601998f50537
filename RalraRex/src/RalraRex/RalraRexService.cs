/*
 * Runs as a Windows service hosting a backup, folder-sync and push-notification agent. OnStart
 * saves the arguments, creates the shutdown event and starts ServiceMain on its own thread.
 * ServiceMain starts the remoting servers, brings up the sync pipeline (queues, file-system
 * listener, indexer and a 5-hour timer), builds the backup and task scheduler, and may start the
 * push listener before polling Execute until shutdown. Scheduler, remoting and push events all
 * lead into startBackup, syncAsync, sendLogsAsync or the repair downloader, which share fields
 * such as _backup, _syncThread and _indexer. OnStop tears these down and joins the main thread,
 * and the exception handlers abort running work and call OnStart again.
 */
using System;
using System.IO;
using System.Net;
using System.Timers;
using System.Threading;
using System.ServiceProcess;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

using CyteRix.GlobalSettings;
using CyteRix.RemoteData.Backup;

using RalraRex.InterApp.Remoting.ClientServer;
using RalraRex.InterApp.Remoting.RemotedObjects;
using RalraRex.Utilities;
using RalraRex.Sync;
using RalraRex.Push;

namespace RalraRex
{
	/// <summary>
	/// Each worker (backup, sync thread, queues, indexer, timers, push listener) is held in a field
	/// so that OnStop and CurrentDomain_UnhandledException can reach and stop it.
	/// </summary>
	public class RalraRexService : ServiceBase
	{
		/// <summary>
		/// Passed to both PushListener instances: the live one in ServiceMain and the history-only
		/// one in checkMissedPushRequests.
		/// </summary>
		private const string PUSH_SUBSCRIBE_KEY = "YOUR-PUSH-SUBSCRIBE-KEY";

		#region service vars
		/// <summary>
		/// Runs ServiceMain. OnStop joins it for at most 10 seconds, and each call to OnStart
		/// replaces it with a new thread.
		/// </summary>
		protected Thread m_thread;
		/// <summary>
		/// Created unsignalled in OnStart and set near the end of OnStop. ServiceMain's loop ends
		/// when WaitOne sees it set.
		/// </summary>
		protected ManualResetEvent m_shutdownEvent;
		/// <summary>
		/// Timeout for each WaitOne in ServiceMain, so Execute runs roughly every 10 seconds while
		/// the service is up.
		/// </summary>
		protected TimeSpan m_delay;
		protected TaskScheduler _taskScheduler;
		/// <summary>
		/// Replaced with a new instance by every startBackup. That method also hands the new
		/// instance to _taskScheduler, so auto pause and resume act on the current backup.
		/// </summary>
		protected RalraRex.RemoteData.Backup.BackupAsync _backup;
		protected Indexer _indexer;
        protected PushListener _pushListener;
		/// <summary>
		/// At most one sync thread is started through syncAsync, which checks and replaces this
		/// field under _syncThreadLock.
		/// </summary>
		private Thread _syncThread;
		private readonly object _syncThreadLock = new object();
		/// <summary>
		/// Created only when the sync folder is set up, so it stays null when sync is disabled or
		/// the folder is missing.
		/// </summary>
		private System.Timers.Timer _syncTimer;
		protected RalraRex.Sync.UpQueueProcessor _upQueueProcessor;
		protected RalraRex.Sync.DownQueueProcessor _downQueueProcessor;
		protected RalraRex.Sync.FSEventListener _fsEventListener;
		protected System.Timers.Timer _userResourceTimer;
		/// <summary>
		/// Kept so Application_ThreadException, CurrentDomain_UnhandledException and ServiceMain's
		/// loop can call OnStart again with the same arguments.
		/// </summary>
		protected string[] startArgs;
		protected RalraRex.InterApp.Remoting.RemotedObjects.RemoteCommands _remoteCommands;
		/// <summary>
		/// Checked by sendLogsAsync so that only one log upload runs at a time.
		/// </summary>
		private Thread _logSendThread;
		/// <summary>
		/// Environment.TickCount recorded when the last push message with the sync flag arrived.
		/// Its starting value of 0 lets sync() treat the first sync as having had no recent push.
		/// </summary>
		private static Int64 lastSyncPushMessage = 0;
		private CyteRix.RemoteData.Backup.VersionValidator _versionValidator;
		#endregion
		/// <summary>
		/// Set by startIndexing when indexing is asked for while the indexer is running.
		/// _indexer_IndexerComplete reads it to run one more pass.
		/// </summary>
		protected bool _reIndexRequired = false;

		public RalraRexService()
		{
			// The name the installer registers the service under.
			this.ServiceName = "RalraRex";
			// Both last-resort handlers are attached in the constructor, before any worker starts,
			// so a failure on any thread in the domain reaches the recovery code that restarts the
			// service.
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
			System.Windows.Forms.Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
			
			// Days, hours, minutes, seconds, milliseconds: a 10-second poll interval.
			m_delay = new TimeSpan(0, 0, 0, 10, 0);
		}

		/// <summary>
		/// The main entry point for the process
		/// </summary>
		public static void Main()
		{
			// Run blocks while the service control manager drives OnStart and OnStop.
			Run(new RalraRexService());
		}

		/// <summary>
		/// The main start for the service
		/// </summary>
		/// <param name="args">The startup arguments</param>
		#region OnStart
		protected override void OnStart(string[] args)
		{
			// Marks global settings as used by the service before the first Settings call. A
			// failure is ignored because ServiceMain sets the same value again.
			try
			{
				CyteRix.GlobalSettings.Settings.settingsConsumer = 
					global::CyteRix.GlobalSettings.Settings.SettingsConsumer.SERVICE;
			}
			catch (Exception) { }
			
			try
			{
				Logger.logMessage("computer backup service starting...", Logger.LogFile.SERVICE);
				
				//save start args for when things go wrong, and we need to auto start
				startArgs = args;

				// Create the manual reset event
				m_shutdownEvent = new ManualResetEvent(false);
			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.SERVICE);
			}

			// OnStart only launches the worker and returns, so the setup in ServiceMain does not
			// hold up the start request. When OnStart is called again from a recovery path, this
			// creates a second main thread and a new shutdown event.
			try
			{

				// Create up the worker thread
				m_thread = new Thread(new ThreadStart(ServiceMain));
				m_thread.Name = "RalraRexMainThread";
				m_thread.Start();
			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.SERVICE);
			}
				
			base.OnStart(args);
		}
		#endregion

		#region OnStop
		/// <summary>
		/// Teardown runs roughly in reverse of startup. Clients are told the service is stopping
		/// before their servers go down, and timers and push are stopped so no new sync or backup
		/// begins while running work is aborted. Most steps have their own try, so one failure does
		/// not skip the rest.
		/// </summary>
		protected override void OnStop()
		{
			Logger.logMessage("computer backup service stopping...", Logger.LogFile.SERVICE);
			
			if (_versionValidator != null)
			{
				_versionValidator.stopValidator();
			}
			
			try
			{
				//signal to clients that we are shutting down..
				SingleInstanceServers.commands.backupState = RemoteCommands.BackupState.STOPPED;
			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.SERVICE);
			}
			
			try
			{
				Logger.logMessage("Stopping remoting servers", Logger.LogFile.SERVICE);
				SingleInstanceServers.stopAllServers();
			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.SERVICE);
			}

			try
			{

				Logger.logMessage("stopping sync timer", Logger.LogFile.SERVICE);
				if (_syncTimer != null)
				{
					_syncTimer.Stop();
					_syncTimer.Dispose();
				}
			}
			catch (Exception) { }

			try
			{
				Logger.logMessage("stopping push listener", Logger.LogFile.SERVICE);
				// When push is disabled the listener is null, and the resulting exception is
				// absorbed by the empty catch.
				_pushListener.stop();
			}
			catch (Exception) { }
			
			try
			{
				_pushListener = null;
			}
			catch (Exception) { }

			try
			{
				//ensure we are not stuck running a sync
				if (_syncThread != null && _syncThread.IsAlive)
				{
					Logger.logMessage("stopping sync", Logger.LogFile.SERVICE);
					// Thread.Abort raises ThreadAbortException in the sync thread. Without it, a
					// long sync could still be running when the process exits.
					_syncThread.Abort();
				}
			}
			catch (Exception) { }

			// These three calls share one try, so an exception from any of them skips the calls
			// after it.
			try
			{
				Logger.logMessage("stopping running backups", Logger.LogFile.SERVICE);
				
				//stop backup
				_backup.stopBackup();

				Logger.logMessage("aborting sync queue (d)", Logger.LogFile.SERVICE);
				//stop sync queue		
				_downQueueProcessor.abort();

				Logger.logMessage("aborting sync queue (u)", Logger.LogFile.SERVICE);
				_upQueueProcessor.abort();
			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.SERVICE);
			}

			try
			{
				if (_indexer != null)
				{
					Logger.logMessage("aborting sync indexer", Logger.LogFile.SERVICE);
					_indexer.abortIndexing();
				}
			}
			catch (Exception) { }

			// The fixed 2-second pause gives the aborted backup, queue and indexer threads time to
			// finish before the main thread is released.
			Logger.logMessage("waiting for threads to complete", Logger.LogFile.SERVICE);
			
			//sleep ensures that threads have a chance to wind up
			Thread.Sleep(2000);
			
			Logger.logMessage("computer backup service stopped", Logger.LogFile.SERVICE);

			// Setting the event makes ServiceMain's WaitOne return true and leave its loop. Join
			// then waits up to 10,000 ms for that thread to end.
			m_shutdownEvent.Set();
			m_thread.Join(10000);

			base.OnStop();
		}
		#endregion

		#region software update
		/// <summary>
		/// Raised by the task scheduler. The update runs on the thread pool, so the scheduler's
		/// thread is not held while the updater runs.
		/// </summary>
		private void _taskScheduler_SoftwareUpdateDue(EventArgs e)
		{
			doSoftwareUpdateAsync();
		}

		#region doSwUpdateAsync
		private void doSoftwareUpdateAsync()
		{
			try
			{
				// The inner catch logs failures inside the work item, and the outer catch covers a
				// failure to queue it.
				ThreadPool.QueueUserWorkItem(delegate(Object o)
				{
					try
					{
						doSoftwareUpdate();
					}
					catch (Exception ex)
					{
						Logger.logException(ex, Logger.LogFile.SERVICE);
					}
				});
			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.SERVICE);
			}
		}
		#endregion

		#region doSoftwareUpdate
		/// <summary>
		/// Runs Updater.exe from the application folder with the argument "service" and blocks
		/// until it exits. If the folder is missing it returns without logging.
		/// </summary>
		private void doSoftwareUpdate()
		{
			string appDir = SystemInfo.getAppPath();

			if (!Directory.Exists(appDir))
			{
				return;
			}

			const string UPDATER_NAME = "Updater.exe";

			// Shell execution takes the file as one path, spaces and all, so it is not quoted.
			string updaterPath = Path.Combine(appDir, UPDATER_NAME);

			Logger.logMessage("Starting software update...", Logger.LogFile.SERVICE);

			Process updateProcess = new Process();
			// With shell execution on, the process is started through the Windows shell, not
			// directly from the executable path.
			updateProcess.StartInfo.UseShellExecute = true;
			updateProcess.StartInfo.FileName=updaterPath;
			updateProcess.StartInfo.Arguments ="service";

			try
			{
				// Start throws if the updater file is absent. The catch below logs that, and no
				// update is reported.
				updateProcess.Start();
				//wait for exit..
				updateProcess.WaitForExit();
				
				int updateResult = updateProcess.ExitCode;

				//if the updater returns 1, that means stuff got updated..
				if( updateResult == 1 )
				{
					Logger.logMessage("Updates installed, reboot required", Logger.LogFile.SERVICE);
					SingleInstanceServers.commands.signalApplicationUpdated();
				}

			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.SERVICE);
			}
		}
		#endregion
		#endregion

		/// <summary>
		/// starts a backup in another thread
		/// </summary>
		private void startBackup(bool isManuallyStarted)
		{
			// If a backup is already running the request is ignored. Otherwise the settings cache
			// is reloaded from the database, so the new backup sees current settings.
			try
			{
				Logger.logMessage("starting backup...", Logger.LogFile.SERVICE);
				if (_backup != null && _backup.isRunning())
				{
					Logger.logMessage("backup already running", Logger.LogFile.SERVICE);
					return;
				}
				
				Logger.logMessage("forcing db cache update", Logger.LogFile.SERVICE);
				Settings.populateCacheFromDB();
				
				// Progress goes through the remoting progress server, so connected clients can
				// show it.
				_backup = new RalraRex.RemoteData.Backup.BackupAsync(
					new CyteRix.RemoteData.Backup.RemotingBackupProgressReporter(),
					SingleInstanceServers.backupProgress);

				_backup.manuallyStarted = isManuallyStarted;
				
				// The scheduler's reference is updated so its pause and resume events reach this
				// new instance and not the one built in ServiceMain.
				_taskScheduler._backup = _backup;
				// A LICENCE_ERROR result is passed on to remoting clients through signalLicenseError.
				if( _backup.runBackup(false) == global::RalraRex.RemoteData.Backup.RunBackupReturnCode.LICENCE_ERROR )
					SingleInstanceServers.commands.signalLicenseError();
			}
			catch (Exception)
			{
			}
		}

		#region task scheduler

		#region _taskScheduler_ScheduledBackupDue
		/// <summary>
		/// Scheduled backups and push remote-start messages both come here, so both run with
		/// isManuallyStarted false.
		/// </summary>
		private void _taskScheduler_ScheduledBackupDue(EventArgs e)
		{
			Logger.logMessage("Scheduled backup is due", Logger.LogFile.SERVICE);
			startBackup(false);
		}
		#endregion
		#endregion

		#region task scheduler
		#region _remoteCommands event handler
		/// <summary>
		/// handles the start backup event from the remote command handler
		/// </summary>
		public void _remoteCommands_StartBackup(object sender, EventArgs e)
		{
			Logger.logMessage("start message received from remoting client", Logger.LogFile.SERVICE);
			// Only a start from a remoting client is marked as manually started.
			startBackup(true);
		}

		/// <summary>
		/// handles the stop backup event from the remote command handler
		/// </summary>
		public void _remoteCommands_StopBackup(object sender, EventArgs e)
		{
			// Stop, resume and pause only act on a backup that reports itself running. With no
			// backup object, the request is ignored.
			try
			{
				if (_backup != null)
				{
					if (_backup.isRunning())
					{
						_backup.stopBackup();
					}
				}
			}
			catch (Exception) { }
		}
		
		/// <summary>
		/// handles the resume backup event from the remote command handler
		/// </summary>
		public void _remoteCommands_ResumeBackup(object sender, EventArgs e)
		{
			try
			{
				if (_backup != null)
				{
					if (_backup.isRunning())
					{
						_backup.resumeBackup();
					}
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// handles the pause backup event from the remote command handler
		/// </summary>
		public void _remoteCommands_PauseBackup(object sender, EventArgs e)
		{
			try
			{
				if (_backup != null)
				{
					if (_backup.isRunning())
					{
						_backup.pauseBackup();
					}
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// handles the Client Changed Performance Settings event from the remote command handler
		/// </summary>
		public void _remoteCommands_ClientChangedPerformanceSettings(object sender, EventArgs e)
		{
			try
			{
				// Re-reads performance preferences after a client changes them, so the running
				// service picks up the new values.
				PerformanceMonitor.refreshPreferences();
			}
			catch (Exception) { }
		}
		#endregion
		#endregion

		#region service main
		/// <summary>
		/// The worker method for the thread
		/// </summary>
		#region ServiceMain
		public void ServiceMain()
		{
            // Steps run in a fixed order: assembly resolution and the settings consumer first,
            // then remoting, one-off updates, sync, backup scheduling, push, and timers, and
            // finally the polling loop. Each step has its own try, so a failure is logged and the
            // next step still runs.
            Logger.logMessage("initializing services...", Logger.LogFile.SERVICE);

			try
			{
				// Hooked first so that assemblies loaded later in this method can be found by the
				// global resolver.
				AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolve.GlobalAssemblyResolve);
			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.SERVICE);
			}

			try
			{
				global::CyteRix.GlobalSettings.Settings.settingsConsumer =
				global::CyteRix.GlobalSettings.Settings.SettingsConsumer.SERVICE;
			}
			catch (Exception) { }
			
			try
			{

				// Remoting starts on the thread pool, so startup continues without waiting. The
				// remote command handlers are attached there, not here.
				ThreadPool.QueueUserWorkItem(delegate(Object o)
				{
					try
					{

						startRemotingServices();
					}
					catch (Exception ex)
					{
						Logger.logException(ex, Logger.LogFile.SERVICE);
					}
				});

			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.SERVICE);
			}

			#region do one time updates
			Logger.logMessage("Running onetime updates...", Logger.LogFile.SERVICE);
			try
			{
				// Failures in the one-time updates are ignored and do not stop startup.
				OnceOnlyUpdates.runOnceOnlyUpdates();
			}
			catch (Exception) { }
			#endregion
			
			try
			{
				//patch for .net bug on some machines.. limits max http connections to 2..
				System.Net.ServicePointManager.DefaultConnectionLimit = 1000;
			}
			catch (Exception) { }
			Logger.logMessage("computer backup service started", Logger.LogFile.SERVICE);

			bool quit;
			#region init syncfolder
			// If the setting cannot be read, SyncPath keeps its empty default, the existence check
			// below fails, and sync is not started.
			string SyncPath = "";

			try
			{
				SyncPath = Settings.GetSetting(Settings.SettingKey.SyncFolderPath).value;
			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.SERVICE);
			}

			//this flag is set, and, if the sync folder is still empty, the index function will take care
			//of it..
			KVStore.SetValue(KVStore.KVKey.sync_no_prior_info, false.ToString());

			//start the db cache clean timer
			MPBClient.startCacheCleanTimer();


			// Sync runs only when the configured folder exists and there is no disable.sync marker
			// file in the application folder.
			if (Directory.Exists(SyncPath) && !File.Exists(Path.Combine(SystemInfo.getAppPath(), "disable.sync")))
			{
				try
				{
					// All sync setup runs on the thread pool, so a slow start does not delay
					// backup scheduling and push setup below.
					ThreadPool.QueueUserWorkItem(delegate(Object o)
					{
						try
						{
							Logger.logMessage("Initializing sync folder", Logger.LogFile.SERVICE);

							//update status..
							KVStore.SetValue(KVStore.KVKey.sync_indexer_status, "Initializing sync folder");

							//deactivate queues (we ccan't be sure of the state in which we are re-starting from!)
							QueueMarshall qm = new RalraRex.Sync.QueueMarshall(RalraRex.Sync.Initiator.ServiceSide);

							qm.clearAllQueues();

							// The marshaller is disposed before the queue processors are created,
							// so they start on queues that have just been emptied.
							qm.Dispose();

							//start queue processors
							Logger.logMessage("Initializing sync queue processors", Logger.LogFile.SERVICE);

							_upQueueProcessor = new RalraRex.Sync.UpQueueProcessor();
							_downQueueProcessor = new RalraRex.Sync.DownQueueProcessor();

							_upQueueProcessor.startUpQueueProcessor();
							_downQueueProcessor.startDownQueueProcessor();

							//start fs event monitoring.
							Logger.logMessage("Initializing sync fs monitor", Logger.LogFile.SERVICE);

							_fsEventListener = new RalraRex.Sync.FSEventListener();
							_fsEventListener.startListening(SyncPath);

							//start the indexer
							Logger.logMessage("initializing sync indexer", Logger.LogFile.SERVICE);

							// This indexer is new and not running, so startIndexing takes its
							// second branch: it clears _reIndexRequired and starts indexing.
							_indexer = new RalraRex.Sync.Indexer();

							// IndexerComplete is what drives any re-run that was queued through
							// _reIndexRequired.
							_indexer.IndexerComplete += new Indexer.IndexerCompleteEvent(_indexer_IndexerComplete);

							Logger.logMessage("starting sync index", Logger.LogFile.SERVICE);
							startIndexing();

						}
						catch (Exception ex)
						{
							Logger.logException(ex, Logger.LogFile.SERVICE);
						}

						//ensure timer is on..
						try
						{
							//Timer interval is in milliseconds, 5 hours
							_syncTimer = new System.Timers.Timer(5 * 60 * 60 * 1000);

							_syncTimer.Elapsed += new ElapsedEventHandler(_syncTimer_Elapsed);

							_syncTimer.Start();

							// Starts a first sync right away instead of waiting five hours for the
							// first timer tick.
							syncAsync();
						}
						catch (Exception ex)
						{
							Logger.logException(ex, Logger.LogFile.SERVICE);
						}
					});

				}
				catch(Exception ex)
				{
					Logger.logMessage("error initiating syncfolder: " + ex.ToString(), Logger.LogFile.SERVICE);
				}
			}
			else
			{
				Logger.logMessage("sync folder unavailable", Logger.LogFile.SERVICE);
				// Written to the key-value store so other readers of sync_indexer_status see why
				// sync is idle.
				KVStore.SetValue(KVStore.KVKey.sync_indexer_status, "Sync folder unavailable");
			}
			#endregion

			try
			{
				// A fresh BackupAsync is handed to the scheduler. startBackup later replaces both
				// this field and the scheduler's copy.
				_backup = new RalraRex.RemoteData.Backup.BackupAsync(new RemotingBackupProgressReporter(), SingleInstanceServers.backupProgress);

				_taskScheduler = new TaskScheduler(_backup);
				_taskScheduler.ScheduledBackupDue += new TaskScheduler.ScheduledBackupDueEvent(_taskScheduler_ScheduledBackupDue);
				_taskScheduler.SoftwareUpdateDue += new TaskScheduler.SoftwareUpdateDueEvent(_taskScheduler_SoftwareUpdateDue);
				_taskScheduler.BackupShouldPause += new EventHandler(_taskScheduler_BackupShouldPause);
				_taskScheduler.BackupShouldResume += new EventHandler(_taskScheduler_BackupShouldResume);
				_taskScheduler.enabled = true;

			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.SERVICE);
			}

            #region push notifications
			// Push runs only when there is no disable.push marker file in the application folder.
			if (!File.Exists(Path.Combine(SystemInfo.getAppPath(), "disable.push")))
			{
				try
				{
					Logger.logMessage("Initializing push listener", Logger.LogFile.SERVICE);

					_pushListener = new PushListener(PUSH_SUBSCRIBE_KEY);
					_pushListener.SyncNotifyMessageReceived += new PushListener.SyncNotifyMessageReceivedEventArgs(_pushListener_SyncNotifyMessageReceived);
					_pushListener.LogRequestMessageReceived += new PushListener.LogRequestMessageReceivedEventArgs(_pushListener_LogRequestMessageReceived);
					_pushListener.RunRepairMessageReceived += new PushListener.RunRepairMessageReceivedEventArgs(_pushListener_RunRepairMessageReceived);
					_pushListener.RemoteBackupStartMessageReceived += new PushListener.RemoteBackupStartMessageReceivedEventArgs(_pushListener_RemoteBackupStartMessageReceived);
				}
				catch (Exception ex)
				{
					Logger.logException(ex, Logger.LogFile.SERVICE);
				}
				string user_id = global::CyteRix.GlobalSettings.Settings.GetSetting(global::CyteRix.GlobalSettings.Settings.SettingKey.UserID).value;

				try
				{
					// With no user ID there is nothing to subscribe to, so push and the
					// missed-request check are skipped.
					if (!string.IsNullOrEmpty(user_id))
					{
						bool skip_push;
						skip_push = false;

						string trial_check = global::CyteRix.GlobalSettings.Settings.GetSetting(global::CyteRix.GlobalSettings.Settings.SettingKey.SubscriptionType).value;
						// The match is case-insensitive and on a substring, so a subscription type
						// such as "Trial_Monthly" counts as a trial. Trial accounts that fail
						// syncLicenseCheck get no push.
						if (trial_check.ToLower().Contains("trial"))
						{
							if (!RalraRex.ResourceLimits.ResourceLimits.syncLicenseCheck())
							{
								Logger.logMessage("skipping push", Logger.LogFile.SERVICE);
								skip_push = true;
							}
						}

						if (!skip_push)
						{
							//Check if a log request has come in (may happen on a reboot)
							checkMissedPushRequestsAsync();


							_pushListener.start(user_id, PushType.All);
						}
					}
                }
                catch (Exception ex)
                {
                    Logger.logException(ex, Logger.LogFile.SERVICE);
                }
            }
            #endregion

			// Stopped at the start of OnStop.
			_versionValidator = new VersionValidator();
			_versionValidator.startValidator();

			startResourceTimer();

			// Checks for a software update once at startup, apart from the scheduler's updates.
			doSoftwareUpdateAsync();

			Logger.logMessage("setting device online", Logger.LogFile.SERVICE);
			// Polls once at startup. The resource timer then polls again every two hours.
			setDeviceOnline();
			// enter a loop
			try
			{
				// WaitOne returns false after each 10-second timeout and true once OnStop sets the
				// event. Only a timeout leads to Execute.
				while (true)
				{
					// Wait for 10 seconds for a signal
					quit = m_shutdownEvent.WaitOne(m_delay, true);

					// Check if we got the shutdown signal
					if (quit == true)
						break;

					// Do the work
					Execute();
				}
			} catch (Exception ex) {
				// An exception from Execute ends this loop. OnStart then starts a fresh main
				// thread, and this thread returns.
				Logger.logException(ex, Logger.LogFile.SERVICE);

				//restart
				OnStart(startArgs);
			}
        }
		#endregion
		#endregion
		
		#region StartRemotingServices
		/// <summary>
		/// Starts the remoting servers, then takes their shared command object and connects its
		/// five events to this service's handlers.
		/// </summary>
		private void startRemotingServices()
		{
			#region 3 single instance servers
			#region backup progress server
			Logger.logMessage("Starting remoting services...", Logger.LogFile.SERVICE);
			
			try
			{
				SingleInstanceServers.startAllServers();
			}
			catch (Exception ex)
			{
				Logger.logMessage("error starting single instance servers", Logger.LogFile.SERVICE);
				Logger.logException(ex, Logger.LogFile.SERVICE);
			}
			#endregion
			#endregion

			#region trap remote commands
			Logger.logMessage("Getting remoting commands...", Logger.LogFile.SERVICE);
			try
			{
				_remoteCommands = SingleInstanceServers.commands;
			}
			catch (Exception ex)
			{
				Logger.logMessage("error getting remote command object", Logger.LogFile.SERVICE);
				Logger.logException(ex, Logger.LogFile.SERVICE);
			}

			Logger.logMessage("hooking command events...", Logger.LogFile.SERVICE);
			try
			{
				// When the object is null, only this message is logged. The addHandler call below
				// then throws, and the catch logs it as an error adding handlers.
				if (_remoteCommands == null) {
					Logger.logMessage("remoteCommands object was null", Logger.LogFile.SERVICE);
				}
				_remoteCommands.StartBackup.addHandler(_remoteCommands_StartBackup);
				_remoteCommands.StopBackup.addHandler(_remoteCommands_StopBackup);
				_remoteCommands.PauseBackup.addHandler(_remoteCommands_PauseBackup);
				_remoteCommands.ResumeBackup.addHandler(_remoteCommands_ResumeBackup);
				_remoteCommands.ClientChangedPerformanceSettings.addHandler(_remoteCommands_ClientChangedPerformanceSettings);
			}
			catch (Exception ex)
			{
				Logger.logMessage("error adding remote event handlers", Logger.LogFile.SERVICE);
				Logger.logException(ex, Logger.LogFile.SERVICE);
			}
			#endregion

		}
		#endregion

		#region resource check timer
		/// <summary>
		/// Polls the device and refreshes account settings every two hours unless a
		/// disable.restimer marker file is present. System.Timers.Timer repeats by default, so it
		/// keeps firing until the process ends.
		/// </summary>
		private void startResourceTimer()
		{
			if (!File.Exists(SystemInfo.getAppPath() + "\\disable.restimer"))
			{
				try
				{
					_userResourceTimer = new System.Timers.Timer();
					// 60 × 60 × 1000 × 2 = 7,200,000 ms.
					_userResourceTimer.Interval = 60 * 60 * 1000 * 2;  // 2 hours
					_userResourceTimer.Elapsed += new ElapsedEventHandler(_userResourceTimer_Elapsed);
					_userResourceTimer.Enabled = true;
					_userResourceTimer.Start();
				}
				catch (Exception ex)
				{
					Logger.logException(ex, Logger.LogFile.SERVICE);
				}
			}
		}
		#endregion

		#region PushMessages
		/// <summary>
		/// The timestamp is saved before the backup starts. checkMissedPushRequests compares
		/// against it, so the same message is not replayed after a restart.
		/// </summary>
		private void _pushListener_RemoteBackupStartMessageReceived(object sender, RemoteBackupStartMessage e)
		{
			try
			{
				global::CyteRix.GlobalSettings.Settings.SetValue(global::CyteRix.GlobalSettings.Settings.SettingKey.LastRemoteStartMessageTimeStamp, e.timestamp.ToString());
				
				this._taskScheduler_ScheduledBackupDue(new EventArgs());
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Logs the exception, then restarts through OnStart with the saved arguments, the same way
		/// as the domain-wide handler.
		/// </summary>
		private void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
		{
			try
			{
				Logger.logMessage("trapped unhandled thread exception", Logger.LogFile.SERVICE);
				Logger.logException(e.Exception, Logger.LogFile.SERVICE);
			}
			catch (Exception) { }

			try
			{
				//restart
				OnStart(startArgs);
			}
			catch (Exception) { }
		}

		/// <summary>
		/// A repair runs only when the message timestamp, as a string, differs from the stored
		/// LastRepairTimeStamp. For example, stored "1700" and incoming 1800 gives "1800", so the
		/// repair runs, while an incoming 1700 is ignored.
		/// </summary>
		private void _pushListener_RunRepairMessageReceived(object sender, RunRepairRequestMessage e)
		{
			try
			{
				if ( global::CyteRix.GlobalSettings.Settings.GetSetting(global::CyteRix.GlobalSettings.Settings.SettingKey.LastRepairTimeStamp).value != e.timestamp.ToString() )
				{
					RalraRex.Utilities.Logger.logMessage( "RTool tstamp " + global::CyteRix.GlobalSettings.Settings.GetSetting(global::CyteRix.GlobalSettings.Settings.SettingKey.LastRepairTimeStamp).value + " <> " + e.timestamp.ToString(), Logger.LogFile.RTOOL);
					CyteRix.RepairTool.RepairToolDownloader.RunRepairAsync(e.repair_type, e.timestamp);
					
				}
			}
			catch (Exception) { }
		}

		private void _pushListener_LogRequestMessageReceived(object sender, Push.LogRequestMessage e)
		{
			Logger.logMessage("send logs message received", Logger.LogFile.SERVICE);
			sendLogsAsync(e);
		}

		/// <summary>
		/// If an upload is still running, a new request is dropped, not queued.
		/// </summary>
		private void sendLogsAsync(LogRequestMessage logRequest)
		{
			try
			{
				if (_logSendThread != null && _logSendThread.IsAlive)
				{
					//already sending logs..
					return;
				}
				_logSendThread = new Thread(new ParameterizedThreadStart(sendLogs));
				_logSendThread.Start(logRequest);
			}
			catch (Exception) { }
		}

		/// <summary>
		/// A background thread does not keep the process alive, and the history lookup does not
		/// hold up the startup in ServiceMain.
		/// </summary>
		private void checkMissedPushRequestsAsync()
		{
			try
			{
				Thread checkPushSubscrThread = new Thread(new ThreadStart(checkMissedPushRequests));
				checkPushSubscrThread.IsBackground = true;
				checkPushSubscrThread.Start();
			}
			catch (Exception) { }
		}
		/// <summary>
		/// Reads the push history for the latest log, repair and remote-start requests. Each one is
		/// acted on only if it is newer than, or different from, the timestamp stored for it.
		/// </summary>
		private void checkMissedPushRequests()
		{
			try
			{
				// This listener is used only to read push history and is never started.
				PushListener historyListener = new PushListener(PUSH_SUBSCRIBE_KEY);

				string user_id = global::CyteRix.GlobalSettings.Settings.GetSetting(global::CyteRix.GlobalSettings.Settings.SettingKey.UserID).value;

				//Log Req
				LogRequestMessage recentLogRequest = historyListener.getMostRecentLogRequest(user_id);
				
				if (recentLogRequest == null)
				{
					//no log requests
					Logger.logMessage("no recent log requests", Logger.LogFile.SERVICE);
				}
				else
				{
					Logger.logMessage("recent log request time: " + recentLogRequest.timestamp, Logger.LogFile.SERVICE);

					int last_Req = 0;
					// If the setting is missing or not a number, TryParse leaves last_Req at 0,
					// and the request is treated as never sent.
					int.TryParse( global::CyteRix.GlobalSettings.Settings.GetSetting(global::CyteRix.GlobalSettings.Settings.SettingKey.LastAutoLogTime).value, out last_Req);

					// Stored 500 with a request at 700 sends the logs. Stored 700 with a request
					// at 700 does not.
					if (
						(last_Req == 0) ||
						(last_Req < recentLogRequest.timestamp)
						)
					{
						//Send Logs
						sendLogsAsync(recentLogRequest);
					}
				}



				//Repair Req
				RunRepairRequestMessage recentRepairRequest = historyListener.getMostRecentRepairRequest(user_id);
				if (recentRepairRequest != null)
				{
					Logger.logMessage("collected RTool request from push history", Logger.LogFile.SERVICE);
					// Goes through the live handler, so its LastRepairTimeStamp check also decides
					// whether a repair from history runs.
					_pushListener_RunRepairMessageReceived(this, recentRepairRequest);
				}


				//Manual Sync Req
				RemoteBackupStartMessage recentRemoteStartMessage = historyListener.getMostRecentRemoteStartMessage(user_id);
				if (recentRemoteStartMessage != null)
				{
					if (global::CyteRix.GlobalSettings.Settings.GetSetting(global::CyteRix.GlobalSettings.Settings.SettingKey.LastRemoteStartMessageTimeStamp).value != recentRemoteStartMessage.timestamp.ToString())
					{
						_pushListener_RemoteBackupStartMessageReceived(this, recentRemoteStartMessage);
					}
				}

			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.SERVICE);
			}
		}

		/// <summary>
		/// Runs on _logSendThread. The parameter is cast with as, so an object of another type
		/// becomes null and fails inside the try, which swallows the error.
		/// </summary>
		private void sendLogs(Object param)
		{
			Logger.logMessage("auto sending logs", Logger.LogFile.SERVICE);
			try
			{
				if (param == null)
				{
					return;
				}
				LogRequestMessage logMessage = param as LogRequestMessage;

				//send logs, but ensure that the user ID from the push message matches this user ID.
				if( global::CyteRix.GlobalSettings.Settings.GetSetting(global::CyteRix.GlobalSettings.Settings.SettingKey.UserID).value.ToLower() == logMessage.device_id && 
					LogZip.sendLogs(logMessage)
				  )
				{
					// A timestamp of 0 is stored as "1", so the stored value is never 0. For a
					// later timestamp-0 request, checkMissedPushRequests then sees 1, and both 1
					// == 0 and 1 < 0 are false, so the request is not sent again.
					global::CyteRix.GlobalSettings.Settings.SetValue(global::CyteRix.GlobalSettings.Settings.SettingKey.LastAutoLogTime, logMessage.timestamp == 0 ? "1" : logMessage.timestamp.ToString() );
					Logger.logMessage("log send success", Logger.LogFile.SERVICE);
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// If the previous sync is still running, syncAsync skips this tick.
		/// </summary>
		private void _syncTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			syncAsync();
		}


		private void _pushListener_SyncNotifyMessageReceived(object sender, SyncNotifyMessage e)
		{
			Logger.logMessage("sync notify message received", Logger.LogFile.SERVICE);

			//first, determine if the message tells us that we should update our settings
			try
			{
				if (e.settings)
				{
					// Settings are imported when the message names no device or names this one.
					if ((string.IsNullOrEmpty(e.device_id) ||
						e.device_id == Settings.GetSetting(global::CyteRix.GlobalSettings.Settings.SettingKey.UserID).value))
					{
						Logger.logMessage("sync notify message indicated get settings", Logger.LogFile.SERVICE);
						Settings.Import(global::CyteRix.GlobalSettings.Settings.ImportFlags.DEVICE_USAGE | global::CyteRix.GlobalSettings.Settings.ImportFlags.DEVICE_LICENCE |
							global::CyteRix.GlobalSettings.Settings.ImportFlags.ACCOUNT_USAGE | global::CyteRix.GlobalSettings.Settings.ImportFlags.ACCOUNT_LICENCE |
							global::CyteRix.GlobalSettings.Settings.ImportFlags.ACCOUNT_DETAILS | global::CyteRix.GlobalSettings.Settings.ImportFlags.EXTERNAL_DRIVES);
					}
				}
			}
			catch (Exception) { }

			try
			{
				if (e.sync)
				{
					//set the last received sync push message so that if we have not got one for a while,
					//we will force through the sync with the push message "overridden" flag set
					lastSyncPushMessage = Environment.TickCount;
					syncAsync();
				}
			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.SERVICE);
			}
		}
		#endregion

		#region Sync

		#region syncasync
		/// <summary>
		/// The lock makes the check and the thread start one step, since the timer, push messages
		/// and startup can all call this at the same time. The thread is a background thread, so it
		/// does not keep the process alive.
		/// </summary>
		private void syncAsync()
		{
			try
			{
				lock (_syncThreadLock)
				{
					//if we are already syncing, return
					if (_syncThread != null && _syncThread.IsAlive)
					{
						return;
					}

					_syncThread = new Thread(new ThreadStart(sync));
					_syncThread.IsBackground = true;
					_syncThread.Start();
				}
			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.SERVICE);
			}
		}
		#endregion

		#region sync
		private void sync()
		{
			try
			{
				// A new syncer is created for each sync, so no syncer state carries over between
				// runs.
				CyteRix.Sync.IInSyncer InSync =
					new CyteRix.Sync.InSyncer();
				// Environment.TickCount is a signed 32-bit count of milliseconds and wraps around,
				// so the difference is taken as unsigned 32 bits, which stays correct across a wrap.
				// lastSyncPushMessage starts at 0, so the first sync passes true unless the machine
				// has been up for under 30 minutes (1000 * 60 * 30 = 1,800,000 ms).
				if ((uint)(Environment.TickCount - lastSyncPushMessage) >= 1000 * 60 * 30)
				{
					//30 min.
					InSync.sync(true);
				}
				else
				{
					// Used when a sync push arrived less than 30 minutes ago. For example, a push
					// at tick 10,000,000 and a sync at 10,600,000 differ by 600,000 ms, which is
					// under 1,800,000.
					InSync.sync(false);
				}
			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.SYNC);
			}
		}
		#endregion

		#endregion

		#region auto pause
		/// <summary>
		/// Resume and pause act only when the backup's state needs to change, so repeated scheduler
		/// events cause no repeated calls.
		/// </summary>
		private void _taskScheduler_BackupShouldResume(object sender, EventArgs e)
		{
			if (_backup != null && _backup.isPaused)
			{
				_backup.resumeBackup();
				
				Logger.logMessage("Resuming Backup: Auto Pause", Logger.LogFile.POWER_MANAGEMENT );
			}
		}

		private void _taskScheduler_BackupShouldPause(object sender, EventArgs e)
		{
			if (_backup != null && !_backup.isPaused)
			{
				_backup.pauseBackup();
				
				Logger.logMessage("Pausing Backup (Auto Pause)", Logger.LogFile.POWER_MANAGEMENT );
			}
		}
		#endregion

		#region last resort error handling
		/// <summary>
		/// Last-resort recovery: logs the exception, stops remoting and the running sync and backup
		/// work, waits one second, then calls OnStart with the saved arguments. Each step has its
		/// own try, so a null field, such as the indexer when sync is disabled, skips only that
		/// step.
		/// </summary>
		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Logger.logMessage("unhandled exception", Logger.LogFile.SERVICE);

			try
			{
				Logger.logException(e.ExceptionObject as Exception, Logger.LogFile.SERVICE);
			}
			catch (Exception) { }
			
			try
			{
                SingleInstanceServers.stopAllServers();
			}
			catch (Exception) { }
			try
			{
				_indexer.abortIndexing();
				_indexer.Dispose();
			}
            catch { }
			
			try
			{
				_downQueueProcessor.abort();
			}
            catch (Exception) { }
			
			try
			{
				_upQueueProcessor.abort();
			}
            catch { }
			
			try
			{
				_syncTimer.Dispose();
			}
            catch { }

			try
			{
				_backup.stopBackup();

				// Cleared so the next startBackup builds a fresh instance.
				_backup = null;
			}
            catch { }
			
			try
			{
				Thread.Sleep(1000);
				
				Logger.logMessage("recovering from unhandled exception...", Logger.LogFile.SERVICE);
			}
            catch { }
			
			try
			{
				//restart
				OnStart(startArgs);
			}
			catch (Exception) { }
		}

		/// <summary>
		/// A pointer is 8 bytes in a 64-bit process and 4 bytes in a 32-bit one.
		/// </summary>
		private static bool Is64Bit
		{
			get
			{
				return Marshal.SizeOf(typeof(IntPtr)) == 8;
			}
		}
		#endregion

		#region user resource check timer
		private void _userResourceTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			Logger.logMessage("user resource timer triggered", Logger.LogFile.SERVICE);
			
			setDeviceOnline();
			grabEssentialUserResources();
		}

		/// <summary>
		/// Pulls licence, usage, account and external-drive settings from the remote side. This is
		/// the same set of flags as a settings push, in a different order.
		/// </summary>
		private void grabEssentialUserResources()
		{
			global::CyteRix.GlobalSettings.Settings.Import( 
				CyteRix.GlobalSettings.Settings.ImportFlags.ACCOUNT_LICENCE | CyteRix.GlobalSettings.Settings.ImportFlags.DEVICE_LICENCE |
				CyteRix.GlobalSettings.Settings.ImportFlags.EXTERNAL_DRIVES | CyteRix.GlobalSettings.Settings.ImportFlags.ACCOUNT_DETAILS |
				CyteRix.GlobalSettings.Settings.ImportFlags.ACCOUNT_USAGE | CyteRix.GlobalSettings.Settings.ImportFlags.DEVICE_USAGE );
		}
		#endregion

		#region device online from syncfolder
		/// <summary>
		/// Queues the overload that takes an object on the thread pool, so the poll never blocks
		/// the caller.
		/// </summary>
		private void setDeviceOnline()
		{
			try
			{
				ThreadPool.QueueUserWorkItem(new WaitCallback(setDeviceOnline));
			}
			catch (Exception)
			{
				Logger.logMessage("failed to start sendDviceOnline background task", Logger.LogFile.SERVICE);
			}
		}

		/// <summary>
		/// Errors from the poll are ignored. The client is disposed by the using block whether or
		/// not the poll succeeds.
		/// </summary>
		private void setDeviceOnline(object o)
		{
			try
			{
				using (MPBClient mpc = new MPBClient())
				{
					mpc.sendDevicePoll();
				}				
			}
			catch (Exception)
			{ }
		}
		#endregion


		/// <summary>
		/// With no indexer, or with waitForThread false, indexing starts at once. Otherwise a
		/// running indexer only gets _reIndexRequired set, so the completion handler runs one more
		/// pass. For example, a second request during a run sets the flag, and at completion
		/// startIndexing(false) clears it and restarts.
		/// </summary>
		private void startIndexing(bool waitForThread = true)
		{
			try
			{
				if (_indexer == null || !waitForThread)
				{
					KVStore.SetValue(KVStore.KVKey.sync_indexer_status, "Indexing...");

					_reIndexRequired = false;

					if (_indexer == null)
					{
						_indexer = new RalraRex.Sync.Indexer();
					}
					_indexer.startIndexing();
					return;
				}
				
				if(_indexer.isRunning())
				{
					_reIndexRequired = true;
				}else
				{
					if (_indexer == null)
					{
						_indexer = new RalraRex.Sync.Indexer();
					}

					_reIndexRequired = false;

					_indexer.startIndexing();
				}
			}
			catch (Exception ex)
			{
				Logger.logException(ex, Logger.LogFile.SERVICE);
			}
		}
		/// <summary>
		/// Runs when an indexing pass ends. It either starts the one pass that was queued or marks
		/// the sync folder as up to date.
		/// </summary>
		private void _indexer_IndexerComplete(object sender, EventArgs e)
		{
			try
			{
				if (_reIndexRequired)
				{
					Logger.logMessage("reindex required", Logger.LogFile.INDEXER);
					startIndexing(false);
				}
				else
				{
					Logger.logMessage("signaling indexer complete", Logger.LogFile.INDEXER);
					KVStore.SetValue(KVStore.KVKey.sync_indexer_status, "Sync folder files up to date");
				}
			}
			catch (Exception ex)
			{
				RalraRex.Utilities.Logger.logException(ex, Logger.LogFile.SYNC);
			}
		}
		/// <summary>
		/// allows subclasses to do something
		/// </summary>
		/// <returns></returns>
		#region Execute
		protected virtual int Execute()
		{
            return 0;
        }
		#endregion

    }
}
