namespace CyteRix.RemoteData.Backup
{
    /// <summary>
    /// A file found for backup: mtime is its last write time as DateTime.ToBinary, and the
    /// existing values are those of its file_journal row, if any.
    /// </summary>
    public class BackupQueueItem
    {
        public string filePath;
        public long size;
        public long mtime;
        public string existingChecksum;
        public string existingResourceId;

        public BackupQueueItem(string filePath, long size, long mtime, string existingChecksum, string existingResourceId)
        {
            this.filePath = filePath;
            this.size = size;
            this.mtime = mtime;
            this.existingChecksum = existingChecksum;
            this.existingResourceId = existingResourceId;
        }
    }
}
