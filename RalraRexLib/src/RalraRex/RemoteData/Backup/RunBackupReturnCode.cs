namespace RalraRex.RemoteData.Backup
{
    /// <summary>
    /// What BackupAsync.runBackup did: started a run, found one running, or refused for the licence.
    /// </summary>
    public enum RunBackupReturnCode
    {
        OK, ALREADY_RUNNING, LICENCE_ERROR
    }
}
