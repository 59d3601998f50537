using System;
using RalraRex.Engine.Backup;
using RalraRex.InterApp.Remoting;
using RalraRex.InterApp.Remoting.ClientServer.Backup;

namespace RalraRex.InterApp.Remoting.ClientServer
{
    /// <summary>
    /// Limits how often backup progress is pushed to other processes.
    /// </summary>
    public static class SafeServerCommands
    {
        private static int lastProgressUpdate = 0;

        /// <summary>
        /// Sends at most one update per 100 ms unless forceUpdate is set, so the final state can
        /// always be sent.
        /// </summary>
        public static void signalProgressUpdate(bool forceUpdate)
        {
            // TickCount is milliseconds since startup and wraps after about 24.9 days; the elapsed time
            // is taken unsigned so it stays right across the wrap. The last send time is recorded only
            // when an update actually goes out.
            if (((uint)(System.Environment.TickCount - lastProgressUpdate) > 100) || forceUpdate)
            {
                SingleInstanceServers.backupProgress.signalUpdateAllPoperties();
                lastProgressUpdate = Environment.TickCount;
            }
        }
    }
}
