/*
 * A first-in, first-out queue where each operation takes one shared lock, so calls from producer
 * and consumer threads never interleave inside a single call.
 */
using System.Collections.Generic;

namespace Ec2ConfigLibrary.Utils
{
    public class ThreadSafeQueue<T>
    {
        private readonly object syncRoot = new object();
        private readonly Queue<T> queue = new Queue<T>(10);

        /// <summary>
        /// Throws InvalidOperationException from Queue&lt;T&gt; when the queue is empty, even if
        /// Count was checked just before and another thread emptied it since.
        /// </summary>
        public T Dequeue()
        {
            T t;
            lock (syncRoot)
            {
                t = queue.Dequeue();
            }

            return t;
        }

        /// <summary>
        /// Takes every entry present when the lock is acquired, oldest first; an empty queue yields
        /// a zero-length array.
        /// </summary>
        public T[] DequeueAll()
        {
            T[] ts;
            lock (syncRoot)
            {
                int queueSize = queue.Count;
                ts = new T[queueSize];
                for(int index = 0; index < queueSize; index++)
                {
                    ts[index] = queue.Dequeue();
                }
            }

            return ts;
        }

        public void Enqueue(T entry)
        {
            lock (syncRoot)
            {
                queue.Enqueue(entry);
            }
        }

        /// <summary>
        /// The whole batch goes in under one lock, so no other thread's entry lands between its
        /// elements.
        /// </summary>
        public void Enqueue(T[] entries)
        {
            lock (syncRoot)
            {
                foreach (T entry in entries)
                {
                    queue.Enqueue(entry);
                }
            }
        }

        public int Count
        {
            // Read without the lock, so the value can be stale by the time the caller acts on it.
            get { return queue.Count; }
        }
    }
}
