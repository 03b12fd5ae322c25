using System.Collections.ObjectModel;
using Tordadex.MsiEditor.Constants.Enums;
using Tordadex.MsiEditor.MsiDataModel;
using VALVINEX.Common.UI.Core;

namespace Tordadex.MsiEditor.Wpf
{
    /// <summary>
    /// An item of the editor's trees (features and components, directories, registry keys).
    /// </summary>
    public class TreeItemBase : ViewModelBase
    {
        private bool isInEdit;
        private bool isIlluminated;
        private bool isSelected;
        private bool isExpanded;

        public TreeItemBase(string name, TreeItemBase parent, MsiRow row = null)
        {
            Name = name;
            Parent = parent;
            Row = row;
            parent?.Children.Add(this);
        }

        public string Name { get; protected set; }

        /// <summary>The row the item shows (null for an item that stands for no row).</summary>
        public MsiRow Row { get; }

        public TreeItemBase Parent { get; }

        public ObservableCollection<TreeItemBase> Children { get; } = new ObservableCollection<TreeItemBase>();

        public virtual TreeItemType TreeItemType => TreeItemType.SubComponent;

        public int Depth => Parent == null ? 0 : Parent.Depth + 1;

        public bool IsInEdit
        {
            get { return isInEdit; }
            set { isInEdit = value; OnPropertyChanged(nameof(IsInEdit)); }
        }

        /// <summary>The name typed in the tree; renaming writes it to the row's key.</summary>
        public string EditedName
        {
            get { return Name; }
            set
            {
                if (string.IsNullOrEmpty(value) || value == Name)
                    return;
                if (Row != null)
                    Row[Row.Table.KeyColumns[0].ColumnName] = value;
                Name = value;
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(EditedName));
            }
        }

        /// <summary>Marks the item a dragged item would be dropped on.</summary>
        public bool IsIlluminated
        {
            get { return isIlluminated; }
            set { isIlluminated = value; OnPropertyChanged(nameof(IsIlluminated)); }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set { isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        public bool IsExpanded
        {
            get { return isExpanded; }
            set { isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); }
        }

        public void UpdateDragParams()
        {
            OnPropertyChanged(nameof(IsIlluminated));
        }

        public new void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
        }

        public override string ToString() => Name;
    }

    /// <summary>A row of the Feature table in the feature/component tree.</summary>
    public class FeatureTreeItem : TreeItemBase
    {
        public FeatureTreeItem(MsiRow row, TreeItemBase parent) : base(row["Feature"].ToString(), parent, row)
        {
        }

        public override TreeItemType TreeItemType => TreeItemType.Feature;
    }

    /// <summary>A row of the Component table under a feature.</summary>
    public class ComponentTreeItem : TreeItemBase
    {
        public ComponentTreeItem(MsiRow row, TreeItemBase parent) : base(row["Component"].ToString(), parent, row)
        {
        }

        public override TreeItemType TreeItemType => TreeItemType.Component;
    }

    /// <summary>A key of the Registry table tree (Root\Key\...), or one of its values.</summary>
    public class RegistryTreeItem : TreeItemBase
    {
        public RegistryTreeItem(string name, TreeItemBase parent, MsiRow row = null) : base(name, parent, row)
        {
        }
    }
}
