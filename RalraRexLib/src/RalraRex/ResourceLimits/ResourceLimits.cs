/*
 * Works out backup and sync storage limits, backup file counts and license state, using the
 * file_journal table in the file cache database together with stored settings. Backup used space
 * and backup file count each take the larger of the database figure and a stored setting.
 * userLicenseStatus builds a LicenseStatus. syncLicenseCheck and backupLicenseCheck reduce that to
 * a yes or no answer and signal a license error when running as the service.
 * trialLimitationReached and getPostUploadDelay both build on getBackupStats.
 */
using System;
using CyteRix.GlobalSettings;
using RalraRex.Utilities;
using RalraRex.DatabaseV2;
using System.Collections.Generic;
using RalraRex.InterApp.Remoting.ClientServer;
using CyteRix;

namespace RalraRex.ResourceLimits{
	public static class ResourceLimits{
		static public long syncSpaceRemaining(){
			// Sums the sizes of journal entries whose path starts with the literal {syncfolder}\
			// prefix.
			long spaceUsed = StandardQueries.executeScalarLong ("SELECT SUM(size) as sumSize FROM file_journal WHERE path like'{syncfolder}\\%'", DB.file_cache);
			long syncQuota = 0;
			// A quota that does not parse leaves syncQuota at 0, so the result is zero or
			// negative.
			long.TryParse (Settings.GetSetting (Settings.SettingKey.SyncFolderResourceLimit).value, out syncQuota);
			// Shifting by 20 multiplies by 1,048,576, so a stored 100 becomes 104,857,600 bytes.
			// The difference returned below goes negative once usage passes the quota.
			syncQuota = syncQuota << 20;

			return syncQuota - spaceUsed;
		}

		/// <summary>
		/// Equals 524,288 bytes. During a trial, remaining space at or below this counts as out of
		/// space.
		/// </summary>
		public const long TRIAL_EFFECTIVE_OUTOFSPACE = 512 * 1024;
		static public long backupSpaceRemaining(){
			long usedLookup = StandardQueries.executeScalarLong ("SELECT SUM(size) FROM file_journal WHERE path like '{source:%'", DB.file_cache);
			long outerUsed = 0;
			long.TryParse ( Settings.GetSetting (Settings.SettingKey.BackupSpaceUsed).value, out outerUsed );
			// The stored figure wins whenever it is larger than the local journal sum.
			usedLookup = Math.Max(usedLookup, outerUsed);

			return Settings.cachedSettings.ResourceLimitAsBytes - usedLookup;
		}

		static public bool trialLimitationReached(){
			long spaceLeft = backupSpaceRemaining ();
			long fileTotal = ResourceLimits.getBackupStats().fileCount;
			// Either limit alone is enough: reaching the trial file count, or dropping to 524,288
			// bytes or less of backup space.
			if ( fileTotal >= Settings.cachedSettings.TrialFileLimit || spaceLeft <= TRIAL_EFFECTIVE_OUTOFSPACE )
				return true;
			return false;
		}


		static public LicenseStatus userLicenseStatus(){
			// Both states start as OK, and the checks below can only lower the backup state.
			LicenseStatus outcome = new LicenseStatus (LicenseState.OK, LicenseState.OK);

			// read licence id, trial left, etc
			int trialDays = 0;
			int.TryParse( Settings.GetSetting (Settings.SettingKey.TrialDaysLeft).value, out trialDays);
			int licenceId = 0;
			int.TryParse( Settings.GetSetting (Settings.SettingKey.LicenceID).value, out licenceId);

			if (Settings.isTrial) {
				// A failed parse leaves 0. A trial with no licence id and an unreadable days-left
				// value therefore counts as expired.
				if (licenceId == 0 && trialDays <= 0) {
					outcome.backupLicenseState = LicenseState.TRIAL_EXPIRED;
				}
			}

			double expiryTimestamp = 0;
			DateTime dtExpiryDate = DateTime.MinValue;
			double.TryParse (Settings.GetSetting (Settings.SettingKey.LicenceExpiryDateTimestamp).value, out expiryTimestamp);
			dtExpiryDate = StackCommon.Timestamp (expiryTimestamp);

			// Falls back to the LicenceExpiry setting when the timestamp gives DateTime.MinValue
			// or a 1970 date. The fallback applies only if that setting parses to a non-zero
			// value.
			if ( dtExpiryDate == DateTime.MinValue || dtExpiryDate.Year == 1970 ){
				int eTime = 0;
				int.TryParse (Settings.GetSetting (Settings.SettingKey.LicenceExpiry).value, out eTime);
				if (eTime != 0) {
					dtExpiryDate = StackCommon.Timestamp (eTime);
				}
			}

			bool isPrimary = true;
			// bool.TryParse writes false on failure, so a missing or malformed setting makes
			// isPrimary false and not the initial true.
			bool.TryParse( Settings.GetSetting (Settings.SettingKey.PrimaryComputer).value, out isPrimary );

			// An expired licence takes precedence over the computer-limit state. Either of them
			// replaces a TRIAL_EXPIRED set above.
			if (Settings.isNotTrialAndLicenseIsExpired) {
				outcome.backupLicenseState = LicenseState.LICENSE_EXPIRED;
			} else if (!isPrimary && licenceId == 0) {
				outcome.backupLicenseState = LicenseState.OVER_COMPUTER_LIMIT;
			}

			if (outcome.backupLicenseState == LicenseState.OK || Settings.GetSetting (Settings.SettingKey.SyncFolder).value.ToLower ().Contains ("true")) {
				outcome.syncLicenseState = LicenseState.OK;
			}
			return outcome;
		}

		static public bool syncLicenseCheck(){
			LicenseStatus status = userLicenseStatus ();

			if (status.syncLicenseState != LicenseState.OK) {
				try{
					// The signal is sent only from the service process. Any exception it throws is
					// swallowed, so the check still returns false.
					if ( Settings.settingsConsumer == Settings.SettingsConsumer.SERVICE )
						SingleInstanceServers.commands.signalLicenseError();
				}catch(Exception){}
				return false;
			}

			return true;
		}

		static public bool backupLicenseCheck(){
			LicenseStatus status = userLicenseStatus ();

			if (status.backupLicenseState != LicenseState.OK) {
				// Unlike the sync check, a failed backup check is written to the resource limits
				// log.
				Logger.logMessage("backup licence check: " + status.backupLicenseState, Logger.LogFile.RESOURCE_LIMITS);
				try{
					if ( Settings.settingsConsumer == Settings.SettingsConsumer.SERVICE )
						SingleInstanceServers.commands.signalLicenseError();
				}catch(Exception){}
				return false;
			}

			return true;
		}

		static public BackupQuickStat getBackupStats(){
			long totalFiles = 0;
			long totalSize = 0;

			// Counts only entries under the {source: prefix whose hash is longer than 7
			// characters.
			List<object> results = CollectionQueries.GetQueryResult("SELECT Count(*) as fileCount, Sum(size) as totalSize FROM file_journal WHERE path like '{source:%' AND length(hash)>7", DB.file_cache, typeof( FileStat ));

			// Anything other than exactly one row leaves both totals at 0.
			if (results.Count == 1) {
				FileStat stat = results [0] as FileStat;
				totalFiles = stat.fileCount;
				totalSize = stat.totalSize;
			}

			// if the stored backup file count is greater, then accept that value as final file total
			long value = 0;
			// Only the file count can be raised by the stored setting. The size always comes from
			// the query.
			long.TryParse (Settings.GetSetting (Settings.SettingKey.BackupFileCount).value, out value);
			if (value > totalFiles)
				totalFiles = value;

			return new BackupQuickStat (totalFiles, totalSize);
		}

		/// <summary>
		/// Worked example: 13 GiB of backup gives (13 − 10) × 5000 + 30000 = 45000. Integer
		/// division drops partial gigabytes, and anything under 10 GiB gets no delay.
		/// </summary>
		static public int getPostUploadDelay(){
			long totalSize = getBackupStats ().totalSize;

			if (totalSize < 10737418240)
				return 0;

			long delay = 30000;
			delay += ((totalSize - 10737418240 /*10GB*/) / 1073741824 /*1GB*/) * 5000;
			return (int)delay;
		}
	}



	/// <summary>
	/// Row type for the getBackupStats query. Its field names match that query's column aliases,
	/// fileCount and totalSize.
	/// </summary>
	class FileStat{
		public long fileCount;
		public long totalSize;
	}

	public class BackupQuickStat{
		public long fileCount { get; set; }
		public long totalSize	{ get; set; }

		public BackupQuickStat( long files, long size ){
			fileCount = files;
			totalSize = size;
		}
	}

	public class LicenseStatus{
		/// <summary>
		/// Leaves both states at the enum's default value.
		/// </summary>
		public LicenseStatus(){

		}

		public LicenseStatus(LicenseState backupLicenseState, LicenseState syncLicenseState){
			this.backupLicenseState = backupLicenseState;
			this.syncLicenseState = syncLicenseState;
		}


		public LicenseState backupLicenseState;

		public LicenseState syncLicenseState;
	}
}
