using System;
using System.IO;
using CyteRix.VSS;
using RalraRex.Utilities;

namespace CyteRix.RemoteData.Backup
{
    /// <summary>
    /// A file whose content key is known: the MD5 checksum and the hash of its rsync signature,
    /// which is kept in a temporary file at pathToSig. Building one reads the whole file.
    /// </summary>
    public class DataCheckQueueItem
    {
        public string filePath;
        public long size;
        public long mtime;
        public string existingChecksum;
        public string existingResourceId;
        public string checksum;
        public string sighash;
        public string pathToSig;

        /// <summary>The key the server stores the content under.</summary>
        public string key
        {
            get { return checksum + "." + sighash; }
        }

        public DataCheckQueueItem()
        {
        }

        public DataCheckQueueItem(BackupQueueItem item, IFileAccessor fileAccessor)
        {
            filePath = item.filePath;
            size = item.size;
            mtime = item.mtime;
            existingChecksum = item.existingChecksum;
            existingResourceId = item.existingResourceId;
            pathToSig = Path.Combine(Directory.CreateDirectory(Path.Combine(SystemInfo.getResourceDir(), "signatures")).FullName, Guid.NewGuid().ToString("N") + ".sig");
            using (Stream stream = fileAccessor.getFileStream(filePath))
            {
                var signature = Duplicati.Library.SharpRSync.Streaming.Helper.generateSignature(stream, pathToSig);
                checksum = signature.fileHash;
                sighash = signature.sigHash;
            }
        }
    }
}
