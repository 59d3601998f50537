/*
 * Payload of a log_request push, parsed from PushedObject.data, naming the device, storage bucket
 * and key fields, and a timestamp.
 */
namespace RalraRex.Push
{
    public class LogRequestMessage
    {
        public string device_id { get; set; }
        public string aws_key_id {get;set;}
        public string aws_secret_key {get;set;}
        public string log_bucket {get;set;}
        public int timestamp { get; set; } 
    }
}
