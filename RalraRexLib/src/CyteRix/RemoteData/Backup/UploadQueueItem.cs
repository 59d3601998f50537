using System;
using System.IO;
using CyteRix.VSS;
using EvveLio.DataTransfer;

namespace CyteRix.RemoteData.Backup
{
    /// <summary>
    /// A file on its way to the server. Changed files are sent whole; the server then asks for a
    /// version of the existing resource.
    /// </summary>
    public class UploadQueueItem : IDisposable
    {
        public string filePath, fileName, checksum, sighash, pathToSig;
        public long size, mtime;
        public string existingChecksum, existingSighash, existingResourceId;
        public bool isVersionUpload, isWholeFileVersionUpload;
        public string pathToDelta, deltaChecksum, deltaSighash;
        public long deltaSize;
        public UploadRequest signedUpload, deltaSignedUpload;
        public int failedUploadAttempts;
        public string uploadBucket;
        public bool usedMultiPartUpload;
        /// <summary>The bytes of this file already added to the progress.</summary>
        public long bytesCounted;

        public string key
        {
            get { return checksum + "." + sighash; }
        }

        public UploadQueueItem()
        {
        }

        public UploadQueueItem(DataCheckQueueItem item, IFileAccessor fileAccessor, UploadRequest signedUpload)
        {
            filePath = item.filePath;
            fileName = Path.GetFileName(item.filePath);
            size = item.size;
            mtime = item.mtime;
            checksum = item.checksum;
            sighash = item.sighash;
            pathToSig = item.pathToSig;
            existingChecksum = item.existingChecksum;
            existingResourceId = item.existingResourceId;
            this.signedUpload = signedUpload;
        }

        /// <summary>
        /// The bytes not yet counted, once transferred of them are sent; a final call counts the
        /// whole file. The total counted never exceeds the size.
        /// </summary>
        public long getUploadedBytesIncrement(long transferred, bool final)
        {
            long target = final ? size : Math.Min(transferred, size);
            long increment = Math.Max(0, target - bytesCounted);
            bytesCounted += increment;
            return increment;
        }

        public void Dispose()
        {
            foreach (string temporary in new[] { pathToSig, pathToDelta })
            {
                try
                {
                    if (!String.IsNullOrEmpty(temporary))
                    {
                        File.Delete(temporary);
                    }
                }
                catch (Exception) { }
            }
        }
    }
}
