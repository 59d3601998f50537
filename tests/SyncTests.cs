using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Threading;
using CyteRix.GlobalSettings;
using CyteRix.Sync;
using RalraRex.DatabaseV2;
using RalraRex.RemoteData.FileManagement;
using RalraRex.Sync;
using ServerStandIn;
using Xunit;

namespace RalraRex.Tests
{
    /// <summary>
    /// xUnit calls Dispose after every test, which stops the workers and removes this test's sync
    /// folder.
    /// </summary>
    public class SyncTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "sync-" + Guid.NewGuid().ToString("N"));
        readonly QueueMarshall queues = new QueueMarshall(Initiator.EVENTOR);
        UpQueueProcessor up;
        DownQueueProcessor down;

        public SyncTests()
        {
            SettingsTests.holdBackgroundImport();
            Environment.SetEnvironmentVariable("RALRAREX_SERVER_DIR", Path.Combine(Path.GetTempPath(), "srv-" + Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(folder);
            Settings.SetValue(Settings.SettingKey.SyncFolderPath, folder);
            Settings.SetValue(Settings.SettingKey.SyncFolderResourceLimit, "1024");
            Settings.SetValue(Settings.SettingKey.LastSyncSuccessTime, "0");
            queues.clearAllQueues();
            // Cleanup starts with the queue tables, the retry tables and the journal rows under
            // '{syncfolder}', so rows left by earlier tests cannot satisfy or spoil the
            // assertions.
            new DownQueueProcessor();
            StandardQueries.executeNonQuery("DELETE FROM failed_down; DELETE FROM failed_inAction;", DB.queues);
            StandardQueries.executeNonQuery("DELETE FROM file_journal WHERE path LIKE '{syncfolder}%' OR fileName = '{syncfolder}'", DB.file_cache);
        }

        public void Dispose()
        {
            // Workers are stopped before the folder is deleted, so none of them writes into it
            // while it is removed.
            if (up != null) up.abort();
            if (down != null) down.abort();
            queues.Dispose();
            Directory.Delete(folder, true);
        }

        string local(string name, string text = null)
        {
            string path = Path.Combine(folder, name);
            if (text != null) File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// The default "1" makes the filter always true, which counts every row.
        /// </summary>
        static int rows(string table, string where = "1")
        {
            return StandardQueries.countOnly("SELECT Count(*) FROM " + table + " WHERE " + where, DB.queues);
        }

        static bool until(Func<bool> done, int seconds = 20)
        {
            // Polls every 100 ms, so 20 seconds is 200 tries. The last check counts too, so a
            // condition met during the final sleep is still reported as met.
            for (int i = 0; i < seconds * 10 && !done(); i++) Thread.Sleep(100);
            return done();
        }

        /// <summary>The server's live sync resources as "folder/name" paths, folders ending in "/".</summary>
        static string server()
        {
            return ServerStore.Update(s =>
            {
                // The lambda is declared as null first so that it can call itself for nested
                // folders.
                Func<ServerResource, string> path = null;
                // A resource whose parent is the root gets no prefix, so a file in Docs reads
                // "Docs/b.txt".
                path = r => (s.resources[r.parentId].parentId == "" ? "" : path(s.resources[r.parentId])) + r.name + (r.isFolder ? "/" : "");
                // The root (empty parentId) and deleted resources are left out. OrderBy uses the
                // culture-aware default comparer, which is why "a.txt" sorts before "Docs/" in the
                // expected strings.
                return string.Join(" ", s.resources.Values.Where(r => r.dataSet == "SYNC" && !r.deleted && r.parentId != "").Select(path).OrderBy(p => p));
            });
        }

        /// <summary>Stores a file on the server as another device would; null parent means the sync root.</summary>
        static ServerResource put(string parentId, string name, string text)
        {
            string temp = Path.GetTempFileName();
            File.WriteAllText(temp, text);
            // The checksum is the MD5 of the UTF-8 text, the same bytes the temp file holds.
            return ServerStore.Update(s => s.SyncPut(parentId ?? s.SyncRoot().id, name, temp, EvveLio.Utilities.Hash.MD5(text, System.Text.Encoding.UTF8)));
        }

        static ServerResource mkdir(string name)
        {
            return ServerStore.Update(s => s.SyncMkdir(s.SyncRoot().id, name));
        }

        void pull()
        {
            using (InSyncer syncer = new InSyncer()) syncer.sync(false);
        }

        [Fact]
        public void ListenerQueuesLocalChanges()
        {
            FSEventListener listener = new FSEventListener();
            listener.startListening(folder);
            until(() => !listener.isRunning());
            string file = local("a.txt", "a");
            Directory.CreateDirectory(local("Docs"));

            // Action type 2 is MAKE_DIR, as in the queries of the other tests.
            Assert.True(until(() => rows("up", "filePath = '" + file + "'") > 0 && rows("outAction", "actionType = 2") == 1));
        }

        [Fact]
        public void UploadWorkerSendsQueuedChangesToTheServer()
        {
            string a = local("a.txt", "a");
            string docs = local("Docs");
            Directory.CreateDirectory(docs);
            string b = local("Docs/b.txt", "b");
            queues.addToUploadQueue(a);
            queues.addOutgoingAction(ResourceType.FOLDER, ActionType.MAKE_DIR, docs, docs);
            queues.addToUploadQueue(b);
            up = new UpQueueProcessor();
            up.startUpQueueProcessor();
            Assert.True(until(() => server() == "a.txt Docs/ Docs/b.txt"));

            // An unchanged file is not queued again.
            queues.addToUploadQueue(a);
            // The file was already sent unchanged, so the upload queue stays empty.
            Assert.Equal(0, rows("up"));

            // Under Mono a file rename arrives as Created + Deleted; folder renames arrive as such.
            File.Move(a, local("c.txt"));
            // A file rename is queued as an upload under the new name plus a delete of the old
            // path.
            queues.addToUploadQueue(local("c.txt"));
            queues.addOutgoingAction(ResourceType.FILE, ActionType.DELETE, a, a);
            Directory.Move(docs, local("Papers"));
            // A folder rename takes the new path first and the old path second.
            queues.addOutgoingAction(ResourceType.FOLDER, ActionType.RENAME, local("Papers"), docs);
            // indexerShouldWait turning false shows the queues have drained after the renames.
            Assert.True(until(() => server() == "c.txt Papers/ Papers/b.txt" && !queues.indexerShouldWait()), server());
        }

        [Fact]
        public void UploadWorkerSendsADeleteWithNoPathAndEachFileOfLikeNames()
        {
            // A delete that carries only a resource id, with empty paths, must still remove the
            // file from the server.
            queues.addOutgoingAction(ResourceType.FILE, ActionType.DELETE, "", "", put(null, "gone.txt", "g").id);
            // '_' matches only itself, so sending a_b.txt leaves aXb.txt queued.
            queues.addToUploadQueue(local("a_b.txt", "u"));
            queues.addToUploadQueue(local("aXb.txt", "x"));
            up = new UpQueueProcessor();
            up.startUpQueueProcessor();

            Assert.True(until(() => !server().Contains("gone.txt") && server().Contains("aXb.txt") && server().Contains("a_b.txt")), server());
        }

        [Fact]
        public void WorkersStartAgainAfterAnAbort()
        {
            up = new UpQueueProcessor();
            down = new DownQueueProcessor();
            up.startUpQueueProcessor();
            down.startDownQueueProcessor();
            up.abort();
            down.abort();
            // Both workers must have stopped before they are started again, so the restart cannot
            // land on a thread that is still shutting down.
            Assert.True(until(() => !up.isRunning() && !down.isRunning()));

            up.startUpQueueProcessor();
            down.startDownQueueProcessor();
            queues.addToUploadQueue(local("a.txt", "a"));
            put(null, "r.txt", "remote");
            pull();
            Assert.True(until(() => File.Exists(local("r.txt")) && server() == "a.txt r.txt"), server());
        }

        [Fact]
        public void IndexerSendsWhatChangedWhileNothingWatched()
        {
            string gone = local("gone.txt", "g");
            string id;
            // Creating the file through FileManagement gives it a journal entry, so its later
            // local deletion counts as a change.
            using (FileManagement files = new FileManagement(EvveLio.Request.RequestObjects.DataSet.SYNC))
            {
                Assert.True(files.createFile(gone, out id));
            }
            File.Delete(gone);
            // copied.txt has no journal entry and is never queued, so only the indexer can find
            // it.
            local("copied.txt", "c");
            up = new UpQueueProcessor();
            up.startUpQueueProcessor();
            Indexer indexer = new Indexer();
            indexer.startIndexing();

            // The indexer gets a longer wait because it scans the whole folder before anything is
            // queued.
            Assert.True(until(() => server() == "copied.txt", 40));
            // Dispose does not stop the indexer, so it is stopped here.
            indexer.abortIndexing();
        }

        [Fact]
        public void InSyncerQueuesServerChangesTheJournalLacks()
        {
            ServerResource docs = mkdir("Docs");
            ServerResource file = put(docs.id, "r.txt", "remote");
            pull();

            // Action type 2 is MAKE_DIR for the folder, and the file arrives through the download
            // queue.
            Assert.Equal(1, rows("inAction", "actionType = 2 AND newPath = '" + local("Docs") + "'"));
            Assert.Equal(1, rows("down", "resourceId = '" + file.id + "'"));

            // Changes older than the last successful sync are not asked for again.
            queues.clearAllQueues();
            // With the last success time at the file's own change stamp, nothing on the server
            // counts as new any longer.
            Settings.SetValue(Settings.SettingKey.LastSyncSuccessTime, file.changed.ToString());
            pull();
            Assert.False(queues.indexerShouldWait());
        }

        [Fact]
        public void DownloadWorkerAppliesServerChanges()
        {
            ServerResource docs = mkdir("Docs");
            ServerResource file = put(docs.id, "r.txt", "remote");
            down = new DownQueueProcessor();
            down.startDownQueueProcessor();
            pull();
            Assert.True(until(() => File.Exists(local("Docs/r.txt")) && File.ReadAllText(local("Docs/r.txt")) == "remote"));

            // The file is renamed, and then its folder is renamed, in a single server update.
            ServerStore.Update(s => { s.SyncMove(file.id, docs.id, "s.txt"); s.SyncMove(docs.id, docs.parentId, "Papers"); });
            ServerResource added = put(null, "new.txt", "new");
            pull();
            Assert.True(until(() => File.Exists(local("Papers/s.txt")) && File.Exists(local("new.txt")) && !Directory.Exists(local("Docs"))));

            ServerStore.Update(s => s.SyncDelete(new[] { docs.id }));
            pull();
            Assert.True(until(() => !Directory.Exists(local("Papers"))));
            Assert.Equal("new.txt", server());

            // A delete older than the last sync time leaves no stale entry on the ignore list.
            Settings.SetValue(Settings.SettingKey.LastSyncSuccessTime, (added.changed + 1000).ToString());
            ServerStore.Update(s => s.SyncDelete(new[] { added.id }));
            using (InSyncer syncer = new InSyncer()) syncer.sync(true);
            Assert.True(until(() => !File.Exists(local("new.txt")) && DownQueueProcessor.ignoreDeleteList.Count == 0));
        }

        [Fact]
        public void FailedDownloadIsRetried()
        {
            ServerResource file = put(null, "r.txt", "remote");
            // Blobs are stored under their checksum. Moving the blob away makes every download
            // attempt fail until it is put back.
            string blob = Path.Combine(ServerStore.BlobDir, file.checksum);
            File.Move(blob, blob + ".away");
            down = new DownQueueProcessor();
            down.startDownQueueProcessor();
            pull();
            Assert.True(until(() => rows("failed_down") == 1));

            File.Move(blob + ".away", blob);
            // 45 seconds leaves room for the retry queue to run again after the blob returns.
            Assert.True(until(() => File.Exists(local("r.txt")), 45));
        }

        [Fact]
        public void QueuedAndFailedItemsAreKeptWhereTheDecimalSeparatorIsAComma()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // de-DE writes 1.5 as "1,5". DefaultThreadCurrentCulture also covers the worker
                // threads that start later in this test.
                CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                queues.addToDownloadQueue("r1", "unknown parent", 1, "n", "sum", 1.5);
                queues.addIncomingAction("r2", "p", "Gone", ResourceType.FOLDER, ActionType.RENAME, 2.5, 0, "", local("Gone"), local("Moved"));
                // The literal 1.5 in SQL only matches if the value was stored as a number, not as
                // culture-formatted text.
                Assert.Equal(1, rows("down", "mtime = 1.5"));
                Assert.Equal(1, rows("inAction", "mtime = 2.5"));

                // Neither can be applied, so both wait in the retry queues.
                down = new DownQueueProcessor();
                down.startDownQueueProcessor();
                Assert.True(until(() => rows("failed_down", "mtime = 1.5") == 1 && rows("failed_inAction", "mtime = 2.5") == 1));
            }
            finally
            {
                // Both settings are restored so later tests run under the original culture.
                CultureInfo.DefaultThreadCurrentCulture = null;
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ServerFolderRenameMovesOnlyItsOwnJournalRows()
        {
            // In SQL LIKE, '_' matches any single character, so a prefix match on "a_b" would also
            // catch rows under "aXb".
            ServerResource renamed = mkdir("a_b");
            ServerResource sibling = put(mkdir("aXb").id, "s.txt", "sibling");
            down = new DownQueueProcessor();
            down.startDownQueueProcessor();
            pull();
            Assert.True(until(() => File.Exists(local("aXb/s.txt")) && Directory.Exists(local("a_b"))));

            double changed = ServerStore.Update(s => s.SyncMove(renamed.id, renamed.parentId, "c")).changed;
            pull();
            // The stored last success time reaching the move's change stamp shows the rename has
            // been processed.
            Assert.True(until(() => Settings.GetSetting(Settings.SettingKey.LastSyncSuccessTime).value == changed.ToString()));
            using (FileManagement files = new FileManagement(EvveLio.Request.RequestObjects.DataSet.SYNC))
            {
                // The sibling's journal path must remain under aXb after a_b is renamed.
                Assert.Equal("{syncfolder}\\aXb\\s.txt", files.fullPathFromResourceId(sibling.id));
            }
        }

        [Fact]
        public void DownloadGivesWayToAPendingUploadAndReplacesAnIncomingAction()
        {
            queues.addIncomingAction("r1", "p", "n", ResourceType.FILE, ActionType.DELETE, 1, 0, "");
            // A download for the same resource replaces the queued incoming action.
            queues.addToDownloadQueue("r1", "p", 1, "n", "sum", 2);
            Assert.Equal(0, rows("inAction"));
            Assert.Equal(1, rows("down"));

            // The upload row is inserted directly, so no upload worker picks it up while the
            // download is refused.
            StandardQueries.executeNonQuery("INSERT INTO up (initiatedBy, resourceId, size, filePath) VALUES (1, 'r2', 1, 'x')", DB.queues);
            queues.addToDownloadQueue("r2", "p", 1, "n", "sum", 2);
            Assert.Equal(0, rows("down", "resourceId = 'r2'"));
        }

        [Fact]
        public void IncomingActionsGiveWayToOtherQueuesButDeletes()
        {
            queues.addToDownloadQueue("r1", "p", 1, "n", "sum", 2);
            // A rename gives way to the download already queued for r1.
            queues.addIncomingAction("r1", "p", "n", ResourceType.FILE, ActionType.RENAME, 3, 0, "");
            Assert.Equal(0, rows("inAction"));
            Assert.Equal(QueueMarshall.QueueState.NONE | QueueMarshall.QueueState.DOWNLOAD, queues.resourceQueueState("r1"));

            // A delete is queued alongside the download and does not give way to it.
            queues.addIncomingAction("r1", "p", "n", ResourceType.FILE, ActionType.DELETE, 3, 0, "");
            Assert.Equal(QueueMarshall.QueueState.INACTION | QueueMarshall.QueueState.DOWNLOAD, queues.resourceQueueState("r1"));
        }

        [Fact]
        public void OutgoingDeleteCancelsADownloadOrRewritesAnUnsentAction()
        {
            queues.addToDownloadQueue("r1", "p", 1, "n", "sum", 2);
            // The delete cancels the queued download and adds no outgoing action of its own.
            queues.addOutgoingAction(ResourceType.FILE, ActionType.DELETE, local("n"), local("n"), "r1");
            Assert.Equal(0, rows("down") + rows("outAction"));

            string made = local("Made");
            queues.addOutgoingAction(ResourceType.FOLDER, ActionType.MAKE_DIR, made, made);
            // Deleting a folder whose MAKE_DIR is still unsent rewrites that row to type 1,
            // leaving a single row.
            queues.addOutgoingAction(ResourceType.FOLDER, ActionType.DELETE, made, made);
            Assert.Equal(1, rows("outAction", "actionType = 1 AND newPath = '" + made + "'"));
            Assert.Equal(1, rows("outAction"));

            // '_' in a deleted name matches only itself: the action for aXb stays as it is.
            string other = local("aXb");
            queues.addOutgoingAction(ResourceType.FOLDER, ActionType.MAKE_DIR, other, other);
            queues.addOutgoingAction(ResourceType.FILE, ActionType.DELETE, local("a_b"), local("a_b"));
            Assert.Equal(1, rows("outAction", "actionType = 2 AND newPath = '" + other + "'"));
        }

        [Fact]
        public void UploadIsRefusedWhenTheSyncSpaceIsUsedUp()
        {
            // A limit of 0 means any file is too large, so the upload is refused and the
            // out-of-space flag is raised.
            Settings.SetValue(Settings.SettingKey.SyncFolderResourceLimit, "0");
            Settings.SetValue(Settings.SettingKey.SyncFolderOutOfSpace, "false");
            new QueueMarshall(Initiator.INDEXER).addToUploadQueue(local("big.txt", "too big"));

            Assert.Equal(0, rows("up"));
            Assert.Equal("true", Settings.GetSetting(Settings.SettingKey.SyncFolderOutOfSpace).value);
        }

        [Fact]
        public void DownloadAndActionRecordsAreSavedToTheirOwnTables()
        {
            down record = new down();
            record.Populate("r1", 1, "p", "n", "sum", 2);
            failed_down failed = new failed_down();
            failed.Populate("r2", 1, "p", "n", "sum", 2);
            inAction action = new inAction();
            action.Populate(Initiator.IN_SYNCER, ActionType.DELETE, "r3", "n", ResourceType.FILE, "", "", "p", 2, "", 0);
            failed_inAction failedAction = new failed_inAction();
            failedAction.Populate(Initiator.IN_SYNCER, ActionType.DELETE, "r4", "n", ResourceType.FILE, "", "", "p", 2, "", 0);
            using (DataController dc = StandardQueries.getControllerFromType(DB.queues))
            {
                // Each Save writes one row, so four records give 4, each into its own table.
                Assert.Equal(4, record.Save(dc) + failed.Save(dc) + action.Save(dc) + failedAction.Save(dc));
            }

            Assert.Equal(1, rows("down", "resourceId = 'r1'"));
            Assert.Equal(1, rows("failed_down", "resourceId = 'r2'"));
            Assert.Equal(1, rows("inAction", "resourceId = 'r3'"));
            Assert.Equal(1, rows("failed_inAction", "resourceId = 'r4'"));
        }
    }
}
