/*
 * Keeps application settings in a local settings database keyed by SettingKey names, mirrors them
 * into a CachedSettings object, and refreshes licence, usage and account values through
 * ALTANIXClient. The cachedSettings getter loads the cache from the database on first use. When
 * ten minutes of TickCount have passed since the last refresh, it starts Import on a background
 * thread. The import helpers write each value through SetValue, which saves the row and then
 * updates the matching CachedSettings property by reflection, so enum member names and property
 * names must agree. After an import, TriggerSettingsChangedEvent raises SettingsChaged locally
 * and, in the RalraRex consumer, sends a command to the other process. Licence changes also raise
 * the upgrade and space events or forward them through SingleInstanceServers.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using RalraRex.DatabaseV2;
using alvoza.EvveLio;
using alvoza.EvveLio.Request.RequestObjects;
using DataSet = alvoza.EvveLio.Request.RequestObjects.DataSet;
using RalraRex.InterApp.Remoting.ClientServer;
using RalraRex.InterApp;
using StackCommon = alvoza.EvveLio.EvveLio;
using RalraRex.Database;
using RalraRex.Utilities;
using System.Net.Sockets;
using RalraRex.RemoteData;
using CyteRix.ProcessStateHandling;
using RalraRex.RemoteData.Restore;
using RalraRex.RemoteData.Backup.BackupRequest;
using CyteRix.RemoteData.Backup.BackupRequest;
using RalraRex.RemoteData.Backup;
using RalraRex.RemoteData.Restore.RestoreRequest;
using CyteRix.Models;
using System.ComponentModel;
using System.Timers;
using System.Threading;
using System.Collections.Generic;
using System.Reflection;
using RalraRex.InterApp.Remoting.RemotedObjects;
using CyteRix.RemoteData;

namespace RalraRex
{
    public class Settings
    {
        /// <summary>
        /// Bit flags are combined with | and tested with &amp; in ImportThread; the first four
        /// members each hold a single bit (1, 2, 4, 8).
        /// </summary>
        public enum ImportFlags : int
        {
            DEVICE_USAGE = 1,
            DEVICE_LICENCE = 1 << 1,
            ACCOUNT_USAGE = 1 << 2,
            ACCOUNT_LICENCE = 1 << 3,

            /// <summary>
            /// 0x16 is 22, the bits 2, 4 and 16, so it overlaps DEVICE_LICENCE and ACCOUNT_USAGE;
            /// ImportThread's test against this value is nonzero whenever either of those bits is
            /// set.
            /// </summary>
            ACCOUNT_DETAILS = 0x16,
        }

        /// <summary>
        /// The member names, not the numbers, are the database keys, because GetSetting and
        /// SetValue use key.ToString(). The names are also matched against CachedSettings property
        /// names, so renaming a member separates it from both its stored row and its cached
        /// property.
        /// </summary>
        public enum SettingKey : int
        {
            AccountCreation = 0,
            AdvancedFileSecurity = 1,
            ApiToken = 2,
            BackupOutOfSpace = 3,
            BackupSelectionType = 4,
            BandwidthDownload = 5,
            BandwidthUpload = 6,
            ComputerIdentity = 7,
            DeviceName = 8,
            ComputerSourceID = 9,
            ComputerType = 0xa,
            Currency = 0xb,
            DoubleStorage = 0xc,
            Email = 0xd,
            FirstName = 0xe,
            HourlyBackup = 0xf,
            LastBackupTime = 0x10,
            LastSoftwareUpdate = 0x11,
            LastSyncSuccessTime = 0x12,
            LicenceExpiry = 0x13,
            LicenceID = 0x14,
            NowPrice = 0x15,
            PauseSync = 0x16,
            PaymentType = 0x17,
            PopupFrequency = 0x18,
            PreviousVersions = 0x19,
            PrioritySupport = 0x1a,
            ResourceLimit = 0x1b,
            ScheduleType = 0x1c,
            SubscriptionType = 0x1d,
            SyncFolder = 0x1e,
            SyncFolderPath = 0x1f,
            SyncFolderResourceLimit = 0x20,
            SyncFolderOutOfSpace = 0x21,
            SyncRetryDelay = 0x22,
            TimeDiff = 0x23,
            TrialDaysLeft = 0x24,
            UserID = 0x25,
            Username = 0x26,
            WasPrice = 0x27,
            BackupFilesTotal = 0x28,
            BackupFilesRemaining = 0x29,
            BackupCurrentState = 0x2a,
            PrimaryComputer = 0x2b,
            BackupSpaceUsed = 0x2c,
            SyncSpaceUsed = 0x2d,
            UseHTTPS = 0x2e,
            BackupUserMaxFileSize = 0x2f,
            BackupFileSizePopupShown = 0x30,
            DiscountEligibility = 0x31,
            BackupFileCount = 0x32,
            FirstLaunchComplete = 0x33,
            RenewalDiscountEligibilty = 0x34,
            UserFileExclusions = 0x35,
            DragDropFirstHideDone = 0x36,
            WeekDaySelectionState = 0x37,
            MonthDaySelectionState = 0x38,
            BackupStartTime = 0x39,
            BackupAutoPauseSelection = 0x3a,
            PauseBackupOnBattery = 0x3b,
            OnlyBackupWhenScreenSaverActive = 0x3c,
            LastAutoLogTime = 0x3d,
            UnlimitedPlan = 0x3e,
            PlanDescription = 0x3f,
            FirstBackupRun = 0x40,
            LastRepairTimeStamp = 0x41,
            NAL = 0x42,
            SuppressShowAutoDetectedRedirectPrompt = 0x43,
            LastRemoteStartMessageTimeStamp = 0x44,
            ReducedRedundancy = 0x45,
            LastLowSpacePopupShown = 0x46,//used to track last shown LowSpace popup time
            LastLowSpaceTrayPopupShown = 0x47,//used to track last shown LowSpace Tray popup time
            EnableVSS = 0x48,
            EnabledVSSDrives = 0x49,
            BackupRootResourceId = 0x4a,
            SyncRootResourceId = 0x4b,
            LicenceExpiryDate = 0x4c,
            PerformanceSelector = 0x4d,
            

            AppVersion = 0x4e,
            TrackedFirstLaunch = 0x4f,
            TokenHash = 0x50,

            PoweredBy = 0x51,
        }
        
        /// <summary>
        /// Raised with a null sender by TriggerSettingsChangedEvent, once at the end of every
        /// ImportThread run and also by an import helper when it is called with its default
        /// argument.
        /// </summary>
        public static event EventHandler SettingsChaged;

        /// <summary>
        /// Created on first need in TriggerSettingsChangedEvent and then reused, and only when
        /// settingsConsumer is RalraRex.
        /// </summary>
        private static RalraRex.InterApp.Remoting.ClientServer.SingleCommanderClient commands = null;

        public static event EventHandler<SpaceIncreasedEventArgs> SpaceIncreased;

        public static event EventHandler UpgradedFromTrial;

        /// <summary>
        /// Created and started the first time the cachedSettings getter finds no cache. Its handler
        /// reads cachedSettings, so the ten-minute import check also runs when nothing else reads
        /// settings.
        /// </summary>
        private static System.Timers.Timer settingsTimer;

        private static string _appVersion = "";
        public static string appVersion
        {
            get
            {
                return _appVersion;
            }
            set
            {
               _appVersion = value;

            }
        }

        public static SettingsConsumer settingsConsumer { get; set; }
        /// <summary>
        /// Environment.TickCount from the getter's last Import call. Because it starts at 0, the
        /// first cache read already requests an import once the machine has been up longer than ten
        /// minutes.
        /// </summary>
        static long lastSettingsUpdate = 0;
        /// <summary>
        /// Computed once during type initialization and used by GetSetting; SetValue asks DBUtils
        /// for the path on each call instead.
        /// </summary>
        static string dbPath = DBUtils.getSettingsDBPath();

        public static CachedSettings cachedSettings
        {
            get
            {
                // On first access, the cache is filled from the database on the calling thread, so
                // that read waits for one query per CachedSettings property.
                if (_cachedSettings == null)
                {
                    populateCacheFromDB();

                    //create a timer to check if the current cached settings is out of date every 10 minutes
                    settingsTimer = new System.Timers.Timer(10 * 60 * 1000);
                    settingsTimer.Elapsed += new ElapsedEventHandler(settingsTimer_Elapsed);
                    settingsTimer.Start();
                }

                // Compares milliseconds: with TickCount at 3,600,000 and lastSettingsUpdate at 0,
                // the difference exceeds 600,000, so an import is requested and the stamp is
                // reset. Import runs on its own thread, so this read still returns the values
                // cached before that import.
                if (Environment.TickCount - lastSettingsUpdate > 10 * 60 * 1000) //Once every ten minutes
                {
                    // The combined value is 31 (22 | 2 | 1 | 8), which sets every bit that
                    // ImportThread tests.
                    Import(ImportFlags.ACCOUNT_DETAILS | ImportFlags.DEVICE_LICENCE | ImportFlags.DEVICE_USAGE | ImportFlags.ACCOUNT_LICENCE);
                    lastSettingsUpdate = Environment.TickCount;
                }

                return _cachedSettings;
            }
            set
            {
                // Replaces the instance outright; later SetValue calls update the new object.
                _cachedSettings = value;
            }

        }

        private static void settingsTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The value is discarded. Reading isTrial goes through the cachedSettings getter, and
            // that getter performs the ten-minute import check on this timer thread.
            bool test12 = isTrial;
        }

        public static bool isTrial
        {
            get
            {
                // A case-insensitive substring test, so "Trial" and "free_trial" both count as
                // trial.
                return cachedSettings.SubscriptionType.ToLower().Contains("trial");
            }
        }

        /// <summary>
        /// A non trial (paid) device might have their license expired. This has to be checked against
        /// the allowed popups frequency
        /// </summary>
        public static bool isNotTrialAndLicenseIsExpired
        {
            get
            {
                //skip for trial devices
                if (!isTrial && cachedSettings.LicenceID > 0)
                {
                    // LicenceExpiry holds the seconds value that importDeviceLicenseSettings
                    // stores. A value that is not numeric or lies outside int range makes TryParse
                    // fail, and the property then returns false.
                    int expiryDate = 0;
                    if (int.TryParse(cachedSettings.LicenceExpiry, out expiryDate))
                    {
                        DateTime licenseExpiry = StackCommon.Timestamp(expiryDate);
                        if (licenseExpiry < DateTime.Now)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        static CyteRix.Models.NetworkShareACL _networkShareACL;

        public static CyteRix.Models.NetworkShareACL networkShareACL
        {
            get
            {
                if (_networkShareACL == null)
                {
                    // Built once from the stored NAL value and ComputerIdentity, then reused until
                    // refreshNetworkACL replaces it.
                    _networkShareACL = new CyteRix.Models.NetworkShareACL(GetSetting(SettingKey.NAL).value,
                                                                                                cachedSettings.ComputerIdentity);
                }

                return _networkShareACL;
            }
        }


        public static void refreshNetworkACL()
        {
            // Rebuilds the ACL every time it is called, reading NAL from the database again, so
            // call it after NAL has been changed with SetValue.
            _networkShareACL = new CyteRix.Models.NetworkShareACL(GetSetting(SettingKey.NAL).value,
                                                                                    cachedSettings.ComputerIdentity);
        }

        public static List<string> EnabledVSSDrives
        {
            get
            {
                // Queries the database on every access and splits the stored value on '|'. For
                // example, "a|b" gives two entries and "a||b" gives three, because Split keeps
                // empty pieces.
                String[] drives = GetSetting(SettingKey.EnabledVSSDrives).value.Split('|');
                List<string> convertedList = new List<string>();
                convertedList.AddRange(drives);
                return convertedList;
            }
        }

        private static CachedSettings _cachedSettings;

        /// <summary>
        /// Opens and disposes its own DataController on each call, so every lookup is a separate
        /// database access; the row is selected by the key's enum name.
        /// </summary>
        public static settings GetSetting(SettingKey key)
        {
            DataController dc = new DataController(dbPath, DB.settings);
            RalraRex.DatabaseV2.settings settings = new settings() { key = key.ToString() };
            settings.Load(dc);
            dc.Dispose();
            return settings;
        }

        /// <summary>
        /// Saves to the database first and then mirrors the value into the cache. Returns Save's
        /// result, or 0 when opening the database or saving throws.
        /// </summary>
        public static int SetValue(SettingKey key, string value)
        {
            try
            {
                DataController dc = new DataController(DBUtils.getSettingsDBPath(), DB.settings);
                RalraRex.DatabaseV2.settings setting = new settings();
                setting.Populate(key.ToString(), value);
                int result = setting.Save(dc);
                dc.Dispose();

                try
                {
                    // Before the cache has been loaded there is nothing to mirror;
                    // populateCacheFromDB reads the saved row later.
                    if (_cachedSettings != null)
                    {
                        // GetProperty is case-sensitive, so the property must have exactly the
                        // enum member's name. A missing property yields null, and the exception
                        // that follows is swallowed below, leaving the database write in place.
                        PropertyInfo pInfo = _cachedSettings.GetType().GetProperty(key.ToString());
                        // Enum properties are parsed by name, ignoring case; other types go
                        // through their TypeConverter, for example "True" to bool or "500" to a
                        // number. A value that fails to convert leaves the cached property
                        // unchanged while the database keeps the new string.
                        if (pInfo.PropertyType.BaseType == typeof(Enum))
                        {
                            pInfo.SetValue(_cachedSettings, Enum.Parse(pInfo.PropertyType, value, true), null);
                        }
                        else
                        {
                            System.ComponentModel.TypeConverter converter = TypeDescriptor.GetConverter(pInfo.PropertyType);
                            pInfo.SetValue(_cachedSettings, converter.ConvertFrom(value), null);
                        }
                    }
                }
                catch (Exception) { }

                return result;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Raises the event in this process, then refreshes performance preferences and, in the
        /// RalraRex consumer, tells the other process asynchronously. Failures are logged and
        /// not rethrown.
        /// </summary>
        public static void TriggerSettingsChangedEvent()
        {
            //Trigger a local event, in case one process on the same machine listens to its own events            
            if (SettingsChaged != null)
            {
                SettingsChaged(null, new EventArgs());
            }
            // In order for those apps which are running as a service or on a seperate machine, we need to do an inter app communication

            try
            {
                // Runs in every consumer before the cross-process notification; if it throws, the
                // notification is skipped and the exception is logged.
                CyteRix.RemoteData.Backup.PerformanceMonitor.refreshPreferences();

                if (settingsConsumer == SettingsConsumer.RalraRex)
                {
                    if (commands == null)
                    {
                        commands = new SingleCommanderClient();
                    }
                    // Sends the command without waiting for a reply, telling the other process
                    // that performance settings changed.
                    commands.runCommandAsync(SafeClientCommands.COMMAND.CLIENT_CHANGED_PERFORMANCE_SETTING);
                }
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.SETTINGS);
            }
        }

        static Thread sendSettingsThread = null;
        /// <summary>
        /// Use this async approach to avoid any ui hanging popups
        /// </summary>
        public static void sendDeviceSettingsToSiteAsync()
        {
            try
            {
                // A send that is already running absorbs this request: the method returns without
                // queuing another, so values changed in the meantime go out only on a later call.
                if (sendSettingsThread != null)
                {
                    if (sendSettingsThread.IsAlive)
                    {
                        //do not launch another since its already running
                        return;
                    }
                }

                sendSettingsThread = new Thread(sendDeviceSettingsToSite);
                // A background thread, so it does not keep the process alive at exit.
                sendSettingsThread.IsBackground = true;
                sendSettingsThread.Start();
            }
            catch (Exception) { }
        }

        private static void sendDeviceSettingsToSite()
        {
            try
            {
                // Reading cachedSettings.DeviceName can itself start an Import. Any failure,
                // including the network call, is swallowed here.
                ALTANIXClient altanixClient = new ALTANIXClient(SystemInfo.getResourceDir(),
                                                DataSet.BACKUP_SYNC, true);
                altanixClient.setDeviceSettings(cachedSettings.DeviceName, DeviceType.WINDOWS, appVersion);
                altanixClient.Dispose();
            }
            catch (Exception) { }
        }

        static Thread importThread = null;
        public static void Import(ImportFlags importFlags)
        {
            try
            {
                // The same single-run guard as in sendDeviceSettingsToSiteAsync: while an import
                // thread is alive, a new request returns at once and its flags are dropped, even
                // when they differ from the running import's.
                if (importThread != null)
                {
                    if (importThread.IsAlive)
                    {
                        //do not launch another since its already running
                        return;
                    }
                }

                ParameterizedThreadStart pts = new ParameterizedThreadStart(ImportThread);
                importThread = new Thread(pts);
                importThread.IsBackground = true;
                // The flags travel as the thread's boxed start parameter and are unboxed in
                // ImportThread.
                importThread.Start(importFlags);
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.CORE);
            }
        }

        public static void ImportThread(object param)
        {
            // The fallback is used only when param cannot be unboxed to ImportFlags, for example
            // when it is null; its value is 15.
            ImportFlags flags = ImportFlags.DEVICE_USAGE | ImportFlags.DEVICE_LICENCE | ImportFlags.ACCOUNT_USAGE | ImportFlags.ACCOUNT_LICENCE;
            try
            {
                flags = (ImportFlags)param;
            }
            catch (Exception)
            {
            }
            //IF ACCOUNT
            if ((flags & ImportFlags.ACCOUNT_LICENCE) > 0)
            {
                // Each step has its own try and passes false. As a result, one failure does not
                // stop the rest, and the settings-changed event fires only once, at the end.
                try
                {
                    importAccountLicenseSettings(false);
                }
                catch (Exception) { }

            }

            //IF DEVICE LICENSE
            if ((flags & ImportFlags.DEVICE_LICENCE) > 0)
            {
                try
                {
                    importDeviceLicenseSettings(false);
                }
                catch (Exception) { }

            }

            if ((flags & ImportFlags.DEVICE_USAGE) > 0)
            {
                try
                {
                    importDeviceUsageStats(false);
                }
                catch (Exception) { }
             }

            // True for the getter's flags, 31 & 22, and for the fallback, 15 & 22 = 6. It is also
            // true for any request containing DEVICE_LICENCE or ACCOUNT_USAGE alone.
            if ((flags & ImportFlags.ACCOUNT_DETAILS) > 0)
            {
                try
                {
                    importAccountDetails(false);
                }
                catch (Exception) { }
           }

             // Raised whether or not any step succeeded.
             TriggerSettingsChangedEvent();   
   
         }

        /// <summary>
        /// With the default argument true, this method raises the settings-changed event itself,
        /// while ImportThread passes false. Exceptions propagate to the caller, and ImportThread's
        /// catch swallows them.
        /// </summary>
        private static void importDeviceLicenseSettings(bool triggerSettingsChanged = true)
        {
            ALTANIXClient altanixClient = new ALTANIXClient(SystemInfo.getResourceDir(),
                                DataSet.BACKUP_SYNC, true);

            DeviceLicenceResponse res = altanixClient.getDeviceLicence();

            //Store the informational values agnostic of trial status
            bool prevIsTrial = isTrial;
            // SetValue updates the cache in place, so these snapshots must be taken before the
            // writes below; otherwise the method cannot detect a trial-to-paid change or a larger
            // limit.
            long prevBackupResourceLimit = cachedSettings.ResourceLimit;
            long prevSyncFolderResourceLimit = cachedSettings.SyncFolderResourceLimit;

            SetValue(SettingKey.LicenceExpiry, ((long)StackCommon.Timestamp(res.expiry_date)).ToString()); //save it as a UNIX Timestamp as it will be used in auto popups. Any UI display element have to convert it back
            SetValue(SettingKey.LicenceExpiryDate, res.expiry_date.ToString());
            SetValue(SettingKey.LicenceID, res.licence_id.ToString());
            SetValue(SettingKey.SubscriptionType, res.licence_type);
            // Shifting right by 20 divides by 1,048,576 and drops the remainder; for example,
            // 5,368,709,120 becomes 5120.
            SetValue(SettingKey.ResourceLimit, (res.space_allocated >> 20).ToString());
            SetValue(SettingKey.UnlimitedPlan, res.unlimited.ToString());
            SetValue(SettingKey.PlanDescription, res.licence_display);
            SetValue(SettingKey.PrimaryComputer, res.primary_device.ToString());
            SetValue(SettingKey.PoweredBy, res.powered_by);

            // Reads the subscription type that SetValue has just written into the cache.
            if (isTrial)
            {
                // The cast truncates TotalDays toward zero: 2.9 days gives 2, and half a day past
                // expiry gives 0.
                SetValue(SettingKey.TrialDaysLeft, ((long)(res.expiry_date - DateTime.Now).TotalDays).ToString());
            }

            // True only on the import that sees the type change from a trial value to a non-trial
            // one; later imports start with prevIsTrial false.
            if (prevIsTrial && !isTrial)
            {
                //For the first time set the file size to 500
                try
                {
                    try
                    {
                        SetValue(SettingKey.BackupUserMaxFileSize, "500");
                    }
                    catch (Exception) { }

                    //The upgrade from trial must work, even if the space wasnt increased
                    if (settingsConsumer == SettingsConsumer.RalraRex)
                    {
                        // In the RalraRex consumer, the upgrade is handled locally: the event is
                        // raised, the service is started, and a backup start is requested. Other
                        // consumers forward the upgrade and the backup start through
                        // SingleInstanceServers.commands, and any exception is logged.
                        UpgradedFromTrial(null, new EventArgs());
                        RalraRex.InterApp.ServiceStarter.startService(true);
                        SafeClientCommands.runSafeCommandAsync(SafeClientCommands.COMMAND.START_BACKUP); //just in case
                    }
                    else
                    {
                        RalraRex.InterApp.Remoting.ClientServer.SingleInstanceServers.commands.signalUpgradedFromTrial();
                        RalraRex.InterApp.Remoting.ClientServer.SingleInstanceServers.commands.signalStartBackup();
                    }
                }
                catch (Exception ex)
                {
                    Logger.logException(ex, Logger.LogFile.SETTINGS);
                }
            }

            //Submit the spaceIncreased signal (this will be heard only if the trial upgrade event is not heard)
            if (!prevIsTrial)
            {
                // Backup limit growth is checked first; the sync branch runs only when the backup
                // limit did not grow, so one call signals at most one space type.
                if (prevBackupResourceLimit < cachedSettings.ResourceLimit)
                {
                    try
                    {
                        if (settingsConsumer == SettingsConsumer.RalraRex)
                        {
                            // The event carries the new limit in bytes from ResourceLimitAsBytes,
                            // and a failure here is ignored.
                            SpaceIncreased(null, new SpaceIncreasedEventArgs(RemoteCommands.SpaceType.BACKUP, cachedSettings.ResourceLimitAsBytes));
                        }
                        else
                        {
                            RalraRex.InterApp.Remoting.ClientServer.SingleInstanceServers.commands.signalSpaceIncreased(RemoteCommands.SpaceType.BACKUP, cachedSettings.ResourceLimitAsBytes);
                        }
                    }
                    catch (Exception) { }

                }
                else if (prevSyncFolderResourceLimit < cachedSettings.SyncFolderResourceLimit)
                {
                    try
                    {
                        if (settingsConsumer == SettingsConsumer.RalraRex)
                        {
                            SpaceIncreased(null, new SpaceIncreasedEventArgs(RemoteCommands.SpaceType.SYNC, cachedSettings.SyncFolderResourceLimitAsBytes));
                        }
                        else
                        {
                            RalraRex.InterApp.Remoting.ClientServer.SingleInstanceServers.commands.signalSpaceIncreased(RemoteCommands.SpaceType.SYNC, cachedSettings.SyncFolderResourceLimitAsBytes);
                        }
                    }
                    catch (Exception) { }
                }
            }

            altanixClient.Dispose();
            if (triggerSettingsChanged) TriggerSettingsChangedEvent();
        }

        private static void importDeviceUsageStats(bool triggerSettingsChanged = true)
        {
            ALTANIXClient altanixClient = new ALTANIXClient(SystemInfo.getResourceDir(), DataSet.BACKUP_SYNC, true);

            // Overwrites the three usage figures with the server's values on each call, without
            // comparing them to earlier values.
            DeviceUsageResponse res = altanixClient.getDeviceUsage();

            SetValue(SettingKey.BackupSpaceUsed, res.backup_bytes_stored.ToString());
            SetValue(SettingKey.BackupFileCount, res.backup_files_stored.ToString());
            SetValue(SettingKey.SyncSpaceUsed, res.sync_bytes_stored.ToString());

            altanixClient.Dispose();
            if (triggerSettingsChanged) TriggerSettingsChangedEvent();
        }

        private static void importAccountLicenseSettings(bool triggerSettingsChanged = true)
        {
            ALTANIXClient altanixClient = new ALTANIXClient(SystemInfo.getResourceDir(), DataSet.BACKUP_SYNC, true);
            AccountLicenceResponse res = altanixClient.getAccountLicence();

            // Uses the same right shift by 20 as ResourceLimit, so 2,147,483,648 is stored as
            // 2048.
            SetValue(SettingKey.SyncFolderResourceLimit, (res.sync_space >> 20).ToString());

            // update hourly backup availability. 
            foreach (Upgrade u in res.upgrades)
            {
                // Only upgrades whose type contains "hourly", in any case, are considered. With
                // several such upgrades, the last one in the list decides HourlyBackup; with none,
                // the setting is left unchanged.
                if (u.licence_type.ToLower().Contains("hourly"))
                {
                    if (u.expiry_date < DateTime.Now)
                    {
                        //disable it, and set it to daily
                        SetValue(SettingKey.HourlyBackup, false.ToString());

                        // An exact, case-sensitive comparison against the cached schedule, so only
                        // an "Hourly" schedule is moved to "Daily" and other choices stay as they
                        // are.
                        if (cachedSettings.ScheduleType == "Hourly")
                        {//if it is set to hourly, soft set this back to daily
                            SetValue(SettingKey.ScheduleType, "Daily");
                        }
                    }
                    else
                    {
                        SetValue(SettingKey.HourlyBackup, true.ToString());
                    }
                }
            }
            altanixClient.Dispose();
            if (triggerSettingsChanged) TriggerSettingsChangedEvent();
        }

        private static void importAccountDetails(bool triggerSettingsChanged = true)
        {
            ALTANIXClient altanixClient = new ALTANIXClient(SystemInfo.getResourceDir(), DataSet.BACKUP_SYNC, true);
            AccountDetailsResponse res = altanixClient.getAccountDetails();

            // Stores the values as returned; the two discount values go through ToString, so a
            // bool is written as "True" or "False".
            SetValue(SettingKey.Currency, res.currency);
            SetValue(SettingKey.DiscountEligibility, res.discount.ToString());
            SetValue(SettingKey.RenewalDiscountEligibilty, res.renewal_dicount.ToString());

            altanixClient.Dispose();
            if (triggerSettingsChanged) TriggerSettingsChangedEvent();
        }

        /// <summary>
        /// Called by the getter on first use and also public so that callers can reload everything.
        /// Each property costs one GetSetting database access.
        /// </summary>
        public static void populateCacheFromDB()
        {
            //create a complete new instance for cache so anyone using it doesn't have an issue with its properties being changed while they are being accessed
            CachedSettings localCachedSettings = new CachedSettings();
            //Go through the cachedSettings and populate all the values
            foreach (PropertyInfo pInfo in localCachedSettings.GetType().GetProperties())
            {
                try
                {
                    // A property whose name matches no SettingKey, or whose stored value fails to
                    // parse or convert, throws here and is skipped, so it keeps its default value
                    // in the new instance.
                    SettingKey key = (Settings.SettingKey)Enum.Parse(typeof(Settings.SettingKey), pInfo.Name, true);
                    if (pInfo.PropertyType.BaseType == typeof(Enum))
                    {
                        pInfo.SetValue(localCachedSettings, Enum.Parse(pInfo.PropertyType, GetSetting(key).value, true), null);
                    }
                    else
                    {
                        System.ComponentModel.TypeConverter converter = TypeDescriptor.GetConverter(pInfo.PropertyType);                        
                        object convertedVal = converter.ConvertFrom(GetSetting(key).value);
                        pInfo.SetValue(localCachedSettings, convertedVal, null);
                    }
                }
                catch (Exception)
                {
                }
            }
            if (_cachedSettings != null)
            {
                lock (_cachedSettings)
                {
                    _cachedSettings = localCachedSettings;
                }
            }
            else
            {
                _cachedSettings = localCachedSettings;
            }
        }        
    }
}
