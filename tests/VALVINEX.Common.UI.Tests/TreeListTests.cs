/*
 * Builds a small tree of Named items whose children are only added to the initial list, then walks
 * it with a visitor that records names. The visit order, the subtree count and the membership
 * checks all come from that pending list.
 */
using System.Collections.Generic;
using System.Linq;
using VALVINEX.Common.UI.TreeListSupport;
using VALVINEX.Common.UI.Views;
using Xunit;

namespace VALVINEX.Common.UI.Tests
{
    // Filtering and expanding go through TreeNode/TreeList, WPF types that don't load under Mono;
    // what runs here is the walk over a tree whose children are still pending (not yet shown).
    public class TreeListTests
    {
        private class Named : RootTreeItem
        {
            public Named(string name, params Named[] children)
            {
                Name = name;
                foreach (var child in children)
                {
                    // AddToInitialList keeps each child pending, which is the state the walk below
                    // relies on.
                    AddToInitialList(child);
                }
            }

            public string Name { get; }
        }

        private class Recorder : IRootTreeItemVisitor
        {
            public readonly List<string> Visited = new List<string>();

            /// <summary>
            /// The cast assumes every item in the tree is a Named.
            /// </summary>
            public void Visit(ITreeModel item) => Visited.Add(((Named)item).Name);
        }

        [Fact]
        public void PendingChildrenAreWalkedDepthFirstLastSiblingFirst()
        {
            var b1 = new Named("b1");
            var root = new Named("root", new Named("a", new Named("a1")), new Named("b", b1));
            var recorder = new Recorder();

            root.AcceptVisitorForChildren(recorder);

            // Siblings are taken from the last to the first, and each one's subtree is visited
            // before moving to the next sibling: b, then b1, then a, then a1.
            Assert.Equal(new[] { "b", "b1", "a", "a1" }, recorder.Visited);
            // The count covers all four descendants but not root itself.
            Assert.Equal(4, root.GetSubtreeChildsCount());
            Assert.True(root.CheckIsItemIsPartOfLoadedSubtree(b1));
            // An item that was never added to the tree is not found.
            Assert.False(root.CheckIsItemIsPartOfLoadedSubtree(new Named("elsewhere")));
            Assert.True(root.HasChildren());
        }
    }
}
