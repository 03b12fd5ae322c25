/*
 * A tree-model node whose child items can be queued in a plain list before its child collection
 * exists; they are moved into that collection later on the UI thread, under a per-node lock.
 * Children reads combine both stores, while GetChildren and Sort go through the lazily created
 * collection and its view, which is what a bound tree displays. Filtering stores a predicate,
 * marks rejected subtrees hidden through IsHiddedByFilter, and gives the attached TreeNode a row
 * filter that drops hidden items. Flushing, counting, visiting and searching walk the subtree with
 * a stack or a queue; hiding, sorting and filtering recurse.
 */
using VALVINEX.Common.UI.Views;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace VALVINEX.Common.UI.TreeListSupport
{
	public class RootTreeItem : ITreeModel, INotifyPropertyChanged
	{
		/// <summary>
		/// Items queued by AddToInitialList until they are copied into children; null before
		/// anything is queued and after a flush.
		/// </summary>
		private List<ITreeModel> initialList;
		private ObservableCollectionWithView<ITreeModel> children;
		private readonly object locker = new object();

		private bool isHiddedByFilter;
		/// <summary>
		/// Last predicate passed to FilterExpandedItems; HasChildren and ExpandedChanged reuse it.
		/// </summary>
		protected Predicate<object> filter;

		public RootTreeItem()
		{
		}

		public void AddToInitialList(ITreeModel itemToAdd)
		{
			// Callable from any thread; the list is created on the first add.
			lock (locker)
			{
				var list = initialList ?? (initialList = new List<ITreeModel>());
				list.Add(itemToAdd);
			}
		}
		public void AcceptChangesFromInitialList()
		{
			// There is nothing to flush until the child collection exists; the collection getter
			// calls this method right after creating it.
			if (children == null)
			{
				lock (locker)
				{
					if (children == null)
					{
						return;
					}
				}
			}

			// The observable collection is filled only on the UI dispatcher thread, and other
			// callers are marshalled there with a blocking Invoke.
			if (CommonUIDispatcherHelper.UIDispatcher.CheckAccess())
			{
				Stack<RootTreeItem> stack = new Stack<RootTreeItem>();
				stack.Push(this);
				while (stack.Any())
				{
					RootTreeItem itemToproceed = stack.Pop();
					// Each node is locked in turn; the Children property below takes the same lock
					// again, which Monitor allows on the same thread.
					lock (itemToproceed.locker)
					{
						if (itemToproceed.children != null)
						{
							if (itemToproceed.initialList != null)
							{
								itemToproceed.initialList.ForEach(item => itemToproceed.children.Add(item));
								itemToproceed.initialList = null;
							}
							// Every RootTreeItem child is pushed, but one without a created
							// collection is skipped when popped, so its queued items stay queued.
							foreach (RootTreeItem child in itemToproceed.Children.OfType<RootTreeItem>())
							{
								stack.Push(child);
							}
						}
					}
				}
			}
			else
			{
				CommonUIDispatcherHelper.UIDispatcher.Invoke(new Action(AcceptChangesFromInitialList));
			}
		}

		public virtual IEnumerable GetChildren()
		{
			return ObservableChildrenCollection.View;
		}

		public virtual void LoadChildrenOnFirstExpand()
		{
		}

		public void AcceptVisitorForChildren(IRootTreeItemVisitor visitor)
		{
			// Visits every descendant but not this node, depth first; siblings are pushed in order
			// and popped from the top, so later siblings are visited first.
			Stack<ITreeModel> stack = new Stack<ITreeModel>();
			foreach (ITreeModel child in this.Children)
			{
				stack.Push(child);
			}

			while (stack.Any())
			{
				ITreeModel itemToproceed = stack.Pop();
				visitor.Visit(itemToproceed);

				foreach (ITreeModel child in itemToproceed.Children)
				{
					stack.Push(child);
				}
			}
		}

		public virtual bool HasChildren()
		{
			// Children includes queued items; the last filter given to FilterExpandedItems
			// decides, and with no filter any child counts.
			return this.Children.Where(child => filter?.Invoke(child) ?? true).Any();
		}

		public void SetNodeModel(TreeNode node)
		{
			// The outgoing node receives ReplaceEvent with the incoming one before the swap; this
			// is skipped when there is no current node or the new one is null.
			if (Node != null && node != null)
			{
				Node.ReplaceEvent(node);
			}

			Node = node;
			OnNodeSet();
		}

		/// <summary>
		/// Counts RootTreeItem descendants only, and the final -1 removes this node: a root with
		/// two children, one of which has a child, pops four items and returns 3.
		/// </summary>
		public int GetSubtreeChildsCount()
		{
			int count = 0;

			Stack<RootTreeItem> stack = new Stack<RootTreeItem>();
			stack.Push(this);
			while (stack.Any())
			{
				RootTreeItem itemToproceed = stack.Pop();

				foreach (RootTreeItem child in itemToproceed.Children.OfType<RootTreeItem>())
				{
					stack.Push(child);
				}

				count++;
			}
			return count - 1;
		}

		protected virtual void OnNodeSet()
		{ }

		public virtual object ItemObject => this;

		public virtual object GetItem() => this;

		public bool ExpandDefault { get; set; }

		public virtual void ExpandedChanged(bool newValue)
		{
			// Expanding reapplies the stored filter to the subtree now being shown.
			if (newValue)
			{
				FilterExpandedItems(filter);
			}
		}

		internal ObservableCollectionWithView<ITreeModel> ObservableChildrenCollection
		{
			get
			{
				// Creation is double-checked under the lock on the UI thread, and queued items are
				// flushed at once; from another thread the collection is created through the
				// dispatcher.
				if (children == null)
				{
					if (CommonUIDispatcherHelper.UIDispatcher.CheckAccess())
					{
						lock (locker)
						{
							if (children == null)
							{
								children = new ObservableCollectionWithView<ITreeModel>();
								AcceptChangesFromInitialList();
							}
						}
					}
					else
					{
						CommonUIDispatcherHelper.UIDispatcher.Invoke(() => children = new ObservableCollectionWithView<ITreeModel>());
					}
				}
				return children;
			}
		}

		public IReadOnlyList<ITreeModel> Children
		{
			get
			{
				lock (locker)
				{
					// Queued items come first. When both stores exist a new combined list is
					// returned; otherwise the queue itself, the collection, or a fresh empty list.
					if (initialList != null)
					{
						return children != null ? initialList.Concat(children).ToList() : initialList;
					}

					return children ?? (IReadOnlyList<ITreeModel>)Enumerable.Empty<ITreeModel>().ToList();
				}
			}
		}
		public TreeNode Node { get; private set; }

		public void Sort(string propertyName, int depth)
		{
			if (Children == null || depth < 0)
			{
				return;
			}

			// Each call flips the direction: no sort or a descending sort becomes ascending, and
			// an ascending sort becomes descending. Depth 0 sorts only this node, depth 1 also its
			// direct RootTreeItem children, and so on.
			ListSortDirection direction = ListSortDirection.Ascending;
			if (ObservableChildrenCollection.View.SortDescriptions.Any())
			{
				direction = ObservableChildrenCollection.View.SortDescriptions[0].Direction == ListSortDirection.Descending ? ListSortDirection.Ascending : ListSortDirection.Descending;
			}

			ObservableChildrenCollection.View.SortDescriptions.Clear();
			ObservableChildrenCollection.View.SortDescriptions.Add(new SortDescription("ItemObject." + propertyName, direction));

			depth--;
			foreach (RootTreeItem child in this.Children.OfType<RootTreeItem>())
			{
				child.Sort(propertyName, depth);
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public bool IsHiddedByFilter
		{
			get => isHiddedByFilter;
			protected set
			{
				// Both change notices are raised on every set, even when the value is unchanged.
				isHiddedByFilter = value;
				OnPropertyChanged("IsHiddedByFilter");
				OnPropertyChanged("ItemObject");
			}
		}

		/// <summary>
		/// Marks this node and every RootTreeItem below it hidden; nothing here clears the flag
		/// again.
		/// </summary>
		internal void Hide()
		{
			IsHiddedByFilter = true;

			if (Children == null || !Children.Any())
			{
				return;
			}

			foreach (RootTreeItem node in this.Children.OfType<RootTreeItem>())
			{
				node.Hide();
			}
		}
		/// <summary>
		/// Row filter given to the TreeNode: it keeps rows whose model is not hidden, and the cast
		/// throws for anything other than a TreeNode.
		/// </summary>
		private bool FilterHidden(object obj)
		{
			TreeNode node = (TreeNode)obj;
			return !node.Tag.IsHiddedByFilter;
		}
		public void FilterExpandedItems(Predicate<object> filter)
		{
			// The whole pass runs inside the node's deferred refresh; when Node is null, the using
			// statement accepts the null and does nothing on dispose.
			using (Node?.DeferRefresh())
			{
				this.filter = filter;

				// A null filter keeps the node visible, because the negated null falls through ??
				// to false.
				if (!filter?.Invoke(this) ?? false)
				{
					Hide();
				}
				else
				{
					IsHiddedByFilter = false;
					FilterChildren();
				}

				Node?.IsExpandableChanged();
				// The TreeNode gets FilterHidden only while a filter is set; passing null clears
				// its row filter.
				Predicate<object> safeFilter = null;
				if (filter != null)
				{
					safeFilter = FilterHidden;
				}
				Node?.SetFilter(safeFilter);
			}
		}

		protected virtual void FilterChildren()
		{
			foreach (RootTreeItem node in this.Children.OfType<RootTreeItem>())
			{
				node.FilterExpandedItems(filter);
			}
		}

		/// <summary>
		/// Breadth-first search over Children, queued items included, matching by Contains and
		/// Equals and returning true on the first hit.
		/// </summary>
		public bool CheckIsItemIsPartOfLoadedSubtree(ITreeModel itemToFind)
		{
			if (Children.Contains(itemToFind))
			{
				return true;
			}

			Queue<ITreeModel> nodesToCheck = new Queue<ITreeModel>(Children);
			while (nodesToCheck.Any())
			{
				ITreeModel currentNode = nodesToCheck.Dequeue();
				if (currentNode.Equals(itemToFind))
				{
					return true;
				}
				if (currentNode.Children.Contains(itemToFind))
				{
					return true;
				}
				foreach (ITreeModel innerNode in currentNode.Children)
				{
					nodesToCheck.Enqueue(innerNode);
				}
			}

			return false;
		}
	}
}
