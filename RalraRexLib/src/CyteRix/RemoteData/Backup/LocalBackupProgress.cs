using RalraRex.InterApp.Remoting.RemotedObjects;
using RalraRex.RemoteData.Backup;

namespace CyteRix.RemoteData.Backup
{
    /// <summary>The progress of a backup run inside the client program (a drag-and-drop backup).</summary>
    public class LocalBackupProgress : RemoteBackupProgress
    {
    }

    /// <summary>Shows a backup's progress: told when the run starts, pauses or stops.</summary>
    public interface IBackupProgressReceiver
    {
        void progressUpdate();
    }

    /// <summary>
    /// The client program's reporter: a backup's run, pause and stop become the backup's own
    /// events, and the receiver updates its display.
    /// </summary>
    public class LocalBackupProgressReporter : IBackupProgressReporter
    {
        private readonly IBackupProgressReceiver _receiver;

        public LocalBackupProgressReporter(IBackupProgressReceiver receiver)
        {
            _receiver = receiver;
        }

        public void signalBackupRunning(BackupAsync backup)
        {
            backup.OnBackupResumed();
            _receiver.progressUpdate();
        }

        public void signalBackupPaused(BackupAsync backup)
        {
            backup.OnBackupPaused();
            _receiver.progressUpdate();
        }

        public void signalBackupStopped(BackupAsync backup)
        {
            backup.OnBackupStopped();
            _receiver.progressUpdate();
        }
    }
}
