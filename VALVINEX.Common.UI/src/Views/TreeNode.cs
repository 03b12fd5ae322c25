using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using VALVINEX.Common.UI.TreeListSupport;

namespace VALVINEX.Common.UI.Views
{
    /// <summary>
    /// A row of a TreeList: the model item (Tag), its child nodes and whether they are shown. Expanding and
    /// collapsing go through the TreeList, which inserts or drops the rows of the visible children.
    /// </summary>
    public class TreeNode : INotifyPropertyChanged
    {
        private readonly TreeList tree;
        private bool isExpanded;

        public TreeNode(TreeList tree, ITreeModel tag)
        {
            this.tree = tree;
            Tag = tag;
            Children = new Collection<TreeNode>();
            Nodes = new ReadOnlyCollection<TreeNode>(Children);
            tag?.SetNodeModel(this);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ITreeModel Tag { get; }

        internal Collection<TreeNode> Children { get; }

        public ReadOnlyCollection<TreeNode> Nodes { get; }

        public bool IsExpanded
        {
            get => isExpanded;
            set
            {
                if (value != isExpanded)
                {
                    tree.SetIsExpanded(this, value);
                }
            }
        }

        public bool IsExpandable => Tag?.HasChildren() ?? false;

        internal bool IsExpandedOnce { get; set; }

        /// <summary>The nodes whose rows follow this one's: none while it is collapsed, else each child, then, when it is expanded, its own visible children.</summary>
        internal IEnumerable<TreeNode> AllVisibleChildren
        {
            get
            {
                if (!isExpanded)
                {
                    yield break;
                }

                foreach (var child in Children)
                {
                    yield return child;
                    if (child.IsExpanded)
                    {
                        foreach (var grandChild in child.AllVisibleChildren)
                        {
                            yield return grandChild;
                        }
                    }
                }
            }
        }

        internal int VisibleChildrenCount => AllVisibleChildren.Count();

        internal void AssignIsExpanded(bool value)
        {
            isExpanded = value;
            OnPropertyChanged(nameof(IsExpanded));
        }

        internal void LoadChildItemsOnFirstExpand() => Tag?.LoadChildrenOnFirstExpand();

        public void IsExpandableChanged() => OnPropertyChanged(nameof(IsExpandable));

        public IDisposable DeferRefresh() => tree.DeferRefresh();

        public void SetFilter(Predicate<object> filter) => tree.SetFilter(filter);

        /// <summary>Removes the child and, when this node's rows are shown, the rows of the child and its visible children.</summary>
        internal void RemoveChildAt(int index)
        {
            var child = Children[index];
            if (isExpanded)
            {
                tree.DropChildrenRows(child, true);
            }

            Children.RemoveAt(index);
        }

        /// <summary>Hands this node's listeners on to the node that takes its place for the same model item.</summary>
        public void ReplaceEvent(TreeNode node)
        {
            if (node == this)
            {
                return;
            }

            node.PropertyChanged += PropertyChanged;
            PropertyChanged = null;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
