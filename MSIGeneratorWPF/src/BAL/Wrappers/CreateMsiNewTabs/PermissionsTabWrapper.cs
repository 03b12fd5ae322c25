/*
 * Holds the state and commands behind a permissions tab, which lists file-system and registry
 * permission differences taken from a DiffFile as two observable lists of PermissionItem. The user
 * can include or exclude whole entries or single rules, filter both lists by well-known account
 * SIDs, sort a grid by column and export the differences as a secedit INF file. FilteringBySID
 * sets each rule's IsShowed flag, and SetInclValueForFilteredPermissions later acts only on rules
 * with that flag set. Choosing an entry through SetSelectedPermission rebuilds a separate rules
 * view for it, filtered by the SIDs chosen through SelectedFilterIndex. The constructor throws
 * unless the default profile file exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using BusinessLayer;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.Permissions;
using BusinessLayer.TreeProcessing.ImportExport;
using Microsoft.Win32;
using MSIGeneratorWPF.Collections;
using MSIGeneratorWPF.UI;
using MSIGeneratorWPF.UI.Settings;
using ZetaLongPaths;
using VALVINEX.Common.UI.Core;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
	public class PermissionsTabWrapper : BasicWrapper
	{
		private readonly DiffFile diffModel;

		/// <summary>
		/// Taken from diffModel.Permissions and may be null; every method that reads it checks for
		/// null first.
		/// </summary>
		private readonly PermissionDifferenceList perms;

		private string infPath;

		private int permissionFileSystemItemsCount;

		private int permissionRegestryItemsCount;

		private ICollectionView rulesFileView;

		private ICollectionView rulesRegistryView;

		private int selectedApplyToMsi;

		private int selectedExtractType;

		private PermissionItem selectedFilePermission;

		private int selectedFilterIndex;

		private PermissionItem selectedRegistryPermission;

		/// <summary>
		/// Set to the default profile file path on each profile load; the shown code only writes
		/// it.
		/// </summary>
		private string profilePath = string.Empty;

		public Dictionary<string, string[]> AccountsFilters { get; private set; }

		public string[] ApplyToMsi => ProfileConfiguration.ApplyToMsiTexts;

		/// <summary>
		/// Each read of a command property returns a new BaseCommand that wraps the matching
		/// private handler.
		/// </summary>
		public ICommand ExportPermissionsToFileCommand => new BaseCommand(ExportPermissionsToFile);

		public string[] ExtractType => new[] { "Secedit INF file" };

		public ICommand FilteringBySIDCommand => new BaseCommand(FilteringBySID);

		public string InfPath
		{
			get => infPath;
			set
			{
				infPath = value;
				OnPropertyChanged(new PropertyChangedEventArgs("InfPath"));
			}
		}

		public ICommand MultiSelectPermissionFalseCommand => new BaseCommand(MultiSelectPermissionFalse);

		public ICommand MultiSelectPermissionTrueCommand => new BaseCommand(MultiSelectPermissionTrue);

		public ICommand MultiSelectRuleFalseCommand => new BaseCommand(MultiSelectRuleFalse);

		public ICommand MultiSelectRuleTrueCommand => new BaseCommand(MultiSelectRuleTrue);

		public ICommand OpenOptionPermissionTabCommand => new BaseCommand(OpenOptionPermissionTab);

		public DispatchedObservableCollection<PermissionItem> PermissionFileSystemItems { get; set; }

		public int PermissionFileSystemItemsCount
		{
			get => permissionFileSystemItemsCount;
			set
			{
				if (value != permissionFileSystemItemsCount)
				{
					permissionFileSystemItemsCount = value;
					OnPropertyChanged("PermissionFileSystemItemsCount");
				}
			}
		}

		public DispatchedObservableCollection<PermissionItem> PermissionRegestryItems { get; set; }

		public int PermissionRegestryItemsCount
		{
			get => permissionRegestryItemsCount;
			set
			{
				if (value != permissionRegestryItemsCount)
				{
					permissionRegestryItemsCount = value;
					OnPropertyChanged("PermissionRegestryItemsCount");
				}
			}
		}

		public ICollectionView RulesFileView
		{
			get => rulesFileView;
			set
			{
				rulesFileView = value;
				OnPropertyChanged("RulesFileView");
			}
		}

		public ICollectionView RulesRegistryView
		{
			get => rulesRegistryView;
			set
			{
				rulesRegistryView = value;
				OnPropertyChanged("RulesRegistryView");
			}
		}

		public int SelectedApplyToMsi
		{
			get => selectedApplyToMsi;
			set
			{
				if (selectedApplyToMsi != value)
				{
					selectedApplyToMsi = value;
					OnPropertyChanged(new PropertyChangedEventArgs("SelectedApplyToMsi"));
				}
			}
		}

		public int SelectedExtractType
		{
			get => selectedExtractType;
			set
			{
				selectedExtractType = value;
				OnPropertyChanged(new PropertyChangedEventArgs("SelectedExtractType"));
			}
		}

		public PermissionItem SelectedFilePermission
		{
			get => selectedFilePermission;
			set
			{
				if (value != selectedFilePermission)
				{
					selectedFilePermission = value;
					OnPropertyChanged("SelectedFilePermission");
				}
			}
		}

		/// <summary>
		/// Maps the index to a key by its position in the AccountsFilters key enumeration, so
		/// AccountsFilters must be filled before the first set. This setter raises no change
		/// notification.
		/// </summary>
		public int SelectedFilterIndex
		{
			get => selectedFilterIndex;
			set
			{
				selectedFilterIndex = value;
				SelectedFilterName = AccountsFilters.Keys.ElementAt(SelectedFilterIndex);
			}
		}

		public string SelectedFilterName { get; private set; }

		/// <summary>
		/// The SID list used by UpdateViewForSelectedItem to filter the rules panes; an empty array
		/// means no filtering.
		/// </summary>
		public string[] SelectedFilters => AccountsFilters[SelectedFilterName];

		public PermissionItem SelectedRegistryPermission
		{
			get => selectedRegistryPermission;
			set
			{
				if (value != selectedRegistryPermission)
				{
					selectedRegistryPermission = value;
					OnPropertyChanged("SelectedRegistryPermission");
				}
			}
		}

		/// <summary>
		/// Sort state shared by every ListView passed to Sort. It starts as Ascending with no
		/// column.
		/// </summary>
		private ListSortDirection sortOrder;

		private string sortProperty = string.Empty;

		public ICommand SetInclValueForFilteredPermissionsCommand => new BaseCommand(SetInclValueForFilteredPermissions);

		public ICommand SetSelectedPermissionCommand => new BaseCommand(SetSelectedPermission);
		
		public PermissionsTabWrapper(DiffFile diff)
		{
			// Filter keys are localized texts that map to fixed well-known SIDs; the "no
			// filtering" entry maps to an empty array, which FilteringBySID and
			// UpdateViewForSelectedItem read as "show everything".
			AccountsFilters = new Dictionary<string, string[]>
			{
				[Messages.GetText("NO_FILTERING")] = new string[] { },
				[Messages.GetText("GROUP_EVERYONE")] = new[] { "S-1-1-0" },
				[Messages.GetText("GROUP_USERS")] = new[] { "S-1-5-32-545" },
				[Messages.GetText("GROUP_USERSEVERYONE")] = new[] { "S-1-1-0", "S-1-5-32-545" }
			};
			// Must follow the dictionary setup, because the setter looks up the key at index 0.
			SelectedFilterIndex = 0;
			diffModel = diff;
			// Runs before the collections exist and can throw FileNotFoundException, which then
			// escapes the constructor.
			LoadProfilePropertiesForPermissions(initial: true);
			PermissionFileSystemItems = new DispatchedObservableCollection<PermissionItem>();
			PermissionRegestryItems = new DispatchedObservableCollection<PermissionItem>();
			perms = diffModel.Permissions;
			// When the diff holds no permissions, both lists stay empty and both counts become 0.
			if (perms != null) {
                foreach (PermissionDifferenceObjectFile perm in perms.FilePermissionsDiff) {
                    PermissionItem item = new PermissionItem(perm);
                    PermissionFileSystemItems.Add(item);
                }
                foreach (PermissionDifferenceObjectRegistry perm in perms.RegistryPermissionsDiff)
				{
					PermissionItem item = new PermissionItem(perm);
					PermissionRegestryItems.Add(item);
				}
			}
			// The counts are set only here; later changes to the lists do not update them.
			PermissionFileSystemItemsCount = PermissionFileSystemItems.Count;
			PermissionRegestryItemsCount = PermissionRegestryItems.Count;
		}

		/// <summary>
		/// Reloads the InfPath default from the current profile. Only the first call (initial true)
		/// copies the profile's ApplyToMsiType into SelectedApplyToMsi, so later reloads keep the
		/// user's choice.
		/// </summary>
		public void LoadProfilePropertiesForPermissions(bool initial)
		{
			profilePath = ZlpPathHelper.Combine(GeneralConfiguration.ProfilesFolder, GeneralConfiguration.DefaultProfileName + ".profile");
			if (!ZlpIOHelper.FileExists(profilePath))
			{
				throw new FileNotFoundException(Messages.GetText("EXCEPTION_CONFFILE"), profilePath);
			}
			if (initial)
			{
				SelectedApplyToMsi = (int)ProfileConfiguration.CurrentProfile.ApplyToMsiType;
			}
			// With no diff file location, InfPath keeps its previous value, which is null on the
			// first load.
			if (!string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation))
			{
				string diffFolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation);
				string permissionInfFileName = ProfileConfiguration.CurrentProfile.PermissionInfFileName;
				if (diffFolder != null)
				{
					// For a diff file at C:\x\a.diff, the name "perm" gives C:\x\perm.inf, and an
					// empty name gives C:\x\security_secedit.inf.
					InfPath = ((!string.IsNullOrEmpty(permissionInfFileName)) ? ZlpPathHelper.Combine(diffFolder, permissionInfFileName + ".inf") : ZlpPathHelper.Combine(diffFolder, "security_secedit.inf"));
				}
			}
		}

		/// <summary>
		/// Toggles the direction when the same column is sorted again and resets it to Ascending
		/// for a new column. For example, "Path", "Path", then "Type" gives Ascending, Descending,
		/// then Ascending. Returns the applied direction, or null when the ListView has no view to
		/// sort.
		/// </summary>
		public ListSortDirection? Sort(string sortBy, ListView listView)
		{
			sortOrder = ((!(sortProperty == sortBy)) ? ListSortDirection.Ascending : ((sortOrder == ListSortDirection.Ascending) ? ListSortDirection.Descending : ListSortDirection.Ascending));
			// The sort state is saved even when no view exists, so the next call still toggles
			// against this column.
			sortProperty = sortBy;
			ICollectionView defaultView = CollectionViewSource.GetDefaultView(listView.ItemsSource);
			if (defaultView != null)
			{
				// Replaces any earlier sort rather than adding to it, so only one column sorts at
				// a time.
				defaultView.SortDescriptions.Clear();
				SortDescription sortDescription = new SortDescription(sortBy, sortOrder);
				defaultView.SortDescriptions.Add(sortDescription);
				defaultView.Refresh();
				return sortOrder;
			}
			return null;
		}

		/// <summary>
		/// Returns true only after a matching entry is excluded. It returns false for node types
		/// other than Folder, File and Registry, and when no entry matches.
		/// </summary>
		public bool UncheckPermissions(TNode.NodeType type, string path)
		{
			PermissionItem permissionItem;
			// The entry's own full path is compared (Path is only what the grid shows), without
			// regard to case or a trailing backslash, and only the first match is unchecked.
			Func<PermissionItem, bool> samePath = (PermissionItem perm) => perm.FullPath.TrimEnd('\\').Equals(path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
			switch (type)
			{
			case TNode.NodeType.Folder:
			// Folder and File nodes are both searched in the file-system list.
			case TNode.NodeType.File:
				permissionItem = PermissionFileSystemItems.FirstOrDefault(samePath);
				break;
			case TNode.NodeType.Registry:
				permissionItem = PermissionRegestryItems.FirstOrDefault(samePath);
				break;
			default:
				return false;
			}
			if (permissionItem == null)
			{
				return false;
			}
			permissionItem.IsInclude = false;
			return true;
		}

		/// <summary>
		/// Acts only for extract type 0, the single "Secedit INF file" option.
		/// </summary>
		private void ExportPermissionsToFile(object args)
		{
			if (SelectedExtractType == 0)
			{
				string newExtension = ".inf";
				SaveFileDialog saveFileDialog = new SaveFileDialog
				{
					Title = "Select inf file",
					CheckPathExists = true,
					DefaultExt = newExtension,
					AddExtension = true,
					Filter = "INF files|*" + newExtension,
					FilterIndex = 0,
					OverwritePrompt = true,
					ValidateNames = true
				};
				// A cancelled dialog writes nothing, and InfPath keeps the path taken from the
				// profile.
				if (saveFileDialog.ShowDialog() != true)
				{
					return;
				}
				if (saveFileDialog.FileName != string.Empty)
				{
					// Keeps a name that already ends in .inf (in any case) and otherwise appends
					// it, so "a.INF" stays as it is and "a.txt" becomes "a.txt.inf". An empty file
					// name leaves InfPath unchanged, and the file is then written to the previous
					// path.
					InfPath = ((string.Equals(new ZlpFileInfo(saveFileDialog.FileName).Extension, newExtension, StringComparison.InvariantCultureIgnoreCase)) ? saveFileDialog.FileName : (saveFileDialog.FileName + newExtension));
				}
				// With no permission data, the chosen path is stored but no file is written.
				if (perms == null)
				{
					return;
				}
				// Overwrites the file and writes UTF-16 text through Encoding.Unicode.
				StreamWriter streamWriter = new StreamWriter(InfPath, append: false, Encoding.Unicode);
				streamWriter.Write(perms.InfFile());
				streamWriter.Close();
			}
		}

		private void FilteringBySID(object args)
		{
			string filterName = args as string;
			// Ignores any argument that is not exactly one of the AccountsFilters keys.
			if (string.IsNullOrEmpty(filterName) || !AccountsFilters.Keys.Contains(filterName))
			{
				return;
			}
			string[] filtersSID = AccountsFilters[filterName];
			// Filters the default views of the two collections, which are shared by every control
			// bound directly to them.
			ICollectionView fileSystemView = CollectionViewSource.GetDefaultView(PermissionFileSystemItems);
			ICollectionView registryView = CollectionViewSource.GetDefaultView(PermissionRegestryItems);
			if (!filtersSID.Any())
			{
				fileSystemView.Filter = null;
				registryView.Filter = null;
				SetShowForRules();
			}
			else
			{
				// Keeps an entry visible when at least one of its rules has a listed SID. For
				// example, the Users-and-Everyone filter keeps an entry that has only an
				// S-1-5-32-545 rule.
				fileSystemView.Filter = (object o) => ((PermissionItem)o).Rules.Any((PermissionRuleItem el) => filtersSID.Contains(el.SID));
				registryView.Filter = (object o) => ((PermissionItem)o).Rules.Any((PermissionRuleItem el) => filtersSID.Contains(el.SID));
				SetShowForRules(filtersSID);
			}
			fileSystemView.Refresh();
			registryView.Refresh();
			// The rules panes are rebuilt with SelectedFilters, which follow SelectedFilterIndex
			// and not the filter name passed to this method.
			UpdateViewForSelectedItem();
		}

		/// <summary>
		/// Sets IsInclude for every selected PermissionItem in the ListView passed as the argument.
		/// Nothing happens unless the current item is a PermissionItem, and only items whose value
		/// differs are changed.
		/// </summary>
		private void MultiSelectPermission(object args, bool state)
		{
			if (!(args is ListView listView))
			{
				return;
			}
			if (!(listView.SelectedItem is PermissionItem))
			{
				return;
			}
			bool typeToAll = state;
			List<PermissionItem> list = (from a in (from selectedItem in listView.SelectedItems.Cast<object>()
					select new
					{
						All = selectedItem,
						PermissionItem = (selectedItem as PermissionItem)
					}).Where(a => a.PermissionItem != null && a.PermissionItem.IsInclude != typeToAll)
				select a.PermissionItem).ToList();
			if (list.Count == 0)
			{
				return;
			}
			foreach (PermissionItem item in list)
			{
				item.IsInclude = typeToAll;
			}
		}

		private void MultiSelectPermissionFalse(object args)
		{
			MultiSelectPermission(args, state: false);
		}

		private void MultiSelectPermissionTrue(object args)
		{
			MultiSelectPermission(args, state: true);
		}

		/// <summary>
		/// Works like MultiSelectPermission but on rule rows; rules whose State is Disabled are
		/// never changed.
		/// </summary>
		private void MultiSelectRule(object args, bool state)
		{
			if (!(args is ListView listView))
			{
				return;
			}
			if (!(listView.SelectedItem is PermissionRuleItem))
			{
				return;
			}
			bool typeToAll = state;
			List<PermissionRuleItem> list = (from a in (from selectedItem in listView.SelectedItems.Cast<object>()
					select new
					{
						All = selectedItem,
						RuleItem = (selectedItem as PermissionRuleItem)
					}).Where(a => a.RuleItem != null && a.RuleItem.IsIncl != typeToAll && a.RuleItem.State != State.Disabled)
				select a.RuleItem).ToList();
			if (list.Count == 0)
			{
				return;
			}
			foreach (PermissionRuleItem item in list)
			{
				item.IsIncl = typeToAll;
			}
		}

		private void MultiSelectRuleFalse(object args)
		{
			MultiSelectRule(args, state: false);
		}

		private void MultiSelectRuleTrue(object args)
		{
			MultiSelectRule(args, state: true);
		}

		private void OpenOptionPermissionTab(object args)
		{
			// Creates the settings window on first use, then focuses its permissions tab before
			// showing it.
			if (!Pools.Forms.ContainsKey(FormName.ProfileSettings))
			{
				Pools.Create(FormName.ProfileSettings);
			}
			if (Pools.Forms[FormName.ProfileSettings] is ProfileSettingsWindow profileSettingsWindow)
			{
				profileSettingsWindow.tiPermissions.Focus();
			}
			Pools.Show(FormName.ProfileSettings);
		}

		/// <summary>
		/// An argument equal to "Include" sets true and any other value sets false; a null argument
		/// throws when Equals is called. Only rules that the current SID filter marks as shown are
		/// changed.
		/// </summary>
		private void SetInclValueForFilteredPermissions(object args)
		{
			bool newValue = args.Equals("Include");
			foreach (PermissionItem permissionFileSystemItem in PermissionFileSystemItems)
			{
				foreach (PermissionRuleItem rule in permissionFileSystemItem.Rules)
				{
					if (rule.IsShowed)
					{
						rule.IsIncl = newValue;
					}
				}
				// Raises IsInclude on each entry after its rules change so that bindings to the
				// entry re-read it.
				OnPropertyChanged(permissionFileSystemItem, "IsInclude");
			}
			foreach (PermissionItem permissionRegestryItem in PermissionRegestryItems)
			{
				foreach (PermissionRuleItem rule in permissionRegestryItem.Rules)
				{
					if (rule.IsShowed)
					{
						rule.IsIncl = newValue;
					}
				}
				OnPropertyChanged(permissionRegestryItem, "IsInclude");
			}
		}

		private void SetSelectedPermission(object args)
		{
			PermissionItem permissionItem = args as PermissionItem;
			if (permissionItem != null)
			{
				// RegKey entries go to the registry selection and every other type goes to the
				// file selection.
				if (permissionItem.Type == PermissonType.RegKey)
				{
					SelectedRegistryPermission = permissionItem;
				}
				else
				{
					SelectedFilePermission = permissionItem;
				}
				UpdateViewForSelectedItem();
			}
		}

		/// <summary>
		/// Writes each rule's IsShowed flag, which SetInclValueForFilteredPermissions reads. A null
		/// or empty filter marks all rules as shown; otherwise a rule is shown only if its SID is
		/// in the filter.
		/// </summary>
		private void SetShowForRules(string[] filterValues = null)
		{
			if (filterValues == null || !filterValues.Any())
			{
				foreach (PermissionItem permissionFileSystemItem in PermissionFileSystemItems)
				{
					foreach (PermissionRuleItem rule in permissionFileSystemItem.Rules)
					{
						rule.IsShowed = true;
					}
				}
				foreach (PermissionItem permissionRegestryItem in PermissionRegestryItems)
				{
					foreach (PermissionRuleItem rule in permissionRegestryItem.Rules)
					{
						rule.IsShowed = true;
					}
				}
			}
			else
			{
				foreach (PermissionItem permissionFileSystemItem in PermissionFileSystemItems)
				{
					foreach (PermissionRuleItem rule in permissionFileSystemItem.Rules)
					{
						rule.IsShowed = filterValues.Contains(rule.SID);
					}
				}
				foreach (PermissionItem permissionRegestryItem in PermissionRegestryItems)
				{
					foreach (PermissionRuleItem rule in permissionRegestryItem.Rules)
					{
						rule.IsShowed = filterValues.Contains(rule.SID);
					}
				}
			}
		}

		/// <summary>
		/// Builds a new view over the selected entry's rules on each call, separate from the rules'
		/// default view. The property setters then raise change notifications so the rules grids
		/// rebind to it.
		/// </summary>
		private void UpdateViewForSelectedItem()
		{
			if (SelectedFilePermission != null)
			{
				RulesFileView = new CollectionViewSource
				{
					Source = SelectedFilePermission.Rules
				}.View;
				if (!SelectedFilters.Any())
				{
					RulesFileView.Filter = null;
				}
				else
				{
					RulesFileView.Filter = (object o) => SelectedFilters.Contains(((PermissionRuleItem)o).SID);
				}
				RulesFileView.Refresh();
			}
			if (SelectedRegistryPermission != null)
			{
				RulesRegistryView = new CollectionViewSource
				{
					Source = SelectedRegistryPermission.Rules
				}.View;
				if (!SelectedFilters.Any())
				{
					RulesRegistryView.Filter = null;
				}
				else
				{
					RulesRegistryView.Filter = (object o) => SelectedFilters.Contains(((PermissionRuleItem)o).SID);
				}
				RulesRegistryView.Refresh();
			}
		}
	}
}
