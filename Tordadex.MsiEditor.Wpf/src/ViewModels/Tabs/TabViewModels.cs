/*
 * Tab view models for the main window, each giving a header and its MainTabItemType. The files and
 * properties tabs read the owner's Msi in their constructor and again on each Refresh. Each
 * Refresh clears an observable collection and refills it from rows not marked deleted. The files
 * tab links each Directory row to its Directory_Parent, building parents first through a recursive
 * local function and reusing nodes stored by Directory key. The registry tab only holds its tree
 * selection and reads no table.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Tordadex.MsiEditor.Constants.Enums;
using Tordadex.MsiEditor.MsiDataModel;
using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;
using Tordadex.MsiEditor.Wpf.ViewModels.Tree;
using VALVINEX.Common.UI.Core;

namespace Tordadex.MsiEditor.Wpf.ViewModels.Tabs
{
    /// <summary>The files tab: the Directory table as a tree (Directory_Parent).</summary>
    public class FilesTabViewModel : ViewModelBase, IMainTabItemViewModel
    {
        private readonly MsiViewModel owner;
        private UIDirectoryTreeItem selectedDirectoryInTree;

        public FilesTabViewModel(MsiViewModel owner)
        {
            this.owner = owner;
            // Refresh runs during construction, so owner.Msi must already be set when the tab is
            // created.
            Refresh();
        }

        public string Header => "Files";

        public MainTabItemType GetTabItemType() => MainTabItemType.FilesAdd;

        /// <summary>Adds a File row (through the integrity gate).</summary>
        public System.Windows.Input.ICommand CreateFileRowCommand => owner.CreateFileRowCommand;

        public ObservableCollection<TreeItemBase> DirectoryTree { get; } = new ObservableCollection<TreeItemBase>();

        public UIDirectoryTreeItem SelectedDirectoryInTree
        {
            get { return selectedDirectoryInTree; }
            set { selectedDirectoryInTree = value; OnPropertyChanged(nameof(SelectedDirectoryInTree)); }
        }

        public void Refresh()
        {
            DirectoryTree.Clear();
            var table = owner.Msi.Tables["Directory"];
            // The tree was cleared above, so a null table leaves it empty.
            if (table == null)
                return;
            // Deleted rows are excluded from the parent lookup too, so a row whose parent is
            // deleted becomes a root.
            var rows = table.Rows.Where(r => r.RowState != MsiRowState.Deleted).ToList();
            // Maps each Directory key to its node, so a row reached both as a parent and in the
            // main loop gets only one node.
            var items = new Dictionary<string, UIDirectoryTreeItem>();

            UIDirectoryTreeItem Add(MsiRow row)
            {
                var name = row["Directory"].ToString();
                if (items.TryGetValue(name, out var existing))
                    return existing;
                var parentName = row["Directory_Parent"] as string;
                // A Directory_Parent that is null, empty, not a string, or equal to the row's own
                // key makes the row a root, as does a parent key with no live row.
                var parentRow = string.IsNullOrEmpty(parentName) || parentName == name ? null : rows.FirstOrDefault(r => r["Directory"].ToString() == parentName);
                // Ancestors are built first. For rows in the order C (parent B), B (parent A), A
                // (no parent), Add(C) builds A as a root, then B under A, then C under B; the
                // later Add(B) and Add(A) calls return the stored nodes.
                var parent = parentRow == null ? null : Add(parentRow);
                var item = new UIDirectoryTreeItem(row, parent);
                items[name] = item;
                // Only parentless nodes go into DirectoryTree; the others are tied to their parent
                // only through the constructor argument.
                if (parent == null)
                    DirectoryTree.Add(item);
                return item;
            }

            rows.ForEach(r => Add(r));
        }
    }

    /// <summary>The properties tab: the rows of the Property table.</summary>
    public class PropertyTabViewModel : ViewModelBase, IMainTabItemViewModel
    {
        private readonly MsiViewModel owner;

        public PropertyTabViewModel(MsiViewModel owner)
        {
            this.owner = owner;
            Refresh();
        }

        public string Header => "Properties";

        public MainTabItemType GetTabItemType() => MainTabItemType.Property;

        public ObservableCollection<PropertyMapItem> Properties { get; } = new ObservableCollection<PropertyMapItem>();

        public void Refresh()
        {
            Properties.Clear();
            // Unlike the files tab, this tab checks Contains first, so a package without a
            // Property table shows an empty list.
            if (!owner.Msi.Tables.Contains("Property"))
                return;
            foreach (var row in owner.Msi.Tables["Property"].Rows.Where(r => r.RowState != MsiRowState.Deleted))
                Properties.Add(new PropertyMapItem(row));
        }
    }

    /// <summary>The registry tab (opened through the integrity gate, EditorLaunchTargets.RegistryTab): the key chosen in its tree.</summary>
    public class RegistryTabViewModel : ViewModelBase, IMainTabItemViewModel
    {
        /// <summary>
        /// Has no owner and no Refresh: the view sets the selection, and the change is announced to
        /// bindings.
        /// </summary>
        private RegistryTreeItem selectedRegistryInTree;

        public string Header => "Registry";

        public MainTabItemType GetTabItemType() => MainTabItemType.Registry;

        public RegistryTreeItem SelectedRegistryInTree
        {
            get { return selectedRegistryInTree; }
            set { selectedRegistryInTree = value; OnPropertyChanged(nameof(SelectedRegistryInTree)); }
        }
    }
}
