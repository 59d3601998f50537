namespace CyteRix.InterApp.Remoting.RemotedObjects
{
    /// <summary>
    /// The progress of a backup run, as the backup engine fills it and clients read it.
    /// </summary>
    public interface IBackupProgress
    {
        bool queueingComplete { get; set; }
        bool queueAnalysisComplete { get; set; }
        string currentFilePath { get; set; }
        string currentFileName { get; set; }
        long currentFileSize { get; set; }
        string miscAction { get; set; }
        long bytesPerSecond { get; set; }
        long queueFilesAnalysed { get; set; }
        /// <summary>
        /// Totals without a setter change only through the increment methods or resetToDefaults.
        /// </summary>
        long bytesStored { get; }
        long totalFiles { get; }
        long filesComplete { get; }
        long bytesTotal { get; }
        long currentFileBytesComplete { get; set; }
        long bytesUploaded { get; }
        float analysedPercent { get; }
        long realTimeBytesUploaded { get; }
        long realTimeTotalBytesPending { get; }
        float filePercent { get; }
        float totalPercent { get; }
        float totalUploadPercent { get; }

        /// <summary>
        /// Each increment method adds its argument to the matching total; resetToDefaults is the
        /// only other way to change them.
        /// </summary>
        void incrementBytesStored(long increment);
        void incrementTotalFiles(long increment);
        void incrementFilesComplete(long increment);
        void incrementBytesTotal(long increment);
        void incrementCurrentFileBytesComplete(long increment);
        void incrementBytesUploaded(long increment);
        void resetToDefaults();
    }
}
