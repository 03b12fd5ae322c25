namespace MSIGeneratorWPF.Collections
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Windows.Threading;

    /// <summary>
    /// A dispatched collection that several threads change (the capture's found files): each
    /// change runs on the dispatcher of the thread that created the collection (the interface
    /// thread) and takes the collection's lock there, so a change and its notices are one step,
    /// and the lock is never held while waiting on the interface thread.
    /// </summary>
    public class SynchronizedObservableCollection<Titem> : DispatchedObservableCollection<Titem>
    {
        private readonly object sync = new object();
        private readonly Dispatcher dispatcher = Dispatcher.FromThread(Thread.CurrentThread);

        public SynchronizedObservableCollection() { }

        public SynchronizedObservableCollection(IEnumerable<Titem> collection)
            : base(collection)
        {
        }

        protected override void InsertItem(int index, Titem item)
        {
            Dispatch(() => { lock (sync) base.InsertItem(index, item); });
        }

        protected override void RemoveItem(int index)
        {
            Dispatch(() => { lock (sync) base.RemoveItem(index); });
        }

        protected override void SetItem(int index, Titem item)
        {
            Dispatch(() => { lock (sync) base.SetItem(index, item); });
        }

        protected override void MoveItem(int oldIndex, int newIndex)
        {
            Dispatch(() => { lock (sync) base.MoveItem(oldIndex, newIndex); });
        }

        protected override void ClearItems()
        {
            Dispatch(() => { lock (sync) base.ClearItems(); });
        }

        private void Dispatch(Action change)
        {
            // Created on a thread without a dispatcher, or changed on its own thread, the change
            // runs directly.
            if (dispatcher == null || dispatcher.CheckAccess())
                change();
            else
                dispatcher.Invoke((Delegate)change);
        }
    }
}
