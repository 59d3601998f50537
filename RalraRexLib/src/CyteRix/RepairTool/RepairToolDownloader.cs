using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CyteRix.GlobalSettings;
using RalraRex;
using RalraRex.Utilities;

namespace CyteRix.RepairTool
{
    /// <summary>
    /// Runs a repair that the server asked for: the repair tool is fetched from the server into
    /// the RTool folder and run with the requested repair type.
    /// </summary>
    public static class RepairToolDownloader
    {
        public const string TOOL_NAME = "RepairTool.exe";

        /// <summary>
        /// The request's timestamp is stored before anything runs, so a request that comes twice
        /// (live push and push history) runs once; the fetch and the run have a thread of their own.
        /// </summary>
        public static void RunRepairAsync(string repairType, int timestamp)
        {
            Settings.SetValue(Settings.SettingKey.LastRepairTimeStamp, timestamp.ToString());
            Thread repairThread = new Thread(() => runRepair(repairType));
            repairThread.Name = "RepairToolThread";
            repairThread.IsBackground = true;
            repairThread.Start();
        }

        private static void runRepair(string repairType)
        {
            try
            {
                string toolDir = SystemInfo.getRepairToolPath();
                Directory.CreateDirectory(toolDir);
                string toolPath = Path.Combine(toolDir, TOOL_NAME);
                using (MPBClient client = new MPBClient())
                {
                    File.WriteAllBytes(toolPath, client.getRepairTool());
                }
                Logger.logMessage("running repair tool: " + repairType, Logger.LogFile.RTOOL);
                Process tool = Process.Start(new ProcessStartInfo(toolPath, repairType) { UseShellExecute = false, WorkingDirectory = toolDir });
                tool.WaitForExit();
                Logger.logMessage("repair tool exited with " + tool.ExitCode, Logger.LogFile.RTOOL);
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.RTOOL);
            }
        }
    }
}
