/*
 * Tree node for features, bound to a TreeItemBase. It clears drag highlighting when the pointer or
 * a drag leaves, and commits an in-place rename on Return or Tab. Child containers are created as
 * the same class, so every level of the tree behaves alike.
 */
namespace Tordadex.MsiEditor.Wpf.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    using DevExpress.Xpf.Grid;

    using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;
    using Tordadex.MsiEditor.Wpf.Helpers;

    /// <summary>
    /// The treeview item for features.
    /// </summary>
    public class FeatureTreeViewItem : TreeViewItem
    {
        public bool Isdroped;

        #region Overrides

        /// <summary>
        /// Clears the highlight on this item and on its parent; UpdateDragParams runs only for an
        /// item whose flag was actually set.
        /// </summary>
        protected override void OnDragLeave(DragEventArgs e)
        {
            var featureItem = this.DataContext as TreeItemBase;
            if (featureItem != null)
            {
                if (featureItem.IsIlluminated)
                {
                    featureItem.IsIlluminated = false;
                    featureItem.UpdateDragParams();
                }

                if (featureItem.Parent != null && featureItem.Parent.IsIlluminated)
                {
                    featureItem.Parent.IsIlluminated = false;
                    featureItem.Parent.UpdateDragParams();
                }                 
            }
        }

        protected override void OnDragOver(DragEventArgs e)
        {
        }

        /// <summary>
        /// Same reset as OnDragLeave, for a plain mouse leave.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            var featureItem = this.DataContext as TreeItemBase;
            if (featureItem != null)
            {
                if (featureItem.IsIlluminated)
                {
                    featureItem.IsIlluminated = false;
                    featureItem.UpdateDragParams();
                }

                if (featureItem.Parent != null && featureItem.Parent.IsIlluminated)
                {
                    featureItem.Parent.IsIlluminated = false;
                    featureItem.Parent.UpdateDragParams();
                }
            }
        }

        /// <summary>
        /// Acts only while the item is in edit mode. Return or Tab ends the edit, and the editor
        /// text is kept only when the editor reports no error.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            var featureItem = this.DataContext as TreeItemBase;

            if (featureItem == null || !featureItem.IsInEdit)
            {
                return;
            }

            // The first CustomValidationControl among this item's descendants is taken as the name
            // editor.
            var nameEditor = Helper.FindFirstChild<CustomValidationControl>(this);         
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                featureItem.IsInEdit = false;
                if (!nameEditor.HasError)
                {
                    featureItem.EditedName = nameEditor.MainText;                
                }
                // Raised even when the text was rejected, so Name bindings refresh after the edit
                // ends.
                featureItem.OnPropertyChanged("Name");
            }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new FeatureTreeViewItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is FeatureTreeViewItem;
        }
        #endregion
    }
}
