// Stand-in for the vendor's upload of a log zip to S3 (outside code; S3 is a host that can't be
// had here): the zip is stored in the server stand-in's folder, under
// logs/<bucket>/<user id>/<computer id>/.
using System.IO;
using ServerStandIn;

namespace EvveLio.DataTransfer
{
    public static class LogUploader
    {
        public static void uploadLogsToS3(string zipFilePath, string bucket, string userId, string computerId, string keyId, string secretKey)
        {
            string dir = Directory.CreateDirectory(Path.Combine(ServerStore.Dir, "logs", bucket, userId, computerId)).FullName;
            File.Copy(zipFilePath, Path.Combine(dir, Path.GetFileName(zipFilePath)), true);
        }
    }
}
