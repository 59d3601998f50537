/*
 * Keeps the program's settings as key/value strings in a local settings database and mirrors them
 * into one in-memory CachedSettings object. The cache is built the first time cachedSettings is
 * read. While a user and computer are known, reads at least ten minutes apart start a background
 * Import, which fetches licence, usage, account and external-drive data from the remote client.
 * Each fetched value goes through SetValue, which saves it to the database and then updates the
 * matching cache property. The import code compares cache values from before and after the writes
 * and then raises upgrade or space events in the APP consumer, or signals over remoting from the
 * SERVICE consumer. All state is static and is shared between the threads that read the cache and
 * the import, send and timer threads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using RalraRex;
using RalraRex.Database;
using EvveLio.Request.RequestObjects;
using EvveLio.Request.RequestObjects.Drive;
using RalraRex.DatabaseV2;
using Newtonsoft.Json;
using CyteRix.Models;
using RalraRex.InterApp;
using RalraRex.InterApp.Remoting.ClientServer;
using RalraRex.InterApp.Remoting.RemotedObjects;
using RalraRex.Utilities;
using System.Reflection;
using CyteRix.RemoteData.Backup;
using System.Management;


namespace CyteRix.GlobalSettings
{
    /// <summary>
    /// Static holder of settings state. Every member is static, so one cache, one import thread and
    /// one set of refresh timestamps exist per process.
    /// </summary>
    public class Settings
    {
        // extended status flags for Import
        public enum ImportFlags
        {
            /// <summary>
            /// Values are distinct powers of two so they can be combined with | and tested with
            /// &amp;. The rates in the comments match the age thresholds checked in the
            /// cachedSettings getter: 90 minutes for the licence, usage and drive flags, 120
            /// minutes for ACCOUNT_DETAILS.
            /// </summary>
            DEVICE_USAGE     = 1, // data update rate = 1x per 90 minutes
            DEVICE_LICENCE   = 2, // data update rate = 1x per 90 minutes
            ACCOUNT_USAGE    = 4, // data update rate = 1x per 90 minutes
            ACCOUNT_LICENCE  = 8, // data update rate = 1x per 90 minutes
            ACCOUNT_DETAILS = 16, // data update rate = 1x per 2 hours
            EXTERNAL_DRIVES = 32
        }

        /// <summary>
        /// Last thread started by sendDeviceSettingsToSiteAsync. It is only checked for IsAlive so
        /// that a second send is not started while one is still running.
        /// </summary>
        private static Thread sendSettingsThread;

        /// <summary>
        /// Each name is written as text through ToString() and used as the database key.
        /// populateCacheFromDB and SetValue also match these names exactly against CachedSettings
        /// property names, so renaming an entry changes the stored key and stops it from reaching
        /// the cache.
        /// </summary>
        public enum SettingKey
        {
            AccountCreationTimestamp,
            AccountDeleted,
            AdvancedFileSecurity,
            AllowAllExternalDrives,
            AllowBackupCompleteReport,
            AllowNetworkDrives,
            ApiToken,
            AppVersion,
            AutoVideoBackup,
            BackupAutoPauseSelection,
            BackupFileCount,
            BackupFileSizePopupShown,
            BackupFilesRemaining,
            BackupFilesTotal,
            BackupOutOfSpace,
            BackupRootResourceId,
            BackupSelectionType,
            BackupSpaceUsed,
            BackupStartTime,
            BackupStartTimeRandomized,
            BackupUserMaxFileSize,
            BandwidthDownload,
            BandwidthUpload,
            BusinessAccount,
            ComputerIdentity,
            ComputerSourceID,
            ComputerType,
            Currency,
            DeviceBackupSpaceRemaining,
            DeviceLicenceExpired,
            DeviceName,
            DisableTrayNotifications,
            DiscountEligibility,
            DoubleStorage,
            DragDropFirstHideDone,
            DragDropSizeLimit,
            Email,
            EnabledVSSDrives,
            EnableVSS,
            ExternalLicences,
            FileSizeLimit,
            FileSizeLimitUpgradeableTo,
            FirstBackupRun,
            FirstLaunchComplete,
            FirstName,
            HasActiveSubscription,
            HasMaxFileSizeUpgrade,
            HourlyBackup,
            InitialExternalDrivePopDone,
            LastAutoLogTime,
            LastBackupTimeTimestamp,
            LastInvitationPopupTimestamp,
            LastLowSpacePopupShownTimestamp,
            LastLowSpaceTrayPopupShownTimestamp,
            LastManualBackupTimeTimestamp,
            LastRemoteStartMessageTimeStamp,
            LastRepairTimeStamp,
            LastSoftwareUpdateTimestamp,
            LastSyncSuccessTime,
            Licence,
            LicenceExpiry,
            LicenceExpiryDateTimestamp,
            LicenceID,
            MaxPenDriveSize,
            MonthDaySelectionState,
            NAL,
            NowPrice,
            OnlyBackupWhenScreenSaverActive,
            PauseBackupOnBattery,
            PauseSync,
            PaymentType,
            PerformanceSelector,
            PlanDescription,
            PopupFrequency,
            PoweredBy,
            PreviousVersions,
            PrimaryComputer,
            PrioritySupport,
            ReducedRedundancy,
            RemoteKnownDrives,
            RenewalDiscountEligibilty,
            ResolvedPartnerId,
            ResourceLimit,
            RestrictedFileSizeLimit,
            ScheduleType,
            SubscriptionType,
            SuppressShowAutoDetectedRedirectPrompt,
            SyncFolder,
            SyncFolderOutOfSpace,
            SyncFolderPath,
            SyncFolderResourceLimit,
            SyncRetryDelay,
            SyncRootResourceId,
            SyncSpaceUsed,
            TimeDiff,
            TokenHash,
            TrackedFirstLaunch,
            TrialDaysLeft,
            UnlimitedPlan,
            UseHTTPS,
            UserFileExclusions,
            UserID,
            Username,
            UserSelectedLocale,
            UserShowBackupReport,
            WasPrice,
            WeekDaySelectionState,
            WindowsExplorerContextMenuIconShown,
            WindowsExplorerFileFolderIconShown,
            TrialFileLimit,
            TrialFileDelay
        }

        /// <summary>
        /// Decides how change notifications leave this process. APP raises the static events
        /// locally, while SERVICE signals through SingleInstanceServers.commands. Only APP requests
        /// usage and account-details imports.
        /// </summary>
        public enum SettingsConsumer
        {
            APP,
            SERVICE,
        }
        /// <summary>
        /// Raised by TriggerSettingsChangedEvent with a null sender. The events in this group are
        /// raised on whichever thread runs the import, usually the background import thread, so
        /// handlers must not assume the UI thread.
        /// </summary>
        public static event EventHandler SettingsChaged;
        public static event EventHandler<SpaceIncreasedEventArgs> SpaceIncreased;
        public static event EventHandler UpgradedFromTrial;
        public static event EventHandler ExternalDriveLicencesUpdated;

        /// <summary>
        /// Upsell events. importAccountLicenseSettings raises them only in APP, only when the
        /// account is not a trial, and never on the first account licence import since startup.
        /// </summary>
        public static event EventHandler MaxFileSizeUpgraded;
        public static event EventHandler AutoVideoUpgraded;
        public static event EventHandler NetworkBackupUpgraded;
        public static event EventHandler HourlyBackupUpgraded;

        /// <summary>
        /// UTC time of the last successful import for each flag. ImportThread writes it and the
        /// cachedSettings getter reads it. A missing key counts as never imported, so that category
        /// is requested at the next eligible check.
        /// </summary>
        private static Dictionary<ImportFlags, DateTime> _settingsTimes = new Dictionary<ImportFlags, DateTime>();
        /// <summary>
        /// Created lazily by TriggerSettingsChangedEvent in the APP consumer and reused for every
        /// later notification.
        /// </summary>
        private static SingleCommanderClient commands = null;

        private static string _appVersion = "";
        /// <summary>
        /// Plain in-memory value. It is not read from or written to the settings database.
        /// </summary>
        public static string appVersion {
            get { return _appVersion;  }
            set { _appVersion = value; }
        }

        /// <summary>
        /// Not set here, so it defaults to APP, the enum's zero value, until a caller assigns it.
        /// It should be assigned before the first cache read, because the import branches read it.
        /// </summary>
        public static SettingsConsumer settingsConsumer { get; set; }
        /// <summary>
        /// Environment.TickCount at the last Import dispatch. Starting at 0 means the first
        /// eligible read triggers an import once the machine's tick count is past ten minutes.
        /// </summary>
        private static long lastSettingsUpdate = 0;
		/// <summary>
		/// True until importAccountLicenseSettings first runs to its end. This stops the first
		/// comparison, whose "before" values come from the database at startup, from being reported
		/// as a fresh upgrade.
		/// </summary>
		private static bool _skipUpsellEvents = true;
		/// <summary>
		/// Same role as _skipUpsellEvents, but for the licenced-drive event in
		/// importExternalDriveLicences.
		/// </summary>
		private static bool _skipExternalUprageEvents = true;


		/// <summary>
		/// Ten-minute timer (600000 ms) started on the first cache load. Its handler only reads
		/// through cachedSettings, so refreshes keep happening even when nothing else reads the
		/// cache.
		/// </summary>
		private static System.Timers.Timer settingsTimer;

        /// <summary>
        /// Resolved once, when the type is initialised. GetSetting uses this path, while SetValue
        /// asks DBUtils for the path on every call.
        /// </summary>
        private static string dbPath = DBUtils.getSettingsDBPath();
        /// <summary>
        /// Main read path for settings. Callers get the shared cache object, not a copy, so writes
        /// made by SetValue on the import thread show up in it directly.
        /// </summary>
        public static CachedSettings cachedSettings {
            get {
                try
                {
                    // First access loads every property from the database and starts the refresh
                    // timer. populateCacheFromDB reads through GetSetting, not through this
                    // getter, so it does not recurse while _cachedSettings is still null.
                    if (_cachedSettings == null)
                    {
                        // Populate the cache from the database the first time
                        // we are asked for it.
                        populateCacheFromDB();
                        settingsTimer = new System.Timers.Timer(600000);
                        settingsTimer.Elapsed += settingsTimer_Elapsed;
                        settingsTimer.Start();
                    }

                    // A refresh needs a known UserID and ComputerSourceID, plus more than 600000
                    // ticks since the last dispatch. Example: last dispatch at 500000 and now
                    // 1000000 gives a gap of 500000, which is not over 600000, so no import
                    // starts.
                    if (!string.IsNullOrEmpty(_cachedSettings.UserID) &&
                        !string.IsNullOrEmpty(_cachedSettings.ComputerSourceID) &&
                        Environment.TickCount - Settings.lastSettingsUpdate > 600000)
                    {
                        // Builds the set of categories that are old enough. Each flag is added
                        // when it has never been imported or its last success is older than its
                        // threshold.
                        ImportFlags flags = 0; // reset flags
                        if (!Settings._settingsTimes.ContainsKey(ImportFlags.ACCOUNT_LICENCE) ||
                            (DateTime.UtcNow - Settings._settingsTimes[ImportFlags.ACCOUNT_LICENCE]).TotalMinutes > 90)
                        {
                            flags |= ImportFlags.ACCOUNT_LICENCE;
                        }
                        if (!Settings._settingsTimes.ContainsKey(ImportFlags.DEVICE_LICENCE) ||
                            (DateTime.UtcNow - Settings._settingsTimes[ImportFlags.DEVICE_LICENCE]).TotalMinutes > 90)
                        {
                            flags |= ImportFlags.DEVICE_LICENCE;
                        }
                        if (!Settings._settingsTimes.ContainsKey(ImportFlags.EXTERNAL_DRIVES) ||
                            (DateTime.UtcNow - Settings._settingsTimes[ImportFlags.EXTERNAL_DRIVES]).TotalMinutes > 90)
                        {
                            flags |= ImportFlags.EXTERNAL_DRIVES;
                        }
                        if (!Settings._settingsTimes.ContainsKey(ImportFlags.ACCOUNT_USAGE) ||
                            (DateTime.UtcNow - Settings._settingsTimes[ImportFlags.ACCOUNT_USAGE]).TotalMinutes > 90)
                        {
                            // Usage and account-details data are requested only in the APP
                            // consumer. The SERVICE consumer refreshes only licences and external
                            // drives.
                            if (Settings.settingsConsumer == SettingsConsumer.APP)
                                flags |= ImportFlags.ACCOUNT_USAGE;
                        }
                        if (!Settings._settingsTimes.ContainsKey(ImportFlags.DEVICE_USAGE) ||
                            (DateTime.UtcNow - Settings._settingsTimes[ImportFlags.DEVICE_USAGE]).TotalMinutes > 90)
                        {
                            if (Settings.settingsConsumer == SettingsConsumer.APP)
                                flags |= ImportFlags.DEVICE_USAGE;
                        }
                        if (!Settings._settingsTimes.ContainsKey(ImportFlags.ACCOUNT_DETAILS) ||
                            (DateTime.UtcNow - Settings._settingsTimes[ImportFlags.ACCOUNT_DETAILS]).TotalMinutes > 120)
                        {
                            if (Settings.settingsConsumer == SettingsConsumer.APP)
                                flags |= ImportFlags.ACCOUNT_DETAILS;
                        }
                        // spawn refresh data thread
                        Import(flags);
                        // Updated whether or not Import actually started a thread. A request
                        // dropped because an import is already running therefore waits another ten
                        // minutes.
                        Settings.lastSettingsUpdate = Environment.TickCount;
                    }

                    return _cachedSettings;
                }
                catch (Exception ex)
                {
                    // Any failure while loading or scheduling yields null. Callers that
                    // dereference the result directly, such as isTrial, then throw.
                    return null;
                }
            }
            // Replaces the cache object only. Nothing is written to the database.
            set { _cachedSettings = value; }
        }

        private static void settingsTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The value is not used. The read exists so the cachedSettings getter can start the
            // throttled Import on each tick.
            bool isTrialAccount = Settings.isTrial;
        }

        public static bool isTrial {
            // Case-insensitive substring test on the SubscriptionType that
            // importDeviceLicenseSettings stores from licence_type. For example, "Trial Plus"
            // counts as a trial.
            get { return cachedSettings.SubscriptionType.ToLower().Contains("trial"); }
        }

        public static bool IsFreeAccount
        {
            get
            {
                // Same substring test as isTrial, looking for "free". A value containing both
                // words makes both properties true.
                return cachedSettings.SubscriptionType.ToLower().Contains("free");
            }
        }

        public static bool isNotTrialAndLicenseIsExpired
        {
            get
            {
                // Requires all three conditions: not a trial, a positive LicenceID, and the device
                // licence reported as expired.
                return (!Settings.isTrial && cachedSettings.LicenceID > 0 && cachedSettings.DeviceLicenceExpired);
            }
        }

        public static NetworkShareACL networkShareACL
        {
            get
            {
                // Built once from the raw NAL setting and the cached ComputerIdentity. Later
                // changes to NAL only take effect after refreshNetworkACL.
                if (_networkShareACL == null)
                {
                    _networkShareACL = new NetworkShareACL(GetSetting(SettingKey.NAL).value, cachedSettings.ComputerIdentity);
                }
                return _networkShareACL;
            }
        }

        public static void refreshNetworkACL()
        {
            // Rebuilds the ACL from the current database value of NAL, replacing the instance the
            // lazy getter kept.
            _networkShareACL = new NetworkShareACL(GetSetting(SettingKey.NAL).value, cachedSettings.ComputerIdentity);
        }


        public static List<string> EnabledVSSDrives
        {
            get
            {
                // Reads the database on every access rather than the cache. "C:|D:" gives ["C:",
                // "D:"], and an empty stored value gives one empty string, not an empty list.
                string[] vssDriveList = GetSetting(SettingKey.EnabledVSSDrives).value.Split('|');
                List<string> enabledDrives = new List<string>();
                enabledDrives.AddRange(vssDriveList);
                return enabledDrives;
            }
        }

        public static List<string> getLicencedExternalDeviceSerialNumbers()
        {
            List<string> licencedDrives = new List<string>();
            try
            {
                // ExternalLicences holds a JSON array of serial numbers. If parsing throws, the
                // assignment never happens and the initial empty list is returned.
                licencedDrives = JsonConvert.DeserializeObject<List<string>>(GetSetting(SettingKey.ExternalLicences).value);
                // A JSON result of null is replaced with an empty list, so callers never receive
                // null.
                if (licencedDrives == null)
                {
                    licencedDrives = new List<string>();
                }
            }
            catch (Exception ex)
            {

            }
            return licencedDrives;
        }

        public static List<string> getRemoteKnownExternalDrives()
        {
            List<string> remoteKnownDrives = new List<string>();
            try
            {
                // RemoteKnownDrives holds a JSON array of serials the server already knows. A
                // parse error or a null result gives an empty list, which makes every attached
                // drive count as unknown.
                remoteKnownDrives = JsonConvert.DeserializeObject<List<string>>(GetSetting(SettingKey.RemoteKnownDrives).value);
                if (remoteKnownDrives == null)
                {
                    remoteKnownDrives = new List<string>();
                }
            }
            catch (Exception ex)
            {

            }
            return remoteKnownDrives;
        }

        public static void sendExternalDriveListToServerAsync()
        {
            try
            {
                // The catch only covers queuing the work item. Errors inside
                // sendExternalDriveListToServer are handled there, per request.
                ThreadPool.QueueUserWorkItem(sendExternalDriveListToServer);
            }
            catch(Exception ex)
            {
            }
        }

        /// <summary>
        /// The unused parameter gives the method the WaitCallback signature that ThreadPool needs.
        /// It is also called directly from importExternalDriveLicences.
        /// </summary>
        private static void sendExternalDriveListToServer(object o = null)
        {
            List<string> remoteKnownDrives = getRemoteKnownExternalDrives();
            List<ExternalDriveCreateRequest> updateRequests = new List<ExternalDriveCreateRequest>();
            foreach (RemovableDeviceInfo drive in RemovableDeviceInfo.list())
            {
                // Only attached removable drives whose serial the server does not already know are
                // reported. Both name and model are filled from the drive's Model.
                if (!remoteKnownDrives.Contains(drive.Serial))
                {
                    updateRequests.Add(new ExternalDriveCreateRequest
                    {
                         capacity = drive.Capacity,
                         model = drive.Model,
                         name = drive.Model,
                         partitions = drive.Partitions,
                         unique_id = drive.Serial
                    });
                }
            }

            using(MPBClient client = new MPBClient())
            {
                foreach (ExternalDriveCreateRequest driveReq in updateRequests)
                {
                    try
                    {
                        // A serial is recorded as known only when the server answers with a
                        // positive drive_id. Failed or rejected drives are sent again on the next
                        // run.
                        if (client.sendExternalDeviceDetails(driveReq).drive_id > 0)
                        {
                            remoteKnownDrives.Add(driveReq.unique_id);
                        }
                    }
                    catch(Exception ex)
                    {
                        Logger.logException(ex, Logger.LogFile.SETTINGS);
                    }
                }
            }

            // Rewrites the whole list, including serials added earlier by
            // importExternalDriveLicences and the ones just confirmed.
            Settings.SetValue(SettingKey.RemoteKnownDrives, JsonConvert.SerializeObject(remoteKnownDrives));
        }

        /// <summary>
        /// Gets a setting from the settings database
        /// </summary>
        /// <returns>the loaded setting</returns>
        public static settings GetSetting(SettingKey key)
        {
            DataController dc = new DataController(dbPath, DB.settings);
            settings setting = new settings()
            {
                key = key.ToString()
            };
            setting.Load(dc);
            dc.Dispose();
            return setting;
        }

        private static CachedSettings _cachedSettings;
        private static NetworkShareACL _networkShareACL;
        /// <summary>
        /// Saves to the database first, then copies the value into the matching cache property.
        /// Returns the result of Save, or 0 if opening or saving fails.
        /// </summary>
        public static int SetValue(SettingKey key, string value)
        {
            try
            {
                DataController dc = new DataController(DBUtils.getSettingsDBPath(),RalraRex.DatabaseV2.DB.settings);

                settings setting = new settings();
                setting.Populate(key.ToString(), value);

                int ret = setting.Save(dc);
                dc.Dispose();

                // also update the cached settings, e.g. so the event handlers on cache updates
                // won't hit the stale values
                try
                {
                    // When the cache has not been built yet, only the database is written. The
                    // next populateCacheFromDB picks the value up.
                    if (_cachedSettings != null)
                    {
                        // Keys with no CachedSettings property of the same name are stored in the
                        // database only.
                        PropertyInfo p = _cachedSettings.GetType().GetProperty(key.ToString());
                        if (p != null)
                        {
                            // Enum properties are parsed case-insensitively by name. Other types
                            // go through their TypeConverter from the string, so "True" becomes a
                            // bool and "5120" becomes a number.
                            if (p.PropertyType.BaseType == typeof(System.Enum))
                            {
                                p.SetValue(_cachedSettings, Enum.Parse(p.PropertyType, value, true), null);
                            }
                            else
                            {
                                TypeConverter converter = TypeDescriptor.GetConverter(p.PropertyType);
                                // If conversion fails, the exception is swallowed. The database
                                // then holds the new text while the cache keeps its old value.
                                p.SetValue(_cachedSettings, converter.ConvertFrom(value), null);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // do nothing
                }

                return ret;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// Sets a settings value only if the value is different
        /// </summary>
        /// <param name="key"></param>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        /// <returns>if value was different and set, returns true, false otherwise</returns>
        public static bool SetIfDiff(SettingKey key, string oldValue, string newValue)
        {
            // Ordinal string comparison. It returns true whenever the strings differ, even if
            // SetValue itself failed and returned 0.
            if (oldValue != newValue)
            {
                Settings.SetValue(key, newValue);
                return true;
            }
            return false;
        }

        public static void TriggerSettingsChangedEvent()
        {
            // Handlers run synchronously on the calling thread before anything else. An exception
            // from a handler is outside the try and leaves this method before the preferences
            // refresh.
            if (SettingsChaged != null)
            {
                SettingsChaged(null, new EventArgs());
            }

            try
            {
                // The performance monitor reloads its preferences in both consumers. Only the APP
                // consumer also sends a command announcing the changed performance setting.
                CyteRix.RemoteData.Backup.PerformanceMonitor.refreshPreferences();
                if(settingsConsumer == SettingsConsumer.APP)
                {
                    if (commands == null)
                    {
                        commands = new SingleCommanderClient();
                    }
                    commands.runCommandAsync(SafeClientCommands.COMMAND.CLIENT_CHANGED_PERFORMANCE_SETTING);
                }
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.SETTINGS);
            }
        }


        public static void sendDeviceSettingsToSiteAsync()
        {
            try
            {
                // A call made while a send is still running is dropped, not queued. A change made
                // during a send can therefore go out only with the next call.
                if (sendSettingsThread != null && sendSettingsThread.IsAlive)
                {
                    return;
                }

                sendSettingsThread = new Thread(sendDeviceSettingsToSite);
                sendSettingsThread.IsBackground = true;
                sendSettingsThread.Start();
            }
            catch (Exception ex)
            {}
        }


        private static void sendDeviceSettingsToSite()
        {
            try
            {
                using (MPBClient client = new MPBClient())
                { 
                    // Sends the cached DeviceName and ComputerType. Any failure, including a null
                    // cache, is silently ignored.
                    client.setDeviceSettings(Settings.cachedSettings.DeviceName, Settings.cachedSettings.ComputerType);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Thread of the running import, if any. Import checks it so that at most one import thread
        /// runs at a time.
        /// </summary>
        private static Thread importThread;
        public static void Import(ImportFlags importFlags)
        {
            try
            {
                // A request made while an import runs is discarded, and its flags are not merged
                // into the running one.
                if (importThread != null && importThread.IsAlive)
                {
                    return;
                }

                ParameterizedThreadStart pts = new ParameterizedThreadStart(ImportThread);
                importThread = new Thread(pts);
                importThread.IsBackground = true;
                importThread.Start(importFlags);
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.CORE);
            }
        }

        public static void ImportThread(object param)
        {
            // Default set of flags, used only when param cannot be unboxed as ImportFlags, for
            // example when it is null.
            ImportFlags statusData = ImportFlags.DEVICE_USAGE | ImportFlags.DEVICE_LICENCE | ImportFlags.ACCOUNT_LICENCE | ImportFlags.ACCOUNT_USAGE; // by default licence and usage data are requested
            try
            {
                using (MPBClient client = new MPBClient())
                {
                    // parse param for StatusFlags
                    try
                    {
                        statusData = (ImportFlags)param;
                    }
                    catch (Exception ex)
                    {
                    }

                    // ACCOUNT_LICENCE
                    if ((statusData & ImportFlags.ACCOUNT_LICENCE) > 0)
                    {
                        try
                        {
                            // The per-category methods are passed false, so the settings-changed
                            // notification is raised once at the end, not once per category.
                            importAccountLicenseSettings(false, client);
                            Settings._settingsTimes[ImportFlags.ACCOUNT_LICENCE] = DateTime.UtcNow;
                        } catch (Exception ex) {}
                    }
                    
                    // EXTERNAL_DRIVES
                    if((statusData & ImportFlags.EXTERNAL_DRIVES) > 0)
                    {
                        try
                        {
                            importExternalDriveLicences(client);
                            Settings._settingsTimes[ImportFlags.EXTERNAL_DRIVES] = DateTime.UtcNow;
                        } catch (Exception ex) { }
                    }
                    // DEVICE_LICENSE
                    if ((statusData & ImportFlags.DEVICE_LICENCE) > 0)
                    {
                        try
                        {
                            importDeviceLicenseSettings(false,client);
                            Settings._settingsTimes[ImportFlags.DEVICE_LICENCE] = DateTime.UtcNow;
                        } catch (Exception ex) {}
                    }

                    // DEVICE_USAGE
                    if ((statusData & ImportFlags.DEVICE_USAGE) > 0)
                    {
                        try
                        {
                            importDeviceUsageStats(false,client);
                            Settings._settingsTimes[ImportFlags.DEVICE_USAGE] = DateTime.UtcNow;
                        } catch (Exception ex) {}
                    }


                    // ACCOUNT_DETAILS
                    if ((statusData & ImportFlags.ACCOUNT_DETAILS) > 0)
                    {
                        try
                        {
                            importAccountDetails(false, client);
                            Settings._settingsTimes[ImportFlags.ACCOUNT_DETAILS] = DateTime.UtcNow;
                        }
                        catch (Exception ex) { }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.SETTINGS);
            }

            // Raised even if the client could not be created or every category failed.
            TriggerSettingsChangedEvent();
        }


        /// <summary>
        /// Pulls the device licence, stores its fields, and reacts to changes in trial state and
        /// space limits. The old values are read before any SetValue, because SetValue updates the
        /// same cache object in place.
        /// </summary>
        private static void importDeviceLicenseSettings(bool triggerSettingsChanged, MPBClient client)
        {

            DeviceLicenceResponse currentResponse = client.getDeviceLicence();

            bool currentIsTrial = Settings.isTrial;
            bool currentUnlimitedPlan = Settings.cachedSettings.UnlimitedPlan;
            long currentResourceLimit = Settings.cachedSettings.ResourceLimit;
            long currentSyncResourceLimit = Settings.cachedSettings.SyncFolderResourceLimit;

            // Both keys store the same expiry converted by StackCommon.Timestamp. LicenceExpiry
            // holds it cast to long, while LicenceExpiryDateTimestamp holds the unconverted
            // result.
            Settings.SetValue(SettingKey.LicenceExpiry, ((long)StackCommon.Timestamp(currentResponse.expiry_date)).ToString());
            Settings.SetValue(SettingKey.LicenceExpiryDateTimestamp, StackCommon.Timestamp(currentResponse.expiry_date).ToString());
            Settings.SetValue(SettingKey.LicenceID, currentResponse.licence_id.ToString());
            Settings.SetValue(SettingKey.SubscriptionType, currentResponse.licence_type);
            // Bytes to megabytes by two integer divisions. For example, 5368709120 / 1024 / 1024 =
            // 5120.
            Settings.SetValue(SettingKey.ResourceLimit, (currentResponse.space_allocated / 1024 / 1024).ToString());
            Settings.SetValue(SettingKey.UnlimitedPlan, currentResponse.unlimited.ToString());
            Settings.SetValue(SettingKey.PlanDescription, currentResponse.licence_display);
            Settings.SetValue(SettingKey.PrimaryComputer, currentResponse.primary_device.ToString());
            Settings.SetValue(SettingKey.PoweredBy, currentResponse.powered_by);
            Settings.SetValue(SettingKey.DeviceBackupSpaceRemaining, currentResponse.space_remaining.ToString());
            Settings.SetValue(SettingKey.DeviceLicenceExpired, currentResponse.expired.ToString());
            Settings.SetValue(SettingKey.TrialFileLimit, currentResponse.trial_file_limit.ToString());
            Settings.SetValue(SettingKey.TrialFileDelay, currentResponse.trial_file_delay.ToString());

            if (Settings.isTrial)
            {
                // Days left is truncated toward zero. Expiry 2.9 days ahead stores "2", and expiry
                // 1.5 days ago stores "-1".
                Settings.SetValue(SettingKey.TrialDaysLeft, ((long)(currentResponse.expiry_date - DateTime.UtcNow).TotalDays).ToString());
            }

            // Detects the move from trial to paid, because isTrial now reads the SubscriptionType
            // just written. This resets BackupUserMaxFileSize to 500. APP then raises
            // UpgradedFromTrial, starts the service and queues a backup, while SERVICE signals the
            // app to do the same.
            if (currentIsTrial && !Settings.isTrial)
            {
                try
                {
                        try
                        {
                            Settings.SetValue(SettingKey.BackupUserMaxFileSize, "500");
                        }
                        catch (Exception ex)
                        { }
                        if (settingsConsumer == SettingsConsumer.APP)
                        {
                            if(UpgradedFromTrial != null)
                            {
                                UpgradedFromTrial.Invoke(null, new EventArgs());
                            }

                            ServiceStarter.startService(true);
                            SafeClientCommands.runSafeCommandAsync(SafeClientCommands.COMMAND.START_BACKUP);
                        }
                        else
                        {
                            SingleInstanceServers.commands.signalUpgradedFromTrial();
                            SingleInstanceServers.commands.signalStartBackup();
                        }
                }
                catch (Exception ex)
                {
                    Logger.logException(ex, Logger.LogFile.SETTINGS);
                }

            }

            // Space increases are reported only for accounts that were neither trial nor unlimited
            // before this import.
            if (!currentIsTrial && !currentUnlimitedPlan)
            {
                // Signal when the backup or sync space limit of a limited plan has increased.
                if (currentResourceLimit < Settings.cachedSettings.ResourceLimit)
                {
                    try
                    {
                        if (settingsConsumer == SettingsConsumer.APP)
                        {
                            if(SpaceIncreased != null)
                            {
                                // ResourceLimit is compared in megabytes, but the event carries
                                // the new limit as bytes.
                                SpaceIncreased.Invoke(null, new SpaceIncreasedEventArgs(RemoteCommands.SpaceType.BACKUP, Settings.cachedSettings.ResourceLimitAsBytes));
                            }
                        }
                        else if (settingsConsumer == SettingsConsumer.SERVICE) 
                        {
                            SingleInstanceServers.commands.signalSpaceIncreased(RemoteCommands.SpaceType.BACKUP, Settings.cachedSettings.ResourceLimitAsBytes);
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
                else if (currentSyncResourceLimit < Settings.cachedSettings.SyncFolderResourceLimit)
                {
                    // Errors in raising or signalling are swallowed so the rest of the import
                    // continues.
                    try
                    {
                        if (settingsConsumer == SettingsConsumer.APP)
                        {
                           SpaceIncreased.Invoke(null, new SpaceIncreasedEventArgs(RemoteCommands.SpaceType.SYNC, Settings.cachedSettings.SyncFolderResourceLimitAsBytes));
                        }
                        else if (settingsConsumer == SettingsConsumer.SERVICE) 
                        {
                            SingleInstanceServers.commands.signalSpaceIncreased(RemoteCommands.SpaceType.SYNC, Settings.cachedSettings.SyncFolderResourceLimitAsBytes);
                        }                        
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }

            if (triggerSettingsChanged)
            {
                TriggerSettingsChangedEvent();
            }
        }

        private static void importDeviceUsageStats(bool triggerSettingsChanged, MPBClient client)
        {
            // Stores stored bytes and file counts for backup, and stored bytes for sync. Neither
            // cached value is compared or used to raise events.
            DeviceUsageResponse currentResponse = client.getDeviceUsage();
            Settings.SetValue(SettingKey.BackupSpaceUsed, currentResponse.backup_bytes_stored.ToString());
            Settings.SetValue(SettingKey.BackupFileCount, currentResponse.backup_files_stored.ToString());
            Settings.SetValue(SettingKey.SyncSpaceUsed, currentResponse.sync_bytes_stored.ToString());

            if (triggerSettingsChanged)
            {
                TriggerSettingsChangedEvent();
            }

        }

        /// <summary>
        /// Pulls the account licence, works out file-size, video and hourly upgrades, clamps the
        /// user's file-size setting, and then may raise upsell events. The before values are
        /// snapshotted for the same reason as in importDeviceLicenseSettings.
        /// </summary>
        private static void importAccountLicenseSettings(bool triggerSettingsChanged, MPBClient client)
        {

            bool currentAutoVideoBackup = Settings.cachedSettings.AutoVideoBackup;
            bool currentHasMaxFileSizeUpgrade = cachedSettings.HasMaxFileSizeUpgrade;
            bool currentAllowNetworkDrives = Settings.cachedSettings.AllowNetworkDrives;
            bool currentAllowAllExternalDrives = Settings.cachedSettings.AllowAllExternalDrives;
            bool currentHourlyBackup = Settings.cachedSettings.HourlyBackup;

            AccountLicenceResponse currentResponse = client.getAccountLicence();
            Logger.logMessage(
                JsonConvert.SerializeObject(currentResponse), Logger.LogFile.SETTINGS);

            // sync_space in bytes, shifted right by 20 to get megabytes. For example, 2147483648
            // >> 20 = 2048.
            Settings.SetValue(SettingKey.SyncFolderResourceLimit, ((long)(currentResponse.sync_space >> 20)).ToString());

            Settings.SetValue(SettingKey.AllowNetworkDrives, currentResponse.allow_network_drives.ToString());
            Settings.SetValue(SettingKey.AllowAllExternalDrives, currentResponse.allow_external_drives.ToString());
            Settings.SetValue(SettingKey.BusinessAccount, currentResponse.business_account.ToString());
            Settings.SetValue(SettingKey.RestrictedFileSizeLimit, currentResponse.restricted_size_limit.ToString());
            Settings.SetValue(SettingKey.HasActiveSubscription, currentResponse.active_subscription.ToString());

            // Provisional value. It is rewritten below with calculatedMaxFileSize, which can
            // differ when a valid filemax5 upgrade lifts a restricted limit.
            if (!currentResponse.restricted_upload_size)
            {
                Settings.SetValue(SettingKey.FileSizeLimit, currentResponse.upload_size_limit.ToString());
            }
            else
            {
                Settings.SetValue(SettingKey.FileSizeLimit, currentResponse.restricted_size_limit.ToString());
            }

            Settings.SetValue(SettingKey.AccountDeleted, currentResponse.account_deleted.ToString());
            Settings.SetValue(SettingKey.AllowBackupCompleteReport, currentResponse.show_complete_report.ToString());
            Settings.SetValue(SettingKey.DragDropSizeLimit, currentResponse.dragdrop_size_limit.ToString());

            // Calculate the filesize limit and our flags
            long calculatedMaxFileSize = currentResponse.restricted_upload_size ? currentResponse.restricted_size_limit : currentResponse.upload_size_limit;
            bool hasMaxFileSizeUpgrade = !currentResponse.restricted_upload_size;
            bool autoVideoBackup = currentResponse.auto_video_backup;
            bool has_hourly_upgrade = false;
            // Walks every upgrade. Upgrade types are matched case-insensitively on substrings of
            // licence_type.
            foreach (EvveLio.Request.RequestObjects.Upgrade upgrade in currentResponse.upgrades) {
                // keep in sync with Upgrade.HourlyBackup
                if (upgrade.licence_type.ToLower().Contains("hourly"))
                {
                    has_hourly_upgrade = true;
                    if (upgrade.expiry_date < DateTime.UtcNow)
                    {
                        SetValue(SettingKey.HourlyBackup, false.ToString());
                        if(cachedSettings.ScheduleType == "Hourly")
                            SetValue(SettingKey.ScheduleType, "Daily");
                    }
                    else
                    {
                        SetValue(SettingKey.HourlyBackup, true.ToString());
                    }
                }

                // Once one unexpired video upgrade is found, the value stays true for the rest of
                // the loop.
                if (!autoVideoBackup && upgrade.licence_type.ToLower().Contains("vid"))
                {
                    autoVideoBackup = upgrade.expiry_date > DateTime.UtcNow;
                }

                // Only checked while no valid upgrade is known, which starts true only for
                // unrestricted accounts. An expired filemax5 keeps the restricted limit and lets a
                // later filemax5 entry still apply.
                if (!hasMaxFileSizeUpgrade && upgrade.licence_type.ToLower().Contains("filemax5"))
                {
                    bool isExpired = (upgrade.expiry_date < DateTime.UtcNow);
                    hasMaxFileSizeUpgrade = !isExpired;
                    calculatedMaxFileSize = isExpired ? currentResponse.restricted_size_limit : currentResponse.upload_size_limit;
                }
            }

            // hourly upgrade
            if (!has_hourly_upgrade)
            {
                SetValue(SettingKey.HourlyBackup, false.ToString());
            }

            Settings.SetValue(SettingKey.AutoVideoBackup, autoVideoBackup.ToString());
            Settings.SetValue(SettingKey.FileSizeLimit, calculatedMaxFileSize.ToString());
            Settings.SetValue(SettingKey.HasMaxFileSizeUpgrade, hasMaxFileSizeUpgrade.ToString());
            Settings.SetValue(SettingKey.FileSizeLimitUpgradeableTo, currentResponse.upload_size_limit.ToString());

            // If the file size has gone down on the server, we need to update
            // our local setting too, otherwise we'll generate errors
            // when we try to start a backup.
            if ((cachedSettings.BackupUserMaxFileSize * 1024 * 1024) > cachedSettings.FileSizeLimit )
            {
                Settings.SetValue(SettingKey.BackupUserMaxFileSize, (cachedSettings.FileSizeLimit / (1024 * 1024)).ToString());
            }
            
            if (triggerSettingsChanged)
            {
                TriggerSettingsChangedEvent();
            }

			// Skipped on the first run since startup. The flag is cleared only when the method
			// reaches its end, so a run that throws earlier keeps the next run silent too.
			if(!_skipUpsellEvents)
			{
				// We need to trigger upsell events in the GUI if the user has either
				// buyed an upgrade or has been upgraded with our Safe Promise.
				// We are only interested in the GUI calling these events (e.g. to prevent
				// the service from calling them).
				if (settingsConsumer == SettingsConsumer.APP && !isTrial)
				{
                    // Still use the local CachedSetting values to determine if the user has upgraded
                    // compared to the values the cache had when we started this method.
                    if (!currentHasMaxFileSizeUpgrade && Settings.cachedSettings.HasMaxFileSizeUpgrade)
                    {
                        if(MaxFileSizeUpgraded != null)
                        {
                            MaxFileSizeUpgraded.Invoke(null, new EventArgs());
                        }
                    }

                    // The same event is also raised by importExternalDriveLicences when a newly
                    // licenced drive appears.
                    if (!currentAllowAllExternalDrives && Settings.cachedSettings.AllowAllExternalDrives)
                    {
                        if(ExternalDriveLicencesUpdated != null)
                        {
                            ExternalDriveLicencesUpdated.Invoke(null, new EventArgs());
                        }
                    }

                    if (!currentAllowNetworkDrives && Settings.cachedSettings.AllowNetworkDrives)
                    {
                        if(NetworkBackupUpgraded != null)
                        {
                            NetworkBackupUpgraded.Invoke(null, new EventArgs());
                        }
                    }

                    if (!currentAutoVideoBackup && Settings.cachedSettings.AutoVideoBackup)
                    {
                        if(AutoVideoUpgraded != null)
                        {
                            AutoVideoUpgraded.Invoke(null, new EventArgs());
                        }
                    }

                    if (!currentHourlyBackup && Settings.cachedSettings.HourlyBackup)
                    {
                        if(HourlyBackupUpgraded != null)
                        {
                            HourlyBackupUpgraded.Invoke(null, new EventArgs());
                        }
                    }
				}
			}
			_skipUpsellEvents = false;
        }

        private static void importAccountDetails(bool triggerSettingsChanged, MPBClient client)
        {
            // Stores currency, discount eligibility, renewal discount eligibility and the resolved
            // partner id as text.
            AccountDetailsResponse response = client.getAccountDetails();

            Settings.SetValue(SettingKey.Currency, response.currency);
            Settings.SetValue(SettingKey.DiscountEligibility, response.discount.ToString());
            Settings.SetValue(SettingKey.RenewalDiscountEligibilty, response.renewal_dicount.ToString());
            Settings.SetValue(SettingKey.ResolvedPartnerId, response.resolved_partner_id.ToString());

            if (triggerSettingsChanged)
            {
                TriggerSettingsChangedEvent();
            }
        }

        /// <summary>
        /// Merges the server's drive list into the locally known drives, replaces the
        /// licenced-serial list, and reports newly licenced drives.
        /// </summary>
        private static void importExternalDriveLicences(MPBClient client)
        {
            bool licencedDriveAdded = false;
            List<string> currentLicencedDrives = getLicencedExternalDeviceSerialNumbers(); // cache current licences
            List<string> remoteKnownDrives = Settings.getRemoteKnownExternalDrives();
            List<string> externalDeveiceList = new List<string>(); // create new list of licences
            ExternalDriveListResponse response = client.getExternalDriveList();
            Settings.SetValue(SettingKey.MaxPenDriveSize, response.max_external.ToString());

            foreach(ExternalDriveListResponseItem drive in response.drives)
            {
                // Every drive the server returns is recorded as known, whether licenced or not, so
                // it is never sent back to the server as new.
                if (!remoteKnownDrives.Contains(drive.unique_id))
                {
                    remoteKnownDrives.Add(drive.unique_id);
                }

                // The stored licence list is rebuilt from the server's answer, so drives that lost
                // their licence drop out. Only additions set licencedDriveAdded.
                if (drive.licenced)
                {
                    externalDeveiceList.Add(drive.unique_id);
                    if (!currentLicencedDrives.Contains(drive.unique_id)) // any licences changed?
                        licencedDriveAdded = true;
                }
            }

            Settings.SetValue(SettingKey.ExternalLicences, JsonConvert.SerializeObject(externalDeveiceList)); // store cache of serials

            // Saved before sendExternalDriveListToServer runs below, because that method reads
            // this list to decide which attached drives still need reporting.
            Settings.SetValue(SettingKey.RemoteKnownDrives, JsonConvert.SerializeObject(remoteKnownDrives));

			// As with upsell events, the first run after startup does not raise the event, and the
			// flag is cleared whenever this point is reached.
			if (!_skipExternalUprageEvents)
			{
				if (settingsConsumer == SettingsConsumer.APP)
				{
					if (licencedDriveAdded)
					{
                        if(ExternalDriveLicencesUpdated != null)
                        {
                            ExternalDriveLicencesUpdated.Invoke(null, new EventArgs());
                        }
					}
				}
			}
			_skipExternalUprageEvents = false;

            try
            {
                // Runs synchronously on the import thread, not through the thread pool, so the
                // report follows the just-saved known-drive list.
                sendExternalDriveListToServer();
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.SETTINGS);
            }
        }

        /// <summary>
        /// Populates the cached settings from the database, so
        /// other threads can get at shared settings without
        /// hitting the DB which can be problematic with SQLite
        /// locking.
        /// </summary>
        public static void populateCacheFromDB()
        {
            try
            {
                CachedSettings newSettings = new CachedSettings();
                // Fills each public CachedSettings property whose name exactly matches a
                // SettingKey name (Enum.IsDefined is case-sensitive). Other properties keep their
                // constructed defaults.
                foreach (PropertyInfo p in newSettings.GetType().GetProperties())
                {
                    string propertyValue = null;
                    try
                    {
                        if (Enum.IsDefined(typeof(SettingKey), p.Name))
                        {
                            SettingKey propertyKey = (SettingKey)Enum.Parse(typeof(SettingKey), p.Name, true);

                            if (p.PropertyType.BaseType == typeof(System.Enum))
                            {
                                // Enum properties are parsed by name, ignoring case. A failed
                                // parse leaves that property at its default.
                                p.SetValue(newSettings, Enum.Parse(p.PropertyType, Settings.GetSetting(propertyKey).value, true), null);
                            }
                            else
                            {
                                propertyValue = Settings.GetSetting(propertyKey).value;
                                TypeConverter converter = TypeDescriptor.GetConverter(p.PropertyType);
                                // Other properties are converted with their TypeConverter. A value
                                // that cannot be converted is skipped and the default stays.
                                p.SetValue(newSettings, converter.ConvertFrom(propertyValue), null);
                            }
                        }
                    }
                    catch (FormatException ex)
                    {
                        // do nothing, the property is badly set
                    }
                    catch (Exception ex)
                    {
                        // do nothing, shouldn't happen but the application will still
                        // work with the default constructed value where one has not
                        // been set in the database
                    }
                }

                // The new object is fully built before it is assigned, so readers see either the
                // old cache or the complete new one.
                if (_cachedSettings != null)
                {
                    lock (_cachedSettings)
                    {
                        Settings._cachedSettings = newSettings;
                    }
                }
                else
                {
                    Settings._cachedSettings = newSettings;
                }
            }
            catch (Exception ex)
            {
                if (_cachedSettings == null)
                {
                    // Goes through the property setter, not the getter, so no reload is attempted.
                    // This guarantees a non-null cache of defaults after a failed first load.
                    cachedSettings = new CachedSettings();
                }

                Logger.logException(ex, Logger.LogFile.SETTINGS);
            }
        }

        /// <summary>
        /// Must be called after settings has been populated in order for the correct language to be displayed!
        /// </summary>
        public static void intiateLocale()
        {
            // Uses the stored locale when a custom one is chosen. Otherwise it uses the current
            // thread's culture tag, for example "en-GB".
            if (cachedSettings.UseCustomLocale)
            {
                GetText.L.setLanguage(cachedSettings.UserSelectedLocale);
            }
            else
            {
                GetText.L.setLanguage(System.Threading.Thread.CurrentThread.CurrentCulture.IetfLanguageTag);
            }
        }
        
        public static DateTime getLastestCachedBackupTime()
		{
			// Compares cached times and returns the later of the scheduled and the manual backup.
			// On a tie, LastBackupTime is returned.
			if (cachedSettings.LastBackupTime < cachedSettings.LastManualBackupTime)
			{
				return cachedSettings.LastManualBackupTime;
			}
			else
			{
				return cachedSettings.LastBackupTime;
			}
		}

        public static DateTime getLatestBackupTime()
        {
            // Unlike getLastestCachedBackupTime, this reads the timestamps from the database and
            // then converts the larger one.
            int latestBackupTime = getLatestBackupTimestamp();
            return StackCommon.Timestamp(latestBackupTime);
        }

        public static int getLatestBackupTimestamp()
        {
            int lastManualTimestamp = 0;
            int lastBackupTimestamp = 0;
            // A missing or unparsable value counts as 0. For example, manual "1200" and scheduled
            // "abc" give 1200, and manual "1200" and scheduled "1500" give 1500.
            int.TryParse(Settings.GetSetting(SettingKey.LastManualBackupTimeTimestamp).value, out lastManualTimestamp);
            int.TryParse(Settings.GetSetting(SettingKey.LastBackupTimeTimestamp).value, out lastBackupTimestamp);
            return Math.Max(lastManualTimestamp, lastBackupTimestamp);
        }
    }
}
