using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CyteRix.GlobalSettings;
using CyteRix.RepairTool;
using Ionic.Zip;
using RalraRex.Push;
using RalraRex.Utilities;
using ServerStandIn;
using Xunit;

namespace RalraRex.Tests
{
    /// <summary>
    /// Push messages are published as the README says: one JSON line appended to the user's
    /// channel in the server stand-in's folder.
    /// </summary>
    public class PushTests
    {
        const string Key = "YOUR-PUSH-SUBSCRIBE-KEY";
        readonly string channel = Guid.NewGuid().ToString("N");

        public PushTests()
        {
            SettingsTests.holdBackgroundImport();
            Environment.SetEnvironmentVariable("RALRAREX_SERVER_DIR", Path.Combine(Path.GetTempPath(), "srv-" + Guid.NewGuid().ToString("N")));
        }

        void publish(string type, string data)
        {
            string dir = Directory.CreateDirectory(Path.Combine(ServerStore.Dir, "push")).FullName;
            File.AppendAllText(Path.Combine(dir, channel + ".jsonl"), "{\"push_type\":\"" + type + "\",\"data\":" + data + "}\n");
        }

        static void waitFor(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
        }

        [Fact]
        public void PublishedMessagesReachTheirEventsForTheTypesListenedTo()
        {
            var listener = new PushListener(Key);
            var seen = new List<string>();
            listener.SyncNotifyMessageReceived += (s, e) => seen.Add("sync " + e.sync + " " + e.settings);
            listener.RemoteBackupStartMessageReceived += (s, e) => seen.Add("start " + e.timestamp);
            listener.LogRequestMessageReceived += (s, e) => seen.Add("log");
            listener.start(channel, PushType.sync_notify | PushType.initiate_backup);
            Thread.Sleep(1000);

            publish("sync_notify", "{\"sync\":true,\"settings\":false}");
            publish("log_request", "{\"timestamp\":5}");
            publish("initiate_backup", "{\"timestamp\":7}");
            waitFor(() => seen.Count >= 2);
            listener.stop();

            Assert.Equal(new[] { "sync True False", "start 7" }, seen);
        }

        [Fact]
        public void HistoryReplayFindsTheNewestRequestOfEachType()
        {
            publish("log_request", "{\"timestamp\":1,\"log_bucket\":\"old\"}");
            publish("run_repair_request", "{\"timestamp\":2,\"repair_type\":\"index\"}");
            publish("log_request", "{\"timestamp\":3,\"log_bucket\":\"new\"}");
            publish("initiate_backup", "{\"timestamp\":4}");
            publish("log_request", "\"unreadable\"");

            var listener = new PushListener(Key);

            Assert.Equal("new", listener.getMostRecentLogRequest(channel).log_bucket);
            Assert.Equal("index", listener.getMostRecentRepairRequest(channel).repair_type);
            Assert.Equal(4, listener.getMostRecentRemoteStartMessage(channel).timestamp);
        }

        [Fact]
        public void LogRequestLeavesAZipOfTheLogsInTheServersFolder()
        {
            Settings.SetValue(Settings.SettingKey.UserID, "u1");
            Settings.SetValue(Settings.SettingKey.ComputerSourceID, "pc1");
            Logger.logMessage("before the log request", Logger.LogFile.PUSH);

            Assert.True(LogZip.sendLogs(new LogRequestMessage { device_id = "u1", log_bucket = "logs", timestamp = 5 }));

            string zip = Directory.GetFiles(Path.Combine(ServerStore.Dir, "logs", "logs", "u1", "pc1")).Single();
            using (ZipFile logs = ZipFile.Read(zip))
            {
                Assert.Contains("PUSH.log", logs.EntryFileNames);
                Assert.Contains("DEBUG_INFO.log", logs.EntryFileNames);
            }
        }

        [Fact]
        public void RepairRequestRunsTheServersToolAndStoresItsTimestamp()
        {
            string toolLog = Path.Combine(SystemInfo.getRepairToolPath(), "RepairTool.log");
            File.Delete(toolLog);

            RepairToolDownloader.RunRepairAsync("index", 1234);
            waitFor(() => File.Exists(toolLog));

            Assert.Equal("1234", Settings.GetSetting(Settings.SettingKey.LastRepairTimeStamp).value);
            Assert.EndsWith("repair index", File.ReadAllText(toolLog).Trim());
        }

        [Fact]
        public void ListenerWaitsBeforeSubscribingAgainWhileTheServerIsUnreachable()
        {
            // The server's folder lies below a plain file, so each Subscribe throws at once.
            string file = Path.Combine(Path.GetTempPath(), "unreachable-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(file, "");
            Environment.SetEnvironmentVariable("RALRAREX_SERVER_DIR", Path.Combine(file, "srv"));
            Func<int> failures = () => new[] { "PUSH_prev.log", "PUSH.log" }
                .Select(name => Path.Combine(SystemInfo.getLogDir(), name)).Where(File.Exists)
                .Sum(log =>
                {
                    using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                    {
                        return reader.ReadToEnd().Split('\n').Count(line => line.Contains(file) && line.Contains("Exception"));
                    }
                });

            var listener = new PushListener(Key);
            listener.start(channel, PushType.All);
            waitFor(() => failures() > 0);
            Thread.Sleep(1000);
            listener.stop();
            File.Delete(file);

            Assert.Equal(1, failures());
        }
    }
}
