/*
 * Payload of a run_repair_request push: a device, a repair kind and a timestamp.
 */
namespace RalraRex.Push
{
    public class RunRepairRequestMessage
    {
        public string device_id { get; set; }
        public string repair_type { get; set; }
        public int timestamp { get; set; } 
    }
}
