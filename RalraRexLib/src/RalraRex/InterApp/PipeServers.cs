/*
 * Holds one shared named-pipe server, created and started lazily on first access. It is restarted
 * on access whenever it has stopped, unless a full abort was requested.
 */
using PipeServer;

namespace RalraRex.InterApp
{
    public static class PipeServers
    {
        private static Server _pipeServer;
        public static Server pipeServer
        {
            get
            {
                // After stopAllServers(false) the next access restarts the server; after
                // stopAllServers(true) a stopped server is returned as is.
                if (_pipeServer == null || (!_pipeServer.Running && !totalAbort))
                {
                    _pipeServer = new Server();
                    _pipeServer.PipeName = "\\\\.\\pipe\\backupstackipcpipe";
                    _pipeServer.Start();
                }

                return _pipeServer;
            }
        }

        private static bool totalAbort = false;
        public static void stopAllServers(bool fullAbort)
        {
            totalAbort = fullAbort;
            if (_pipeServer != null)
            {
                _pipeServer.Stop();
            }
        }
    }
}
