namespace RalraRex.RemoteData.Backup
{
    /// <summary>
    /// A file_journal row that the analyser matched against a queued file.
    /// </summary>
    internal class AnalyseResultItem
    {
        public long mtime;
        public string file;
        public string dbChecksum;
        public string resourceId;
    }
}
