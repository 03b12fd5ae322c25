using System.Collections;
using System.Collections.Generic;
using VALVINEX.Common.UI.Views;

namespace VALVINEX.Common.UI.TreeListSupport
{
    /// <summary>
    /// An item of the tree that TreeList shows as rows: its children, its row (TreeNode) and its filter state.
    /// </summary>
    public interface ITreeModel
    {
        IEnumerable GetChildren();

        bool HasChildren();

        void SetNodeModel(TreeNode node);

        IReadOnlyList<ITreeModel> Children { get; }

        bool ExpandDefault { get; }

        object ItemObject { get; }

        bool IsHiddedByFilter { get; }

        void ExpandedChanged(bool newValue);

        void LoadChildrenOnFirstExpand();
    }
}
