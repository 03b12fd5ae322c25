/*
 * Handles the registry include and exclusion trees and their list view. Header clicks become sort
 * requests on the CreateMSIWrapper, and selection and focus are copied into the view model.
 * Right-clicks focus the item and open a context menu that is rebuilt from the view model on each
 * opening.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;
using VALVINEX.Common.Logging;

namespace MSIGeneratorWPF.UI.MainTabs.Registry
{
	/// <summary>
	/// Interaction logic for RegistryTreeViewControl.xaml
	/// </summary>
	public partial class RegistryTreeViewControl : UserControl
	{
		public RegistryTreeViewControl()
		{
			InitializeComponent();
		}

		private void ListView_Click(object sender, RoutedEventArgs e)
		{
			// Clicks from toggle buttons inside the list bubble up to this handler too and must
			// not trigger a sort.
			if (e.OriginalSource is ToggleButton) return;

			string headerType = string.Empty;
			var headerClicked = e.OriginalSource as GridViewColumnHeader;
			if (headerClicked == null) return;

			// headerType stays empty unless the header content is a Header.
			if (headerClicked.Content is Header)
				headerType = ((Header)headerClicked.Content).HeaderType.ToString();

			if (headerClicked.Column == null) return;

			var columnBinding = headerClicked.Column.DisplayMemberBinding as Binding;

			Grid template = null;
			if (headerClicked.Column.CellTemplate != null)
				template = headerClicked.Column.CellTemplate.LoadContent() as Grid;

			// The sort key is the bound property path, else the name of the cell template's root
			// Grid (LoadContent builds a fresh copy just to read it), else the header text.
			string sortBy;
			if (columnBinding != null)
				sortBy = columnBinding.Path.Path;
			else if (template != null)
				sortBy = template.Name;
			else
			{
				sortBy = headerClicked.Column.Header as string;
				if (sortBy == null && headerClicked.Column.Header is Header)
					sortBy = ((Header)headerClicked.Column.Header).HeaderText;
			}

			if (string.IsNullOrEmpty(sortBy)) return;

			// The wrapper comes from Pools, not the DataContext; if it is not a CreateMSIWrapper,
			// the click does nothing.
			if (!(Pools.GetWrapper(FormName.CreateMSI) is CreateMSIWrapper wrapper)) return;

			wrapper.Sort(sortBy, headerType);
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
		/// The focused tree (include or exclusion) of the Registry tab decides the menu's entries.
		/// </summary>
		private void Tree_GotFocus(object sender, RoutedEventArgs e)
		{
			var viewModel = DataContext as CreateMSIWrapper;
			if (viewModel == null) return;
			viewModel.CurrentTab = CreateMsiTabs.Registry;
			viewModel.InclTreeViewIsFocused = sender == tvInclRegistry;
			// A sender that is neither tree leaves both flags false.
			viewModel.ExclTreeViewIsFocused = sender == tvExclRegistry;
		}

		#region ContextMenu code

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

		private void Item_ContextMenuOpening(object sender, ContextMenuEventArgs contextMenuEventArgs)
		{
			var element = contextMenuEventArgs.Source as FrameworkElement;

			if (element == null) return;

			var viewModel = (CreateMSIWrapper)DataContext;
			// Marking the event handled stops the default menu; a new menu is built for each
			// opening and opened at once.
			contextMenuEventArgs.Handled = true;

			var dynamicMenu = new ContextMenu
			{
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
