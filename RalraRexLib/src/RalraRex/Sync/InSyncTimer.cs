/*
 * Runs a background sync pass on a one-shot timer that re-arms itself. Turning enabled on creates
 * a timer that fires after 2 seconds, and each firing starts an InSyncer on a worker thread unless
 * the previous one is still alive. The callback then blocks on the static getSyncChangesDone
 * event, which it reset before starting the pass, so the next firing is scheduled only after
 * something sets that event again. The retry interval is read from the SyncRetryDelay setting on
 * every firing, with a floor of one second, and Abort stops the timer and waits for the worker
 * thread.
 */
using System;
using System.Timers;
using System.Threading;
using System.Net.NetworkInformation;
using RalraRex.Sync;
using CyteRix;
using CyteRix.Sync;
using CyteRix.Collections.ResultObjects;
using RalraRex.Utilities;
namespace RalraRex.Sync
{
    public class InSyncTimer
    {
        System.Timers.Timer _syncTimer;
        private Thread _syncThread;
        private int _syncRetryDelay;
        /// <summary>
        /// Static, so every instance shares this one event; the timer callback waits on it.
        /// </summary>
        public static ManualResetEvent getSyncChangesDone;
        private bool _enabled;
        public bool enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                if (value)
                {
                    if (_syncTimer != null)
                        try { _syncTimer.Dispose(); }
                        catch (Exception) { }

                    // A fresh timer replaces any earlier one so only one Elapsed handler stays
                    // attached; AutoReset false makes it fire once, and the callback re-arms it.
                    _syncTimer = new System.Timers.Timer();
                    _syncTimer.Interval = 2000; //2s
                    _syncTimer.AutoReset = false;
                    _syncTimer.Elapsed += new ElapsedEventHandler(_syncTimer_Elapsed);
                    _syncTimer.Enabled = true;
                }
                else
                    _syncTimer.Enabled = false;
                _enabled = value;
            }
        }
        public void Abort()
        {
            if (_syncTimer != null)
            {
                _syncTimer.Stop();
                _syncTimer.Dispose();
            }
            // Join waits until the sync thread ends on its own before Abort is reached.
            if (_syncThread != null && _syncThread.IsAlive)
            {
                try
                {
                    _syncThread.Join();
                    _syncThread.Abort();
                }
                catch (Exception) { }
            }

        }
        public InSyncTimer()
        {
            // Starts signaled; because the event is static, creating an instance replaces the
            // event any other instance had reset.
            getSyncChangesDone = new ManualResetEvent(true);
        }
        private void _syncTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Reset before the pass starts, so WaitOne below blocks until something sets the event
            // after this point.
            getSyncChangesDone.Reset();
            startInSync();
            getSyncChangesDone.WaitOne();
            // A missing or unparseable value leaves 0, so both "abc" and "500" end up as 1000 ms
            // here.
            int.TryParse(CyteRix.GlobalSettings.Settings.GetSetting(CyteRix.GlobalSettings.Settings.SettingKey.SyncRetryDelay).value, out _syncRetryDelay);
            if (_syncRetryDelay < 1000)
            {
                _syncRetryDelay = 1000;
            }
            //retry and start timer if not already retrying
            try
            {
                // Re-enabling with the new interval schedules the next one-shot firing; an
                // exception here is swallowed and no further firing is scheduled.
                _syncTimer.Enabled = false;
                _syncTimer.Interval = _syncRetryDelay;
                _syncTimer.Enabled = true;
            }
            catch (Exception) { }
        }
        private bool isRunning()
        {

            if (_syncThread != null && _syncThread.IsAlive)
            {
                return true;
            }
            return false;
        }
        private void startInSync()
        {
            // An alive previous pass is left running and no second thread starts, though the
            // callback still waits on the event.
            if(isRunning())
                return;
            _syncThread = new Thread(new ThreadStart(inSync));
            // Background, so it does not keep the process alive on exit.
            _syncThread.IsBackground = true;
            _syncThread.Priority = ThreadPriority.Normal;
            _syncThread.Name = "SyncThread";           
            if(!_syncThread.IsAlive)
                _syncThread.Start();            
        }
        private void inSync()
        {
            IInSyncer syncer = new InSyncer();
            try
            {
                // Exceptions from the pass are swallowed so the thread still reaches Dispose.
                syncer.sync(false);  
            }
            catch (Exception) { }
            if (syncer != null)
                try { syncer.Dispose(); }
                catch (Exception) { }
        }
    }
}
