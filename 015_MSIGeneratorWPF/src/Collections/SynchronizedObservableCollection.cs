namespace MSIGeneratorWPF.Collections
{
    using System.Collections.Generic;

    /// <summary>
    /// A dispatched collection that several threads change (the capture's found files): each
    /// change is made under the collection's lock.
    /// </summary>
    public class SynchronizedObservableCollection<Titem> : DispatchedObservableCollection<Titem>
    {
        private readonly object sync = new object();

        public SynchronizedObservableCollection() { }

        public SynchronizedObservableCollection(IEnumerable<Titem> collection)
            : base(collection)
        {
        }

        protected override void InsertItem(int index, Titem item)
        {
            lock (sync)
                base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            lock (sync)
                base.RemoveItem(index);
        }

        protected override void SetItem(int index, Titem item)
        {
            lock (sync)
                base.SetItem(index, item);
        }

        protected override void ClearItems()
        {
            lock (sync)
                base.ClearItems();
        }
    }
}
