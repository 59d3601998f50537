using System;
using RalraRex;

namespace CyteRix.RemoteData.Backup
{
    /// <summary>
    /// An uploaded file whose folder must exist on the server before the file is stored in it.
    /// parentPath is the remote folder, remoteParentPath the same with a trailing backslash, as
    /// file_journal keeps it.
    /// </summary>
    public class FolderCreateQueueItem : IDisposable
    {
        public UploadQueueItem uploadQueueItem;
        public string parentPath;
        public string remoteParentPath;
        public int failedFolderAttempts;

        public FolderCreateQueueItem()
        {
        }

        public FolderCreateQueueItem(UploadQueueItem uploadQueueItem, string deviceId)
        {
            PathUtils paths = new PathUtils(deviceId);
            this.uploadQueueItem = uploadQueueItem;
            remoteParentPath = paths.getParentPath(paths.convertToRemotePath(uploadQueueItem.filePath));
            parentPath = remoteParentPath.TrimEnd('\\');
        }

        public void Dispose()
        {
            uploadQueueItem.Dispose();
        }
    }
}
