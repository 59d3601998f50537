using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CyteRix.GlobalSettings;
using CyteRix.RemoteData.Backup;
using RalraRex;
using RalraRex.DatabaseV2;
using RalraRex.InterApp.Remoting.RemotedObjects;
using RalraRex.Models;
using RalraRex.RemoteData.Backup;
using ServerStandIn;
using Xunit;

namespace RalraRex.Tests
{
    public class BackupTests : IDisposable
    {
        /// <summary>Records the signals a backup run gives its clients.</summary>
        class Reporter : IBackupProgressReporter
        {
            public List<string> signals = new List<string>();
            public void signalBackupRunning(BackupAsync backup) { lock (signals) signals.Add("running"); }
            public void signalBackupPaused(BackupAsync backup) { lock (signals) signals.Add("paused"); }
            public void signalBackupStopped(BackupAsync backup) { lock (signals) signals.Add("stopped"); }
        }

        readonly string source = Path.Combine(Path.GetTempPath(), "bk-" + Guid.NewGuid().ToString("N"));
        readonly string device = Guid.NewGuid().ToString("N").Substring(0, 8);
        Reporter reporter = new Reporter();
        RemoteBackupProgress progress = new RemoteBackupProgress();

        public BackupTests()
        {
            Environment.SetEnvironmentVariable("RALRAREX_SERVER_DIR", Path.Combine(Path.GetTempPath(), "srv-" + Guid.NewGuid().ToString("N")));
            Settings.SetValue(Settings.SettingKey.ComputerSourceID, device);
            Settings.SetValue(Settings.SettingKey.SubscriptionType, "annual");
            Settings.SetValue(Settings.SettingKey.BackupUserMaxFileSize, "500");
            Settings.SetValue(Settings.SettingKey.UserFileExclusions, ".tmp");
            Settings.SetValue(Settings.SettingKey.EnableVSS, "false");
            write("docs/a.txt", 10);
            write("docs/sub/b.bin", 300000);
            write("docs/c.tmp", 50);
            write("docs/empty.txt", 0);
            write("other/d.txt", 20);
            select(Path.Combine(source, "docs"));
        }

        public void Dispose()
        {
            Directory.Delete(source, true);
        }

        string write(string name, int size)
        {
            string path = Path.Combine(source, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] data = new byte[size];
            new Random(name.GetHashCode()).NextBytes(data);
            File.WriteAllBytes(path, data);
            return path;
        }

        void select(params string[] folders)
        {
            FileBrowserStatePersistence state = new FileBrowserStatePersistence();
            foreach (string folder in folders)
            {
                state.setDirCheckState(folder, true);
            }
            StatePersistence.saveStatePersistence(state);
        }

        /// <summary>Starts a run as runBackup's thread does once the licence check has passed.</summary>
        BackupAsync start()
        {
            BackupAsync backup = new BackupAsync(reporter, progress);
            typeof(BackupAsync).GetField("riskFilesQueue", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(backup, new List<BackupQueueItem>());
            MethodInfo body = typeof(BackupAsync).GetMethod("startBackupWithImpersonation", BindingFlags.NonPublic | BindingFlags.Instance);
            Thread thread = new Thread(() => body.Invoke(backup, null)) { IsBackground = true };
            typeof(BackupAsync).GetField("_backupThread", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(backup, thread);
            thread.Start();
            return backup;
        }

        BackupAsync run()
        {
            BackupAsync backup = start();
            Assert.True(((Thread)typeof(BackupAsync).GetField("_backupThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(backup)).Join(60000));
            return backup;
        }

        List<ServerResource> stored()
        {
            return ServerStore.Update(s => s.resources.Values.Where(r => !r.isFolder).ToList());
        }

        [Fact]
        public void ABackupRunStoresTheSelectedFilesAndJournalsThem()
        {
            run();

            Assert.Equal(new[] { "a.txt", "b.bin", "empty.txt" }, stored().Select(r => r.name).OrderBy(n => n));
            Assert.Equal(3, progress.filesComplete);
            Assert.Equal(300010, progress.bytesStored);
            Assert.Equal(3, StandardQueries.countOnly("SELECT Count(*) FROM file_journal WHERE path LIKE '{source:" + device + "}%' AND hash <> ''", DB.file_cache));
            Assert.Equal(new[] { "running", "stopped" }, reporter.signals.Distinct());
        }
    }
}
