using System;
using System.Windows.Threading;

namespace VALVINEX.Common.UI.TreeListSupport
{
    /// <summary>
    /// Every change is run on the interface dispatcher, so bound views only ever see change events
    /// on that thread.
    /// </summary>
    public class DispatchedObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>
    {

        private readonly object locker = new object();
        private readonly Dispatcher dispatcher;

        /// <summary>
        /// Definitely not the fastest implementation of an Observable collection.  If that
        /// is important, this probably isn't what you want.
        /// </summary>
        public DispatchedObservableCollection()
        {
            // The dispatcher is captured once at construction, so later changes always go to that
            // same dispatcher.
            dispatcher = CommonUIDispatcherHelper.UIDispatcher;
        }

        protected override void SetItem(int index, T item)
        {
            // The lock is taken inside the dispatched change, so it is never held while waiting
            // on the interface thread.
            ExecuteOrInvokeDispatcher(() => { lock (locker) { base.SetItem(index, item); } });
        }

        protected override void MoveItem(int oldIndex, int newIndex)
        {
            ExecuteOrInvokeDispatcher(() => { lock (locker) { base.MoveItem(oldIndex, newIndex); } });
        }

        protected override void ClearItems()
        {
            ExecuteOrInvokeDispatcher(() => { lock (locker) { base.ClearItems(); } });
        }

        protected override void InsertItem(int index, T item)
        {
            ExecuteOrInvokeDispatcher(() => { lock (locker) { base.InsertItem(index, item); } });
        }

        protected override void RemoveItem(int index)
        {
            ExecuteOrInvokeDispatcher(() => { lock (locker) { base.RemoveItem(index); } });
        }

        private void ExecuteOrInvokeDispatcher(Action action)
        {
            // On the interface thread the change runs directly; a blocking Invoke from there is
            // not used.
            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                // Invoke is synchronous, so the caller returns only after the base change and its
                // events have run.
                dispatcher.Invoke(action);
            }
        }
    }
}
