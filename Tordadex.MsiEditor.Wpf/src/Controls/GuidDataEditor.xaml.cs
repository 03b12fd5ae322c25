/*
 * Edits a GUID cell through the txtGuid text box. Each text change is checked, and a tooltip under
 * the box shows why the text is invalid. On lost focus the text is upper-cased, wrapped in braces
 * and written to Value only if it still validates; otherwise the first text seen is restored. The
 * button and Ctrl+G both put a new braced GUID in the box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Tordadex.MsiEditor.Wpf.ViewModels;
using TranslationByMarkupExtension;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    public partial class GuidDataEditor
    {
        #region fields
        /// <summary>
        /// Set by the first TextChanged and never updated after that. It is the value written back
        /// when the edited text fails validation, and it stays null until that first change.
        /// </summary>
        private string oldText;

        private ToolTip ToolTipText { get; set; }

        #endregion

        #region ctor

        public GuidDataEditor()
        {
            InitializeComponent();
            oldText = null;
            // One tooltip is reused for every message. It is placed under txtGuid and cannot take
            // focus.
            ToolTipText = new ToolTip
            {
                PlacementTarget = txtGuid,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                Focusable = false
            };
        }
        #endregion

        #region methods

        private void BtnGenerateClick(object sender, RoutedEventArgs e)
        {
            // Guid.ToString() gives the 36-character hyphenated form. Upper-casing it and adding
            // braces matches what lost focus produces, and selecting all lets typing replace it.
            txtGuid.Text = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
            txtGuid.SelectAll();
        }
        private void CellControlLostFocus(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            string id = txtGuid.Text.ToUpper();

            // Missing braces are added, so "abc" becomes "{ABC}". Empty text stays empty so that
            // IsValid can apply the required rule.
            if (!string.IsNullOrEmpty(id))
            {
                if (!id.StartsWith("{"))
                {
                    id = "{" + id;
                }
                if (!id.EndsWith("}"))
                {
                    id += "}";
                }
            }
            // No tooltip is shown because the box is losing focus. Guid.TryParse rejects "{ABC}",
            // so in that case oldText is written back.
            Value = IsValid(false, id) ? id : oldText;
            DisposeToolTipContent();
        }
        private bool IsValid(bool showToolTip, string text)
        {
            // Empty text is valid unless IsRequired is set; any other text must parse as a GUID.
            if (text == string.Empty)
            {
                if (IsRequired)
                {
                    if (showToolTip)
                    {
                        SetToolTipContent(ResxTranslationProvider.TranslateFromResource("ErrorValueIsRequired"));
                    }
                    return false;
                }
            }
            else
            {
                Guid convertedGuid;
                if (!Guid.TryParse(text, out convertedGuid))
                {
                    if (showToolTip)
                    {
                        SetToolTipContent(ResxTranslationProvider.TranslateFromResource("ErrorValueIsNotGuid"));
                    }
                    return false;
                }
            }
            return true;
        }

        private void SetToolTipContent(string text)
        {
            ToolTipText.Content = text;
            ToolTipText.IsOpen = true;
        }
        private void DisposeToolTipContent()
        {
            ToolTipText.Content = string.Empty;
            ToolTipText.IsOpen = false;
        }

        private void TxtGuidTextChanged(object sender, TextChangedEventArgs e)
        {
            if (oldText == null)
            {
                oldText = txtGuid.Text;
            }
            // Empty text is not checked while typing, so no required-value tooltip appears until
            // focus leaves. Invalid text opens the tooltip through IsValid(true, ...).
            if (!string.IsNullOrEmpty(txtGuid.Text) && IsValid(true, txtGuid.Text))
            {
                DisposeToolTipContent();
            }
        }
        protected override void SetBindingMode()
        {
            base.SetBindingMode();

            // A new row pushes every keystroke to its source; an existing row pushes only when
            // focus is lost.
            if (DataContext is NewRowViewModel)
            {
                Binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            }
            else
            {
                Binding.UpdateSourceTrigger = UpdateSourceTrigger.LostFocus;
            }

            txtGuid.SetBinding(TextBox.TextProperty, Binding);

        }

        protected override void SetFocus()
        {
            txtGuid.Focus();
        }

        public override void SetColumnName(string columnName)
        {
            base.SetColumnName(columnName);
            txtGuid.ColumnName = columnName;
        }

        #endregion

        private void GuidDataEditor_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+G does nothing.
            if (e.Key == Key.G && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                txtGuid.Text = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                txtGuid.SelectAll();
            }
        }

    }
}
