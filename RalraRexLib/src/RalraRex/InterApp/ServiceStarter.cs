using System;
using System.ServiceProcess;
using RalraRex.Utilities;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace RalraRex.InterApp
{
    public static class ServiceStarter
    {
        /* Returns true if the service is started, or becomes started after execution.
         * Returns false if the service cannot be started before or after attempts to do so.
         * This implies that the function can return true even if false was entered.
         */
        public static bool startService(bool useShellExec = true)
        {
            ServiceController sc = null;
            // Only true once the controller was built and its status read without throwing. The
            // later checks depend on that.
            bool statusRead = false;
            try
            {
                sc = new ServiceController("RalraRex");
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    return true;
                }
                statusRead = true;
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.SERVICE_STARTER);
            }

            // If the constructor or the status read above threw, sc may be null here. The
            // resulting exception is logged and the shell fallback below still runs.
            try
            {
                // Waits up to 10 seconds for Running. A timeout throws, gets logged, and execution
                // falls through to the helper executable.
                TimeSpan timeout = TimeSpan.FromMilliseconds(10000);
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.SERVICE_STARTER);
            }

            try
            {
                // The helper runs when the service could not be queried, or is still not Running
                // after the direct start attempt.
                if (!statusRead || sc.Status != ServiceControllerStatus.Running)
                {
                    if (useShellExec)
                    {
                        // Starts the helper from the same folder as this assembly and blocks until
                        // it exits. There is no timeout, so a helper that never exits hangs the
                        // caller.
                        string execPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Service Start.exe");
                        Process proc = new Process();
                        proc.StartInfo.FileName = execPath;
                        try
                        {
                            proc.Start();
                            proc.WaitForExit();
                        }
                        catch (Exception ex)
                        {
                            Logger.logException(ex, Logger.LogFile.SERVICE_STARTER);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.SERVICE_STARTER);
            }

            // The final status decides the result, read afresh since the helper may have started the
            // service. A null or unreachable controller ends up in the catch and returns false.
            try
            {
                sc.Refresh();
                if (sc.Status != ServiceControllerStatus.Running)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.SERVICE_STARTER);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true if the service is already Stopped or stops within 10 seconds. The status
        /// read before the try is not caught, so a missing service throws to the caller.
        /// </summary>
        public static bool stopService()
        {
            ServiceController sc = new ServiceController("RalraRex");
            if (sc.Status == ServiceControllerStatus.Stopped)
            {
                return true;
            }

            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(10000);
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
