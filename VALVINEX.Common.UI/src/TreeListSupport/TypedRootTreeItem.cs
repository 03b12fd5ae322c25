/*
 * Wraps a typed value, fixed at construction, as a root tree item.
 */
namespace VALVINEX.Common.UI.TreeListSupport
{
    public class TypedRootTreeItem<T>:RootTreeItem
    {
        public TypedRootTreeItem(T item)
        {
            Item = item;
        }

        public T Item { get; }

        /// <summary>
        /// Both untyped accessors return this same value, boxed for value types.
        /// </summary>
        public override object GetItem() => Item;

        public override object ItemObject => Item;
    }
}
