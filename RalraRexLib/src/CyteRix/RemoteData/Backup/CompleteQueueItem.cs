using System;

namespace CyteRix.RemoteData.Backup
{
    /// <summary>
    /// A file ready to be stored on the server, in the folder with resource id parentFolderId.
    /// </summary>
    public class CompleteQueueItem : IDisposable
    {
        public FolderCreateQueueItem folderCreateQueueItem;
        public string parentFolderId;
        public int failedCompleteCount;

        public CompleteQueueItem()
        {
        }

        public CompleteQueueItem(FolderCreateQueueItem folderCreateQueueItem, string parentFolderId)
        {
            this.folderCreateQueueItem = folderCreateQueueItem;
            this.parentFolderId = parentFolderId;
        }

        public void Dispose()
        {
            folderCreateQueueItem.Dispose();
        }
    }
}
