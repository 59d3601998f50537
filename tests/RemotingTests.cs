using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using RalraRex.InterApp.Remoting.ClientServer;
using RalraRex.InterApp.Remoting.RemotedObjects;
using RalraRex.RemoteData.Backup;
using CyteRix.RemoteData.Backup;
using Xunit;

namespace RalraRex.Tests
{
    /// <summary>
    /// One mono process is the service side, with the remoting servers and command handlers as
    /// the service's ServiceMain sets them up; another is a client.
    /// </summary>
    public class RemotingTests
    {
        /// <summary>Handlers live in objects marshalled by reference, as the service's do.</summary>
        public class Recorder : MarshalByRefObject
        {
            public void record(string name) { Console.WriteLine("handled " + name); }
            /// <summary>What the service's startBackup does: the run stops at the licence check.</summary>
            public void onStart(object s, EventArgs e)
            {
                record("StartBackup");
                BackupAsync backup = new BackupAsync(new RemotingBackupProgressReporter(), SingleInstanceServers.backupProgress);
                if (backup.runBackup(false) == RunBackupReturnCode.LICENCE_ERROR)
                    SingleInstanceServers.commands.signalLicenseError();
            }
            public void onStop(object s, EventArgs e) { record("StopBackup"); }
            public void onPause(object s, EventArgs e) { record("PauseBackup"); }
            public void onResume(object s, EventArgs e) { record("ResumeBackup"); }
            public void onPerformance(object s, EventArgs e) { record("ClientChangedPerformanceSettings"); }
            public void onLicenseError(object s, EventArgs e) { record("LicenseError"); }
        }

        /// <summary>The service side, run in another process until its input ends.</summary>
        public static void runService()
        {
            SingleInstanceServers.startAllServers();
            RemoteCommands commands = SingleInstanceServers.commands;
            Recorder service = new Recorder();
            commands.StartBackup.addHandler(service.onStart);
            commands.StopBackup.addHandler(service.onStop);
            commands.PauseBackup.addHandler(service.onPause);
            commands.ResumeBackup.addHandler(service.onResume);
            commands.ClientChangedPerformanceSettings.addHandler(service.onPerformance);
            SingleInstanceServers.backupProgress.incrementTotalFiles(3);
            SingleInstanceServers.backupProgress.incrementBytesTotal(4096);
            BackupAsync paused = new BackupAsync(null, SingleInstanceServers.backupProgress);
            paused.BackupPaused += (s, e) => service.record("BackupPaused");
            new RemotingBackupProgressReporter().signalBackupPaused(paused);
            Console.WriteLine("ready");
            Console.In.ReadLine();
        }

        /// <summary>The client side, run in another process: what a client program does.</summary>
        public static void runClient()
        {
            // A call gets 100 ms, which the first ones of a cold process may need to connect.
            for (int i = 0; i < 50 && SafeClientCommands.getBackupState() != RemoteCommands.BackupState.PAUSED; i++) Thread.Sleep(100);
            Console.WriteLine("state " + SafeClientCommands.getBackupState());
            RemoteCommands commands = (RemoteCommands)SingleInstanceClients.commands.remoteObject.remotedObject;
            commands.LicenseError.addHandler(new Recorder().onLicenseError);
            RemoteBackupProgress progress = (RemoteBackupProgress)SingleInstanceClients.backupProgress.remoteObject.remotedObject;
            Console.WriteLine("files " + progress.totalFiles + " bytes " + progress.bytesTotal);
            foreach (SafeClientCommands.COMMAND command in Enum.GetValues(typeof(SafeClientCommands.COMMAND)))
            {
                Console.WriteLine(command + " " + SafeClientCommands.runSafeCommand(command));
            }
        }

        /// <summary>
        /// Runs one side in a mono process of its own, with a temp folder of its own for the
        /// remoting socket, and this test assembly on its path for the other side's handlers.
        /// </summary>
        internal static Process start(string side, string tempDir)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            var psi = new ProcessStartInfo("csharp", "-r:RalraRex.Tests.dll -e \"RalraRex.Tests." + side + "();\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, WorkingDirectory = dir };
            psi.EnvironmentVariables["MONO_PATH"] = dir;
            psi.EnvironmentVariables["TMPDIR"] = tempDir;
            return Process.Start(psi);
        }

        [Fact]
        public void ClientCommandsReachTheServiceAndTheClientSeesStateSignalsAndProgress()
        {
            string tempDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ipc-" + Guid.NewGuid().ToString("N"))).FullName;
            using (Process service = start("RemotingTests.runService", tempDir))
            {
                string handled = "", line;
                while ((line = service.StandardOutput.ReadLine()) != null && line != "ready") handled += line + "\n";
                string seen;
                using (Process client = start("RemotingTests.runClient", tempDir))
                {
                    seen = client.StandardOutput.ReadToEnd();
                    client.WaitForExit();
                }
                service.StandardInput.Close();
                handled += service.StandardOutput.ReadToEnd();
                service.WaitForExit();

                Assert.Equal("state PAUSED\nfiles 3 bytes 4096\nhandled LicenseError\nSTART_BACKUP True\nSTOP_BACKUP True\nPAUSE_BACKUP True\n"
                    + "RESUME_BACKUP True\nCLIENT_CHANGED_PERFORMANCE_SETTING True", seen.Trim());
                Assert.Equal("handled BackupPaused\nhandled StartBackup\nhandled StopBackup\nhandled PauseBackup\nhandled ResumeBackup\nhandled ClientChangedPerformanceSettings", handled.Trim());
            }
        }
    }
}
