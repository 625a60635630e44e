using System;

namespace WELNEVEL.SystemEx
{
    /// <summary>
    /// Base of a class with one lazily created instance.
    /// </summary>
    public abstract class Singleton<T> where T : class, new()
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() => new T());

        public static T Instance => instance.Value;
    }
}
