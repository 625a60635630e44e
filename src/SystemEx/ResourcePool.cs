using System.Collections.Concurrent;

namespace WELNEVEL.SystemEx
{
    /// <summary>
    /// A thread-safe pool of reusable resources: Add puts a new one in, Release returns one that was in use.
    /// </summary>
    public class ResourcePool<T>
    {
        private readonly ConcurrentBag<T> _free = new ConcurrentBag<T>();

        public void Add(T resource)
        {
            _free.Add(resource);
        }

        public void Release(T resource)
        {
            Add(resource);
        }
    }
}
