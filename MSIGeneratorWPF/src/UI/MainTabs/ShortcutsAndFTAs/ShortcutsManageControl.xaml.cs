/*
 * Sorts the shortcut list when one of its column headers is clicked, passing the header, the list,
 * the sort key and ShortcutTabWrapper.Sort to ShowSortingArrow on the CreateMSIWrapper taken from
 * Pools.
 */
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace MSIGeneratorWPF.UI.MainTabs.ShortcutsAndFTAs
{
    /// <summary>
    /// Interaction logic for ShortcutsManageControl.xaml
    /// </summary>
    public partial class ShortcutsManageControl : UserControl
    {
        public ShortcutsManageControl()
        {
            InitializeComponent();
        }
        /// <summary>
        /// The sender must be a ListView, because lv.Name is read without a null check. The key
        /// comes from the column's DisplayMemberBinding path, else from the Name of a Grid at its
        /// cell template root, with no fallback to the header text.
        /// </summary>
        private void lvShortcut_Click(object sender, RoutedEventArgs e)
        {
            ListView lv = sender as ListView;
            if (e.OriginalSource is ToggleButton)
            {
                return;
            }
            GridViewColumnHeader clickedHeader = e.OriginalSource as GridViewColumnHeader;
            if (clickedHeader == null)
            {
                return;
            }
            if (clickedHeader.Column == null)
            {
                return;
            }
            Binding binding = (clickedHeader.Column.DisplayMemberBinding as Binding);
            Grid grid = null;
            if (clickedHeader.Column.CellTemplate != null)
            {
                grid = clickedHeader.Column.CellTemplate.LoadContent() as Grid;
            }
            string bindingPath = string.Empty;
            if (binding != null)
            {
                bindingPath = binding.Path.Path;
            }
            else if (grid != null)
            {
                bindingPath = grid.Name;
            }
            // A column with neither a binding nor a named template Grid is not sorted.
            if (string.IsNullOrEmpty(bindingPath))
            {
                return;
            }
            CreateMSIWrapper createMSIWrapper =
                Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
            if (createMSIWrapper == null)
            {
                return;
            }
            // Only the list named lvShortcut is sorted, and clicks from other lists are ignored.
            if (lv.Name.Equals("lvShortcut"))
            {
                createMSIWrapper.ShowSortingArrow(clickedHeader, lv, bindingPath, createMSIWrapper.ShortcutTabWrapper.Sort);
            }
        }
    }
}
