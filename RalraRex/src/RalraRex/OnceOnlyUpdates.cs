using System;
using System.Collections.Generic;
using System.IO;
using RalraRex.Utilities;
using CyteRix.GlobalSettings;

namespace RalraRex
{
    /// <summary>
    /// Startup migrations. Each step checks and sets its own done flag, so running this again on
    /// every start changes nothing once a step has completed.
    /// </summary>
    public static class OnceOnlyUpdates
    {
        public static void runOnceOnlyUpdates()
        {
            // A file named disable.onetime in the application folder skips all three steps.
            if (!File.Exists(Path.Combine(SystemInfo.getAppPath(), "disable.onetime")))
            {
                switchToHTTP();
                // Runs before the UTC migration, so a newly drawn start time is still local and
                // gets converted along with the other values.
                randomizeBackupStartTime();
                updateDbFromDatetimeToTimestamp();
            }
        }

        /// <summary>
        /// Turns HTTPS off once. The DefaultHTTP flag is set straight after, so a later user choice
        /// of HTTPS is never overwritten.
        /// </summary>
        private static void switchToHTTP()
        {
            // The match is case-insensitive and by substring, so "True" counts as already done.
            if(!KVStore.GetValue(KVStore.KVKey.DefaultHTTP).Value.ToLower().Contains("true"))
            {
                Settings.SetValue(Settings.SettingKey.UseHTTPS, false.ToString());
                KVStore.SetValue(KVStore.KVKey.DefaultHTTP, true.ToString());
            }
        }

        /// <summary>
        /// Only a start time still at 20:00 is replaced. An unparsable value is treated as 20:00
        /// and replaced too.
        /// </summary>
        private static void randomizeBackupStartTime()
        {
            if (Settings.GetSetting(Settings.SettingKey.BackupStartTimeRandomized).value.ToLower().Contains("true"))//already done, skip
                return;

            TimeSpan backupStart;
            if (!TimeSpan.TryParse(Settings.GetSetting(Settings.SettingKey.BackupStartTime).value, out backupStart))
                backupStart = new TimeSpan(20, 0, 0);
            // An exact match is needed: 20:00:30 or 20:15 is kept as the user's own time.
            if (backupStart.CompareTo(new TimeSpan(20, 0, 0)) == 0)
            {
                TimeSpan newStartTime = getRandomStartTime();
                Settings.SetValue(Settings.SettingKey.BackupStartTime, newStartTime.ToString());
            }

            // The flag is set even when the time was kept, so a later user choice of 20:00 is not
            // randomized again.
            Settings.SetValue(Settings.SettingKey.BackupStartTimeRandomized, true.ToString());
        }

        /// <summary>
        /// Quarter-hour slots, 96 in all. Next(0, 24) = 13 and Next(0, 4) = 2 give 13:30:00.
        /// </summary>
        private static TimeSpan getRandomStartTime()
        {
            Random rand = new Random();
            return new TimeSpan(rand.Next(0, 24), rand.Next(0, 4) * 15, 0);
        }

        /// <summary>
        /// Date-time settings are rewritten as numeric timestamps under the key plus "Timestamp".
        /// Time-of-day settings are converted to UTC under their own key. Runs once, guarded by
        /// MigratedToUtc.
        /// </summary>
        private static void updateDbFromDatetimeToTimestamp()
        {
            bool isComplete;
            // A missing or unparsable flag reads as false, so the migration runs.
            bool.TryParse(KVStore.GetValue(KVStore.KVKey.MigratedToUtc).Value, out isComplete);
            if (isComplete)
            {
                return;
            }

            DataController dc = DatabaseV2.StandardQueries.getControllerFromType(DatabaseV2.DB.RalraRex);
            List<string> toUpdate = new List<string>() {
                "AccountCreation",
                "LicenceExpiryDate",
                "LastBackupTime",
                "LastManualBackupTime",
                "LastLowSpacePopupShown",
                "LastLowSpaceTrayPopupShown",
                "LastInvitationPopup",
                "LastSoftwareUpdate",
                "BackupStartTime",
                "BackupAutoPauseSelection"
            };
            string query = "SELECT Key, value FROM settings WHERE Key in('" + string.Join("', '", toUpdate) + "')";
            DatabaseV2.CollectionQueries.GetQueryResult(query, DatabaseV2.DB.RalraRex, typeof(DatabaseV2.settings)).ConvertAll(o =>
                {
                    DateTime timeStampValue = DateTime.MinValue;
                    TimeSpan timeSpanValue = TimeSpan.Zero;
                    DatabaseV2.settings settingObj = o as DatabaseV2.settings;
                    string updatedKeyName = string.Empty;
                    string oldValue = string.Empty;
                    ParsedAs typed = ParsedAs.DEFUALT;
                    try
                    {
                        updatedKeyName = settingObj.key + "Timestamp";
                        oldValue = settingObj.value;
                        // The value has the form "start|end|flag". Every field but the last is
                        // converted, and the key is kept.
                        if (settingObj.key.Equals("BackupAutoPauseSelection", StringComparison.InvariantCultureIgnoreCase))
                        {
                            string[] split = settingObj.value.Split('|');
                            for (int i = 0; i < split.Length - 1; i++)
                            {
                                if (TimeSpan.TryParse(split[i].Trim(), out timeSpanValue))
                                {
                                    split[i] = StackCommon.localTimeToUTC(timeSpanValue).ToString();
                                }
                            }
                            settingObj.value = string.Format("{0}|{1}|{2}", split[0], split[1], split[2]);
                            updatedKeyName = settingObj.key;
                            typed = ParsedAs.SPECIAL_CASE;
                        }
                        else if (settingObj.key.Equals("BackupStartTime", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // On a failed parse timeSpanValue stays zero, so local midnight is
                            // converted.
                            TimeSpan.TryParse(settingObj.value, out timeSpanValue);
                            settingObj.value = StackCommon.localTimeToUTC(timeSpanValue).ToString();
                            updatedKeyName = settingObj.key;
                            typed = ParsedAs.SPECIAL_CASE;
                        }
                        else if (DateTime.TryParse(settingObj.value, out timeStampValue))
                        {
                            settingObj.value = StackCommon.Timestamp(timeStampValue).ToString();
                            typed = ParsedAs.DATETIME;
                        }
                        else if (TimeSpan.TryParse(settingObj.value, out timeSpanValue))
                        {
                            settingObj.value = StackCommon.localTimeToUTC(timeSpanValue).ToString();
                            typed = ParsedAs.TIMESPAN;
                        }
                        else
                        {
                            // A value that parses as neither is stored as "0".
                            settingObj.value = "0";
                            typed = ParsedAs.DEFUALT;
                        }

                        string logMessage = string.Format("{4}  {0} => {1}  {2} => {3}",
                            settingObj.key,
                            updatedKeyName,
                            oldValue,
                            settingObj.value,
                            typed);
                        Logger.logMessage(logMessage, Logger.LogFile.UTC_MIGRATION);

                        // Removing the key marks it as found, so it is not created again below.
                        // This happens before Save, so a failed Save still counts as found. An
                        // exception thrown earlier leaves the key listed, and it then gets a
                        // default row.
                        toUpdate.Remove(toUpdate.Find(p => p.Equals(settingObj.key, StringComparison.InvariantCultureIgnoreCase)));
                        settingObj.key = updatedKeyName;
                        settingObj.Save(dc);
                    }
                    catch(Exception e)
                    {
                        Logger.logException(e, Logger.LogFile.UTC_MIGRATION);
                    }
                    // ConvertAll is used only for its per-row effects; its result is discarded.
                    return settingObj;
                });

            //Catching settings that don't exist in the settings database
            toUpdate.ForEach(i =>
                {
                    try
                    {
                        DatabaseV2.settings missingSettingObj = new DatabaseV2.settings();

                        // A missing start time gets a random slot, stored unconverted.
                        if (i.Equals("BackupStartTime", StringComparison.InvariantCultureIgnoreCase))
                        {
                            missingSettingObj.Populate(i, getRandomStartTime().ToString());
                        }
                        else if (i.Equals("BackupAutoPauseSelection", StringComparison.InvariantCultureIgnoreCase))
                        {
                            missingSettingObj.Populate(i, "00:00:00|00:00:00|0");
                        }
                        else
                        {
                            // Every other missing key gets its Timestamp key with the value 0.
                            missingSettingObj.Populate(i + "Timestamp", "0");
                        }
                        missingSettingObj.Save(dc);

                        string msg = string.Format("Added {0} with value {1}", missingSettingObj.key, missingSettingObj.value);
                        Logger.logMessage(msg, Logger.LogFile.UTC_MIGRATION);
                    }
                    catch (Exception e)
                    {
                        Logger.logException(e, Logger.LogFile.UTC_MIGRATION);
                    }
                });

            dc.Dispose();
            // The flag is set even if rows failed. Failures are only logged and never retried.
            KVStore.SetValue(KVStore.KVKey.MigratedToUtc, bool.TrueString);
        }

        /// <summary>
        /// Used only to label the migration log line.
        /// </summary>
        private enum ParsedAs
        {
            DATETIME = 1,
            TIMESPAN,
            SPECIAL_CASE,
            DEFUALT
        }
    }
}
