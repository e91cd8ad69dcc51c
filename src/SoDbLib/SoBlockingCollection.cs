using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SoDbLib
{
    /// <summary>
    /// A queue served by a fixed number of background workers, each handing items to the handler
    /// in the order they were added.
    /// </summary>
    internal class SoBlockingCollection<T>
    {
        private readonly BlockingCollection<T> _items = new BlockingCollection<T>();

        internal SoBlockingCollection(Action<T, object> handler, int workers)
        {
            for (var i = 0; i < workers; i++)
            {
                var worker = i;
                new Thread(() =>
                {
                    foreach (var item in _items.GetConsumingEnumerable())
                    {
                        handler(item, worker);
                    }
                }) { IsBackground = true }.Start();
            }
        }

        internal void Add(T item)
        {
            _items.Add(item);
        }

        /// <summary>
        /// The workers finish the queued items, then stop.
        /// </summary>
        internal void CompleteAdding()
        {
            _items.CompleteAdding();
        }
    }
}
