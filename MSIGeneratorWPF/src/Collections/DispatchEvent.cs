namespace MSIGeneratorWPF.Collections
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Threading;

    /// <summary>
    /// Event subscribers, each called on the dispatcher of the thread that subscribed it (so a
    /// view bound to a collection hears of changes made by a background job on its own thread).
    /// </summary>
    public class DispatchEvent
    {
        private readonly List<KeyValuePair<Delegate, Dispatcher>> handlers = new List<KeyValuePair<Delegate, Dispatcher>>();

        public void Add(Delegate handler)
        {
            if (handler == null)
                return;
            lock (handlers)
                handlers.Add(new KeyValuePair<Delegate, Dispatcher>(handler, Dispatcher.FromThread(System.Threading.Thread.CurrentThread)));
        }

        public void Remove(Delegate handler)
        {
            lock (handlers)
            {
                int index = handlers.FindLastIndex(h => h.Key == handler);
                if (index >= 0)
                    handlers.RemoveAt(index);
            }
        }

        public void Fire(object sender, EventArgs args)
        {
            List<KeyValuePair<Delegate, Dispatcher>> current;
            lock (handlers)
                current = handlers.ToList();
            foreach (var handler in current)
            {
                if (handler.Value == null || handler.Value.CheckAccess())
                    handler.Key.DynamicInvoke(sender, args);
                else
                    handler.Value.Invoke(handler.Key, sender, args);
            }
        }
    }
}
