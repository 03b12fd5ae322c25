/*
 * Keeps an observable list together with its default WPF collection view and answers filter-aware
 * questions about it: whether any item passes the view's filter, how many items pass that filter
 * and an extra predicate, and which passing item comes just before or after a given one. The move
 * operations use those neighbour searches, so an item jumps over entries hidden by the filters and
 * lands at the neighbour's index through Move. A null view filter or a null extra predicate lets
 * every item through. The Can* methods check the same conditions as the Move* methods, returning
 * false where those throw.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace VALVINEX.Common.UI.TreeListSupport
{
	public class ObservableCollectionWithView<T> : DispatchedObservableCollection<T> where T : class
	{
		public ObservableCollectionWithView()
		{
			// GetDefaultView returns the view shared by every binding to this same collection, so
			// the filter and sorting on View are the ones the UI shows.
			View = CollectionViewSource.GetDefaultView(this);
		}

		public ICollectionView View { get; }

		public bool HasItemsUsingFilters()
		{
			return this.Where(child => View.Filter?.Invoke(child) ?? true).Any();
		}

		public int CountItemsUsingFilters(Predicate<T> additionalFilter)
		{
			int count = 0;
			foreach (T child in this)
			{
				// Both filters must accept the item; a null filter counts as accepting.
				if ((View.Filter?.Invoke(child) ?? true))
				{
					if (additionalFilter?.Invoke(child) ?? true)
					{
						count++;
					}
				}
			}
			return count;
		}
		public bool CanMoveChildDown(T childToMove, Predicate<T> additionalFilter)
		{
			int? nextIndex;
			// False when no later item passes both filters, or when childToMove is not in the
			// list.
			T next = GetNextFilteredItem(childToMove, out nextIndex, additionalFilter);

			if (next == null || !nextIndex.HasValue)
			{
				return false;         // all the children are shown, so can't move any further.
			}

			int current = IndexOf(childToMove);
			if (current == -1)
			{
				return false;		// alert!! It should be in the list
			}

			return true;
		}
		public void MoveChildDown(T childToMove, Predicate<T> additionalFilter)
		{
			int? nextIndex;
			T next = GetNextFilteredItem(childToMove, out nextIndex, additionalFilter);

			if (next == null || !nextIndex.HasValue)
			{
				throw new ArgumentOutOfRangeException();			// all the children are shown, so can't move any further.
			}

			int current = IndexOf(childToMove);
			if (current == -1)
			{
				throw new ArgumentOutOfRangeException();        	// alert!! It should be in the list
			}

			// Move puts the item at the neighbour's index, which places it just after that
			// neighbour: in [A,B,C,D] with B filtered out, moving A down finds C at 2, and
			// Move(0,2) gives [B,C,A,D].
			Move(current, nextIndex.Value);
		}
		/// <summary>
		/// Scans forward from targetNode's position, and nextItemIndex stays null unless a match is
		/// found. Throws for a null target and returns null when the target is not in the list.
		/// </summary>
		public T GetNextFilteredItem(T targetNode, out int? nextItemIndex, Predicate<T> additionalFilter)
		{
			if (targetNode == null)
			{
				throw new ArgumentNullException("targetNode");
			}

			nextItemIndex = null;
			int currentIndex = IndexOf(targetNode);
			if (currentIndex == -1)
			{
				return null; // alert!! It should be in the list
			}

			ITreeModel nextVisible = null;
			while (nextVisible == null && ++currentIndex < Count)
			{
				// With no view filter, the negated null becomes false through ??, so the item is
				// kept; a filter that returns false makes the loop skip the item.
				T nextItemInList = this[currentIndex];

				//Check if it matches the Filter for Children
				if (!View.Filter?.Invoke(nextItemInList) ?? false)
				{
					continue;
				}

				if (additionalFilter?.Invoke(nextItemInList) ?? true)
				{
					nextItemIndex = currentIndex;
					return nextItemInList;
				}
			}

			return null;
		}
		public bool CanMoveChildUp(T childToMove, Predicate<T> additionalFilter)
		{
			if (childToMove == null)
			{
				throw new ArgumentNullException("childToMove");
			}

			int? prevIndex;
			T previous = GetPreviousFilteredItem(childToMove, out prevIndex, additionalFilter);
			if (previous == null || !prevIndex.HasValue)
			{
				return false;         // all the children are shown, so can't move any further.
			}

			int current = IndexOf(childToMove);
			if (current == -1)
			{
				return false; // alert!! It should be in the list
			}

			return true;
		}
		public void MoveChildAfter(T childToMove, T referenceItem, Predicate<T> additionalFilter)
		{
			if (childToMove == null)
			{
				throw new ArgumentNullException("childToMove");
			}

			int current = IndexOf(childToMove);
			if (current == -1)
			{
				throw new ArgumentOutOfRangeException();        // alert!! It should be in the list
			}

			int newIndex;
			if (referenceItem != null)
			{
				newIndex = IndexOf(referenceItem);
				// Move removes the item before inserting it. A reference behind the item keeps its
				// index and needs +1. A reference ahead of it shifts down by one, so its old index
				// already falls after it: in [A,B,C,D], D after A gives Move(3,1) = [A,D,B,C], and
				// A after C gives Move(0,2) = [B,C,A,D]. A reference not in the list gives -1,
				// which becomes 0.
				if (newIndex < current)
				{
					newIndex++;
				}
			}
			else
			{
				// A null reference moves the item to the front.
				newIndex = 0;
			}

			Move(current, newIndex);
		}
		public void MoveChildUp(T childToMove, Predicate<T> additionalFilter)
		{
			if (childToMove == null)
			{
				throw new ArgumentNullException("childToMove");
			}

			int? prevIndex;
			T previous = GetPreviousFilteredItem(childToMove, out prevIndex, additionalFilter);
			if (previous == null || !prevIndex.HasValue)
			{
				throw new ArgumentOutOfRangeException();
			}

			int current = IndexOf(childToMove);
			if (current == -1)
			{
				throw new ArgumentOutOfRangeException();        // alert!! It should be in the list
			}

			// Moving to the previous match's index places the item just before that match, and
			// skipped items keep their order after it: [A,B,C,D] with B hidden, moving C up gives
			// Move(2,0) = [C,A,B,D].
			Move(current, prevIndex.Value);
		}
		public T GetPreviousFilteredItem(T targetNode, out int? previousItemIndex, Predicate<T> additionalFilter)
		{
			if (targetNode == null)
			{
				throw new ArgumentNullException("targetNode");
			}

			previousItemIndex = null;

			// When targetNode is absent, IndexOf gives -1, the first decrement makes it -2, the
			// loop never runs and null is returned.
			int currentIndex = IndexOf(targetNode);
			ITreeModel prevVisible = null;
			while (prevVisible == null && --currentIndex >= 0)
			{
				T previousItemInList = this[currentIndex];

				//Check if it matches the Filter for Children
				if (!View.Filter?.Invoke(previousItemInList) ?? false)
				{
					continue;
				}

				if (additionalFilter?.Invoke(previousItemInList) ?? true)
				{
					previousItemIndex = currentIndex;
					return previousItemInList;
				}
			}

			return null;
		}
	}
}
