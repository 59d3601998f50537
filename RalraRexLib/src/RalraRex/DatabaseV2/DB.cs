namespace RalraRex.DatabaseV2
{
    /// <summary>
    /// The local SQLite databases. RalraRex is the settings database under its older name.
    /// </summary>
    public enum DB
    {
        settings, file_cache, sig_cache, version_queue, queues, resumable_upload, backup_conf, RalraRex
    }
}
