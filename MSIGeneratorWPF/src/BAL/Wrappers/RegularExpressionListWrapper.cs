/*
 * Holds a list of regular expressions, their form type and the current selection for binding, and
 * sorts a list view by a column. Sort remembers the last column and direction between calls, so a
 * repeated column flips the order and a new column starts ascending.
 */
using MSIGeneratorWPF.Collections;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;
using BusinessLayer.Common;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public class RegularExpressionListWrapper : BasicWrapper
    {
        public DispatchedObservableCollection<RegularExpression> RegExps { get; set; }
        public RegExpType FormType { get; set; }

        private RegularExpression selectedRegExp;
        public RegularExpression SelectedRegExp
        {
            get { return selectedRegExp; }
            set
            {
                selectedRegExp = value;
                OnPropertyChanged("SelectedRegExp");
            }
        }
        private string sortProperty = string.Empty;
        private ListSortDirection sortOrder = ListSortDirection.Ascending;
        /// <summary>
        /// Returns the direction it applied, or null when the list view's ItemsSource has no
        /// default view; the remembered column and direction are updated in both cases. Example:
        /// Sort("Name") twice gives Ascending, then Descending.
        /// </summary>
        public ListSortDirection? Sort(string sortBy, ListView listView)
        {
            sortOrder = sortProperty != sortBy
                ? ListSortDirection.Ascending
                : (sortOrder == ListSortDirection.Ascending
                    ? ListSortDirection.Descending
                    : ListSortDirection.Ascending);

            sortProperty = sortBy;
            var dataView = CollectionViewSource.GetDefaultView(listView.ItemsSource);
            if (dataView != null)
            {
                dataView.SortDescriptions.Clear();
                var sortDescription = new SortDescription(sortBy, sortOrder);
                dataView.SortDescriptions.Add(sortDescription);
                dataView.Refresh();

                return sortOrder;
            }

            return null;
        }
    }
}
