/*
 * Handles the events of the Registry tab's user control. A column header click is turned into a
 * sort key and a header type for Sort on the CreateMSIWrapper taken from Pools. A right mouse
 * press focuses the item under the pointer, and opening a context menu replaces it with a new menu
 * filled by the DynamicContextMenuWrapper of the CreateMSIWrapper in DataContext.
 */
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace MSIGeneratorWPF.UI.MainTabs.Registry
{
    /// <summary>
    /// Interaction logic for RegistryTabControl.xaml
    /// </summary>
    public partial class RegistryTabControl : UserControl
    {
        public RegistryTabControl()
        {
            InitializeComponent();
        }
        /// <summary>
        /// The key is the column's DisplayMemberBinding path, else the Name of a Grid at its cell
        /// template root, else its header string or Header.HeaderText; a column bound with
        /// Path=Name sorts by "Name".
        /// </summary>
        private void ListView_Click(object sender, RoutedEventArgs e)
        {
            // ToggleButton clicks also bubble here and are ignored, so only header clicks sort.
            if (e.OriginalSource is ToggleButton)
            {
                return;
            }
            string headerType = string.Empty;
            GridViewColumnHeader clickedHeader = e.OriginalSource as GridViewColumnHeader;
            if (clickedHeader == null)
            {
                return;
            }
            Header header = clickedHeader.Content as Header;
            if (header != null)
            {
                // headerType stays empty unless the header content is a Header.
                headerType = header.HeaderType.ToString();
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
            string bindingPath;
            if (binding != null)
            {
                bindingPath = binding.Path.Path;
            }
            else if (grid != null)
            {
                bindingPath = grid.Name;
            }
            else
            {
                bindingPath = clickedHeader.Column.Header as string;
                if (bindingPath == null && clickedHeader.Column.Header is Header ownHeader)
                {
                    bindingPath = ownHeader.HeaderText;
                }
            }

            // Columns that give no key are left unsorted.
            if (string.IsNullOrEmpty(bindingPath))
            {
                return;
            }
            CreateMSIWrapper createMSIWrapper =
                Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
            createMSIWrapper?.Sort(bindingPath, headerType);
        }

        /// <summary>
        /// Focuses the right-clicked item before its context menu opens.
        /// </summary>
        private void Item_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TreeViewItem treeViewItem)
            {
                treeViewItem.Focus();
            }
            else if (sender is ListViewItem listViewItem)
            {
                listViewItem.Focus();
            }
        }

        private void Item_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs contextMenuEventArgs)
        {
            FrameworkElement element = contextMenuEventArgs.Source as FrameworkElement;
            if (element != null)
            {
                // The cast throws unless DataContext is a CreateMSIWrapper.
                CreateMSIWrapper createMSI = (CreateMSIWrapper)DataContext;
                // Handling the event suppresses any existing menu; a new one is filled and opened
                // on each request.
                contextMenuEventArgs.Handled = true;
                ContextMenu contextMenu = new ContextMenu();
                createMSI.DynamicContextMenuWrapper.GetMenuItems(contextMenu);
                element.ContextMenu = contextMenu;
                element.ContextMenu.IsOpen = true;
            }
        }
    }
}
