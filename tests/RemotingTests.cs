using System;
using System.Collections.Generic;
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
    /// A second mono process is the service side, with the remoting servers and command handlers
    /// as the service's ServiceMain sets them up; this process is the client.
    /// </summary>
    public class RemotingTests
    {
        /// <summary>Handlers live in objects marshalled by reference, as the service's do.</summary>
        public class Recorder : MarshalByRefObject
        {
            public List<string> seen = new List<string>();
            public void record(string name) { lock (seen) seen.Add(name); Console.WriteLine("handled " + name); }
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

        /// <summary>The service side, run in the second process until its input ends.</summary>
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

        [Fact]
        public void ClientCommandsReachTheServiceAndTheClientSeesStateSignalsAndProgress()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            var psi = new ProcessStartInfo("csharp", "-r:RalraRex.Tests.dll -e \"RalraRex.Tests.RemotingTests.runService();\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, WorkingDirectory = dir };
            psi.EnvironmentVariables["MONO_PATH"] = dir;
            using (Process service = Process.Start(psi))
            {
                string handled = "", line;
                while ((line = service.StandardOutput.ReadLine()) != null && line != "ready") handled += line + "\n";

                Assert.Equal(RemoteCommands.BackupState.PAUSED, SafeClientCommands.getBackupState());
                RemoteCommands commands = (RemoteCommands)SingleInstanceClients.commands.remoteObject.remotedObject;
                Recorder client = new Recorder();
                commands.LicenseError.addHandler(client.onLicenseError);
                RemoteBackupProgress progress = (RemoteBackupProgress)SingleInstanceClients.backupProgress.remoteObject.remotedObject;
                Assert.Equal(4096, progress.bytesTotal);
                foreach (SafeClientCommands.COMMAND command in Enum.GetValues(typeof(SafeClientCommands.COMMAND)))
                {
                    Assert.True(SafeClientCommands.runSafeCommand(command));
                }
                service.StandardInput.Close();
                handled += service.StandardOutput.ReadToEnd();
                service.WaitForExit();

                Assert.Equal(new[] { "LicenseError" }, client.seen);
                Assert.Equal("handled BackupPaused\nhandled StartBackup\nhandled StopBackup\nhandled PauseBackup\nhandled ResumeBackup\nhandled ClientChangedPerformanceSettings", handled.Trim());
            }
        }
    }
}
