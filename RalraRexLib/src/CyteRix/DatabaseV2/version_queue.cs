namespace CyteRix.DatabaseV2
{
    /// <summary>
    /// A row of version_queue: a delta version waiting for the server to validate it. The field
    /// types are those the SQLite reader returns for the columns.
    /// </summary>
    public class version_queue
    {
        public string resourceId;
        public long version;
        public double mtime;
        public string checksum;
        public string sighash;
        public long size;
        public byte[] signature;
        public double requestTime;
        public string path;
        public double validateAfter;
    }
}
