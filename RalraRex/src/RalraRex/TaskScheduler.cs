using System;
using System.Timers;

using RalraRex.Scheduling;
using RalraRex.Utilities;
using RalraRex.RemoteData;
using StackCommon = RalraRex.StackCommon;
using CyteRix.GlobalSettings;

namespace RalraRex
{
    /// <summary>
    /// Polls and raises events; it never starts a backup itself. The schedule and software update
    /// are checked every minute, pause and resume every 3 seconds.
    /// </summary>
    public class TaskScheduler
    {
        private Timer _scheduleTimer;
        private Timer _pauseResumeTimer;
        public RalraRex.RemoteData.Backup.BackupAsync _backup;
        private bool manualPause = false;

        public delegate void ScheduledBackupDueEvent(EventArgs e);
        public event ScheduledBackupDueEvent ScheduledBackupDue;
        public delegate void SoftwareUpdateDueEvent(EventArgs e);
        public event SoftwareUpdateDueEvent SoftwareUpdateDue;
        public event EventHandler BackupShouldPause;
        public event EventHandler BackupShouldResume;

        /// <summary>
        /// The setter toggles both timers, but the getter reflects the schedule timer only.
        /// </summary>
        public bool enabled
        {
            get { return (this._scheduleTimer == null ? false : this._scheduleTimer.Enabled); }
            set
            {
                if (this._scheduleTimer == null)
                    return;
                this._scheduleTimer.Enabled = value;
                if (this._pauseResumeTimer != null)
                    this._pauseResumeTimer.Enabled = value;
            }
        }

        //The construcctor
        public TaskScheduler(RalraRex.RemoteData.Backup.BackupAsync backup)
        {
            _backup = backup;

            // Both handlers stop their timer on entry and restart it in finally. This keeps ticks
            // from overlapping and counts the interval from the end of the handler.
            _scheduleTimer = new System.Timers.Timer();
            _scheduleTimer.Interval = 60000.0; //1 minute
            _scheduleTimer.Elapsed += new System.Timers.ElapsedEventHandler(_scheduleTimer_Elapsed);
            _scheduleTimer.Enabled = true;
            _scheduleTimer.Start();

            _pauseResumeTimer = new System.Timers.Timer();
            _pauseResumeTimer.Interval = 3000;//3 seconds
            _pauseResumeTimer.Elapsed += new System.Timers.ElapsedEventHandler(_pauseResumeTimer_Elapsed);
            _pauseResumeTimer.Enabled = true;//ALWAYS ON!
            _pauseResumeTimer.Start();
        }

        private void _pauseResumeTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            //Stop the previous one schedule
            _pauseResumeTimer.Stop();
            try
            {

            //check to see if the backup should be paused
            if (_backup != null && !_backup.isPaused && checkBackupPauseDue())
            {
                // The manual pause flag is re-read here so the resume check below sees the current
                // value.
                bool.TryParse(KVStore.GetValue(KVStore.KVKey.ManualPauseState).Value, out manualPause);
                OnBackupShouldPause();
            }

            //check to see if the backup should be resumed
            if (_backup != null && _backup.isPaused && checkBackupShouldResume())
            {
                bool.TryParse(KVStore.GetValue(KVStore.KVKey.ManualPauseState).Value, out manualPause);
                // A pause the user made is never resumed from here.
                if (!manualPause)
                {
                    OnBackupShouldResume();
                }
            }

            }
            finally
            {
                //Restart it on the way out, even after an error
                _pauseResumeTimer.Start();
            }
        }

        private void _scheduleTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            //Stop the previous one schedule
            _scheduleTimer.Stop();
            try
            {

            //is the update uue
            if (checkSoftwareUpdateSchedule())
            {
                // A tick that fires an update skips the backup check; the backup is looked at
                // again a minute later.
                OnSoftwareUpdateDue(new EventArgs());
                //the finally block restarts it on the way out
                return;
            }

            //is the backup schedule due
            if (checkBackupSchedule())
            {
                OnScheduledBackupDue(new EventArgs());
            }

            }
            finally
            {
                //Restart it on the way out, even after an error
                _scheduleTimer.Start();
            }
        }

        /// <summary>
        /// Licence, trial and space limits are checked before the schedule mode, and any of them
        /// blocks a scheduled backup.
        /// </summary>
        private bool checkBackupSchedule()
        {
            if(Settings.isNotTrialAndLicenseIsExpired)
            {
                return false;
            }
            if (Settings.isTrial)
            {
                if (Settings.cachedSettings.TrialDaysLeft < 0)
                {
                    return false;
                }

                RalraRex.ResourceLimits.ResourceLimits.getBackupStats();
                if (RalraRex.ResourceLimits.ResourceLimits.trialLimitationReached())
                {
                    return false;
                }
            }

            if (Settings.cachedSettings.BackupSpaceUsed >= Settings.cachedSettings.ResourceLimitAsBytes)
                return false;

            string bsMode = Settings.GetSetting(Settings.SettingKey.ScheduleType).value.ToLower();
            if (bsMode == "manual")
                return false;

            bool hasNeverBackedup = true;
            // TryParse writes false on failure, so a missing FirstBackupRun counts as having
            // backed up before.
            bool.TryParse(Settings.GetSetting(Settings.SettingKey.FirstBackupRun).value, out hasNeverBackedup);

            double lastDateAsDouble = 0;
            DateTime lastBackupTime = DateTime.MinValue;
            if (double.TryParse(Settings.GetSetting(Settings.SettingKey.LastBackupTimeTimestamp).value, out lastDateAsDouble))
            {
                lastBackupTime = StackCommon.Timestamp(lastDateAsDouble);
            }

            // Year 1 means no parsable last backup timestamp. Together with FirstBackupRun, this
            // means the first backup is never started by the schedule.
            if (hasNeverBackedup && lastBackupTime.Year == 1)
                return false;

            TimeSpan diff = DateTime.UtcNow.Subtract(lastBackupTime);

            //look at daily
            if (bsMode == "daily")
            {
                TimeSpan backupStart = AdvancedBackupScheduling.getUserStartTime();
                // Today's slot in UTC. Start 02:15, now 10:00 UTC and last backup yesterday at
                // 02:20 makes it due. Once the backup is stamped after 02:15 it is not due again
                // today.
                DateTime nextBackupTime = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, backupStart.Hours, backupStart.Minutes, backupStart.Seconds);
                
                if (lastBackupTime < nextBackupTime && nextBackupTime <= DateTime.UtcNow)//A backup has not been done at the scheduled time today OR ever
                    return true;
            }

            //working on hourly
            if (bsMode == "hourly" && diff.TotalHours >= 1)
            {
                return true;
            }

            if (bsMode == "advanced" && AdvancedBackupScheduling.BackupDue(DateTime.UtcNow))
                return true;

            return false;
        }

        /// <summary>
        /// The timestamp is written before returning true, so the next check counts an hour from
        /// now whether or not the update succeeds.
        /// </summary>
        private bool checkSoftwareUpdateSchedule()
        {
            double updateCheckTime = 0;
            double.TryParse(Settings.GetSetting(Settings.SettingKey.LastSoftwareUpdateTimestamp).value, out updateCheckTime);

            DateTime lastCheck = StackCommon.Timestamp(updateCheckTime);

            TimeSpan diff = DateTime.UtcNow - lastCheck;

            //initialize
            if (lastCheck.Year == 1970)
            {
                Settings.SetValue(Settings.SettingKey.LastSoftwareUpdateTimestamp, StackCommon.Timestamp(DateTime.UtcNow).ToString());
                return false;
            }

            if (diff.TotalHours >= 1)
            {
                Settings.SetValue(Settings.SettingKey.LastSoftwareUpdateTimestamp, StackCommon.Timestamp(DateTime.UtcNow).ToString());
                return true;
            }

            return false;
        }

        /// <summary>
        /// Pause if the advanced schedule says so, if on battery with that option set, or if the
        /// screen saver is off while backups are limited to screen saver time.
        /// </summary>
        private bool checkBackupPauseDue()
        {
            bool isDue = AdvancedBackupScheduling.BackupShouldPause();
            if (!isDue)
            {
                bool bPauseOnBattery = false;
                bool.TryParse(Settings.GetSetting(Settings.SettingKey.PauseBackupOnBattery).value, out bPauseOnBattery);
                if (bPauseOnBattery && SystemInfo.isRunningOnBattery())
                {
                    isDue = true;
                }
            }

            if (!isDue)
            {
                bool bScreenSaver = false;
                bool.TryParse(Settings.GetSetting(Settings.SettingKey.OnlyBackupWhenScreenSaverActive).value, out bScreenSaver);
                if (bScreenSaver && !SystemInfo.screenSaverIsActive())
                {
                    isDue = true;
                }
            }

            return isDue;
        }

        /// <summary>
        /// Resuming needs every condition to hold: no manual pause, the schedule allows it or
        /// pausing is off, not on battery when that option is set, and the screen saver active when
        /// that option is set.
        /// </summary>
        private bool checkBackupShouldResume()
        {
            if (manualPause)//do not resume again if the user has clicked on the pause button
            {
                return false;
            }

            BackupShouldResumeResult result = AdvancedBackupScheduling.BackupShouldResume();
            bool shouldResume = result.shouldResume || !result.pausingEnabled;

            bool bPauseOnBattery = false;
            bool.TryParse(Settings.GetSetting(Settings.SettingKey.PauseBackupOnBattery).value, out bPauseOnBattery);
            shouldResume &= (bPauseOnBattery ? !SystemInfo.isRunningOnBattery() : true);

            bool bScreenSaver = false;
            bool bScreenSaverActive = false;
            bool.TryParse(Settings.GetSetting(Settings.SettingKey.OnlyBackupWhenScreenSaverActive).value, out bScreenSaver);
            // Screen saver state comes from the stored value here, not from SystemInfo as in the
            // pause check.
            bool.TryParse(KVStore.GetValue(KVStore.KVKey.ScreenSaverActive).Value, out bScreenSaverActive);
            shouldResume &= (bScreenSaver ? bScreenSaverActive : true);

            return shouldResume;
        }

        protected virtual void OnScheduledBackupDue(EventArgs e)
        {
            if (ScheduledBackupDue != null)
                ScheduledBackupDue(e);
        }

        protected virtual void OnSoftwareUpdateDue(EventArgs e)
        {
            if (SoftwareUpdateDue != null)
            {
                Logger.logMessage("Task scheduler fired a software update", Logger.LogFile.UPDATER);
                SoftwareUpdateDue(e);
            }
        }

        protected virtual void OnBackupShouldPause()
        {
            if (BackupShouldPause != null)
                BackupShouldPause(this, new EventArgs());
        }

        protected virtual void OnBackupShouldResume()
        {
            if (BackupShouldResume != null)
                BackupShouldResume(this, new EventArgs());
        }
    }
}
