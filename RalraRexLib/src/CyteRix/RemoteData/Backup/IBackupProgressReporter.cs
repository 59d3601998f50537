using RalraRex.RemoteData.Backup;

namespace CyteRix.RemoteData.Backup
{
    /// <summary>
    /// Tells the clients that a backup run has started or resumed, paused, or stopped.
    /// </summary>
    public interface IBackupProgressReporter
    {
        void signalBackupRunning(BackupAsync backup);
        void signalBackupPaused(BackupAsync backup);
        void signalBackupStopped(BackupAsync backup);
    }
}
