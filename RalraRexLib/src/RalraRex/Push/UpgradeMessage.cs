/*
 * Payload of an upgraded push, carrying only an UpgradeType value.
 */
namespace RalraRex.Push
{
    public class UpgradeMessage
    {
        public UpgradeType upgrade_type{get; set; }
    }
}
