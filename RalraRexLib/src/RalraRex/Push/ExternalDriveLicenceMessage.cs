/*
 * Payload of an external_drives push, parsed from PushedObject.data, holding one action field.
 */
namespace RalraRex.Push
{
    public class ExternalDriveLicenceMessage
    {
        public string action { get; set; } 
    }
}
