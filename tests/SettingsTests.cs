using System;
using System.IO;
using System.Reflection;
using System.Threading;
using CyteRix.GlobalSettings;
using RalraRex;
using RalraRex.DatabaseV2;
using RalraRex.ResourceLimits;
using RalraRex.Utilities;
using ServerStandIn;
using Xunit;

namespace RalraRex.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Every import flag at once, so one ImportThread call fetches usage, licences, account
        /// details and drives together.
        /// </summary>
        const Settings.ImportFlags AllFlags = Settings.ImportFlags.DEVICE_USAGE | Settings.ImportFlags.DEVICE_LICENCE
            | Settings.ImportFlags.ACCOUNT_USAGE | Settings.ImportFlags.ACCOUNT_LICENCE
            | Settings.ImportFlags.ACCOUNT_DETAILS | Settings.ImportFlags.EXTERNAL_DRIVES;

        /// <summary>
        /// Marks the settings as just refreshed and waits for an import under way, so that no
        /// background licence import from the server stand-in overwrites, in the middle of a
        /// test, what the test has set.
        /// </summary>
        internal static void holdBackgroundImport()
        {
            // Stamping the last update as now keeps a new background import from starting while
            // the test runs.
            typeof(Settings).GetField("lastSettingsUpdate", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, (long)Environment.TickCount);
            // An import already under way is joined, so it finishes before the test writes
            // anything it could overwrite.
            Thread running = (Thread)typeof(Settings).GetField("importThread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            if (running != null)
            {
                running.Join();
            }
        }

        public SettingsTests()
        {
            holdBackgroundImport();
            // xUnit builds a new instance for each test, so each test gets its own empty server
            // directory and sees no server state from another test.
            Environment.SetEnvironmentVariable("RALRAREX_SERVER_DIR", Path.Combine(Path.GetTempPath(), "srv-" + Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public void SetValueIsStoredAndMirroredIntoTheCache()
        {
            string name = "pc-" + Guid.NewGuid().ToString("N");
            Settings.SetValue(Settings.SettingKey.DeviceName, name);

            Assert.Equal(name, Settings.GetSetting(Settings.SettingKey.DeviceName).value);
            // SetValue updates the cache itself, and rebuilding the cache from the database must
            // give the same value.
            Assert.Equal(name, Settings.cachedSettings.DeviceName);
            Settings.populateCacheFromDB();
            Assert.Equal(name, Settings.cachedSettings.DeviceName);
        }

        [Fact]
        public void ImportFillsKeysFromTheServersStateAndTheLicenceCheckRefuses()
        {
            ServerStore.Update(s =>
            {
                // 3L << 30 is 3,221,225,472 bytes (3 GiB), which is stored as the ResourceLimit
                // "3072", i.e. 3 × 1024.
                s.quotaBytes = 3L << 30;
                s.currency = "EUR";
                s.resources["7"] = new ServerResource { id = "7", name = "a.txt", size = 1000, dataSet = "BACKUP" };
                s.drives.Add(new ServerDrive { unique_id = "USB-1", licenced = true });
            });

            Settings.ImportThread(AllFlags);

            Assert.Equal("3072", Settings.GetSetting(Settings.SettingKey.ResourceLimit).value);
            Assert.Equal("1000", Settings.GetSetting(Settings.SettingKey.BackupSpaceUsed).value);
            Assert.Equal("EUR", Settings.GetSetting(Settings.SettingKey.Currency).value);
            // Licensed drives are stored as a JSON array of their unique ids.
            Assert.Equal("[\"USB-1\"]", Settings.GetSetting(Settings.SettingKey.ExternalLicences).value);
            // With licence id "0" the backup licence check refuses, as asserted below.
            Assert.Equal("0", Settings.GetSetting(Settings.SettingKey.LicenceID).value);
            Assert.Equal(3072, Settings.cachedSettings.ResourceLimit);
            Assert.False(ResourceLimits.ResourceLimits.backupLicenseCheck());
        }

        [Fact]
        public void LoggerWritesIntoTheLogFolderAndRotatesPastFiveMegabytes()
        {
            string log = Path.Combine(SystemInfo.getLogDir(), "DEBUG_INFO.log");
            // 5 × 1024 × 1024 + 1 = 5,242,881 characters, one past the limit, so the next write
            // must rotate the file first.
            File.WriteAllText(log, new string('x', 5 * 1024 * 1024 + 1));

            Logger.logMessage("after rotation", Logger.LogFile.DEBUG_INFO);

            Assert.True(File.Exists(Path.Combine(SystemInfo.getLogDir(), "DEBUG_INFO_prev.log")));
            Assert.Contains("after rotation", File.ReadAllText(log));
            // A short file shows the entry went into a fresh log and was not appended to the 5 MiB
            // content.
            Assert.True(File.ReadAllText(log).Length < 1000);
        }

        [Fact]
        public void LoggerKeepsEveryEntryThatThreadsWriteAtOnce()
        {
            string log = Path.Combine(SystemInfo.getLogDir(), "GHOST.log");
            // Removing the old file makes the line count below reflect only this test's entries.
            File.Delete(log);
            Thread[] writers = new Thread[4];
            for (int t = 0; t < writers.Length; t++)
            {
                // The loop variable is copied, so each thread captures its own index and not the
                // shared counter.
                int writer = t;
                writers[t] = new Thread(() => { for (int i = 0; i < 200; i++) Logger.logMessage("writer " + writer + " entry " + i, Logger.LogFile.GHOST); });
                writers[t].Start();
            }
            foreach (Thread thread in writers) thread.Join();

            // 4 writers × 200 entries = 800 lines; any lost or merged entry changes the count.
            Assert.Equal(800, File.ReadAllLines(log).Length);
        }

        [Fact]
        public void KeyValueStoreKeepsTheLastValueOfAKey()
        {
            KVStore.SetValue(KVStore.KVKey.sync_indexer_status, "Indexing...");
            KVStore.SetValue(KVStore.KVKey.sync_indexer_status, "Sync folder files up to date");

            Assert.Equal("Sync folder files up to date", KVStore.GetValue(KVStore.KVKey.sync_indexer_status).Value);
            // One row shows the second write replaced the first instead of adding another.
            Assert.Equal(1, StandardQueries.countOnly("SELECT Count(*) FROM KeyValueStore WHERE Key = 'sync_indexer_status'", DB.settings));
        }

        [Fact]
        public void EmailCheckAcceptsAnAddressAndRejectsOtherText()
        {
            Assert.True(CyteRix.Utilities.Valid.email("user@example.com"));
            Assert.False(CyteRix.Utilities.Valid.email("not an email"));
        }

        [Fact]
        public void StandardQueriesLogAFailingStatementAndAnswerEmpty()
        {
            // A failing statement answers "" or 0 instead of throwing, and the error text goes to
            // the log checked below.
            Assert.Equal("", StandardQueries.executeScalarString("SELECT nothing FROM no_such_table", DB.queues));
            Assert.Equal(0, StandardQueries.executeNonQuery("DELETE FROM no_such_table", DB.queues));
            Assert.Contains("no_such_table", File.ReadAllText(Path.Combine(SystemInfo.getLogDir(), "STANDARD_QUERIES.log")));
        }
    }
}
