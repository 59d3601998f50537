using CyteRix.GlobalSettings;
using System.Threading;
using RalraRex.RemoteData.FileManagement;
using EvveLio.Request.RequestObjects;

namespace RalraRex.RemoteData.Oops
{
    /// <summary>
    /// This class is responsible for cleaning up the mistakes
    /// of previous versions of Mozylock.
    /// In order to avoid mass uploads, we have to start off
    /// without duplicating too many files it has stored on our
    /// servers.
    /// To do this, MpbBckMgr reports all of the changes it thinks
    /// it sent to Matrix in this time frame.
    /// TorrarelLock re-uploads these forward deltas.
    /// In the event MpbBckMgr.exe was mistaken in its change
    /// reporting, TorrarelLock will identify the change as a conflict.
    /// </summary>
    public class ILostIt
    {
        private MPBClient _client;
        private System.Timers.Timer _lostItTimer;
        private string _computerSourceId;

        private System.Threading.Thread _reUploadThread;

        /// <summary>
        /// Only sets up the client and timer; nothing runs until enabled(true).
        /// </summary>
        public ILostIt()
        {
            _computerSourceId = Settings.GetSetting(Settings.SettingKey.ComputerSourceID).value;
            _lostItTimer = new System.Timers.Timer();
            _client = new MPBClient();
            _client.deviceId = _computerSourceId;
        }

        public bool isRunning()
        {
            if (_reUploadThread != null && _reUploadThread.IsAlive)
            {
                return true;
            }
            return false;
        }

        public void abort()
        {
        }

        /// <summary>
        /// Enables a timer to proces LostIt every hour.
        /// </summary>
        public void enabled(bool enabled)
        {
            if (enabled)
            {
                _lostItTimer.Stop();
                // A fresh timer replaces the stopped one, so enabling twice does not attach a
                // second Elapsed handler to the same timer.
                _lostItTimer = new System.Timers.Timer();
                // 1000 * 60 * 60 = 3,600,000 ms.
                _lostItTimer.Interval = 1000 * 60 * 60; // Set the interval to one hour
                _lostItTimer.Elapsed += new System.Timers.ElapsedEventHandler(_lostItTimer_Elapsed);
                _lostItTimer.Enabled = true;
                // The first run happens one hour after enabling, not immediately.
                _lostItTimer.Start();
            }
            else
            {
                _lostItTimer.Stop();
                _lostItTimer.Enabled = false;
            }
        }

        /// <summary>
        /// Checks if we can run lost it before starting a background lost it thread.
        /// </summary>
        void _lostItTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Elapsed runs on a thread-pool thread. A tick while a run is still alive is dropped
            // rather than queued.
            if (isRunning()) //already running
            {
                return;
            }

            _reUploadThread = new Thread(startLostIt);
            // Lowest priority keeps the re-upload from competing with foreground work.
            _reUploadThread.Priority = ThreadPriority.Lowest;
            _reUploadThread.Start(_client);
        }

        /// <summary>
        /// Sets off lost it!
        /// </summary>
        private void startLostIt(object o)
        {
            // All the work happens inside this constructor. isRunning stays true until it returns.
            new FileManagement.FileManagement(DataSet.TORRAREL_FILE);
        }
    }
}
