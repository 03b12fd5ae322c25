using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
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
