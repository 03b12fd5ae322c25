/*
 * Builds the features-and-components tree from the package's rows, leaving out deleted ones.
 * Features are nested by Feature_Parent, and each feature gets the components that
 * FeatureComponents links to it. The tree is rebuilt from scratch in the constructor and on every
 * Refresh, so the owner's Msi must already be set when this tab is created.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Tordadex.MsiEditor.Constants.Enums;
using Tordadex.MsiEditor.MsiDataModel;
using VALVINEX.Common.UI.Core;

namespace Tordadex.MsiEditor.Wpf.ViewModels.Tabs.FeatureComponentTab
{
    /// <summary>
    /// The features and components tab: the Feature table as a tree (Feature_Parent), each feature
    /// with its components (FeatureComponents).
    /// </summary>
    public class FeatureComponentTabViewModel : ViewModelBase, IMainTabItemViewModel
    {
        private readonly MsiViewModel owner;
        private TreeItemBase selectedItemInFeatureComponentTree;

        public FeatureComponentTabViewModel(MsiViewModel owner)
        {
            this.owner = owner;
            Refresh();
        }

        public string Header => "Features and Components";

        /// <summary>The tree is built from the rows at once, so it is complete as soon as the tab exists.</summary>
        public bool CompletelyLoaded => true;

        public MainTabItemType GetTabItemType() => MainTabItemType.FeatureComponent;

        public ObservableCollection<TreeItemBase> FeatureComponentTree { get; } = new ObservableCollection<TreeItemBase>();

        public TreeItemBase SelectedItemInFeatureComponentTree
        {
            get { return selectedItemInFeatureComponentTree; }
            set { selectedItemInFeatureComponentTree = value; OnPropertyChanged(nameof(SelectedItemInFeatureComponentTree)); }
        }

        /// <summary>Shows the selected item again (its row may have changed).</summary>
        public void UpdateSelectedItemInFeatureComponentTree()
        {
            OnPropertyChanged(nameof(SelectedItemInFeatureComponentTree));
        }

        /// <summary>Builds the tree from the package's rows (deleted rows left out).</summary>
        public void Refresh()
        {
            FeatureComponentTree.Clear();
            var tables = owner.Msi.Tables;
            var features = Live(tables["Feature"]).ToList();
            // ToDictionary throws if two live Component rows share the same key.
            var components = Live(tables["Component"]).ToDictionary(r => r["Component"].ToString());
            // A feature with no links gets an empty sequence from the lookup, not an error.
            var links = Live(tables["FeatureComponents"]).ToLookup(r => r["Feature_"].ToString(), r => r["Component_"].ToString());
            var items = new Dictionary<string, FeatureTreeItem>();

            // The recursion adds a parent before its child so that items[parentName] exists. The
            // ContainsKey check keeps a feature from being added twice when it is reached both as
            // a parent and from the outer loop.
            void Add(MsiRow feature)
            {
                var name = feature["Feature"].ToString();
                if (items.ContainsKey(name))
                    return;
                // A Feature_Parent that is not a string, or is empty, makes the feature a root.
                var parentName = feature["Feature_Parent"] as string;
                var parentRow = string.IsNullOrEmpty(parentName) ? null : features.FirstOrDefault(f => f["Feature"].ToString() == parentName);
                // A parent name that matches no live feature also leaves the feature as a root.
                if (parentRow != null)
                    Add(parentRow);
                var item = new FeatureTreeItem(feature, parentRow == null ? null : items[parentName]);
                items[name] = item;
                if (parentRow == null)
                    FeatureComponentTree.Add(item);
                foreach (var component in links[name])
                {
                    // Links to a component that has no live Component row are skipped.
                    if (components.TryGetValue(component, out var componentRow))
                        new ComponentTreeItem(componentRow, item);
                }
            }

            // Root features appear in the order in which they are first reached in the Feature
            // table.
            features.ForEach(Add);
        }

        private static IEnumerable<MsiRow> Live(MsiTable table)
        {
            // A missing table is treated as having no rows, so a package without a Feature table
            // gives an empty tree.
            return table == null ? Enumerable.Empty<MsiRow>() : table.Rows.Where(r => r.RowState != MsiRowState.Deleted);
        }
    }
}
