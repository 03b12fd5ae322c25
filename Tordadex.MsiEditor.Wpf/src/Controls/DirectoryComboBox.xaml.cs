/*
 * A WPF control for picking a directory row of the current MSI, listing entries from the package's
 * directory lookup map sorted by full target path. Setting CurrentMsi moves the
 * DirectoryMapUpdated subscription from the old package to the new one and rebuilds the list, and
 * each later map update rebuilds it again on the UI thread. MainText holds the selected directory
 * id and stays in step with the combo box selection in both directions. The add button snapshots
 * the current items so that the next rebuild can switch MainText to the first id absent from that
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Tordadex.MsiEditor.ConfigurationXmlStructure;
using Tordadex.MsiEditor.Constants.Enums;
using Tordadex.MsiEditor.Extensions;
using Tordadex.MsiEditor.MsiDataModel;
using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.ViewModels;
using CommonServiceLocator;
using Tordadex.MsiEditor.Helpers;
using VALVINEX.Common.Logging;
using MsiStandardTables = Tordadex.MsiEditor.Constants.Enums.MsiStandartTables.MsiStandardTables;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    ///     Interaction logic for DirectoryComboBox.xaml
    /// </summary>
    public partial class DirectoryComboBox
    {
        #region Private fields
        /// <summary>
        /// Snapshot taken by the add button; while non-null, the next UI update sets MainText to
        /// the first new id and then clears it.
        /// </summary>
        private IEnumerable<DirectoryComboBoxItem> oldDirectoryList;
        private readonly IDispatcherHelper dispatcherHelper;
        #endregion

        #region Constructors
        public DirectoryComboBox()
        {
            InitializeComponent();
            // Resolved through the service locator, so a locator must be configured before the
            // control is constructed.
            dispatcherHelper = ServiceLocator.Current.GetInstance<IDispatcherHelper>();
        }
        #endregion

        #region Public properties

        public static readonly DependencyProperty CurrentMsiProperty = DependencyProperty.Register("CurrentMsi", typeof(Msi), typeof(DirectoryComboBox), new PropertyMetadata(PropCallBack));

        public Msi CurrentMsi
        {
            get { return (Msi)GetValue(CurrentMsiProperty); }
            set { SetValue(CurrentMsiProperty, value); }
        }

        public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(DirectoryComboBox));

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }
        
        /// <summary>
        /// Changing MainText reselects the item with that id through SetSelectedItem.
        /// </summary>
        public static readonly DependencyProperty MainTextProperty = DependencyProperty.Register("MainText", typeof(string), typeof(DirectoryComboBox), new PropertyMetadata(SetSelectedItem));

        public string MainText
        {
            get { return (string)GetValue(MainTextProperty); }
            set { SetValue(MainTextProperty, value); }
        }

        /// <summary>
        /// Plain property read only inside UpdateAttributes, so a change affects the list only at
        /// the next rebuild.
        /// </summary>
        public bool IsPrimaryShortcutFolder { get; set; }

        #endregion

        #region Private methods
        private static void PropCallBack(DependencyObject obj, DependencyPropertyChangedEventArgs arg)
        {
            var directoryComboBox = obj as DirectoryComboBox;
            if (directoryComboBox == null)
            {
                return;
            }

            var oldMsi = arg.OldValue as Msi;
            var newMsi = arg.NewValue as Msi;

            if (oldMsi != null)
            {
                // Detaching from the replaced package stops its map updates from rebuilding this
                // list.
                oldMsi.LookupMaps.DirectoryMapUpdated -= directoryComboBox.LookupMapsOnDirectoryMapUpdated;
            }

            if (newMsi != null)
            {
                newMsi.LookupMaps.DirectoryMapUpdated += directoryComboBox.LookupMapsOnDirectoryMapUpdated;
                directoryComboBox.UpdateAttributes(newMsi.LookupMaps);
            }
        }

        private static void SetSelectedItem(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var directoryComboBox = d as DirectoryComboBox;
            if (directoryComboBox.SelectComboBox.ItemsSource != null)
            {
                // Matches by DirectoryId and skips the null separator; with no match, SelectedItem
                // becomes null.
                directoryComboBox.SelectComboBox.SelectedItem = directoryComboBox.SelectComboBox.ItemsSource.Cast<DirectoryComboBoxItem>().FirstOrDefault(x => x != null && x.DirectoryId == directoryComboBox.MainText);
            }
        }

        private void AddButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Only when the Directory table already exists is a snapshot taken; a freshly created
            // table leaves oldDirectoryList unset, so the new row is not auto-selected.
            if (CurrentMsi.Tables.Contains("Directory"))
            {
                oldDirectoryList = SelectComboBox.ItemsSource.Cast<DirectoryComboBoxItem>().ToList();
            }
            else
            {
                CurrentMsi.AddPredefinedTable(MsiStandardTables.Directory);
            }

            Helper.AddNewRowToTable(CurrentMsi, MsiStandardTables.Directory);
        }

        private void LookupMapsOnDirectoryMapUpdated(object sender, UpdateEventArgs updateEventArgs)
        {
            var lookupMaps = sender as LookupMaps;
            if (lookupMaps != null)
            {
                UpdateAttributes(lookupMaps);
            }
        }

        private void UpdateAttributes(LookupMaps lookupMaps)
        {
            try
            {
                IList<DirectoryComboBoxItem> directoryList;
                if (!IsPrimaryShortcutFolder)
                {
                    directoryList = new List<DirectoryComboBoxItem>(lookupMaps.DirectoryMap
                        .Select(x => new DirectoryComboBoxItem
                        {
                            DirectoryId = x.Key,
                            FullTargetPath = x.Value.FullTargetPath
                        }).OrderBy(x => x.FullTargetPath));
                }
                else
                {
                    // Configured root directories flagged as primary shortcut folders; their ids
                    // mark the matching items below.
                    RootDirectory[] rootFolders = GeneralConfig.LookupConfiguration.RootDirectories
                        .Where(x => x.IsPrimaryShortcutFolder)
                        .ToArray();

                    List<DirectoryComboBoxItem> directoryComboBoxItems = lookupMaps.DirectoryMap
                        .Select(x => new DirectoryComboBoxItem
                        {
                            DirectoryId = x.Key,
                            FullTargetPath = x.Value.FullTargetPath
                        })
                        .OrderBy(x => x.FullTargetPath).ToList();

                    foreach (RootDirectory rootDirectory in rootFolders)
                    {
                        directoryComboBoxItems.Where(x => x.DirectoryId == rootDirectory.DirecotryId)
                            .ForEach(y => y.IsPrimaryShortcutFolder = true);
                    }

                    // OrderBy is stable, so primary items come first and both groups keep their
                    // path order: paths A, B, C with only B primary give B, A, C.
                    List<DirectoryComboBoxItem> fullDirectoryList = FindChildOfPrimaryFolder(new List<DirectoryComboBoxItem>(directoryComboBoxItems))
                        .OrderBy(x => !x.IsPrimaryShortcutFolder).ToList();

                    // Adds one null entry between the primary group and the rest, shown as a
                    // separator.
                    directoryList = InsertNullItemAsSeparator(fullDirectoryList);
                }

                // The list is built on the calling thread, but ItemsSource and selection are set
                // through the dispatcher helper.
                dispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    SelectComboBox.ItemsSource = directoryList;
                    SelectComboBox.SelectedItem = directoryList.FirstOrDefault(x => x != null && x.DirectoryId == MainText);
                    if (SelectComboBox.ItemsSource != null && oldDirectoryList != null)
                    {
                        // With old ids {X, Y} and new ids {X, Y, Z}, MainText becomes Z, which
                        // then selects Z; if no id is new, MainText becomes null.
                        MainText = SelectComboBox.ItemsSource.Cast<DirectoryComboBoxItem>()
                            //not null
                            .Where(item => item != null)
                            .Select(item => item.DirectoryId)
                            //and different from old
                            .Except(oldDirectoryList
                                .Where(directory => directory != null)
                                .Select(directory => directory.DirectoryId))
                            //selected first new
                            .FirstOrDefault();

                        oldDirectoryList = null;
                    }
                }, false);
            }
            catch (Exception e)
            {
                // A failure while building the list is logged and the previous ItemsSource stays
                // in place.
                Logger.Log(LogLevel.Error, e, "Directory ComboBox could not update ItemsSource collection.");
            }
        }

        private List<DirectoryComboBoxItem> FindChildOfPrimaryFolder(List<DirectoryComboBoxItem> list)
        {
            foreach (var item in list)
            {
                if (item.IsPrimaryShortcutFolder)
                {
                    var rootDirectoryId = item.DirectoryId;
                    foreach (var child in list)
                    {
                        // Any item whose FullTargetPath text contains the root id as a substring
                        // is flagged; items flagged here are treated as roots themselves when the
                        // outer loop reaches them later.
                        if (child.FullTargetPath.Contains(rootDirectoryId))
                        {
                            child.IsPrimaryShortcutFolder = true;
                        }
                    }
                }
            }

            return list;
        }

        private IList<DirectoryComboBoxItem> InsertNullItemAsSeparator(List<DirectoryComboBoxItem> list)
        {
            // Only the first boundary from a primary item to a non-primary one gets a separator; a
            // list that is all primary or has no primary items is returned unchanged.
            for (int i = 0; i < list.Count; i++)
            {
                // Example: [P1, P2, N1] meets the condition at i = 2, giving [P1, P2, null, N1].
                if (i > 0 && list[i - 1].IsPrimaryShortcutFolder && !list[i].IsPrimaryShortcutFolder)
                {
                    // The item type does not override equality, so IndexOf finds this same object
                    // at position i.
                    int index = list.IndexOf(list[i]);

                    list.Insert(index, null);
                    break;
                }
            }

            return list;
        }

        private void SelectComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = SelectComboBox.SelectedItem as DirectoryComboBoxItem;

            // Selecting the null separator, or clearing the selection, leaves MainText as it is.
            if (selected == null)
            {
                return;
            }

            // The check avoids setting MainText to its current value again.
            if (MainText != selected.DirectoryId)
            {
                MainText = selected.DirectoryId;
            }
        }
        #endregion

        /// <summary>
        /// Entry shown in the combo box; a null in the list stands for the separator instead of an
        /// item.
        /// </summary>
        private class DirectoryComboBoxItem
        {
            public string DirectoryId { get; set; }
            public string FullTargetPath { get; set; }
            public bool IsPrimaryShortcutFolder { get; set; }
        }
    }
}
