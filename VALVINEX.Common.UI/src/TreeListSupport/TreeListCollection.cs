/*
 * Wraps an observable collection with its default collection view, exposed as RowsView, so the
 * view's filter and refreshes can be deferred. Nested deferrals are counted. Only when the
 * outermost one ends is a pending filter applied and queued actions run. Range inserts and removes
 * change the backing list directly and raise one Reset instead of one event per item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace VALVINEX.Common.UI.TreeListSupport
{
  
    internal class TreeListCollection<T> : ObservableCollection<T>
    {
        private int deferCounter = 0;
        private Queue<Action> afterDeferActions;
        private Predicate<object> filter;
        private bool needToApplyAfterDefer = false;
        public TreeListCollection() : base()
        {
            RowsView = CollectionViewSource.GetDefaultView(this);
        }

        internal IDisposable DeferRefresh(bool applyFilterAfterRefresh = false)
        {
            // OR keeps a request from an earlier, still-open deferral, so a nested call passing
            // false cannot cancel it.
            this.needToApplyAfterDefer = this.needToApplyAfterDefer || applyFilterAfterRefresh;
            deferCounter++;
            // The returned object wraps the view's own deferral and is given OnDeferEnd as its
            // callback.
            return new DeferRefresh(RowsView.DeferRefresh(), OnDeferEnd);
        }

        public bool IsDefered => deferCounter > 0;
        /// <summary>
        /// Queued actions run only when a deferral count falls back to zero.
        /// </summary>
        public void AddAfterDeferAction(Action action)
        {
            if (this.afterDeferActions == null)
            {
                this.afterDeferActions = new Queue<Action>();
            }
            this.afterDeferActions.Enqueue(action);
        }
        
        internal void OnDeferEnd()
        {
            // Only the outermost end applies the filter. It does so before the actions run, so
            // they see the filtered view. The loop rechecks the queue, so actions queued while it
            // runs are also executed.
            if (--deferCounter == 0)
            {
                ApplyFilter();
                while (afterDeferActions?.Any() == true)
                {
                    afterDeferActions.Dequeue().Invoke();
                }
            }
        }

        private void ApplyFilter()
        {
            if (needToApplyAfterDefer)
            {
                RowsView.Filter = filter;
                needToApplyAfterDefer = false;
            }
        }

        internal void SetFilter(Predicate<object> filter)
        {
            needToApplyAfterDefer = true;
            this.filter = filter;
            // While deferred, the filter is only stored and waits for OnDeferEnd.
            if (!IsDefered)
            {
                ApplyFilter();
            }
        }

        internal ICollectionView RowsView { get; private set; }

        public void RemoveRange(int index, int count)
        {
            using (RowsView.DeferRefresh())
            {
                // Throws if called from inside a CollectionChanged handler when more than one
                // handler is attached.
                CheckReentrancy();

                (Items as List<T>).RemoveRange(index, count);

                OnReset();
            }
        }

        public void InsertRange(int index, IEnumerable<T> collection)
        {
            using (RowsView.DeferRefresh())
            {
                CheckReentrancy();

                (Items as List<T>).InsertRange(index, collection);

                OnReset();
            }
        }

        private void OnReset()
        {
            // These names match the ones the base ObservableCollection raises for Count and
            // indexer changes.
            OnPropertyChanged("Count");
            OnPropertyChanged("Item[]");
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }
    }
}
