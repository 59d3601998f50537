/*
 * Carries one delegate call to the worker thread and back: its result or caught exception, plus an
 * event that is set when the call ends.
 */
using System;
using System.Threading;

namespace CyteRix.NetworkAccess
{
    class FSQueueItem
    {
        public ManualResetEvent WaitHandle { get; set; }

        public FSDelegate Action { get; set; }

        public Exception Exception { get; set; }

        public object Result { get; set; }

        public AsyncCallback Callback { get; set; }

        public FSQueueItem(FSDelegate action)
        {
            WaitHandle = new ManualResetEvent(false);

            Action = action;
        }

        /// <summary>
        /// Rethrows on the caller's thread; does nothing when the call succeeded.
        /// </summary>
        public void raiseLastException()
        {
            if (Exception != null)
                throw Exception;
        }
    }
}
