using System.Windows.Controls;

namespace VALVINEX.Common.UI.Views
{
    /// <summary>A TreeList row; Node is the tree node it shows.</summary>
    public class TreeListItem : ListViewItem
    {
        public TreeNode Node { get; internal set; }
    }
}
