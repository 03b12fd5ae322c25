/*
 * Decides whether a tree item's label is clipped by the tree view's width. The returned bool tells
 * the binding whether the text overflows. As a side effect, it shows or hides the tooltips on the
 * item's selection border and text block. It resolves the item's container by walking from the
 * root through each parent's generated container, falling back to an ancestor container when the
 * item is disabled or not held by it. Needed width is estimated from the indentation for the
 * item's depth, the widths of its text and image, and the vertical scrollbar when that is visible.
 */
namespace Tordadex.MsiEditor.Wpf.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;
    using Tordadex.MsiEditor.Wpf.Helpers;

    /// <inheritdoc/>
    public class MvcToolTipForTreeViewItem : IMultiValueConverter
    {
        /// <summary>
        /// Gets or sets length for unical ident for tree item.
        /// </summary>
        public int Length { get; set; }

        /// <inheritdoc/>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The third value is read through ToString. Only an explicit false stops the check;
            // text that does not parse as a bool lets the measurement go ahead.
            if (bool.TryParse(values[2].ToString(), out bool isEnabled))
            {
                if (!isEnabled)
                {
                    return false;
                }
            }

            var treeView = values[0] as TreeView;
            var treeItem = values[1] as TreeItemBase;
            if (treeView == null || treeItem == null)
            {
                return false;
            }

            var scroll = treeView.FindChild<ScrollBar>("PART_VerticalScrollBar");
            // A visible vertical scrollbar takes its width plus 9 units from the room available to
            // the label.
            var additionalWidth = scroll != null && scroll.Visibility == Visibility.Visible ? scroll.Width + 9 : 0;
            var currentTreeViewItem = GetNearestEnabledContainerFromItem(treeView, treeItem);
            if (currentTreeViewItem == null)
            {
                return false;
            }

            // The indentation is Length times (Depth + 1). For example, Length 16 at Depth 2 gives
            // 48.
            var left = new Thickness((Length * treeItem.Depth) + Length, 0, 0, 0).Left;
            var contentControlChild = currentTreeViewItem.FindFirstChild<ContentPresenter>();
            var border = currentTreeViewItem.FindChild<Border>("Selection_Border");
            TextBlock textBlock = null;
            Image image = null;

            if (contentControlChild != null)
            {
                textBlock = contentControlChild.FindFirstChild<TextBlock>();
                image = contentControlChild.FindFirstChild<Image>();
            }

            // Without both a text block and an image in the template, the border tooltip is
            // cleared and hidden.
            if (textBlock == null || image == null)
            {
                SetToolTipForElement(border, null, Visibility.Collapsed);
                return false;
            }

            // Example: indentation 48 + text 150 + image 16 + scrollbar 26 = 240, which exceeds a
            // tree width of 230, so both tooltips are shown with the label text.
            if (left + textBlock.ActualWidth + image.ActualWidth + additionalWidth > treeView.ActualWidth)
            {
                SetToolTipForElement(border, textBlock, Visibility.Visible);
                SetToolTipForElement(textBlock, textBlock, Visibility.Visible);
                return true;
            }

            SetToolTipForElement(border, textBlock, Visibility.Collapsed);
            SetToolTipForElement(textBlock, textBlock, Visibility.Collapsed);
            return false;
        }

        /// <inheritdoc/>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Recurses up to the root. Root items are resolved through the tree's own generator,
        /// deeper items through their parent's container generator. The result is null whenever a
        /// container along the way has not been generated.
        /// </summary>
        private TreeViewItem GetNearestEnabledContainerFromItem(TreeView tree, TreeItemBase item)
        {
            if (item == null)
            {
                return null;
            }

            // item has no parent => item has root depth
            if (item.Parent == null)
            {
                return tree.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
            }

            // find parent of item
            var parentContainer = this.GetNearestEnabledContainerFromItem(tree, item.Parent);
            if (parentContainer == null)
            {
                return null;
            }

            // if the parent's container does not hold the item, display the parent
            if (parentContainer.Header is TreeItemBase parentTreeItem && !parentTreeItem.Children.Contains(item))
            {
                return parentContainer;
            }

            var itemContainer = parentContainer.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
            if (itemContainer == null)
            {
                return null;
            }

            // display parent treeItem if item is disabled
            if (!itemContainer.IsEnabled)
            {
                return parentContainer;
            }

            return itemContainer;
        }

        /// <summary>
        /// Acts only when the element's ToolTip is a ToolTip instance. The font is copied from the
        /// text block, and a null text block always collapses and empties the tooltip, whatever
        /// visibility is passed.
        /// </summary>
        private void SetToolTipForElement(FrameworkElement element, TextBlock textBlock, Visibility visibility)
        {
            if (element == null)
            {
                return;
            }

            var toolTip = element.ToolTip as System.Windows.Controls.ToolTip;
            if (toolTip == null)
            {
                return;
            }

            if (textBlock != null)
            {
                toolTip.FontSize = textBlock.FontSize;
                toolTip.FontFamily = textBlock.FontFamily;
            }

            toolTip.Visibility = textBlock == null ? Visibility.Collapsed : visibility;
            toolTip.Content = textBlock == null ? string.Empty : textBlock.Text;
        }
    }
}
