using System;
using System.Collections.Concurrent;
using System.Linq;

namespace VALVINEX.Common.UI.TreeListSupport
{
    /// <summary>
    /// RootTreeItemWithFilterSupport is the root item of a TreeListAwareTreeViewItem.  It provides access to the children
    /// in a way that can handle Filtering correctly.  See ObservableCollectionWithView for more information on how this all works.
    /// </summary>
    public class RootTreeItemWithFilterSupport : RootTreeItem
    {
        /// <summary>
        /// Applies the filter to the children view and to every expanded child that supports filtering.
        /// </summary>
        /// <param name="filter"></param>
        public void Filter(Predicate<object> filter)
        {
            // With no children there is no view to filter, so nothing is set and no child is
            // visited.
            if (Children == null) { return; }

            ObservableChildrenCollection.View.Filter = filter;
            // Only expanded children are filtered now; a collapsed child keeps its old filter
            // until Filter is called on it again.
            foreach (var item in Children.OfType<RootTreeItemWithFilterSupport>().Where(item => item.Node != null && item.Node.IsExpanded))
            {
                item.Filter(filter);
            }
        }
        /// <summary>
        /// Can the given child be moved down given these filters and the current state of the tree??
        /// </summary>
        /// <param name="childToMove"></param>
        /// <param name="additionalFilter"></param>
        /// <returns></returns>
        public bool CanMoveChildDown(ITreeModel childToMove, Predicate<ITreeModel> additionalFilter) => ObservableChildrenCollection.CanMoveChildDown(childToMove, additionalFilter);
        /// <summary>
        /// Can the given child be moved up given these filters and the current state of the tree??
        /// </summary>
        /// <param name="childToMove"></param>
        /// <param name="additionalFilter"></param>
        /// <returns></returns>
        public bool CanMoveChildUp(ITreeModel childToMove, Predicate<ITreeModel> additionalFilter) => ObservableChildrenCollection.CanMoveChildUp(childToMove, additionalFilter);
        /// <summary>
        /// Return a count of items using the current view and the given filter.
        /// </summary>
        /// <param name="additionalFilter"></param>
        /// <returns></returns>
        public int CountItemsUsingFilters(Predicate<ITreeModel> additionalFilter) => ObservableChildrenCollection.CountItemsUsingFilters(additionalFilter);
        /// <summary>
        /// Move the given child down one position if possible.
        /// </summary>
        /// <param name="childToMove"></param>
        /// <param name="additionalFilter"></param>
        public void MoveChildDown(ITreeModel childToMove, Predicate<ITreeModel> additionalFilter) => ObservableChildrenCollection.MoveChildDown(childToMove, additionalFilter);
        /// <summary>
        /// Move the given child up one position if possible.
        /// </summary>
        /// <param name="childToMove"></param>
        /// <param name="additionalFilter"></param>
        public void MoveChildUp(ITreeModel childToMove, Predicate<ITreeModel> additionalFilter) => ObservableChildrenCollection.MoveChildUp(childToMove, additionalFilter);

        /// <summary>
        /// Exposes the protected children collection so code outside the hierarchy can reach its
        /// view and move helpers.
        /// </summary>
        public ObservableCollectionWithView<ITreeModel> ObservableChildrenCollectionAccessor
        {
            get
            {
                return ObservableChildrenCollection;
            }
        }

        public override bool HasChildren()
        {
            // When a filter field is set it wins over the view's own filter, so a child counts
            // only if that predicate accepts it.
            if (filter != null)
            {
                // The null-conditional keeps this from throwing if the filter is cleared between
                // the check and the call; a null result counts as visible.
                return Children.Where(child => filter?.Invoke(child) ?? true).Any();
            }
            // Without a filter field, the answer depends on the collection's view filters.
            return ObservableChildrenCollection.HasItemsUsingFilters();
        }
    }
}
