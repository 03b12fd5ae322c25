/*
 * Edits a set of exclusion and inclusion rules, with one tab and ListView per resource type, each
 * bound to a collection on a wrapper taken from Pools. The constructor maps every wrapper
 * collection to its ResourceType and sets up per-list selection and per-type sort state.
 * UpdateActiveItems turns the current tab into the active ListView, collection and type, and the
 * button handlers call it before they act. Add, modify and delete go through
 * ModifyExclusionItemWindow and edit the active collection directly, and Save flushes the wrapper
 * before closing through Pools. The test button checks a typed path with
 * FilterManager.ExpresionTest against either the one selected rule or every rule in the active
 * tab, then shows one of three result labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.Collections;
using System.ComponentModel;
using BusinessLayer.Common;
using MSIGeneratorWPF.BAL.Wrappers;
using VALVINEX.Common.UI;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MessageBox;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Snapshots.Snapshots.Filtering;
using BusinessLayer.Snapshots;
using System.Windows.Threading;

namespace MSIGeneratorWPF.UI.Settings
{
    /// <summary>
    /// Interaction logic for StandardExclusionFileEditWindow.xaml
    /// </summary>
    public partial class StandardExclusionFileEditWindow : Window
    {
        /// <summary>
        /// Lets UpdateActiveItems find a resource type from a ListView's ItemsSource. The key is
        /// the collection instance itself, so the lookup throws if the active ItemsSource is not
        /// one of the eight collections added in the constructor.
        /// </summary>
        private Dictionary<DispatchedObservableCollection<ExcItem>, ResourceType> associations = new Dictionary<DispatchedObservableCollection<ExcItem>, ResourceType>();
        private StandardExclusionFileEditWrapper wrapper;

        /// <summary>
        /// _activeItems, _activeItemResourceType and _activeListView are set together by
        /// UpdateActiveItems. The view is the key into listSelectedItems, and the type is the key
        /// into the two sort dictionaries.
        /// </summary>
        private DispatchedObservableCollection<ExcItem> _activeItems;
        private ResourceType _activeItemResourceType;
        private ListView _activeListView;

        /// <summary>
        /// Selection for each ListView, built from SelectionChanged events rather than read from
        /// ListView.SelectedItems. Delete, modify and test read the entry for the active view.
        /// </summary>
        private Dictionary<ListView, List<ExcItem>> listSelectedItems = new Dictionary<ListView, List<ExcItem>>();
        List<ExcItem> selectedItems = new List<ExcItem>();
        /// <summary>
        /// For each resource type, the last sorted header and its direction. A second click on the
        /// same header reverses the order, and a click on a different header removes the arrow from
        /// the old one.
        /// </summary>
        private Dictionary<ResourceType, GridViewColumnHeader> _lastHeaderClicked = new Dictionary<ResourceType, GridViewColumnHeader>();
        private Dictionary<ResourceType, ListSortDirection> _lastDirection = new Dictionary<ResourceType, ListSortDirection>();
        /// <summary>
        /// Set only by ResourcesSet, from the tested rule's resource type (the "Selected" mode) or
        /// from the first rule's (the "All" mode).
        /// </summary>
        private bool _usedLoc;
        /// <summary>
        /// Tells ExpresionTest whether to compare the rule's name; set only by ResourcesSet,
        /// alongside _usedLoc.
        /// </summary>
        private bool _usedName;
        /// <summary>
        /// True while delete removes items. Removing items can raise SelectionChanged, and without
        /// this flag the handler would change the selection list that the delete loop is
        /// enumerating, which makes List enumeration throw.
        /// </summary>
        private bool _inProcess;


        public StandardExclusionFileEditWindow()
        {
            try
            {
                InitializeComponent();
                wrapper = Pools.GetWrapper(FormName.StandardExclusionFileAddEdit) as StandardExclusionFileEditWrapper;

                // The XAML bindings read the wrapper's collections through this DataContext.
                DataContext = wrapper;

                // The Configuration window owns this window when it is open, otherwise the
                // CreateMSI window does; if neither is open, Owner stays unset.
                if (Pools.Forms.ContainsKey(FormName.Configuration))
                    Owner = Pools.Forms[FormName.Configuration];
                else if (Pools.Forms.ContainsKey(FormName.CreateMSI))
                    Owner = Pools.Forms[FormName.CreateMSI];

                associations.Add(wrapper.Directories, ResourceType.Directory);
                associations.Add(wrapper.Files, ResourceType.File);
                associations.Add(wrapper.Registry, ResourceType.Registry);
                associations.Add(wrapper.EnvVars, ResourceType.Variable);
                associations.Add(wrapper.Drivers, ResourceType.NetworkDrive);
                associations.Add(wrapper.NetObjects, ResourceType.NetworkConnection);
                associations.Add(wrapper.Services, ResourceType.Service);
                associations.Add(wrapper.Printers, ResourceType.Printer);

                #region step UI
                // Every ListView needs an entry here, because SelectionChanged and the buttons
                // index this dictionary without checking and would throw on a missing key.
                listSelectedItems.Add(listDirectory, new List<ExcItem>());
                listSelectedItems.Add(listFile, new List<ExcItem>());
                listSelectedItems.Add(listRegistry, new List<ExcItem>());
                listSelectedItems.Add(listVariable, new List<ExcItem>());
                listSelectedItems.Add(listServerDriver, new List<ExcItem>());
                listSelectedItems.Add(listNetworkObject, new List<ExcItem>());
                listSelectedItems.Add(listService, new List<ExcItem>());
                listSelectedItems.Add(listPrinter, new List<ExcItem>());
                #endregion

                #region step UI
                // A null header means nothing in that tab has been sorted yet, so the first header
                // click sorts ascending.
                _lastHeaderClicked.Add(ResourceType.Directory, null);
                _lastHeaderClicked.Add(ResourceType.File, null);
                _lastHeaderClicked.Add(ResourceType.Registry, null);
                _lastHeaderClicked.Add(ResourceType.Variable, null);
                _lastHeaderClicked.Add(ResourceType.NetworkDrive, null);
                _lastHeaderClicked.Add(ResourceType.NetworkConnection, null);
                _lastHeaderClicked.Add(ResourceType.Service, null);
                _lastHeaderClicked.Add(ResourceType.Printer, null);

                _lastDirection.Add(ResourceType.Directory, ListSortDirection.Ascending);
                _lastDirection.Add(ResourceType.File, ListSortDirection.Ascending);
                _lastDirection.Add(ResourceType.Registry, ListSortDirection.Ascending);
                _lastDirection.Add(ResourceType.Variable, ListSortDirection.Ascending);
                _lastDirection.Add(ResourceType.NetworkDrive, ListSortDirection.Ascending);
                _lastDirection.Add(ResourceType.NetworkConnection, ListSortDirection.Ascending);
                _lastDirection.Add(ResourceType.Service, ListSortDirection.Ascending);
                _lastDirection.Add(ResourceType.Printer, ListSortDirection.Ascending);
                #endregion

            }
            catch (Exception ex)
            {
                // A failure during setup is logged and shown, and the window still opens with
                // whatever was set up before the exception.
                Logger.Log(LogLevel.Error, ex, ex.Message);
                ValvinexMessageBox.Show("Error", ex.Message, ValvinexMessageBoxImage.Error);

            }
        }

        
        #region Step UI

        /// <summary>
        /// If the tab's list is not bound to a DispatchedObservableCollection&lt;ExcItem&gt;,
        /// _activeItems becomes null and _activeItemResourceType keeps its previous value.
        /// </summary>
        private void UpdateActiveItems(TabItem tabItem)
        {
            _activeListView = tabItem.Content as ListView;

            _activeItems = _activeListView.ItemsSource as DispatchedObservableCollection<ExcItem>;

            if (_activeItems != null)
                _activeItemResourceType = associations[_activeItems];
        }
        


        #endregion

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Flush runs first. If it throws, the error is shown and the method returns, so
                // the window stays open with the edits still in place.
                wrapper.Flush();
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, ex.Message);
                CommonDialogService dialog = new CommonDialogService();
                dialog.ShowErrorMessageDialog(ex.Message);
                return;
            }

            associations.Clear();

            Pools.Close(FormName.StandardExclusionFileAddEdit);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without calling wrapper.Flush, unlike btnSave_Click.
            associations.Clear();
            
            Pools.Close(FormName.StandardExclusionFileAddEdit);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Closing from the title bar reaches Pools.Close here as well.
            Pools.Close(FormName.StandardExclusionFileAddEdit);
        }
        
        private void btnSetAdd_Click(object sender, RoutedEventArgs e)
        {
            // Adds a new exclusion rule, prefilled with the location and name typed in the test
            // area, to the active tab. The rule is added only if the dialog returns OK and the
            // active collection was found.
            UpdateActiveItems(tab.SelectedItem as TabItem);

            // ExcItem arguments are action, resource type, location and name, followed by four
            // empty strings.
            ModifyExclusionItemWindow window = new ModifyExclusionItemWindow(new ExcItem(ActionType.Exclusion, _activeItemResourceType, tbSetLocation.Text, tbSetName.Text, "", "", "", ""));
            window.Owner = this;

            window.ShowDialog();
            if (!window.IsOk)
                return;

            if (_activeItems == null)
                return;

            _activeItems.Add(window.Item);
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            UpdateActiveItems(tab.SelectedItem as TabItem);

            // Same as btnSetAdd_Click, but every text field starts empty.
            ModifyExclusionItemWindow window = new ModifyExclusionItemWindow(new ExcItem(ActionType.Exclusion, _activeItemResourceType, "", "", "", "", "", ""));
            window.Owner = this;

            window.ShowDialog();
            if (!window.IsOk)
                return;

            if (_activeItems == null)
                return;

            _activeItems.Add(window.Item);
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation before it resolves the tab, so a cancel changes no state.
            if (MsgBoxWPFWrapper.ShowMessage(Messages.GetText("WARNING"), Messages.GetText("CONFIRMATIO_REQUEST")).ButtonClicked != MessageBoxResult.OK)
                return;

            UpdateActiveItems(tab.SelectedItem as TabItem);

            if (selectedItems == null)
                return;

            _inProcess = true;
            // Every row recorded as selected in the active view is removed. _inProcess stops the
            // resulting SelectionChanged events from changing this list during the loop.
            foreach (ExcItem item in listSelectedItems[_activeListView])
            {
                _activeItems.Remove(item);
            }
            _inProcess = false;

            // Because selection tracking was paused, the list still holds the removed rows, so it
            // is cleared here and both buttons are disabled.
            listSelectedItems[_activeListView].Clear();
            btnDelete.IsEnabled = false;
            btnModify.IsEnabled = false;

        }

        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // ListView and TabControl selection events both reach this handler, and e.Source tells
            // them apart. A row change updates the list of the source view, and a tab change makes
            // its new tab (AddedItems[0]) active.
            if (e.Source is ListView)
            {
                if (!_inProcess)
                {
                    var activeList = e.Source as ListView;

                    if (e.AddedItems.Count > 0)
                        foreach (ExcItem item in e.AddedItems)
                            listSelectedItems[activeList].Add(item);

                    if (e.RemovedItems.Count > 0)
                        foreach (ExcItem item in e.RemovedItems)
                            listSelectedItems[activeList].Remove(item);
                }

            }
            else if (e.Source is TabControl)
            {
                UpdateActiveItems(e.AddedItems[0] as TabItem);
            }

            // Button state follows the active view's selection count, not the event source's. For
            // example, switching to a tab with two rows selected enables Delete and Modify.
            if (listSelectedItems[_activeListView].Count == 0)
            {
                btnDelete.IsEnabled = false;
                btnModify.IsEnabled = false;
            }
            else
            {
                btnDelete.IsEnabled = true;
                btnModify.IsEnabled = true;
            }

        }

        private void btnModify_Click(object sender, RoutedEventArgs e)
        {
            UpdateActiveItems(tab.SelectedItem as TabItem);

            // Only a single selected row can be edited; with zero or two selected rows the method
            // returns without doing anything.
            if (listSelectedItems[_activeListView] == null || listSelectedItems[_activeListView].Count != 1)
                return;

            ModifyExclusionItemWindow window = new ModifyExclusionItemWindow(listSelectedItems[_activeListView][0]);
            window.Owner = this;

            window.ShowDialog();
            if (!window.IsOk)
                return;

            // The edited item replaces the original by Remove followed by Add, so it moves to the
            // end of the collection.
            _activeItems.Remove(listSelectedItems[_activeListView][0]);
            _activeItems.Add(window.Item);

        }

        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            if (String.IsNullOrEmpty(txbTest.Text.Trim()))
                return;

            // All three result labels are hidden first, so a test that returns early shows none of
            // them.
            tbIncl.Visibility = System.Windows.Visibility.Collapsed;
            tbExcl.Visibility = System.Windows.Visibility.Collapsed;
            tbOut.Visibility = System.Windows.Visibility.Collapsed;

            bool expressionResult = false;

            bool exclusionMatched = false;
            bool inclusionMatched = false;

            string fileName = "";
            // Takes the text after the last backslash as the file name, for example "C:\dir\a.txt"
            // gives "a.txt". A path ending in a backslash, or one without any, leaves fileName
            // empty.
            if (!txbTest.Text.Trim().EndsWith("\\") && txbTest.Text.Trim().Contains("\\"))
                fileName = txbTest.Text.Trim().Substring(txbTest.Text.Trim().LastIndexOf("\\") + 1);

            UpdateActiveItems(tab.SelectedItem as TabItem);
           
            ///////////////////////////CHECK SELECTED///////////////
            if (cbCheck.SelectedIndex == 1)
            {
                if (listSelectedItems[_activeListView].Count != 1)
                    return;

                ActionType expected = listSelectedItems[_activeListView][0].Action;
                ResourcesSet(listSelectedItems[_activeListView][0].Resource);
                // The rule name is lowercased while the location and input are passed trimmed but
                // otherwise as typed. If ExpresionTest returns false, no label is shown.
                if (!FilterManager.ExpresionTest(_usedLoc, listSelectedItems[_activeListView][0].Location, txbTest.Text.Trim(), _usedName, listSelectedItems[_activeListView][0].Name.ToLower(), fileName, ref expressionResult))
                    return;

                // A match shows the label for the rule's own action, and no match shows the "out"
                // label.
                if (expected == ActionType.Inclusion && expressionResult == true)
                {
                    tbIncl.Visibility = System.Windows.Visibility.Visible;
                    return;
                }
                if (expected == ActionType.Exclusion && expressionResult == true)
                {
                    tbExcl.Visibility = System.Windows.Visibility.Visible;
                    return;
                }

                tbOut.Visibility = System.Windows.Visibility.Visible;
                return;
            }


            //////////////////////////////CHECK ALL/////////////////
            DispatchedObservableCollection<ExcItem> activeItems = _activeItems;

            if (activeItems.Count == 0)
            {
                tbOut.Visibility = System.Windows.Visibility.Visible;
                return;
            }
            else
                ResourcesSet(activeItems[0].Resource);


            // First pass checks every rule that is not an Inclusion and stops at the first match.
            // expressionResult is read only when ExpresionTest succeeds.
            foreach (ExcItem item in activeItems)
            {
                if (item.Action != ActionType.Inclusion)
                {
                    if (FilterManager.ExpresionTest(_usedLoc, item.Location, txbTest.Text.Trim(), _usedName, item.Name.ToLower(), fileName, ref expressionResult))
                    {
                        if (expressionResult)
                        {
                            exclusionMatched = true;
                            break;
                        }
                    }
                }
            }

            // Second pass checks every rule that is not an Exclusion, so a rule whose action is
            // neither of the two is tested in both passes.
            foreach (ExcItem item in activeItems)
            {
                if (item.Action != ActionType.Exclusion)
                {
                    if (FilterManager.ExpresionTest(_usedLoc, item.Location, txbTest.Text.Trim(), _usedName, item.Name.ToLower(), fileName, ref expressionResult))
                    {
                        if (expressionResult)
                        {
                            inclusionMatched = true;
                            break;
                        }
                    }
                }
            }

            // Neither pass matched, so the path falls under no rule and the "out" label is shown.
            if (!exclusionMatched && !inclusionMatched)
            {
                tbOut.Visibility = System.Windows.Visibility.Visible;
                return;
            }

            if (exclusionMatched && !inclusionMatched)
            {
                tbExcl.Visibility = System.Windows.Visibility.Visible;
                return;
            }

            if (!exclusionMatched && inclusionMatched)
            {
                tbIncl.Visibility = System.Windows.Visibility.Visible;
                return;
            }

            // When both passes match, the inclusion label wins, so a matching inclusion overrides
            // a matching exclusion.
            if (exclusionMatched && inclusionMatched)
            {
                tbIncl.Visibility = System.Windows.Visibility.Visible;
                return;
            }
        }

        /// <summary>
        /// Chooses which parts ExpresionTest compares. Directory compares location only. Network
        /// connection, service, printer and variable compare name only. Network drive, file,
        /// registry and any other type compare both.
        /// </summary>
        private void ResourcesSet(ResourceType resource)
        {
            switch (resource)
            {
                case (ResourceType.Directory):
                    _usedLoc = true;
                    _usedName = false;
                    break;
                case (ResourceType.NetworkDrive):
                    _usedLoc = true;
                    _usedName = true;
                    break;
                case (ResourceType.NetworkConnection):
                    _usedLoc = false;
                    _usedName = true;
                    break;
                case (ResourceType.Service):
                    _usedLoc = false;
                    _usedName = true;
                    break;
                case (ResourceType.Printer):
                    _usedLoc = false;
                    _usedName = true;
                    break;
                case (ResourceType.Variable):
                    _usedLoc = false;
                    _usedName = true;
                    break;
                case (ResourceType.File):
                    _usedLoc = true;
                    _usedName = true;
                    break;
                case (ResourceType.Registry):
                    _usedLoc = true;
                    _usedName = true;
                    break;
                default:
                    _usedLoc = true;
                    _usedName = true;
                    break;
            }
        }
        
        #region Sorting methods
        /// <summary>
        /// Handles header clicks on a ListView. Padding headers, the empty space right of the last
        /// column, are ignored. Clicking a new header sorts ascending, and clicking the same header
        /// again reverses it; for example, clicking Name twice gives ascending, then descending.
        /// The state is keyed by the active tab's type.
        /// </summary>
        void listView_Click(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader column = (e.OriginalSource as GridViewColumnHeader);
            ListSortDirection direction;
            ListView headerListView = sender as ListView;
            if (column != null && column.Role != GridViewColumnHeaderRole.Padding)
            {
                if (column != _lastHeaderClicked[_activeItemResourceType])
                {
                    direction = ListSortDirection.Ascending;
                }
                else
                {
                    if (_lastDirection[_activeItemResourceType] == ListSortDirection.Ascending)
                    {
                        direction = ListSortDirection.Descending;
                    }
                    else
                    {
                        direction = ListSortDirection.Ascending;
                    }
                }

                // The sort property is the header text. When the column's cell template has a Grid
                // at its root, the Grid's Name is used instead, so templated columns sort by the
                // property named there.
                string header = column.Column.Header as string;

                Grid cellContent = null;

                if (column.Column.CellTemplate != null)
                    cellContent = column.Column.CellTemplate.LoadContent() as Grid;

                if (cellContent != null)
                    header = cellContent.Name;

                // With an empty property name, or a sender that is not a ListView, nothing is
                // sorted, but the arrow and the stored state are still updated.
                if (!String.IsNullOrEmpty(header))
                    if (headerListView != null)
                        Sort(header, direction, headerListView);

                if (direction == ListSortDirection.Ascending)
                {
                    column.Column.HeaderTemplate = Application.Current.Resources["HeaderTemplateArrowUp"] as DataTemplate;
                }
                else
                {
                    column.Column.HeaderTemplate = Application.Current.Resources["HeaderTemplateArrowDown"] as DataTemplate;
                }

                // Only the newest sorted header in a tab shows an arrow.
                if (_lastHeaderClicked[_activeItemResourceType] != null && _lastHeaderClicked[_activeItemResourceType] != column)
                {
                    _lastHeaderClicked[_activeItemResourceType].Column.HeaderTemplate = null;
                }

                _lastHeaderClicked[_activeItemResourceType] = column;
                _lastDirection[_activeItemResourceType] = direction;
            }
        }

        /// <summary>
        /// Sorts the collection's default view, which the ListView displays. Existing sort
        /// descriptions are cleared so only one column sorts at a time, and sortBy is a property
        /// path on ExcItem.
        /// </summary>
        private void Sort(string sortBy, ListSortDirection direction, ListView element)
        {
            ICollectionView dataView = CollectionViewSource.GetDefaultView(element.ItemsSource);

            dataView.SortDescriptions.Clear();
            SortDescription sd = new SortDescription(sortBy, direction);
            dataView.SortDescriptions.Add(sd);
            dataView.Refresh();
        }
        #endregion
    }

    
}
