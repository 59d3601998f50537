/*
 * Defines a remoted command-and-notification object: each signal method raises the matching
 * SelfCleansingEventHandler field, so callers holding this object can trigger the handlers
 * subscribed to it. Backup state is held in backupState, whose setter also raises
 * BackupStateChanged. The other classes are [Serializable] event-argument and data types carried
 * by these events, so the binary formatter used by the remoting channels can serialize them.
 */
using System;
using System.Collections.Generic;
using RalraRex.InterApp.Remoting.Eventing;
using RalraRex.Utilities;
using CyteRix.RemoteData.Backup;
using CyteRix.RemoteData;
namespace RalraRex.InterApp.Remoting.RemotedObjects
{
    /// <summary>
    /// Derives from RemoteObject and is also marked [Serializable]; all its state is public, so
    /// anything with a reference can subscribe to the event handlers or replace them.
    /// </summary>
    [Serializable]
    public class RemoteCommands : RemoteObject
    {
        public enum BackupState
        {
            RUNNING,
            STOPPED,
            PAUSED
        }
		
		/// <summary>
		/// Every assignment raises BackupStateChanged, even when the value is unchanged, so assign
		/// it only where a notification is wanted.
		/// </summary>
		public BackupState backupState
		{
			get
			{
				return _backupState;
			}
			set
			{
				_backupState = value;
				signalBackupStateChanged();
			}
		}
		/// <summary>
		/// Stays STOPPED until a caller assigns backupState.
		/// </summary>
		private BackupState _backupState = BackupState.STOPPED;

        /// <summary>
        /// A separate type from FileTooLargeEventArgs.Dataset, though both have BACKUP and SYNC; a
        /// value must be cast to move between the two.
        /// </summary>
        public enum SpaceType
        {
            BACKUP,
            SYNC
        }

        /// <summary>
        /// Each handler is created together with the object, so the null checks in the signal
        /// methods matter only if a field is later set to null.
        /// </summary>
        public SelfCleansingEventHandler<EventArgs> StartBackup = new SelfCleansingEventHandler<EventArgs>();
        public SelfCleansingEventHandler<EventArgs> StopBackup = new SelfCleansingEventHandler<EventArgs>();
        public SelfCleansingEventHandler<EventArgs> PauseBackup = new SelfCleansingEventHandler<EventArgs>();
        public SelfCleansingEventHandler<EventArgs> ResumeBackup = new SelfCleansingEventHandler<EventArgs>();
        public SelfCleansingEventHandler<EventArgs> ClientChangedPerformanceSettings = new SelfCleansingEventHandler<EventArgs>();
        public SelfCleansingEventHandler<FileTooLargeEventArgs> FileTooLarge = new SelfCleansingEventHandler<FileTooLargeEventArgs>();
        public SelfCleansingEventHandler<EventArgs> BackupStateChanged = new SelfCleansingEventHandler<EventArgs>();
        public SelfCleansingEventHandler<EventArgs> LicenseError = new SelfCleansingEventHandler<EventArgs>();
        public SelfCleansingEventHandler<EventArgs> AuthException = new SelfCleansingEventHandler<EventArgs>();
        public SelfCleansingEventHandler<SpaceIncreasedEventArgs> SpaceIncreased = new SelfCleansingEventHandler<SpaceIncreasedEventArgs>();
        public SelfCleansingEventHandler<EventArgs> UpgradedFromTrial = new SelfCleansingEventHandler<EventArgs>();
        public SelfCleansingEventHandler<EventArgs> ApplicationUpdated = new SelfCleansingEventHandler<EventArgs>();
        public SelfCleansingEventHandler<BackupCompleteArgs> BackupComplete = new SelfCleansingEventHandler<BackupCompleteArgs>();
        public SelfCleansingEventHandler<EventArgs> ExecuteExternalDrivePopup = new SelfCleansingEventHandler<EventArgs>();
        public SelfCleansingEventHandler<ReportDataEventArgs> BackupCompleteReportDataReceived = new SelfCleansingEventHandler<ReportDataEventArgs>();

        /// <summary>
        /// Only this signal passes the object itself as sender; every other signal method passes
        /// null, so handlers cannot rely on sender.
        /// </summary>
        public void signalStartBackup()
        {
            if (StartBackup != null)
            {
                StartBackup.fireEvent(this, new EventArgs());
            }
        }

        public void signalPauseBackup()
        {
            if (PauseBackup != null)
            {
                PauseBackup.fireEvent(null, new EventArgs());
            }
        }

        public void signalResumeBackup()
        {
            if (ResumeBackup != null)
            {
                ResumeBackup.fireEvent(null, new EventArgs());
            }
        }

        public void signalStopBackup()
        {
            if (StopBackup != null)
            {
                StopBackup.fireEvent(null, new EventArgs());
            }
        }

        public void signalClientChangedPerformanceSettings()
        {
            if (ClientChangedPerformanceSettings != null)
            {
                ClientChangedPerformanceSettings.fireEvent(null, new EventArgs());
            }
        }

        public void signalBackupStateChanged()
        {
            if (BackupStateChanged != null)
            {
                BackupStateChanged.fireEvent(null, new EventArgs());
            }
        }

        /// <summary>
        /// Builds a new FileTooLargeEventArgs from the file and dataset on each call.
        /// </summary>
        public void signalFileTooLarge(String file, FileTooLargeEventArgs.Dataset dataset)
        {
            if (FileTooLarge != null)
            {
                FileTooLarge.fireEvent(null, new FileTooLargeEventArgs(file, dataset));
            }
        }

        public void signalLicenseError()
        {
            if (LicenseError != null)
            {
                LicenseError.fireEvent(null, new EventArgs());
            }
        }

        public void signalAuthException()
        {
            if (AuthException != null)
            {
                AuthException.fireEvent(null, new EventArgs());
            }
        }

        /// <summary>
        /// Passes newSpace on unchanged, together with the space type it belongs to.
        /// </summary>
        public void signalSpaceIncreased(SpaceType spaceType, long newSpace)
        {
            if (SpaceIncreased != null)
            {
                SpaceIncreased.fireEvent(null, new SpaceIncreasedEventArgs(spaceType, newSpace));
            }
        }

        public void signalUpgradedFromTrial()
        {
            if (UpgradedFromTrial != null)
            {
                UpgradedFromTrial.fireEvent(null, new EventArgs());
            }
        }

        public void signalApplicationUpdated()
        {
            if (ApplicationUpdated != null)
            {
                ApplicationUpdated.fireEvent(null, new EventArgs());
            }
        }

        /// <summary>
        /// Passes on the caller's own BackupCompleteArgs instead of building a new one.
        /// </summary>
        public void signalBackupComplete(BackupCompleteArgs e)
        {
            if (BackupComplete != null)
            {
                BackupComplete.fireEvent(null, e);
            }
        }

        public void signalExecuteExternalDrivePopup()
        {
            if (ExecuteExternalDrivePopup != null)
            {
                ExecuteExternalDrivePopup.fireEvent(null, new EventArgs());
            }
        }

        /// <summary>
        /// Wraps the counter dictionary in a ReportDataEventArgs through ReportData; a null
        /// dictionary is passed on as null.
        /// </summary>
        public void signalBackupCompleteReportDataReceived(Dictionary<CounterType, UpsellCounterResultItem> data)
        {
            if (BackupCompleteReportDataReceived != null)
            {
                BackupCompleteReportDataReceived.fireEvent(null, new ReportDataEventArgs() { ReportData = data });
            }
        }
    }

    /// <summary>
    /// Carries a file string and the Dataset it belongs to; both stay settable after construction.
    /// </summary>
    [Serializable]
    public class FileTooLargeEventArgs : EventArgs
    {
        public enum Dataset
        {
            BACKUP,
            SYNC
        }

        public String file { get; set; }
        public Dataset dataset { get; set; }

        public FileTooLargeEventArgs(String file, Dataset dataset)
        {
            this.file = file;
            this.dataset = dataset;
        }
    }

    [Serializable]
    public class SpaceIncreasedEventArgs : EventArgs
    {
        public RemoteCommands.SpaceType spaceType { get; set; }
        public long newSpace { get; set; }

        public SpaceIncreasedEventArgs(RemoteCommands.SpaceType spaceType, long newSpace)
        {
            this.spaceType = spaceType;
            this.newSpace = newSpace;
        }
    }

    /// <summary>
    /// Holds two long counts, set by the constructor and also publicly settable afterwards.
    /// </summary>
    [Serializable]
    public class BackupCompleteArgs : EventArgs
    {
        public long filesAdded
        {
            get;
            set;
        }
        public long filesUpdated
        {
            get;
            set;
        }

        public BackupCompleteArgs(long added, long updated)
        {
            filesAdded = added;
            filesUpdated = updated;
        }
    }

    /// <summary>
    /// Has only the default constructor, so ReportData stays null until something assigns it, as
    /// signalBackupCompleteReportDataReceived does.
    /// </summary>
    [Serializable]
    public class ReportDataEventArgs : EventArgs
    {
        public Dictionary<CounterType, UpsellCounterResultItem> ReportData
        {
            get;
            set;
        }
    }

    /// <summary>
    /// One entry of ReportData, keyed by CounterType: a file count, a byte total and the
    /// isSuccessCount flag, which default to 0, 0 and false.
    /// </summary>
    [Serializable]
    public class UpsellCounterResultItem
    {
        public long fileCount
        {
            get;
            set;
        }
        public long bytes
        {
            get;
            set;
        }

        public bool isSuccessCount
        {
            get;
            set;
        }
    }
}
