/*
 * A ListView that shows a hierarchical ITreeModel as a flat list of rows. Each model item is
 * wrapped in a TreeNode under an invisible, expanded root, and Rows holds only the nodes currently
 * shown, in display order, behind the RowsView used as ItemsSource. Setting Model builds the top
 * level and subscribes to the model's child-collection changes. Expanding or collapsing a node
 * inserts or removes its descendant rows right after its own row. Containers are TreeListItem
 * instances that keep their node but are prepared with the model's ItemObject.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using VALVINEX.Common.UI.Views;

namespace VALVINEX.Common.UI.TreeListSupport
{
    public class TreeList : ListView
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register("Model", typeof(ITreeModel), typeof(TreeList), new PropertyMetadata(ModelChanged));

        /// <summary>
        /// Invisible parent of the top-level nodes; it is never inserted into Rows, so its row
        /// index is -1.
        /// </summary>
        private TreeNode _root;

        public TreeList()
        {
            Rows = new TreeListCollection<TreeNode>();
            _root = new TreeNode(this, null)
            {
                IsExpanded = true
            };
            ItemsSource = Rows.RowsView;
            ItemContainerGenerator.StatusChanged += ItemContainerGeneratorStatusChanged;
        }

        internal TreeListCollection<TreeNode> Rows { get; private set; }

        public ITreeModel Model
        {
            get => (ITreeModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        private static void ModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TreeList tree = d as TreeList;
            if (tree == null)
            {
                return;
            }

            if (e.OldValue != null)
            {
                // Detaches from the previous model's children, so their later changes no longer
                // reach this tree.
                INotifyCollectionChanged collection = (e.OldValue as ITreeModel)?.GetChildren() as INotifyCollectionChanged;
                if (collection != null)
                {
                    collection.CollectionChanged -= tree.TreeList_CollectionChanged;
                }
            }
            if (e.NewValue != null)
            {
                (e.NewValue as ITreeModel).SetNodeModel(tree._root);

                // The model has just been bound to the root node; next its child list is
                // subscribed, and the root's nodes and all rows are rebuilt from scratch.
                IEnumerable children = tree.Model.GetChildren();
                INotifyCollectionChanged collection = children as INotifyCollectionChanged;
                if (collection != null)
                {
                    collection.CollectionChanged += tree.TreeList_CollectionChanged;
                }

                tree._root.Children.Clear();
                tree.Rows.Clear();
                tree.CreateChildrenNodes(children, tree._root);
            }
        }

        private void TreeList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // The root has no row. Items added at the end are appended after all existing
                    // rows; others take the model's position among the root's children.
                    int at = e.NewStartingIndex;
                    if (at < 0 || at >= _root.Children.Count)
                    {
                        CreateChildrenNodes(e.NewItems, _root);
                        break;
                    }

                    foreach (ITreeModel item in e.NewItems)
                    {
                        InsertNewNode(_root, item, -1, at);
                        if (item.ExpandDefault)
                        {
                            // Top-level items flagged ExpandDefault are expanded once their node
                            // and row exist.
                            _root.Children[at].IsExpanded = true;
                        }

                        at++;
                    }

                    break;

                case NotifyCollectionChangedAction.Remove:
                    // The guard skips an index that the root's children do not hold.
                    if (_root.Children.Count > e.OldStartingIndex)
                    {
                        _root.RemoveChildAt(e.OldStartingIndex);
                    }

                    break;

                case NotifyCollectionChangedAction.Reset:
                    // Nodes are removed one at a time through RemoveChildAt, then the row list is
                    // cleared and refilled from the model's current children.
                    while (_root.Children.Count > 0)
                    {
                        _root.RemoveChildAt(0);
                    }

                    Rows.Clear();
                    CreateChildrenNodes(Model.GetChildren(), _root);
                    break;
            }
        }

        internal TreeNode Root => _root;

        public ReadOnlyCollection<TreeNode> Nodes => Root.Nodes;

        internal TreeNode PendingFocusNode { get; set; }

        public ICollection<TreeNode> SelectedNodes => SelectedItems.Cast<TreeNode>().ToArray();

        public TreeNode SelectedNode => SelectedItems.Count > 0 ? SelectedItems[0] as TreeNode : null;

        private void ItemContainerGeneratorStatusChanged(object sender, EventArgs e)
        {
            // Focus waits until containers exist; the pending node is cleared after one attempt,
            // whether or not a container was found.
            if (ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated && PendingFocusNode != null)
            {
                (ItemContainerGenerator.ContainerFromItem(PendingFocusNode) as TreeListItem)?.Focus();
                PendingFocusNode = null;
            }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new TreeListItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is TreeListItem;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            TreeListItem container = element as TreeListItem;
            TreeNode node = item as TreeNode;
            if (container != null && node != null)
            {
                container.Node = node;
                // The container keeps the TreeNode, while the base preparation receives the
                // model's ItemObject instead of the node.
                base.PrepareContainerForItemOverride(element, node.Tag.ItemObject);
            }
        }

        public void AddAfterDeferAction(System.Action action)
        {
            Rows.AddAfterDeferAction(action);
        }

        internal IDisposable DeferRefresh()
        {
            return Rows.DeferRefresh(false);
        }

        internal void SetFilter(Predicate<object> filter)
        {
            Rows.SetFilter(filter);
        }

        internal void SetIsExpanded(TreeNode node, bool value)
        {
            using (Rows.DeferRefresh(value))
            {
                if (value)
                {
                    // On the first expansion the node is marked, the model's load hook runs, and
                    // child nodes and their rows are built from GetChildren. Later expansions
                    // reuse the existing nodes and only reinsert their visible rows.
                    if (!node.IsExpandedOnce)
                    {
                        node.IsExpandedOnce = true;
                        node.AssignIsExpanded(value);
                        node?.LoadChildItemsOnFirstExpand();
                        CreateChildrenNodes(node?.Tag?.GetChildren(), node);
                    }
                    else
                    {
                        node.AssignIsExpanded(value);
                        CreateChildrenRows(node);
                    }
                }
                else
                {
                    // Rows are dropped before the flag changes, so the visible-descendant count is
                    // read while the node still reports itself expanded.
                    DropChildrenRows(node, false);
                    node.AssignIsExpanded(value);
                }

                // The model learns the new state last; RootTreeItem reapplies its filter on
                // expand.
                node?.Tag?.ExpandedChanged(value);
            }
        }

        internal void CreateChildrenNodes(IEnumerable children, TreeNode node, bool needToExpandChild = true)
        {
            if (children != null)
            {
                using (Rows.DeferRefresh(false))
                {
                    // Rows for the new nodes go right after the parent's row, or at the end when
                    // the parent has no row, as with the root.
                    int index = Rows.IndexOf(node);
                    List<TreeNode> toExpand = new List<TreeNode>();
                    List<TreeNode> toInsert = new List<TreeNode>();

                    foreach (ITreeModel child in children)
                    {
                        TreeNode childNode = new TreeNode(this, child);
                        node.Children.Add(childNode);
                        toInsert.Add(childNode);
                        if (needToExpandChild && childNode.Tag.ExpandDefault)
                        {
                            toExpand.Add(childNode);
                        }
                    }
                    if (index != -1)
                    {
                        Rows.InsertRange(index + 1, toInsert);
                    }
                    else
                    {
                        Rows.InsertRange(Rows.Count, toInsert);
                    }
                    // Expansion waits until all new rows are inserted, so each expanded child
                    // already has a row index for its own descendants to follow.
                    toExpand.ForEach(item => item.IsExpanded = true);
                }
            }
        }

        private void CreateChildrenRows(TreeNode node)
        {
            int index = Rows.IndexOf(node);
            // The root has no row, so index -1 makes the insert start at row 0.
            if (index >= 0 || node == _root)
            {
                TreeNode[] children = node.AllVisibleChildren.ToArray();
                Rows.InsertRange(index + 1, children);
            }
        }

        internal void DropChildrenRows(TreeNode node, bool removeParent)
        {
            int index = Rows.IndexOf(node);
            if (index >= 0 || node == _root)
            {
                // Example: a node at row 3 with 4 visible descendants removes rows 4 to 7, or rows
                // 3 to 7 when removeParent is set.
                int count = node.VisibleChildrenCount;
                if (removeParent)
                {
                    count++;
                }
                else
                {
                    index++;
                }
                Rows.RemoveRange(index, count);
            }
        }

        internal void InsertNewNode(TreeNode parent, ITreeModel tag, int rowIndex, int index)
        {
            TreeNode newNode = new TreeNode(this, tag);
            // An index outside the children range appends the node and is reset to the child count
            // for the row calculation.
            if (index >= 0 && index < parent.Children.Count)
            {
                parent.Children.Insert(index, newNode);
            }
            else
            {
                index = parent.Children.Count;
                parent.Children.Add(newNode);
            }
            // rowIndex is taken as the parent's row; each earlier sibling's row and visible
            // descendant rows are skipped: rowIndex 4 with index 2 and collapsed siblings gives row 7.
            Rows.Insert(rowIndex + 1 + parent.Children.Take(index).Sum(c => c.VisibleChildrenCount + 1), newNode);
        }
    }
}
