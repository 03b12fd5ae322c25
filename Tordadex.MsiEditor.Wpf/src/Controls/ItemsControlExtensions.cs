/*
 * Defines an attached bool property that makes a ListBox or DataGrid scroll its selection into
 * view. Turning it on subscribes to SelectionChanged, and for a ListBox also to IsVisibleChanged;
 * turning it off removes the same handlers. Each event calls one scroll routine. With one
 * MsiRowView selected in a DataGrid, that routine uses the row's SelectedColumn to find a column,
 * makes it current and scrolls to that cell. With several rows selected, it scrolls to the last
 * selected row.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Tordadex.MsiEditor.MsiDataModel;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    public class ItemsControlExtensions : DependencyObject
    {
        /// <summary>
        /// The default is false. WPF calls the change callback only when the value actually
        /// changes, so setting true twice does not subscribe twice.
        /// </summary>
        public static readonly DependencyProperty AutoScrollToSelectedItemProperty =
            DependencyProperty.RegisterAttached("AutoScrollToSelectedItem", typeof(bool), typeof(ItemsControlExtensions),
            new UIPropertyMetadata(false, OnAutoScrollToSelectedItemChanged));

        public static bool GetAutoScrollToSelectedItem(DependencyObject dependencyObject)
        {
            return (bool)dependencyObject.GetValue(AutoScrollToSelectedItemProperty);
        }

        public static void SetAutoScrollToSelectedItem(DependencyObject dependencyObject, bool value)
        {
            dependencyObject.SetValue(AutoScrollToSelectedItemProperty, value);
        }

        /// <summary>
        /// The routine is null-tolerant because the handlers pass `sender as ItemsControl`, which
        /// is null for any other sender.
        /// </summary>
        static void AutoScrollToSelectedItem(ItemsControl itemsControl)
        {
            if (itemsControl != null && itemsControl.Items != null)
            {
                if (itemsControl is ListBox listBox)
                {
                    if (listBox.SelectedItem != null)
                    {
                        listBox.ScrollIntoView(listBox.SelectedItem);
                    }
                }
                else if (itemsControl is DataGrid dataGrid)
                {
                    if (dataGrid.SelectedItem != null)
                    {
                        if (dataGrid.SelectedItems != null && dataGrid.SelectedItems.Count > 1)
                        {
                            // With more than one row selected, only the last entry of
                            // SelectedItems is scrolled to, and no column is chosen.
                            var selectedItem = dataGrid.SelectedItems[dataGrid.SelectedItems.Count - 1];
                            if (selectedItem != null)
                                dataGrid.ScrollIntoView(selectedItem);
                        }
                        else
                        {
                            // A selected item that is not an MsiRowView becomes null here, so
                            // GetColumnNumber returns -1 and the plain row scroll below runs.
                            var msiRowView = dataGrid.SelectedItem as MsiRowView;
                            var columnNumber = GetColumnNumber(msiRowView);
                            if (columnNumber >= 0)
                            {
                                // The index was found among the row's table columns and is used as
                                // it stands to index the grid's Columns collection.
                                var column = dataGrid.Columns[columnNumber];
                                // Checks the column's DisplayIndex lies inside Columns before the
                                // column is made current.
                                if (column.DisplayIndex >= 0 && column.DisplayIndex < dataGrid.Columns.Count)
                                {
                                    dataGrid.CurrentColumn = column;
                                    dataGrid.ScrollIntoView(dataGrid.SelectedItem, dataGrid.CurrentColumn);
                                }
                            }
                            else
                            {
                                dataGrid.ScrollIntoView(dataGrid.SelectedItem);
                            }
                        }
                    }
                }
            }
        }

        static void OnAutoScrollToSelectedItemChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            var itemsControl = dependencyObject as ItemsControl;
            if (itemsControl != null && itemsControl.Items != null)
            {
                var newValue = (bool)e.NewValue;
                // Removal works with this freshly built delegate because delegates to the same
                // static method compare equal.
                var eventHandler = new SelectionChangedEventHandler(OnSelectionChanged);
                if (newValue)
                {
                    if (itemsControl is ListBox listbox)
                    {
                        listbox.SelectionChanged += eventHandler;
                        // A ListBox also rescrolls when its visibility changes, so a list that is
                        // shown again brings its selection back into view.
                        listbox.IsVisibleChanged += OnIsVisibleChanged;
                    }
                    else if (itemsControl is DataGrid datagrid)
                    {
                        datagrid.SelectionChanged += eventHandler;
                    }
                }
                else
                {
                    if (itemsControl is ListBox listbox)
                    {
                        listbox.SelectionChanged -= eventHandler;
                        listbox.IsVisibleChanged -= OnIsVisibleChanged;
                    }
                    else if (itemsControl is DataGrid datagrid)
                    {
                        datagrid.SelectionChanged -= eventHandler;
                    }
                }
            }
        }

        static void OnSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            AutoScrollToSelectedItem(sender as ItemsControl);
        }

        static void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            AutoScrollToSelectedItem(sender as ItemsControl);
        }

        /// <summary>
        /// Walks the row's cells in table-column order and returns the first index whose ColumnName
        /// equals SelectedColumn. It returns -1 for a null row, a null SelectedColumn or no match.
        /// For example, SelectedColumn "Name" matching the cell at index 2 returns 2.
        /// </summary>
        static int GetColumnNumber(MsiRowView msiRowView)
        {
            var columnNumber = -1;
            if (msiRowView == null)
                return columnNumber;
            for (var columnIndex = 0; columnIndex < msiRowView.Row.Table.Columns.Count; columnIndex++)
            {
                var cellView = msiRowView[columnIndex];
                if (msiRowView.SelectedColumn != null && msiRowView.SelectedColumn.Equals(cellView.ColumnName))
                {
                    columnNumber = columnIndex;
                    // SelectedColumn is cleared once matched. A later scroll of the same row
                    // therefore gets -1 and falls back to a row-only scroll.
                    msiRowView.SelectedColumn = null;
                    break;
                }
            }

            return columnNumber;
        }
    }
}
