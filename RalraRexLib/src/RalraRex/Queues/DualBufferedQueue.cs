/*
 * Keeps a first-in, first-out queue as a chain of GenericQueueZipper segments, each holding its
 * first bufferSize items in memory and later ones in its own file. Add appends to the newest
 * segment, which goes onto queueCarousel as soon as it is created, so Pop can reach the segment
 * still being written. Pop takes segments in order, closes the writer of the one it reads, drains
 * it and deletes it when empty. Add, Pop, finishBatch and flushAllQueues each lock the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalraRex.Utilities;
using CyteRix.RemoteData.Queues;

namespace RalraRex.Queues
{
    public class DualBufferedQueue<T> : IQueue<T>
    {
        string name;
        /// <summary>
        /// Segments in creation order, including the one still taking writes, until Pop dequeues
        /// them.
        /// </summary>
        private Queue<GenericQueueZipper<T>> queueCarousel;
        GenericQueueZipper<T> currentWriteQueue;
        /// <summary>
        /// Segment being drained; it has already left queueCarousel.
        /// </summary>
        GenericQueueZipper<T> currentReadQueue;
        /// <summary>
        /// For example, 5 added and 2 popped gives 3; flushAllQueues resets both counters.
        /// </summary>
        public long Count
        {
            get { return totalAdded - totalRead; }
        }
        private int bufferSize = 100;

        public long totalAdded;
        public long totalRead;

        public DualBufferedQueue(string name, int bufferSize)
        {
            this.bufferSize = bufferSize;
            this.name = name;
            this.queueCarousel = new Queue<GenericQueueZipper<T>>();
        }
        public void Add(T item)
        {
            lock (this)
            {
                //First check to write
                if (currentWriteQueue == null)
                {
                    // A new GUID before the name gives each segment its own file, because
                    // GenericQueueZipper builds the file path from this name.
                    currentWriteQueue = new GenericQueueZipper<T>(Guid.NewGuid().ToString() + name, true, bufferSize);
                    queueCarousel.Enqueue(currentWriteQueue);
                }
                else if (currentWriteQueue.allowFileRead)
                {
                    // A segment whose writing was finished takes no more items. Dropping it and
                    // calling Add again creates a fresh segment, and the reentrant lock lets the
                    // recursive call through.
                    currentWriteQueue = null;
                    Add(item);
                    return;
                }

                //Now add the current item
                currentWriteQueue.AddQueueItem(item);
                totalAdded++;
            }
        }
        /// <summary>
        /// Call when writing of  curent queue batch is 
        /// finished. Prevents locking.
        /// </summary>
        public void finishBatch()
        {
            try
            {
                lock (this)
                {
                    // The segment still taking writes is finished and its writer closed; the next
                    // Add starts a fresh segment.
                    if (currentWriteQueue != null)
                    {
                        //This prevents the need to lock readers;
                        currentWriteQueue.finishWrite();
                        currentWriteQueue = null;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.logException(e, Logger.LogFile.CORE);
            }
        }
        /// <summary>
        /// Empty all queues
        /// </summary>
        public void flushAllQueues()
        {
            lock (this)
            {
                try
                {
                    // Each waiting segment is disposed and its file deleted. An error on one
                    // segment is ignored so the rest are still removed.
                    while (queueCarousel.Count > 0)
                    {
                        try
                        {
                            GenericQueueZipper<T> ret = queueCarousel.Dequeue();
                            ret.Dispose(true);
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }
                try
                {
                    // This segment is usually on the carousel as well, so it may already have been
                    // disposed above; errors are swallowed.
                    if (currentWriteQueue != null)
                    {
                        currentWriteQueue.Dispose(true);
                        currentWriteQueue = null;
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    if (currentReadQueue != null)
                    {
                        currentReadQueue.Dispose(true);
                        currentReadQueue = null;
                    }
                }
                catch (Exception)
                {
                }

                totalAdded = totalRead = 0;
            }
        }
        public T Pop()
        {
            lock (this)
            {
                object ret = null;
                if (currentReadQueue == null)
                {
                    lock (queueCarousel)
                    {
                        if (queueCarousel.Count > 0)
                        {
                            currentReadQueue = queueCarousel.Dequeue();
                        }
                    }
                }
                if (currentReadQueue != null)
                {
                    lock (currentReadQueue)
                    {
                        //Before we read ensure we are not on the same queue as is currently writing
                        if (currentWriteQueue != null)
                        {
                            lock (currentWriteQueue)
                            {
                                // When the reader reaches the segment still taking writes, later
                                // Adds move to a new segment so this one can be closed and read to
                                // the end.
                                if (currentReadQueue.Equals(currentWriteQueue))
                                {
                                    currentWriteQueue = null;
                                }
                            }
                        }

                        // Closes the writer and enables file reads. Without this, the segment's
                        // Pop would return only buffered items and skip spilled ones. A segment
                        // that never spilled also deletes its file here.
                        currentReadQueue.finishWrite();
                        try
                        {
                            ret = currentReadQueue.Pop(); //Pop can raise an argument exception in certain servers
                        }
                        catch (Exception)
                        {
                            //One count is up for error in the totalRead
                            totalRead++;
                        }
                        //Check end of queue - if it is dump this queue otherwise put it back on head
                        if (ret == null)
                        {
                            // A missing item means the segment is used up or its line could not be
                            // read, so it is deleted. If another segment waits, Pop recurses so
                            // the caller gets its next item instead of a default.
                            currentReadQueue.Dispose(true);
                            currentReadQueue = null;
                            //Next time try again
                            if (queueCarousel.Count > 0)
                            {
                                return this.Pop();
                            }
                        }
                        else
                        {
                            if (currentReadQueue.endOfQueue())
                            {
                                currentReadQueue.Dispose(true);
                                currentReadQueue = null;
                            }
                        }
                    }
                }

                // Only a returned item counts as read; default comes back when every segment is
                // empty.
                if (ret != null)
                    totalRead++;
                return (T)ret;
            }
        }
        /// <summary>
        /// Pop multiple items from the queue
        /// </summary>
        /// <returns></returns>
        public List<T> Pop(int count)
        {
            List<T> items = new List<T>();
            // Stops at the first default result, so the list may be shorter than count, and a
            // count of zero or less gives an empty list.
            for (int i = 0; i < count; i++)
            {
                T item = Pop();
                if (item == null)
                    break;
                items.Add(item);
            }
            return items;
        }
    }
}
