/*
 * Holds a cached snapshot of account, licence, device and backup preferences as settable
 * properties, plus getters that derive values from them. Moments are stored as double Unix-second
 * timestamps and exposed as UTC DateTime views through StackCommon.Timestamp. Storage limits are
 * kept in megabytes and converted to bytes before being compared with used and remaining byte
 * counts, which feed the low-space and out-of-space checks. When Settings.isTrial is set, space
 * figures come from the ResourceLimits backup statistics instead of the stored values. Several
 * feature flags also read as enabled for trial, business or reseller accounts, whatever was
 * stored.
 */
using System;
using CyteRix.Reseller;


namespace CyteRix.GlobalSettings
{
    public class CachedSettings
    {
        public string DeviceName { get; set; }
        public string Currency { get; set; }

        /// <summary>
        /// Computed on every read from the timestamp below, so only the timestamp holds state. A
        /// timestamp too large for DateTime makes StackCommon.Timestamp return the current UTC time
        /// instead of throwing. The same pattern holds for every DateTime and Timestamp pair in
        /// this class.
        /// </summary>
        public DateTime AccountCreation { get { return RalraRex.StackCommon.Timestamp(AccountCreationTimestamp); } }
        public double AccountCreationTimestamp { get; set; }

        public string SubscriptionType { get; set; }
        public string SyncFolder { get; set; }
        public bool PrioritySupport { get; set; }
        public bool PreviousVersions { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string UserID { get; set; }
        public long SyncFolderResourceLimit { get; set; } //in mb
        /// <summary>
        /// Example: SyncFolderResourceLimit 2048 gives 2048 * 1024 * 1024 = 2147483648 bytes; the
        /// arithmetic is done in long.
        /// </summary>
        public long SyncFolderResourceLimitAsBytes { get { return SyncFolderResourceLimit * 1024 * 1024; } }
        public long ResourceLimit { get; set; } //in mb
        public long ResourceLimitAsBytes { get { return ResourceLimit * 1024 * 1024; } }
        /// <summary>
        /// A fraction, not a percentage: a 100 MB limit (104857600 bytes) with 26214400 bytes used
        /// gives 1 - 0.25 = 0.75. It goes below zero once used space exceeds the limit, and with a
        /// zero limit the double division yields infinity or NaN rather than an exception.
        /// </summary>
        public double PercentBackupSpaceRemaining { get { return 1 - ((double)BackupSpaceUsed / ResourceLimitAsBytes); } }
        
        //HACK: because we separate our Trial which is the only location where Device & Org seperators are needed
        private long _deviceBackupSpaceRemaining = 0;
        /// <summary>
        /// In trial mode this returns the smaller of two remainders, both based on the backup
        /// statistics' totalSize. BackupSpaceUsed itself reads those statistics in trial mode, so
        /// getBackupStats is called twice per read.
        /// </summary>
        public long DeviceBackupSpaceRemaining
        {
            get
            {
                if (Settings.isTrial)
                {
                    long tempTrialBS1 = ResourceLimitAsBytes - (long)RalraRex.ResourceLimits.ResourceLimits.getBackupStats().totalSize;
                    long tempTrialBS2 = ResourceLimitAsBytes - BackupSpaceUsed;
                    return tempTrialBS1 < tempTrialBS2 ? tempTrialBS1 : tempTrialBS2;
                }
                else
                {
                    // Outside trial, a stored 0 means not set and the remainder is derived: a
                    // 104857600 limit minus 52428800 used gives 52428800. Any nonzero stored
                    // value, including a negative one, is returned as is.
                    if (_deviceBackupSpaceRemaining == 0)
                       return (ResourceLimitAsBytes - BackupSpaceUsed);
                    else
                       return _deviceBackupSpaceRemaining;
                }
            }
            set { _deviceBackupSpaceRemaining = value; }
        }
        /// <summary>
        /// Multiplies the byte limit by the tier chosen below and truncates: a 1 GB limit gives
        /// 1073741824 * 0.05 = 53687091.2, returned as 53687091 bytes.
        /// </summary>
        public long BackupLowSpacePopupThreshold { get { return (long)(ResourceLimitAsBytes * LowBackupSpacePercentageThreshold); } }
        public double LowBackupSpacePercentageThreshold { get 
            {
                // 78643200 is 75 * 1024 * 1024, so a limit of exactly 75 MB still gets the 10
                // percent tier. A 50 MB limit warns below 5242880 bytes remaining.
                if (ResourceLimitAsBytes <= 78643200) //75MB or less
                    return 0.10;
                else
                    return 0.05;
            } 
        }

        public bool IsLowOnBackupSpace()
        {
            // Unlimited plans are never reported low, whatever the remaining figure. The
            // comparison is strict, so remaining space equal to the threshold is not low.
            if (UnlimitedPlan == false && DeviceBackupSpaceRemaining < BackupLowSpacePopupThreshold)
                return true;

            return false;
        }
        public bool IsOutOfSpace()
        {
            // Trial accounts ignore the byte figures and rely on trialLimitationReached. Other
            // accounts count as full when fewer than 1048576 bytes remain, which includes any
            // negative remainder.
            if (Settings.isTrial)
                return RalraRex.ResourceLimits.ResourceLimits.trialLimitationReached();
            else
                return (DeviceBackupSpaceRemaining < 1024 * 1024);//1mb
        }

        public string LicenceExpiry { get; set; }
        public DateTime LicenceExpiryDate { get { return RalraRex.StackCommon.Timestamp(LicenceExpiryDateTimestamp); } }
        public double LicenceExpiryDateTimestamp { get; set; }
        public long LicenceID { get; set; }
        public EvveLio.Request.RequestObjects.DeviceType ComputerType { get; set; }
        public int TrialDaysLeft { get; set; }
        public bool PrimaryComputer { get; set; }
        public bool DoubleStorage { get; set; } //true or false - is there a double storage special offer enabled?
        public string WasPrice { get; set; }
        public string NowPrice { get; set; }
        public long SyncSpaceUsed { get; set; } //in bytes
        
        //HACK: because we separate our Trial which is the only location where Device & Org seperators are needed
        private long _backupSpaceUsed = 0;
        public long BackupSpaceUsed
        {
            get
            {
                // In trial mode the setter's value is kept but not read back; the getter reports
                // the backup statistics' totalSize, truncated to long.
                if (Settings.isTrial)
                    return (long)RalraRex.ResourceLimits.ResourceLimits.getBackupStats().totalSize;
                else
                    return _backupSpaceUsed;
            }
            set { _backupSpaceUsed = value; }
        }

        public bool CheckIgnoreList { get; set; }
        public int DiscountEligibility { get; set; } //0 = no discount, 1 = Child Discount, 2 = SF Discount
        public int RenewalDiscountEligibilty { get; set; } //0 = no discount, 1 = Child Discount, 2 = SF Discount
        public long BackupFileCount { get; set; }
        public string ScheduleType { get; set; }
        public DateTime LastBackupTime { get { return RalraRex.StackCommon.Timestamp(LastBackupTimeTimestamp); } }
        public double LastBackupTimeTimestamp { get; set; }
        public TimeSpan BackupStartTime { get; set; }

        public DateTime LastManualBackupTime { get { return RalraRex.StackCommon.Timestamp(LastManualBackupTimeTimestamp); } }
        public double LastManualBackupTimeTimestamp { get; set; }

        public string ComputerSourceID { get; set; }
        public string Username { get; set; }
        public string BackupSelectionType { get; set; }
        public bool UseHTTPS { get; set; }
        public long BackupUserMaxFileSize { get; set; }
        public string BackupAutoPauseSelection { get; set; }
        public string UserFileExclusions { get; set; }
        public bool PauseBackupOnBattery { get; set; }
        public bool OnlyBackupWhenScreenSaverActive { get; set; }
        public string ComputerIdentity { get; set; }
        public string SyncFolderPath { get; set; }
        public string PlanDescription { get; set; }
        public bool UnlimitedPlan { get; set; }
        public bool FirstBackupRun { get; set; }
        public bool DragDropFirstHideDone { get; set; }
        public bool BackupFileSizePopupShown { get; set; }
        public double LastSyncSuccessTime { get; set; }
        public bool SuppressShowAutoDetectedRedirectPrompt { get; set; }
        public DateTime LastLowSpacePopupShown { get { return RalraRex.StackCommon.Timestamp(LastLowSpacePopupShownTimestamp); } }
        public double LastLowSpacePopupShownTimestamp { get; set; }

        public DateTime LastLowSpaceTrayPopupShown { get { return RalraRex.StackCommon.Timestamp(LastLowSpaceTrayPopupShownTimestamp); } }
        public double LastLowSpaceTrayPopupShownTimestamp { get; set; }
        public bool EnableVSS { get; set; }
        public string EnabledVSSDrives { get; set; }
        public int PerformanceSelector { get; set; }
        public string PoweredBy { get; set; }
        public long MaxPenDriveSize { get; set; }
        public bool BusinessAccount { get; set; }

        //indicates if the user should be allowed to add any pen drive.
        private bool _allowAllExternalDrives = false;
        public bool AllowAllExternalDrives
        {
            // The getter ORs the stored flag with trial, business and reseller status, so
            // assigning false only takes effect for accounts that are none of these.
            // AllowNetworkDrives, AutoVideoBackup and HasMaxFileSizeUpgrade follow the same rule.
            get { return this._allowAllExternalDrives || Settings.isTrial || this.BusinessAccount || ResellerConfig.IsResellerAccount; }
            set { this._allowAllExternalDrives = value; }
        }

        //indicates if the user should be allowed to add network drives (SMB or mapped network drives)
        private bool _allowNetworkDrives = false;
        public bool AllowNetworkDrives
        {
            get { return this._allowNetworkDrives || Settings.isTrial || this.BusinessAccount || ResellerConfig.IsResellerAccount; }
            set { this._allowNetworkDrives = value; }
        }

        public long FileSizeLimit { get; set; }

        private bool _autoVideoBackup = false;
        public bool AutoVideoBackup {
            get { return (this.BusinessAccount || this._autoVideoBackup || Settings.isTrial || ResellerConfig.IsResellerAccount); }
            set { this._autoVideoBackup = value; }
        }

        private bool _hasMaxFileSizeUpgrade = false;
        public bool HasMaxFileSizeUpgrade {
            get { return (this._hasMaxFileSizeUpgrade || this.BusinessAccount || Settings.isTrial || ResellerConfig.IsResellerAccount); }
            set { this._hasMaxFileSizeUpgrade = value; }
        }

        private bool _hourlyBackup = false;
        public bool HourlyBackup
        {
            // Unlike the flags above, only a business account overrides the stored value here;
            // trial and reseller accounts get hourly backup only if it was set.
            get { return (this._hourlyBackup || this.BusinessAccount); }
            set { this._hourlyBackup = value; }
        }

        public long FileSizeLimitUpgradeableTo { get; set; }
        public bool InitialExternalDrivePopDone { get; set; }
        public long RestrictedFileSizeLimit { get; set; }
        public bool UserShowBackupReport { get; set; }
        public bool HasActiveSubscription { get; set; }
        public DateTime LastInvitationPopup { get { return RalraRex.StackCommon.Timestamp(LastInvitationPopupTimestamp); } }
        public double LastInvitationPopupTimestamp { get; set; }
        public bool AccountDeleted { get; set; }
        public bool AllowBackupCompleteReport { get; set; }

        public string UserSelectedLocale { get; set; }

        public long ResolvedPartnerId { get; set; }

        public bool UseCustomLocale { get { return !string.IsNullOrEmpty(UserSelectedLocale); } }
        public bool DisableTrayNotifications { get; set; }
        public string BackupRootResourceId { get; set; }
        public string SyncRootResourceId { get; set; }
        public bool DeviceLicenceExpired { get; set; }
        private long _dragDropSizeLimit = 0;
        public long DragDropSizeLimit
        {
            get
            {
                // Zero or negative means there is no separate drag-and-drop limit, so the value
                // falls back to FileSizeLimitUpgradeableTo. Setting 0 restores that fallback.
                if (this._dragDropSizeLimit <= 0)
                    return this.FileSizeLimitUpgradeableTo;
                else
                    return this._dragDropSizeLimit;
            }
            set
            {
                this._dragDropSizeLimit = value;
            }
        }
        public bool WindowsExplorerContextMenuIconShown { get; set; }
        public bool WindowsExplorerFileFolderIconShown { get; set; }

        private long _trialFileLimit = 0;
        public long TrialFileLimit {
            // Example: setting 10 reads back 30, and setting 500 reads back 500. The raw value is
            // kept, so every later read applies the floor again.
            get { return Math.Max(30, _trialFileLimit); } // Ensure _trialFileLimit never falls below 30
            set { _trialFileLimit = value; }
        }
        public long TrialFileDelay { get; set; }
	}
}
