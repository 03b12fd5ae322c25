using Tordadex.MsiEditor.MsiDataModel;

namespace Tordadex.MsiEditor.Wpf.ViewModels.Tree
{
    /// <summary>A row of the Directory table in the files tab's tree.</summary>
    public class UIDirectoryTreeItem : TreeItemBase
    {
        public UIDirectoryTreeItem(MsiRow row, TreeItemBase parent) : base(row["Directory"].ToString(), parent, row)
        {
        }

        public string DirectoryId => Name;

        public string DefaultDir => Row["DefaultDir"]?.ToString();
    }

    /// <summary>A directory offered as a target in the file-or-folder dialog.</summary>
    public class UITargetTreeItem : UIDirectoryTreeItem
    {
        public UITargetTreeItem(MsiRow row, TreeItemBase parent) : base(row, parent)
        {
        }
    }
}
