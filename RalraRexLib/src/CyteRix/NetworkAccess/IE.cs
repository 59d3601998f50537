/*
 * Runs delegates on one lazily started background thread that holds a Windows impersonation for
 * each configured network share. A caller enqueues an FSQueueItem, sets the queue event, starts
 * the worker if needed, then blocks on the item's handle and rethrows any exception it caught. The
 * worker sleeps on the queue event, rebuilds its impersonations when flagged, and runs queued
 * items one at a time in order. Calls made from the worker itself run inline. refreshImperonations
 * flags a rebuild, wakes the worker and waits until the rebuild is finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
 
namespace CyteRix.NetworkAccess
{
    public static class IE
    {
        private static Queue<FSQueueItem> _queue = new Queue<FSQueueItem>();
        private static Thread _contextThread;

        private static object _startupLock = new object();
        private static object _queueLock = new object();

        /// <summary>
        /// Stays set while work may be pending. The worker resets it only under _queueLock after
        /// seeing an empty queue, so an Enqueue and Set made under the same lock cannot be missed.
        /// </summary>
        private static ManualResetEvent _queueHasDataEvent = new ManualResetEvent(false);
        private static ManualResetEvent _impersonationRefreshDone = new ManualResetEvent(false);

        /// <summary>
        /// Starts true, so the worker's first wake builds the impersonations before it runs any
        /// item.
        /// </summary>
        private static bool _shouldRefreshImpersonation = true;
        private static List<Impersonate> _impersonations = new List<Impersonate>();

        private static void start()
        {
            lock (_startupLock)
            {
                // Only one worker may exist. IsBackground lets the process exit while the worker
                // is still blocked.
                if (_contextThread != null && _contextThread.IsAlive) return;

                _contextThread = new Thread(run);
                _contextThread.IsBackground = true;
                _contextThread.Name = "Impersonated Access Thread";
                _contextThread.Start();
            }
        }

        private static void run()
        {
            while (true)
            {
                FSQueueItem queueItem = null;

                _queueHasDataEvent.WaitOne();

                // The rebuild must run here, because an impersonation applies only to the thread
                // that creates it.
                if (_shouldRefreshImpersonation)
                {
                    impersonate();

                    _impersonationRefreshDone.Set();
                }

                lock (_queueLock)
                {
                    if (_queue.Count == 0)
                    {
                        _queueHasDataEvent.Reset();
                        // A refresh asked for after the check above has set its flag before the
                        // event, so it is seen here and its wake-up is not lost.
                        if (_shouldRefreshImpersonation)
                            _queueHasDataEvent.Set();

                        continue;
                    }

                    queueItem = _queue.Dequeue();
                }
                
                try
                {
                    // The exception is caught so the loop survives and the waiting caller can
                    // rethrow it.
                    queueItem.Result = queueItem.Action();
                }
                catch (Exception ex)
                {
                    queueItem.Exception = ex;
                }
                finally
                {
                    // Setting the handle in finally guarantees that the blocked caller always
                    // wakes.
                    queueItem.WaitHandle.Set();
                }
            }
        }

        private static TReturn execute<TReturn>(FSDelegate action)
        {
            FSQueueItem queueItem = new FSQueueItem(action);
            
            lock (_queueLock)
            {
                _queue.Enqueue(queueItem);
                _queueHasDataEvent.Set();
            }

            // The item is already queued and the event is set, so a freshly started worker finds
            // the item on its first wait.
            start();

            // Blocks with no timeout until the worker has run this item.
            queueItem.WaitHandle.WaitOne();
            queueItem.raiseLastException();
            
            // This is an unboxing cast for value types, so Result must hold exactly TReturn; for
            // example, a boxed bool requested as bool.
            return (TReturn)queueItem.Result;
        }

        private static void impersonate()
        {
            // Each impersonation restores the one made before it, so they are undone newest first.
            foreach (var impersonation in Enumerable.Reverse(_impersonations))
            {
                try
                {
                    impersonation.Dispose();
                }
                catch (Exception ex)
                {}
            }

            _impersonations.Clear();

            // Each share is impersonated in turn. A failing entry is logged and skipped, so the
            // other entries still apply.
            GlobalSettings.Settings.refreshNetworkACL();

            foreach (var networkAcl in GlobalSettings.Settings.networkShareACL)
            {
                try
                {
                    _impersonations.Add(new Impersonate(networkAcl.username, networkAcl.password, networkAcl.sharePath));
                }
                catch (Exception ex)
                {
                    RalraRex.Utilities.Logger.logException(ex, RalraRex.Utilities.Logger.LogFile.NETWORK_SHARES);
                }
            }

            // The flag is cleared only after the whole rebuild, so a wake that arrives during the
            // rebuild still sees it.
            _shouldRefreshImpersonation = false;
        }

        private static bool runningOnContextThread()
        {
            if (_contextThread != null && _contextThread.IsAlive)
                if (Thread.CurrentThread.Equals(_contextThread))
                    return true;

            return false;
        }

        public static void refreshImperonations()
        {
            // The event is reset first, so the wait below ends on this rebuild and not on a signal
            // left by an earlier one.
            _impersonationRefreshDone.Reset();

            _shouldRefreshImpersonation = true;

            start();
            _queueHasDataEvent.Set();

            _impersonationRefreshDone.WaitOne();
        }

        public static TReturn executeMethod<TReturn>(FSDelegate method)
        {
            // Queueing from the worker would wait on an item that only this same thread could run,
            // so the call would never return.
            if (runningOnContextThread())
            {
                return (TReturn)method();
            }

            return execute<TReturn>(method);
        }
    }
}
