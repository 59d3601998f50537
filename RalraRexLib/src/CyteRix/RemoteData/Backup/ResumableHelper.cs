/*
 * Finds or creates a resumable upload target for a file and keeps it in the resumable_upload
 * table, so a later attempt can resume with the same URL. getResumableUrl reuses a stored row
 * matching checksum, sighash and file path, or asks the client for a new target and saves it; the
 * expunge methods delete stored rows.
 */
using System;
using RalraRex.Database;
using RalraRex.DatabaseV2;
using RalraRex.Utilities;
using EvveLio.DataTransfer;
using EvveLio.Request.RequestObjects.File;

namespace CyteRix.RemoteData.Backup
{
    public static class ResumableHelper
    {
        public static UploadRequest getResumableUrl(string checksum, string sighash, string filePath, RalraRex.MPBClient client)
        {
            // 1 - attempt resume
            using (RalraRex.DataController dataController = StandardQueries.getControllerFromType(DB.resumable_upload))
            {
                CyteRix.DatabaseV2.resumable_upload whereBit = new CyteRix.DatabaseV2.resumable_upload
                {
                    checksum = checksum,
                    sighash = sighash,
                    filePath = filePath
                };

                // A stored row is returned as is, with AttemptResume set; its expiry is not
                // checked here, only passed on in UrlExpiry.
                if (whereBit.Load(dataController))
                {
                    return new UploadRequest
                    {
                        Bucket = whereBit.bucket,
                        Checksum = checksum,
                        UploadKey = whereBit.uploadKey,
                        Url = whereBit.url,
                        UrlExpiry = DateTime.FromBinary(whereBit.urlExpires),
                        IsResumableUrl = true,
                        AttemptResume = true
                    };
                }

                ResumableUploadUrl responseData = client.initiateResumableUpload(checksum + "." + sighash);

                whereBit.bucket = responseData.bucket;
                whereBit.uploadKey = responseData.upload_key;
                whereBit.url = responseData.upload_url;
                // Expiry is stored as a DateTime binary value, read back with FromBinary above; a
                // url_lifetime of 3600 gives a time one hour after now in UTC.
                whereBit.urlExpires = DateTime.UtcNow.AddSeconds(responseData.url_lifetime).ToBinary();

                whereBit.Save(dataController);

                return UploadRequest.fromResumeableUploadItem(responseData);
            }
        }

        public static void expungeResumableUpload(string checksum, string sighash)
        {
            // Deletes every row for this checksum and sighash, whatever its file path.
            string sql = string.Format("DELETE FROM resumable_upload WHERE checksum = '{0}' AND sighash = '{1}'",
                DBUtils.sqliteEscapeString(checksum), DBUtils.sqliteEscapeString(sighash));
            StandardQueries.executeNonQuery(sql, DB.resumable_upload);
        }

        public static void expungeResumableUpload(string datakey)
        {
            // Only a 65-character key is handled: a 32-character checksum, one separator, then the
            // sighash, the same shape as the checksum.sighash key sent above. Any other length
            // does nothing.
            if (datakey.Length != 65) return;
            expungeResumableUpload(datakey.Substring(0, 32), datakey.Substring(33));
        }
    }
}
