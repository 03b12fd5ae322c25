using System;

namespace SystemMonitoring.Common
{
    /// <summary>
    /// One instance of T per process, made on first use through T's private constructor.
    /// </summary>
    public class Singleton<T> where T : class
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => (T)Activator.CreateInstance(typeof(T), true));

        public static T Instance
        {
            get { return _instance.Value; }
        }
    }
}
