using System.Threading;
using CyteRix.InterApp.Remoting.RemotedObjects;

namespace CyteRix.RemoteData.Backup
{
    /// <summary>
    /// The upload pipeline a backup run feeds; processingDone is set once it has finished.
    /// </summary>
    internal interface IAsyncUploadProcessor
    {
        ManualResetEvent processingDone { get; set; }
        void startProcessing();
        void setProcessingDone();
        void updateSiteBackupProgressAsync(IBackupProgress progress);
    }
}
