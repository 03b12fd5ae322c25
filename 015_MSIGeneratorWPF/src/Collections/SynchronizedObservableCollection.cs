namespace MSIGeneratorWPF.Collections
{
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;

    /// <summary>
    /// A dispatched collection that several threads change (the capture's found files): each
    /// change is made under the collection's lock, and its notices are raised after the lock is
    /// released, since they wait on the subscribers' (interface) threads, which may be waiting for
    /// the lock themselves.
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
                Items.Insert(index, item);
            Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index), true);
        }

        protected override void RemoveItem(int index)
        {
            Titem removed;
            lock (sync)
            {
                removed = Items[index];
                Items.RemoveAt(index);
            }
            Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removed, index), true);
        }

        protected override void SetItem(int index, Titem item)
        {
            Titem replaced;
            lock (sync)
            {
                replaced = Items[index];
                Items[index] = item;
            }
            Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, replaced, index), false);
        }

        protected override void ClearItems()
        {
            lock (sync)
                Items.Clear();
            Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset), true);
        }

        private void Notify(NotifyCollectionChangedEventArgs e, bool countChanged)
        {
            if (countChanged)
                OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(e);
        }
    }
}
