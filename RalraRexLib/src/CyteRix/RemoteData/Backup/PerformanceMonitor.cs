using System;
using System.Threading;
using CyteRix.GlobalSettings;
using RalraRex.Utilities;

namespace CyteRix.RemoteData.Backup
{
    /// <summary>
    /// Holds the backup back as the user's performance setting says: PerformanceSelector 0 runs
    /// at full speed, each step above it makes every worker thread pause longer between items.
    /// </summary>
    public static class PerformanceMonitor
    {
        private const int PAUSE_PER_STEP_MS = 25;

        private static int _pauseMs = 0;

        public static void refreshPreferences()
        {
            try
            {
                int selector = 0;
                int.TryParse(Settings.GetSetting(Settings.SettingKey.PerformanceSelector).value, out selector);
                _pauseMs = Math.Max(0, selector) * PAUSE_PER_STEP_MS;
                Logger.logMessage("performance pause per item: " + _pauseMs + " ms", Logger.LogFile.PERF_MON);
            }
            catch (Exception ex)
            {
                Logger.logException(ex, Logger.LogFile.PERF_MON);
            }
        }

        public static void startPerformanceMoniterAsync()
        {
            ThreadPool.QueueUserWorkItem(o => refreshPreferences());
        }

        public static void slowDownThread()
        {
            int pause = _pauseMs;
            if (pause > 0)
            {
                Thread.Sleep(pause);
            }
        }
    }
}
