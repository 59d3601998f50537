/*
 * Payload of an open_folder push, naming a resource and a device.
 */
namespace RalraRex.Push
{
    public class OpenFolderMessage
    {
        public string resource_id { get; set; }
        public string device_id { get; set; } 
    }
}
