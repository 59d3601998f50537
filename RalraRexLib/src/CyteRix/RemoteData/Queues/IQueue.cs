using System.Collections.Generic;

namespace CyteRix.RemoteData.Queues
{
    /// <summary>
    /// A first-in first-out work queue that may keep its items on disk.
    /// </summary>
    public interface IQueue<T>
    {
        long Count { get; }
        void Add(T item);
        T Pop();
        List<T> Pop(int count);
        void finishBatch();
        void flushAllQueues();
    }
}
