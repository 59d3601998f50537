/*
 * Envelope for every push: a PushType tag plus raw data, which is parsed again according to that
 * tag.
 */
namespace RalraRex.Push
{
    public class PushedObject
    {
        public PushType push_type { get; set; }
        public object data { get; set; } 
    }
}
