using System.Collections.Concurrent;

namespace WELNEVEL.SystemEx
{
    /// <summary>
    /// A thread-safe FIFO queue whose Get blocks until an item is there.
    /// </summary>
    public class BlockingQueue<T>
    {
        private readonly BlockingCollection<T> _items = new BlockingCollection<T>(new ConcurrentQueue<T>());

        public void Enqueue(T item)
        {
            _items.Add(item);
        }

        public T Get()
        {
            return _items.Take();
        }
    }
}
