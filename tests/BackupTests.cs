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
using RalraRex.Queues;
using RalraRex.RemoteData.FileManagement;
using CyteRix.RemoteData.Queues;
using RalraRex.RemoteData.Backup;
using ServerStandIn;
using Xunit;

namespace RalraRex.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it, so every test gets its
    /// own source folder, device id and server folder.
    /// </summary>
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
        /// <summary>
        /// Eight hex characters. It seeds the file contents and names the queue files, so tests do
        /// not share either.
        /// </summary>
        readonly string device = Guid.NewGuid().ToString("N").Substring(0, 8);
        Reporter reporter = new Reporter();
        RemoteBackupProgress progress = new RemoteBackupProgress();

        public BackupTests()
        {
            SettingsTests.holdBackgroundImport();
            Environment.SetEnvironmentVariable("RALRAREX_SERVER_DIR", Path.Combine(Path.GetTempPath(), "srv-" + Guid.NewGuid().ToString("N")));
            Settings.SetValue(Settings.SettingKey.ComputerSourceID, device);
            // The runs below start behind the licence check, as runs of a plan that is no trial.
            Settings.SetValue(Settings.SettingKey.SubscriptionType, "annual");
            // This must stay high enough for b.bin (300000 bytes) to pass the filter, because the
            // tests expect it stored.
            Settings.SetValue(Settings.SettingKey.BackupUserMaxFileSize, "500");
            // This is why c.tmp is never stored and the runs count three files, not four.
            Settings.SetValue(Settings.SettingKey.UserFileExclusions, ".tmp");
            Settings.SetValue(Settings.SettingKey.EnableVSS, "false");
            // Expected stored bytes are 10 + 300000 + 0 = 300010. The zero-length file is still
            // stored.
            write("docs/a.txt", 10);
            write("docs/sub/b.bin", 300000);
            write("docs/c.tmp", 50);
            write("docs/empty.txt", 0);
            // This lies outside the selection. Only the drag-drop test stores it.
            write("other/d.txt", 20);
            select(Path.Combine(source, "docs"));
        }

        public void Dispose()
        {
            Directory.Delete(source, true);
            Directory.Delete(ServerStore.Dir, true);
        }

        string write(string name, int size)
        {
            string path = Path.Combine(source, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] data = new byte[size];
            // The seed is the same for a given device and name within one test, so a rewrite of
            // the same name and size gives the same bytes.
            new Random((device + name).GetHashCode()).NextBytes(data);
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
        BackupAsync start(BackupAsync backup = null)
        {
            backup = backup ?? new BackupAsync(reporter, progress);
            // runBackup is skipped here, so the fields it would set are set by hand.
            typeof(BackupAsync).GetField("riskFilesQueue", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(backup, new List<BackupQueueItem>());
            MethodInfo body = typeof(BackupAsync).GetMethod("startBackupWithImpersonation", BindingFlags.NonPublic | BindingFlags.Instance);
            // A background thread, so a run that hangs does not keep the test process alive.
            Thread thread = new Thread(() => body.Invoke(backup, null)) { IsBackground = true };
            // Stored before Start, so the field is set before the body runs and thread() can join
            // it.
            typeof(BackupAsync).GetField("_backupThread", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(backup, thread);
            thread.Start();
            return backup;
        }

        BackupAsync run()
        {
            BackupAsync backup = start();
            // A run that does not end within 60 seconds fails here instead of blocking the suite.
            Assert.True(thread(backup).Join(60000));
            return backup;
        }

        List<ServerResource> stored()
        {
            // Counts only live files. Folders and resources marked deleted are left out.
            return ServerStore.Update(s => s.resources.Values.Where(r => !r.isFolder && !r.deleted).ToList());
        }

        Thread thread(BackupAsync backup)
        {
            return (Thread)typeof(BackupAsync).GetField("_backupThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(backup);
        }

        ServerResource named(string name)
        {
            // Single throws unless exactly one live file has that name.
            return stored().Single(r => r.name == name);
        }

        void queueVersion(string resourceId, string checksum, string sighash, string path)
        {
            // INSERT OR REPLACE overwrites an earlier row for the same resource. The row is due at
            // once (validateAfter 0) and claims size 11, which the journal then shows once the row
            // is validated.
            StandardQueries.executeNonQuery("INSERT OR REPLACE INTO version_queue (resourceId, version, mtime, checksum, sighash, size, signature, requestTime, path, validateAfter)"
                + " VALUES ('" + resourceId + "', 1, 5, '" + checksum + "', '" + sighash + "', 11, x'00', " + StackCommon.Timestamp(DateTime.UtcNow) + ", '" + path + "', 0)", DB.version_queue);
        }

        long queuedVersions(params string[] resourceIds)
        {
            return StandardQueries.countOnly("SELECT Count(*) FROM version_queue WHERE resourceId IN ('" + string.Join("', '", resourceIds) + "')", DB.version_queue);
        }

        [Fact]
        public void ABackupRunStoresTheSelectedFilesAndJournalsThem()
        {
            run();

            // c.tmp is excluded by extension, and d.txt lies outside the selected folder.
            Assert.Equal(new[] { "a.txt", "b.bin", "empty.txt" }, stored().Select(r => r.name).OrderBy(n => n));
            Assert.Equal(3, progress.filesComplete);
            Assert.Equal(300010, progress.bytesStored);
            // Only this device's source rows with a hash count: one per stored file.
            Assert.Equal(3, StandardQueries.countOnly("SELECT Count(*) FROM file_journal WHERE path LIKE '{source:" + device + "}%' AND hash <> ''", DB.file_cache));
            // Distinct is used because a state may be signalled more than once.
            Assert.Equal(new[] { "running", "stopped" }, reporter.signals.Distinct());
        }
    
        [Fact]
        public void RunBackupFromItsStartEndsInTheLicenceError()
        {
            Settings.ImportThread(Settings.ImportFlags.DEVICE_LICENCE);

            Assert.Equal(RunBackupReturnCode.LICENCE_ERROR, new BackupAsync(reporter, progress).runBackup(false));
            Assert.Empty(reporter.signals);
            Assert.Empty(ServerStore.Update(s => s.backups));
        }

        [Fact]
        public void ASecondRunSkipsUnchangedFiles()
        {
            run();
            List<ServerResource> first = stored();
            // A fresh progress object, so the counts below cover the second run only. start passes
            // this field to the new BackupAsync.
            progress = new RemoteBackupProgress();

            run();

            // Same id, version and change time, so nothing was rewritten on the server.
            Assert.Equal(first.Select(r => r.id + r.version + r.changed), stored().Select(r => r.id + r.version + r.changed));
            Assert.Equal(3, progress.filesComplete);
            Assert.Equal(0, ServerStore.Update(s => s.uploads.Count));
        }

        [Fact]
        public void AChangedFileBecomesANewVersion()
        {
            run();
            string oldChecksum = named("a.txt").checksum;
            File.WriteAllText(Path.Combine(source, "docs/a.txt"), "changed content");
            // Moves the modification time as well as the content, so the run sees a different
            // time.
            File.SetLastWriteTime(Path.Combine(source, "docs/a.txt"), DateTime.Now.AddMinutes(1));

            run();

            ServerResource a = named("a.txt");
            Assert.Equal(2, a.version);
            // Only the length is compared: 32 characters.
            Assert.Equal("5ed97f8a0ac8ab8e2d7e1b2e5a8a66ba".Length, a.checksum.Length);
            Assert.NotEqual(oldChecksum, a.checksum);
            // The replaced checksum is kept as the one earlier version.
            Assert.Equal(oldChecksum, ServerStore.Update(s => s.versions[a.id].Single().checksum));
            Assert.Equal(a.checksum, StandardQueries.executeScalarString("SELECT hash FROM file_journal WHERE resourceId = '" + a.id + "'", DB.file_cache));
        }

        [Fact]
        public void AFullQuotaStopsTheRun()
        {
            // A 1000-byte quota cannot hold b.bin at 300000 bytes.
            ServerStore.Update(s => s.quotaBytes = 1000);

            run();

            Assert.DoesNotContain("b.bin", stored().Select(r => r.name));
            Assert.Contains("stopped", reporter.signals);
        }

        [Fact]
        public void PauseHoldsTheRunAndResumeFinishesIt()
        {
            BackupAsync backup = start();
            backup.pauseBackup();
            // Gives the run time to reach its pause. A totalFiles of 0 shows it was held before
            // counting.
            Thread.Sleep(1500);
            Assert.True(backup.isPaused);
            Assert.Equal(0, progress.totalFiles);

            backup.resumeBackup();

            Assert.True(thread(backup).Join(60000));
            Assert.Equal(3, stored().Count);
            Assert.Contains("paused", reporter.signals);
            Assert.Equal("stopped", reporter.signals.Last());
        }

        [Fact]
        public void StopEndsTheRunBeforeItStoresAnything()
        {
            BackupAsync backup = start();
            // Stopped right after starting, before the thread can store anything.
            backup.stopBackup();

            Assert.True(thread(backup).Join(20000));
            Assert.Empty(stored());
            Assert.Contains("stopped", reporter.signals);
        }

        [Fact]
        public void ADragDropRunStoresTheDroppedFiles()
        {
            string dropped = Path.Combine(source, "other/d.txt");
            BackupAsync backup = new BackupAsync(reporter, progress);
            // The drag-drop flag must be set before start, because the run reads it from the
            // outset.
            typeof(BackupAsync).GetField("_dragDropBackup", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(backup, true);
            start(backup);
            backup.addQueueItem(new BackupQueueItem(dropped, 20, new FileInfo(dropped).LastWriteTime.ToBinary(), "", ""));
            // Set only after the item is queued, so the run drains it before ending.
            backup._queueingDone = true;

            Assert.True(thread(backup).Join(60000));
            Assert.Equal(new[] { "d.txt" }, stored().Select(r => r.name));
        }

        [Fact]
        public void FilesDeletedOnTheServerLeaveTheJournalAndAreStoredAgain()
        {
            run();
            string oldId = named("a.txt").id;
            // Marked deleted on the server only. The local journal still holds the old id.
            ServerStore.Update(s => s.resources[oldId].deleted = true);

            run();

            Assert.Equal(0, StandardQueries.countOnly("SELECT Count(*) FROM file_journal WHERE resourceId = '" + oldId + "'", DB.file_cache));
            Assert.NotEqual(oldId, named("a.txt").id);
        }

        [Fact]
        public void ARunWithShadowCopiesReadsThroughThem()
        {
            Settings.SetValue(Settings.SettingKey.EnableVSS, "true");
            Settings.SetValue(Settings.SettingKey.EnabledVSSDrives, "/");

            run();

            Assert.Equal(3, stored().Count);
        }
    
        [Fact]
        public void FilterRulesRejectPrefixesExcludedAndVideoTypesOversizedFilesAndDisallowedFolders()
        {
            BackupFilterConfiguration filter = new BackupFilterConfiguration();
            filter.LoadUserSettings();
            // The limit is inclusive: 1000 passes, 1001 fails.
            filter.MaxFileSize = 1000;
            UpsellCounter counter = new UpsellCounter();

            Assert.True(FileFilter.fileIsAllowed("/x/a.txt", filter, FileAttributes.Normal, 1000, counter));
            Assert.False(FileFilter.fileIsAllowed("/x/a.txt", filter, FileAttributes.Normal, 1001, counter));
            // A leading tilde is rejected.
            Assert.False(FileFilter.fileIsAllowed("/x/~a.txt", filter, FileAttributes.Normal, 10, counter));
            // The ".tmp" exclusion matches regardless of case.
            Assert.False(FileFilter.fileIsAllowed("/x/a.TMP", filter, FileAttributes.Normal, 10, counter));
            Assert.False(FileFilter.fileIsAllowed("/x/clip.mp4", filter, FileAttributes.Normal, 10, counter));
            // The rejected video is counted once under VIDEO.
            Assert.Equal(1, counter.failFiles[CounterType.VIDEO]);
            Assert.True(FileFilter.folderIsAllowed(source, filter));
            Assert.False(FileFilter.folderIsAllowed(Path.Combine(source, "missing"), filter));
            // Keys are upper-case paths.
            filter.disallowedFolders[source.ToUpper()] = true;
            Assert.False(FileFilter.folderIsAllowed(source, filter));
        }

        [Fact]
        public void SelectionIsInheritedFromTheNearestSelectedOrDeselectedFolder()
        {
            // Replaces the saved selection with /d alone.
            select("/d");
            FileBrowserStatePersistence state = StatePersistence.getStatePersistence();
            state.setDirCheckState("/d/sub", false);
            state.setFileCheckState("/d/sub/keep.txt", true);

            // The nearest folder with its own state decides. /d/x/y inherits from /d.
            Assert.True(state.getFileCheckState("/d/x/y/a.txt"));
            Assert.False(state.getFileCheckState("/d/sub/b.txt"));
            Assert.True(state.getFileCheckState("/d/sub/keep.txt"));
            Assert.False(state.getFileCheckState("/e/a.txt"));
            // INTERMEDIATE because a folder below differs, while /d/x, with nothing set under it,
            // is CHECKED.
            Assert.Equal(CheckState.INTERMEDIATE, state.getDirCheckState("/d"));
            Assert.Equal(CheckState.CHECKED, state.getDirCheckState("/d/x"));
            // INTERMEDIATE because keep.txt is selected inside the deselected folder.
            Assert.Equal(CheckState.INTERMEDIATE, state.getDirCheckState("/d/sub"));
            Assert.Equal(CheckState.UNCHECKED, state.getDirCheckState("/e"));

            // Selecting /d again overrides the earlier deselection of /d/sub.
            state.setDirCheckState("/d", true);
            Assert.True(state.getFileCheckState("/d/sub/b.txt"));
        }

        [Fact]
        public void QueuesSpillToDiskKeepTheirOrderAndServeLowPrioritiesFirst()
        {
            // A buffer of 10, so 25 items spill to disk.
            DualBufferedQueue<BackupQueueItem> queue = new DualBufferedQueue<BackupQueueItem>("spillTest", 10);
            DualBufferedPriorityQueue<BackupQueueItem> priorities = new DualBufferedPriorityQueue<BackupQueueItem>("priorityTest", 10);
            for (int i = 0; i < 25; i++)
            {
                queue.Add(new BackupQueueItem("/f" + i, i, i, "", ""));
                // The first 20 get priority 20 and the last 5 get priority 10.
                priorities.Add(new BackupQueueItem("/p" + i, i, i, "", ""), i < 20 ? 20 : 10);
            }
            // Closes the spilled batch so all 25 can be read back.
            queue.finishBatch();

            Assert.Equal(25, queue.Count);
            Assert.Equal(Enumerable.Range(0, 25).Select(i => "/f" + i), queue.Pop(25).Select(item => item.filePath));
            Assert.Equal(0, queue.Count);
            // Priority 10 is served first in insertion order, then priority 20 from /p0.
            Assert.Equal(new[] { "/p20", "/p21", "/p22", "/p23", "/p24", "/p0" }, priorities.Pop(6).Select(item => item.filePath));
        }

        [Fact]
        public void AResumableUploadIsResumedUntilItIsExpunged()
        {
            string checksum = new string('a', 32), sighash = new string('b', 32);
            using (MPBClient client = new MPBClient())
            {
                EvveLio.DataTransfer.UploadRequest first = ResumableHelper.getResumableUrl(checksum, sighash, "/x/big.bin", client);
                EvveLio.DataTransfer.UploadRequest again = ResumableHelper.getResumableUrl(checksum, sighash, "/x/big.bin", client);
                // The key is checksum.sighash.
                ResumableHelper.expungeResumableUpload(checksum + "." + sighash);
                EvveLio.DataTransfer.UploadRequest fresh = ResumableHelper.getResumableUrl(checksum, sighash, "/x/big.bin", client);

                Assert.False(first.AttemptResume);
                Assert.True(again.AttemptResume);
                Assert.Equal(first.Url, again.Url);
                Assert.NotEqual(first.Url, fresh.Url);
                // Expunged again so the record does not carry into another test.
                ResumableHelper.expungeResumableUpload(checksum + "." + sighash);
            }
        }

        [Fact]
        public void TheVersionValidatorJournalsValidatedVersions()
        {
            run();
            ServerResource a = named("a.txt");
            queueVersion(a.id, a.checksum, a.sighash, "/x");
            VersionValidator validator = new VersionValidator();

            validator.startValidator();
            // Polls for up to 50 × 100 ms = 5 seconds.
            for (int i = 0; i < 50 && queuedVersions(a.id) > 0; i++)
            {
                Thread.Sleep(100);
            }
            validator.stopValidator();

            Assert.Equal(0, queuedVersions(a.id));
            Assert.Equal(11, StandardQueries.executeScalarLong("SELECT size FROM file_journal WHERE resourceId = '" + a.id + "'", DB.file_cache));
        }

        [Fact]
        public void TheVersionValidatorKeepsVersionsItCouldNotRecordOrUploadForALaterTry()
        {
            run();
            ServerResource a = named("a.txt"), b = named("b.bin");
            // a's version is valid, but its journal row can't be written; b's is not, and its
            // upload again is refused by the full quota.
            queueVersion(a.id, a.checksum, a.sighash, "/x");
            // The checksum is replaced by 32 zeros so b fails validation, and the file is
            // rewritten at 1000 bytes for the new upload.
            queueVersion(b.id, new string('0', 32), b.sighash, write("docs/sub/b.bin", 1000));
            ServerStore.Update(s => s.quotaBytes = 1000);
            // Makes only a's journal update abort, as a full disk would.
            StandardQueries.executeNonQuery("CREATE TRIGGER journal_full BEFORE UPDATE ON file_journal WHEN NEW.resourceId = '" + a.id + "' BEGIN SELECT RAISE(ABORT, 'database or disk is full'); END;", DB.file_cache);
            MethodInfo validate = typeof(VersionValidator).GetMethod("validationProcess", BindingFlags.NonPublic | BindingFlags.Instance);
            using (MPBClient client = new MPBClient())
            {
                try
                {
                    // One direct pass of the validator, not its thread.
                    validate.Invoke(new VersionValidator(), new object[] { client });
                }
                finally
                {
                    // The trigger is dropped in finally so the second pass and later tests see a
                    // writable journal.
                    StandardQueries.executeNonQuery("DROP TRIGGER journal_full;", DB.file_cache);
                }
                // Both rows stay queued after the failed pass.
                Assert.Equal(2, queuedVersions(a.id, b.id));

                ServerStore.Update(s => s.quotaBytes = 1L << 40);
                // Makes both rows due at once for the second pass.
                StandardQueries.executeNonQuery("UPDATE version_queue SET validateAfter = 0 WHERE resourceId IN ('" + a.id + "', '" + b.id + "')", DB.version_queue);
                validate.Invoke(new VersionValidator(), new object[] { client });
            }

            Assert.Equal(0, queuedVersions(a.id, b.id));
            Assert.Equal(11, StandardQueries.executeScalarLong("SELECT size FROM file_journal WHERE resourceId = '" + a.id + "'", DB.file_cache));
            // The re-uploaded b becomes version 2.
            Assert.Equal(2, named("b.bin").version);
        }

        [Fact]
        public void AQueueFileReadBeforeItsWriteEndsGoesOnAfterTheLinesRead()
        {
            foreach (bool compressed in new[] { false, true })
            {
                Utilities.FileStreamer streamer = new Utilities.FileStreamer(Path.Combine(source, "lines" + compressed + ".queue"), compressed);
                streamer.init(true);
                Random random = new Random(1);
                for (int i = 0; i < 20000; i++)
                {
                    streamer.writeLine("line " + i + " " + random.Next());
                }
                // Lines are read before finishWrite has run.
                Assert.StartsWith("line 0 ", streamer.readLine());
                Assert.StartsWith("line 1 ", streamer.readLine());

                streamer.finishWrite();
                Assert.StartsWith("line 2 ", streamer.readLine());
                int count = 3;
                while (streamer.readLine() != null) count++;
                Assert.Equal(20000, count);
                streamer.Dispose();
            }
        }

        [Fact]
        public void ASpilledQueueSegmentKeepsItsOrderAndAFinishedBatchClosesItsSegment()
        {
            string name = "orderTest" + device;
            GenericQueueZipper<BackupQueueItem> segment = new GenericQueueZipper<BackupQueueItem>(name, true, 2);
            foreach (string path in new[] { "/a", "/b", "/c" })
            {
                segment.AddQueueItem(new BackupQueueItem(path, 1, 1, "", ""));
            }
            // Popped before finishWrite. The rest still come out in order.
            Assert.Equal("/a", segment.Pop().filePath);
            segment.AddQueueItem(new BackupQueueItem("/d", 1, 1, "", ""));
            segment.finishWrite();
            Assert.Equal(new[] { "/b", "/c", "/d" }, new[] { segment.Pop(), segment.Pop(), segment.Pop() }.Select(item => item.filePath));
            segment.Dispose(true);

            name = "batchTest" + device;
            // The name includes the device id, so queue files of other tests do not match.
            Func<int> files = () => Directory.GetFiles(Utilities.SystemInfo.getAppPath(), "*" + name + ".queue", SearchOption.AllDirectories).Length;
            DualBufferedQueue<BackupQueueItem> queue = new DualBufferedQueue<BackupQueueItem>(name, 10);
            queue.Add(new BackupQueueItem("/e", 1, 1, "", ""));
            Assert.Equal(1, files());
            queue.finishBatch();
            // finishBatch removes the segment file, yet its item can still be popped.
            Assert.Equal(0, files());
            Assert.Equal("/e", queue.Pop().filePath);
        }
    }
}
