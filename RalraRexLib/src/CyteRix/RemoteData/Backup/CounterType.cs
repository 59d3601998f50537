namespace CyteRix.RemoteData.Backup
{
    /// <summary>
    /// The kinds of file the backup report counts; FILEMAX5 counts files over the size limit.
    /// </summary>
    public enum CounterType
    {
        VIDEO, PHOTOS, DOCUMENTS, MUSIC, OTHER, FILEMAX5
    }
}
