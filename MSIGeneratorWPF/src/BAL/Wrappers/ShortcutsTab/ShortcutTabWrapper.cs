/*
 * Sort remembers the last column and direction between calls and applies them to the default
 * collection view of the list view's items source. It returns the new direction, or null when
 * there is no view.
 */
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;

namespace MSIGeneratorWPF.BAL.Wrappers.ShortcutsTab
{
    /// <summary>
    /// The shortcuts tab's list order: a new column sorts ascending, the same column again flips.
    /// </summary>
    public class ShortcutTabWrapper : BasicWrapper
    {
        private string sortProperty;
        private ListSortDirection sortOrder;

        public ListSortDirection? Sort(string sortBy, ListView listView)
        {
            // For example, sorting Name gives Ascending, Name again gives Descending, Name a third
            // time gives Ascending, and then Size gives Ascending.
            sortOrder = sortProperty != sortBy || sortOrder == ListSortDirection.Descending
                ? ListSortDirection.Ascending
                : ListSortDirection.Descending;
            sortProperty = sortBy;
            var view = CollectionViewSource.GetDefaultView(listView.ItemsSource);
            if (view == null)
            {
                return null;
            }
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription(sortBy, sortOrder));
            view.Refresh();
            return sortOrder;
        }
    }
}
