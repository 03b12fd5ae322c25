using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF.UI.Files
{
	/// <summary>
	/// Interaction logic for FilesManageTreeControl.xaml
	/// </summary>
	public partial class FilesManageTreeControl : UserControl
	{
		public FilesManageTreeControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The item selected in either tree is the one the commands and the context menu act on.
		/// </summary>
		private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			var viewModel = DataContext as CreateMSIWrapper;
			if (viewModel == null) return;
			viewModel.SelectedItem = e.NewValue as TreeViewItemShortNew;
		}

		/// <summary>
		/// The focused tree (include or exclusion) of the Files tab decides the menu's entries.
		/// </summary>
		private void Tree_GotFocus(object sender, RoutedEventArgs e)
		{
			var viewModel = DataContext as CreateMSIWrapper;
			if (viewModel == null) return;
			viewModel.CurrentTab = CreateMsiTabs.Files;
			viewModel.InclTreeViewIsFocused = sender == tvInclFiles;
			viewModel.ExclTreeViewIsFocused = sender == tvExclFiles;
		}

		#region ContextMenu code

		/// <summary>
		/// Focusing a TreeViewItem selects it, so later commands act on the right-clicked node.
		/// </summary>
		private void Item_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			var item = sender as TreeViewItem;
			if (item != null)
			{
				item.Focus();
				return;
			}

			var lvitem = sender as ListViewItem;
			lvitem?.Focus();
		}

		/// <summary>
		/// Only the include tree wires this handler, so the exclude tree never shows this menu.
		/// </summary>
		private void Item_ContextMenuOpening(object sender, ContextMenuEventArgs contextMenuEventArgs)
		{
			var element = contextMenuEventArgs.Source as FrameworkElement;

			if (element == null) return;

			// DataContext must be a CreateMSIWrapper, or this cast throws.
			var viewModel = (CreateMSIWrapper)DataContext;
			contextMenuEventArgs.Handled = true;

			var dynamicMenu = new ContextMenu {
				Style = (Style)FindResource("CommonContextMenuStyle"),
				ItemContainerStyle = (Style)FindResource("CommonMenuItemStyle")
			};

			viewModel.DynamicContextMenuWrapper.GetMenuItems(dynamicMenu);

			element.ContextMenu = dynamicMenu;
			element.ContextMenu.IsOpen = true;
		}
		#endregion
	}
}
