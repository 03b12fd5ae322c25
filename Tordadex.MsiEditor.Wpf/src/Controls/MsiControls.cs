using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Tordadex.MsiEditor.Lookup;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>The text box of the cell editors: knows the column it edits.</summary>
    public class MsiTextBox : TextBox
    {
        public string ColumnName { get; set; }
    }

    /// <summary>The combo box of a cell's value list; IsValid tells whether its text passed the rules.</summary>
    public class MsiCellComboBox : ComboBox
    {
        public bool IsValid { get; set; } = true;
    }

    /// <summary>The content control a cell editor is shown in.</summary>
    public class MsiContentControl : ContentControl
    {
    }

    /// <summary>A text box of a tree item's name: its text (MainText) and whether a validation rule refused it.</summary>
    public class CustomValidationControl : TextBox
    {
        public string MainText
        {
            get { return Text; }
            set { Text = value; }
        }

        public bool HasError => Validation.GetHasError(this);
    }

    /// <summary>The suggestions of the formatted-text box: the names that start with what is typed.</summary>
    public class IntelliSenseListBox : ListBox
    {
        public IEnumerable<SpecialLookupCollectionItem> AutoSuggestionList { get; set; }

        /// <summary>Shows every suggestion.</summary>
        public void ShowAutoSuggestionList()
        {
            Fill(AutoSuggestionList);
        }

        /// <summary>Shows the suggestions that start with the typed key.</summary>
        public void TextBoxTextChanged(string key)
        {
            Fill(AutoSuggestionList?.Where(s => s.Text.StartsWith(key ?? string.Empty, System.StringComparison.OrdinalIgnoreCase)));
        }

        private void Fill(IEnumerable<SpecialLookupCollectionItem> items)
        {
            Items.Clear();
            foreach (var item in items ?? Enumerable.Empty<SpecialLookupCollectionItem>())
                Items.Add(item.Text);
        }
    }

    /// <summary>A tree view that selects the item under the mouse on a right click (before its context menu opens).</summary>
    public class RightClickTreeView : TreeView
    {
        protected override void OnPreviewMouseRightButtonDown(MouseButtonEventArgs e)
        {
            for (var d = e.OriginalSource as DependencyObject; d != null; d = VisualTreeHelper.GetParent(d))
            {
                if (d is TreeViewItem item)
                {
                    item.IsSelected = true;
                    item.Focus();
                    break;
                }
            }

            base.OnPreviewMouseRightButtonDown(e);
        }
    }

    /// <summary>A menu item that lists items (the recent CUB files).</summary>
    public class MenuItemList : MenuItem
    {
    }
}

namespace Tordadex.MsiEditor.Wpf.Controls.Buttons
{
    /// <summary>A tool box button: a click opens its context menu above it.</summary>
    public class ToolBoxMenuButton : Button
    {
        protected override void OnClick()
        {
            base.OnClick();
            if (ContextMenu == null)
                return;
            ContextMenu.PlacementTarget = this;
            ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            ContextMenu.IsOpen = true;
        }
    }
}
