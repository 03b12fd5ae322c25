/*
 * Keeps ObservableCollection's change notifications but stores CollectionChanged and
 * PropertyChanged subscribers in two DispatchEvent objects instead of the base events. The
 * overridden On methods hand every notification to DispatchEvent.Fire, so each subscriber,
 * including WPF bindings, is reached only through those objects.
 */
namespace MSIGeneratorWPF.Collections
{
    using System.Collections.Generic;
    using System.Windows.Threading;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Collections.Specialized;

    public class DispatchedObservableCollection<Titem> : ObservableCollection<Titem>
    {
        /// <summary>
        /// Holds every CollectionChanged subscriber; the overridden accessors add and remove
        /// handlers only here.
        /// </summary>
        readonly DispatchEvent collectionChanged = new DispatchEvent();
        readonly DispatchEvent propertyChanged = new DispatchEvent();

        public DispatchedObservableCollection() { }

        public DispatchedObservableCollection(List<Titem> list)
            : base(list)
        {
        }

        public DispatchedObservableCollection(IEnumerable<Titem> collection)
            : base(collection)
        {
        }

        public DispatchedObservableCollection(Dispatcher dispatcher)
        {
        }

        /// <summary>
        /// A null sequence is ignored silently. Each item goes through Add, so a three-item range
        /// raises three separate collection notifications rather than one batch.
        /// </summary>
        public void AddRange(IEnumerable<Titem> collection)
        {
            if (collection == null)
                return;

            foreach (var item in collection)
                Add(item);
        }

        public override event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add
            {
                this.collectionChanged.Add(value);
            }

            remove
            {
                this.collectionChanged.Remove(value);
            }
        }

        protected override event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                this.propertyChanged.Add(value);
            }

            remove
            {
                this.propertyChanged.Remove(value);
            }
        }

        /// <summary>
        /// Base OnCollectionChanged is not called, so notification goes only through
        /// collectionChanged.Fire.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            this.collectionChanged.Fire(this, e);
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            this.propertyChanged.Fire(this, e);
        }
    }
}
