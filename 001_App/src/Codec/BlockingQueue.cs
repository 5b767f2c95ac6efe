using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Codec
{
    /// <summary>
    /// A bounded queue between threads. Timeouts are in ms: -1 waits forever, 0 does not wait.
    /// Offer and Poll are the same calls under the names the card long poll uses.
    /// </summary>
    public class BlockingQueue<T>
    {
        private readonly Queue<T> items = new Queue<T>();
        private readonly int capacity;

        public BlockingQueue(int capacity)
        {
            this.capacity = capacity;
        }

        /// <summary>
        /// False when the queue stayed full for the whole wait.
        /// </summary>
        public bool blockingEnqueue(T item, int timeoutMs)
        {
            lock (items)
            {
                if (!WaitWhile(() => items.Count >= capacity, timeoutMs))
                {
                    return false;
                }
                items.Enqueue(item);
                Monitor.PulseAll(items);
                return true;
            }
        }

        /// <summary>
        /// The oldest item, or default(T) when none came within the wait.
        /// </summary>
        public T blockingDequeue(int timeoutMs)
        {
            lock (items)
            {
                if (!WaitWhile(() => items.Count == 0, timeoutMs))
                {
                    return default(T);
                }
                T item = items.Dequeue();
                Monitor.PulseAll(items);
                return item;
            }
        }

        public bool Offer(T item, int timeoutMs)
        {
            return blockingEnqueue(item, timeoutMs);
        }

        public T Poll(int timeoutMs)
        {
            return blockingDequeue(timeoutMs);
        }

        private bool WaitWhile(System.Func<bool> blocked, int timeoutMs)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (blocked())
            {
                int left = timeoutMs < 0 ? Timeout.Infinite : timeoutMs - (int)waited.ElapsedMilliseconds;
                if (timeoutMs >= 0 && left <= 0)
                {
                    return false;
                }
                Monitor.Wait(items, left);
            }
            return true;
        }
    }
}
