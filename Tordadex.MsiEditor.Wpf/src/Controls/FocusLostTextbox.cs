/*
 * A text box that commits its Text binding when keyboard focus leaves it. Pressing Return moves
 * focus to the nearest focusable ancestor, so that same loss of focus commits the typed value.
 * Undo is turned off, and the padding style and the Return handler are attached only when the
 * shared resource dictionary holds that style.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    public class FocusLostTextBox : TextBox
    {
        public FocusLostTextBox()
        {
            IsUndoEnabled = false;
            ResourceDictionary resourceDictionary = TryFindResource("ResourceDictionaryGen") as ResourceDictionary;
            if (resourceDictionary == null || !resourceDictionary.Contains("TextBoxPadding"))
            {
                // Returning here also skips the KeyDown subscription, so Return does nothing
                // special when the style is missing.
                return;
            }
            Style = resourceDictionary["TextBoxPadding"] as Style;
            this.KeyDown += UserControlKeyDown;
        }

        private void UserControlKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }
            if (!(sender is FocusLostTextBox))
            {
                return;
            }

            // The walk starts at the logical parent and then climbs the visual tree; the first
            // focusable element takes focus.
            for (DependencyObject parent = Parent; parent != null; parent = VisualTreeHelper.GetParent(parent))
            {
                UIElement uiElement = parent as UIElement;
                if (uiElement != null && uiElement.Focusable)
                {
                    uiElement.Focus();
                    return;
                }
            }
        }

        protected override void OnIsKeyboardFocusedChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusedChanged(e);
            // Gaining focus needs no work; only losing focus commits the value.
            if ((bool)e.NewValue)
            {
                return;
            }
            BindingExpression bindingExpression = this.GetBindingExpression(TextProperty);
            if (bindingExpression != null && bindingExpression.ParentBinding.UpdateSourceTrigger == UpdateSourceTrigger.LostFocus)
            {
                bindingExpression.UpdateSource();
            }
        }
    }
}
