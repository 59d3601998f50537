/*
 * Declares a public class with no members, importing the remoting and TCP channel namespaces.
 */
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

namespace RalraRex.InterApp.Remoting
{
    public class IPCChannels
    {
    }
}
