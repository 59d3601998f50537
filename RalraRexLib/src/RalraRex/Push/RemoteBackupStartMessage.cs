/*
 * Payload of an initiate_backup push: a device id and a timestamp.
 */
namespace RalraRex.Push
{
    public class RemoteBackupStartMessage
    {
        public string device_id { get; set; }
        public int timestamp { get; set; }
    }
}
