/*
 * Builds the context-menu entries for the MSI creation views. Each entry pairs a localized header
 * and a command from the shared CreateMSIWrapper with a delegate that works out its visibility
 * from that wrapper's selection, focus, tab and view-mode flags. The constructor fills the list at
 * once. Refresh raises a Visibility change so bindings ask the delegates again, and GetMenuItems
 * turns the entries into WPF menu controls. The always-exclude entry gets one sub-entry per
 * exclusion list from the configuration wrapper, if that wrapper can be found.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using BusinessLayer.Common.Messaging;
using BusinessLayer.TreeProcessing.ImportExport;

#endregion

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
	public class ContextMenuWrapper : BasicWrapper
	{
		/// <summary>
		/// Supplies every command and every flag the visibility delegates read; the delegates read
		/// it each time they run, not once when the menu is built.
		/// </summary>
		private readonly CreateMSIWrapper wrapper;

		#region Constructor

		public ContextMenuWrapper(CreateMSIWrapper wrap)
		{
			wrapper = wrap;
			MenuItems = new List<MenuItem>();
			// Must come after wrapper and MenuItems are set, because the build method reads both.
			UpdateContextMenuMsi_v3_0();
		}

		#endregion

		#region Properties

		public List<MenuItem> MenuItems { get; private set; }
		/// <summary>
		/// Stays null if the configuration wrapper is not found on the first build.
		/// </summary>
		public List<MenuItem> SubMenuExclList { get; private set; }

		#endregion

		#region Methods

		/// <summary>
		/// Notifies only the top-level entries; sub-entries raise no change here.
		/// </summary>
		public void Refresh()
		{
			foreach (MenuItem item in MenuItems)
				item.OnPropertyChanged("Visibility");
		}

		/// <summary>
		/// Puts the entries (with their sub-entries) into the view's context menu.
		/// </summary>
		public void GetMenuItems(System.Windows.Controls.ContextMenu menu)
		{
			// Clearing first makes repeated calls replace the menu's entries instead of adding to
			// them.
			menu.Items.Clear();
			foreach (MenuItem item in MenuItems)
				menu.Items.Add(ToControl(item));
		}

		private static System.Windows.Controls.MenuItem ToControl(MenuItem item)
		{
			// Visibility is read once here, so the control does not follow later state changes
			// unless GetMenuItems runs again. The header doubles as CommandParameter, so an
			// exclusion-list sub-entry passes that list's name to its command.
			var control = new System.Windows.Controls.MenuItem { Header = item.Header, Command = item.Command, CommandParameter = item.Header, Visibility = item.Visibility };
			// Recurses, so sub-entries nest to any depth.
			foreach (MenuItem sub in item.SubMenuItems)
				control.Items.Add(ToControl(sub));
			return control;
		}

		/// <summary>
		/// Updates the menu visibility for Windows Installer version 3.0
		/// </summary>
		public void UpdateContextMenuMsi_v3_0()
		{
			// Clearing lets this method run again without leaving duplicate entries.
			MenuItems.Clear();
			// Include shows only with a selection, the exclude tree focused and always-exclude not
			// pressed; Exclude below mirrors this with the include tree.
			MenuItems.Add(new MenuItem(Messages.GetText("IncludeBtn"), wrapper.InclCommand,
				() => wrapper.SelectedItem == null || !wrapper.ExclTreeViewIsFocused ||
				      wrapper.IsAlwaysExcludeButtonPressed
					? Visibility.Collapsed
					: Visibility.Visible));
			MenuItems.Add(new MenuItem(Messages.GetText("ExcludeBtn"), wrapper.ExclCommand,
				() => wrapper.SelectedItem == null || !wrapper.InclTreeViewIsFocused ||
				      wrapper.IsAlwaysExcludeButtonPressed
					? Visibility.Collapsed
					: Visibility.Visible));
			MenuItems.Add(new MenuItem(Messages.GetText("JumpBtn"), wrapper.JumpToCommand,
				() => wrapper.SelectedItem != null && !wrapper.IsAlwaysExcludeButtonPressed
					? Visibility.Visible
					: Visibility.Collapsed));
			MenuItems.Add(new MenuItem(Messages.GetText("ExportBtn"), wrapper.ExportCommand,
				() => wrapper.SelectedItem != null && !wrapper.IsAlwaysExcludeButtonPressed
					? Visibility.Visible
					: Visibility.Collapsed));
			// Limited to selections whose node type is one of the two registry root types checked
			// here.
			MenuItems.Add(new MenuItem(Messages.GetText("ImportRegBtn"), wrapper.ImportRegistryCommand,
				() => wrapper.SelectedItem != null &&
				      !wrapper.IsAlwaysExcludeButtonPressed &&
				      (wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.HKLMdef ||
				       wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.HKCUdef)
					? Visibility.Visible
					: Visibility.Collapsed));
			// Needs the Files tab plus one view-mode and focus pair: tree view with the include
			// tree focused, tree list with neither tree focused, or list view with the include
			// tree focused.
			MenuItems.Add(new MenuItem(Messages.GetText("CreateDrv"), wrapper.CreateDriveCommand,
				() => !wrapper.IsAlwaysExcludeButtonPressed
					&& ((wrapper.CurrentTab == CreateMsiTabs.Files
					     && wrapper.InclTreeViewIsFocused
					     && wrapper.TreeViewIsChecked)
					    || (wrapper.CurrentTab == CreateMsiTabs.Files
					        && wrapper.TreeListIsChecked
					        && !(wrapper.InclTreeViewIsFocused || wrapper.ExclTreeViewIsFocused))
					    || (wrapper.CurrentTab == CreateMsiTabs.Files
					        && wrapper.ListViewIsChecked
					        && wrapper.InclTreeViewIsFocused))
					? Visibility.Visible
					: Visibility.Collapsed));
			// Uses the same three pairs as Create Drive without the tab check, and also needs a
			// Files or FilesFolder node selected.
			MenuItems.Add(new MenuItem(Messages.GetText("CreateFld"), wrapper.CreateFolderCommand,
				() => !wrapper.IsAlwaysExcludeButtonPressed
					&& ((wrapper.InclTreeViewIsFocused && wrapper.TreeViewIsChecked)
					    || (wrapper.TreeListIsChecked && !(wrapper.InclTreeViewIsFocused || wrapper.ExclTreeViewIsFocused))
					    || (wrapper.ListViewIsChecked && wrapper.InclTreeViewIsFocused))
					&& wrapper.SelectedItem != null
					&& (wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.FilesFolder
					    || wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.Files)
					? Visibility.Visible
					: Visibility.Collapsed));
			// Here the tree-list branch only requires that the exclude tree is not focused, so it
			// also allows the include tree being focused.
			MenuItems.Add(new MenuItem(Messages.GetText("ImportFld"),
				wrapper.ImportFolderCommand, () =>
					!wrapper.IsAlwaysExcludeButtonPressed
					&& wrapper.SelectedItem != null
					&& ((wrapper.InclTreeViewIsFocused && wrapper.TreeViewIsChecked)
					    || (wrapper.TreeListIsChecked && !(wrapper.ExclTreeViewIsFocused))
					    || (wrapper.ListViewIsChecked && wrapper.InclTreeViewIsFocused))
					&& (wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.Files
					    || wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.FilesFolder)
					? Visibility.Visible
					: Visibility.Collapsed));
			MenuItems.Add(new MenuItem(Messages.GetText("ImportFile"),
				wrapper.ImportFilesCommand, () => !wrapper.IsAlwaysExcludeButtonPressed
					&& wrapper.SelectedItem != null
					&& ((wrapper.InclTreeViewIsFocused && wrapper.TreeViewIsChecked)
					    || (wrapper.TreeListIsChecked && !(wrapper.ExclTreeViewIsFocused))
					    || (wrapper.ListViewIsChecked && wrapper.InclTreeViewIsFocused))
					&& (wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.Files
					    || wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.FilesFolder)
					? Visibility.Visible
					: Visibility.Collapsed));

			#region alwaysExlude

			// set visibility for always exclude button
			var excludeMenuItem = new MenuItem(Messages.GetText("AlwaysExcludeBtn"), () =>
			{
				// Built with the header-only constructor, so it has no command; it ignores
				// IsAlwaysExcludeButtonPressed and only needs a selection on the Files or Registry
				// tab.
				if (wrapper.SelectedItem != null && (wrapper.CurrentTab == CreateMsiTabs.Files || wrapper.CurrentTab == CreateMsiTabs.Registry))
					return Visibility.Visible;
				return Visibility.Collapsed;
			});
			MenuItems.Add(excludeMenuItem);

			// If the lookup yields no ConfigurationWrapper, the method returns before
			// SubMenuExclList is reassigned, and the always-exclude entry keeps no sub-entries.
			var configWrapper = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper;
			if (configWrapper == null) return;
			SubMenuExclList = new List<MenuItem>();
			foreach (var excList in configWrapper.ConfigModel.ExcLists)
			{
				var sub = new MenuItem(excList.Name, wrapper.AddToExclusionListCommand,
					() =>
					{
						if (wrapper.SelectedItem != null && (wrapper.CurrentTab == CreateMsiTabs.Files || wrapper.CurrentTab == CreateMsiTabs.Registry))
							return Visibility.Visible;
						return Visibility.Collapsed;
					});
				SubMenuExclList.Add(sub);
			}

			// Sub-entries are attached after the loop, so an empty ExcLists leaves the entry with
			// none.
			excludeMenuItem.SubMenuItems.AddRange(SubMenuExclList);

			#endregion
		}

		#endregion

		#region helper

		/// <summary>
		/// View model for one entry; its visibility is worked out on every read, not stored.
		/// </summary>
		public class MenuItem : INotifyPropertyChanged
		{
			/// <summary>
			/// Default used when the header constructor gets no delegate: the entry is always
			/// visible.
			/// </summary>
			private readonly Func<Visibility> getVisibility = () => Visibility.Visible;

			#region constructor

			public MenuItem(string header, ICommand command, Func<Visibility> getVisibility)
			{
				Header = header;
				Command = command;
				this.getVisibility = getVisibility;
				IsHeader = false;
				SubMenuItems = new List<MenuItem>();
			}

			/// <summary>
			/// Header-only entry: Command stays null and IsHeader is true.
			/// </summary>
			public MenuItem(string header, Func<Visibility> getVisibility = null)
			{
				if (getVisibility != null)
					this.getVisibility = getVisibility;
				Header = header;
				IsHeader = true;
				SubMenuItems = new List<MenuItem>();
			}

			#endregion

			#region eventhandler

			public event PropertyChangedEventHandler PropertyChanged;

			#endregion

			#region Properties

			public ICommand Command { get; private set; }

			public string Header { get; private set; }

			public bool IsHeader { get; private set; }

			public List<MenuItem> SubMenuItems { get; private set; }

			public Visibility Visibility
			{
				// Calls the delegate on each get, so the value follows the wrapper's state at the
				// moment of reading.
				get { return getVisibility(); }
			}

			#endregion

			#region Methods

			public void OnPropertyChanged(string propertyName)
			{
				var args = new PropertyChangedEventArgs(propertyName);
				// Checked so that raising the event with no subscribers does nothing.
				if (PropertyChanged != null)
					PropertyChanged(this, args);
			}

			#endregion
		}

		#endregion region
	}
}
