/*
 * Holds account, plan, device and UI-state values as plain settable properties, plus read-only
 * values derived from them. Limits are stored in megabytes and turned into bytes by multiplying by
 * 1024 twice. The remaining-space, fraction and threshold getters build on that byte value and on
 * BackupSpaceUsed. IsLowOnBackupSpace combines them with UnlimitedPlan to decide whether space is
 * running low.
 */
using System;

namespace RalraRex
{
    public class CachedSettings
    {
        //the name of this device
        public string DeviceName { get; set; }

        public string Currency { get; set; }

        public DateTime AccountCreation { get; set; }

        public string SubscriptionType { get; set; }

        public string SyncFolder { get; set; }

        public bool PrioritySupport { get; set; }

        public bool PreviousVersions { get; set; }

        public string Email { get; set; }

        public string FirstName { get; set; }

        public string UserID { get; set; }

        public long SyncFolderResourceLimit { get; set; }

        /// <summary>
        /// Converts the megabyte limit to bytes using long arithmetic; for example, 50 gives
        /// 52,428,800.
        /// </summary>
        public long SyncFolderResourceLimitAsBytes
        {
            get { return this.SyncFolderResourceLimit * 1024 * 1024; }
        }

        /// <summary>
        /// Backup limit in megabytes; every backup space getter below reads it through
        /// ResourceLimitAsBytes.
        /// </summary>
        public long ResourceLimit { get; set; }

        public long ResourceLimitAsBytes
        {
            get { return (this.ResourceLimit * 1024 * 1024); }
        }


        /// <summary>
        /// Returns a fraction rather than a percent: a 1024 MB limit with 256 MB used gives 1 -
        /// 0.25 = 0.75. It goes negative once usage passes the limit, and with a zero limit the
        /// double division gives infinity or NaN instead of throwing.
        /// </summary>
        public double PercentBackupSpaceRemaining
        {
            get
            {
                return 1 - (double)BackupSpaceUsed / ResourceLimitAsBytes;
            }
        }

        /// <summary>
        /// Goes negative when usage exceeds the limit, which IsLowOnBackupSpace then reports as
        /// low.
        /// </summary>
        public long BackupSpaceRemaining
        {
            get
            {
                return ResourceLimitAsBytes - BackupSpaceUsed;
            }
        }

        /// <summary>
        /// The limit times the percentage, truncated by the cast; a 100 MB limit (104,857,600
        /// bytes) at 0.05 gives 5,242,880.
        /// </summary>
        public long BackupLowSpacePopupThreshold
        {
            get
            {
                long x = (long)(this.ResourceLimitAsBytes * this.LowBackupSpacePercentageThreshold);
                return x;
            }
        }

        /// <summary>
        /// Smaller plans get a wider margin: limits up to 75 MB use 10%, larger ones 5%.
        /// </summary>
        public double LowBackupSpacePercentageThreshold
        {
            get
            {
                if (ResourceLimitAsBytes <= 78643200) //75 * 1024 * 1024
                    return 0.10;
                else
                    return 0.05;
            }
        }

        /// <summary>
        /// Unlimited plans are never low; otherwise remaining bytes must fall strictly below the
        /// threshold. A 100 MB limit with 96 MB used leaves 4,194,304, under 5,242,880, so it
        /// returns true. With a zero limit the threshold is 0, so any nonzero usage reports low.
        /// </summary>
        public bool IsLowOnBackupSpace()
        {
            if (!this.UnlimitedPlan)
            {
                if (BackupSpaceRemaining < BackupLowSpacePopupThreshold)
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        public string LicenceExpiry { get; set; }

        public DateTime LicenceExpiryDate { get; set; }

        public long LicenceID { get; set; }

        public PELSAREXBackup.Request.RequestObjects.DeviceType ComputerType { get; set; }

        public int TrialDaysLeft { get; set; }

        public bool PrimaryComputer { get; set; }

        public bool DoubleStorage { get; set; }

        public string WasPrice { get; set; }

        public string NowPrice { get; set; }

        public long SyncSpaceUsed { get; set; }

        /// <summary>
        /// Treated as bytes, since the space getters subtract it from ResourceLimitAsBytes.
        /// </summary>
        public long BackupSpaceUsed { get; set; }

        public bool HourlyBackup { get; set; }

        public bool CheckIgnoreList { get; set; }

        public int DiscountEligibility { get; set; }

        public int RenewalDiscountEligibilty { get; set; }

        public long BackupFileCount { get; set; }

        public string ComputerName { get; set; }

        public string ScheduleType { get; set; }

        public DateTime LastBackupTime { get; set; }

        public TimeSpan BackupStartTime { get; set; }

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
		
		
		//UI Dialogue Transactions..
		public bool FirstBackupRun { get; set; }
		
		public bool DragDropFirstHideDone { get; set; }

		public bool BackupFileSizePopupShown { get; set; }

		public double LastSyncSuccessTime { get; set; }

		public bool SuppressShowAutoDetectedRedirectPrompt { get; set; }

        public DateTime LastLowSpacePopupShown { get; set; }
        
        public DateTime LastLowSpaceTrayPopupShown { get; set; }
        
        public bool EnableVSS { get; set; }
        
        public string EnabledVSSDrives { get; set; }

        public int PerformanceSelector { get; set; }

        public string PoweredBy { get; set; }




    }
}
