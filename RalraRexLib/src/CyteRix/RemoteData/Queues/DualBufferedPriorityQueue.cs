/*
 * A priority queue built from one DualBufferedQueue per priority value, with lower priority
 * numbers popped first. Add creates a priority's queue on first use and keeps a sorted list of the
 * priorities, which Pop walks in order. Every access to the lookup happens under a lock on the
 * instance, and _count tracks the total number of items held.
 */
using RalraRex.Queues;
using System;
using System.Collections.Generic;
using System.Threading;

namespace CyteRix.RemoteData.Queues
{
    public class DualBufferedPriorityQueue<T>:IQueue<T>
    {
        /// <summary>
        /// Running total, changed with Interlocked so Count can read it without taking the lock.
        /// </summary>
        private long _count;

        private string name;
        private Dictionary<int, DualBufferedQueue<T>> _queueLookup;
        private List<int> _priorities;
        /// <summary>
        /// Passed to each per-priority queue when it is created.
        /// </summary>
        private int bufferSize = 100;
        public DualBufferedPriorityQueue(string name, int bufferSize = 100)
        {
            this.name = name;
            this.bufferSize = bufferSize;

            _priorities = new List<int>();
            _queueLookup = new Dictionary<int, DualBufferedQueue<T>>();
        }

        public void Add(T item)
        {
            // Items added without a priority go to priority 1.
            Add(item, 1);
        }
        public void Add(T item, int priority = 1)
        {
            lock (this)
            {
                // Creates the queue for this priority first if it does not exist yet.
                addPriority(priority);
                _queueLookup[priority].Add(item);

                Interlocked.Increment(ref _count);
            }
        }

        #region IQueue<T> Members

        public long Count
        {
            get
            {
                return Interlocked.Read(ref _count);
            }
        }

        /// <summary>
        /// These loops run under the lock, so an Add that creates a new priority at the same time
        /// waits for the enumeration to end.
        /// </summary>
        public void finishBatch()
        {
            lock (this)
            {
                foreach (DualBufferedQueue<T> queue in _queueLookup.Values)
                {
                    queue.finishBatch();
                }
            }
        }

        public void flushAllQueues()
        {
            lock (this)
            {
                foreach (DualBufferedQueue<T> queue in _queueLookup.Values)
                {
                    queue.flushAllQueues();
                }

                // Reset under the lock, so no concurrent Add's increment is lost.
                _count = 0;
            }
        }

        public T Pop()
        {
            lock (this)
            {
                object item = null;
                // _priorities is kept sorted, so with priorities 0, 1 and 5 the queue for 0 is
                // tried first.
                foreach (int priority in _priorities)
                {
                    DualBufferedQueue<T> queue = _queueLookup[priority];
                    item = queue.Pop();

                    // Stops at the first queue that yields an item, or that returns null while its
                    // Count is still nonzero; in the latter case this call returns null without
                    // trying later priorities.
                    if (item != null || queue.Count != 0)
                    {
                        break;
                    }
                }

                // The total drops only when an item was actually taken.
                if (item != null)
                    Interlocked.Decrement(ref _count);

                return (T)item;
            }
        }

        public List<T> Pop(int count)
        {
            List<T> ret = new List<T>();
            for (int i = 0; i < count; ++i)
            {
                T item = Pop();
                // Stops at the first null, so fewer than count items may come back.
                if (item == null)
                {
                    break;
                }

                ret.Add(item);
            }

            return ret;
        }
        #endregion IQueue<T> Members

        private void addPriority(int priority)
        {
            if (!_queueLookup.ContainsKey(priority))
            {
                // Removing before adding keeps each priority in the list only once.
                _priorities.Remove(priority);
                _priorities.Add(priority);
                _priorities.Sort();

                _queueLookup[priority] = new DualBufferedQueue<T>(name, bufferSize);
            }
        }
    }
}
