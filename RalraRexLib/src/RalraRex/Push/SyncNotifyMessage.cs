/*
 * Payload of a sync_notify push: two boolean flags and a device id.
 */
namespace RalraRex.Push
{
    public class SyncNotifyMessage
    {
        public bool sync { get; set; }
        public bool settings { get; set; }
        public string device_id { get; set; } 
    }
}
