using System;
using RalraRex.InterApp.Remoting.ClientServer;
using RalraRex.InterApp.Remoting.RemotedObjects;
using RalraRex.RemoteData.Backup;
using RalraRex.Utilities;

namespace CyteRix.RemoteData.Backup
{
    /// <summary>
    /// The service's reporter: a backup's run, pause and stop become the backup state that the
    /// remoting clients read (each change signals BackupStateChanged to them), and the backup's
    /// own events.
    /// </summary>
    public class RemotingBackupProgressReporter : IBackupProgressReporter
    {
        public void signalBackupRunning(BackupAsync backup)
        {
            setBackupState(RemoteCommands.BackupState.RUNNING);
            backup.OnBackupResumed();
        }

        public void signalBackupPaused(BackupAsync backup)
        {
            setBackupState(RemoteCommands.BackupState.PAUSED);
            backup.OnBackupPaused();
        }

        public void signalBackupStopped(BackupAsync backup)
        {
            setBackupState(RemoteCommands.BackupState.STOPPED);
            backup.OnBackupStopped();
        }

        /// <summary>A failure to reach the remoting server is logged; the backup goes on.</summary>
        private static void setBackupState(RemoteCommands.BackupState state)
        {
            try
            {
                SingleInstanceServers.commands.backupState = state;
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.REMOTING);
            }
        }
    }
}
