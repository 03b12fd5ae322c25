/*
 * Text box for condition expressions, with a popup list of terms. The popup opens on focus or
 * click. A click on a term's TextBlock inserts that term at the caret and pads it with spaces. The
 * popup closes on lost focus, Escape, Return, a window move or a click outside. When the
 * ControlText binding uses UpdateSourceTrigger.LostFocus, the same Escape, Return and
 * lost-keyboard-focus paths push the text to the source explicitly.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Tordadex.MsiEditor.Helpers;
using Tordadex.MsiEditor.Wpf.Models.TabsModels.CustomActionTab.CustomAction;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// Interaction logic for TextBoxWithHelper.xaml
    /// </summary>
    public partial class TextBoxWithHelper
    {
        /// <summary>
        /// The CLR wrapper for ControlTextTextProperty, which is registered under the name
        /// "ControlText".
        /// </summary>
        public string ControlText
        {
            get { return (string)GetValue(ControlTextTextProperty); }
            set { SetValue(ControlTextTextProperty, value); }
        }

        /// <summary>
        /// The terms offered in the popup. It is registered without metadata, so it is null until a
        /// binding or setter supplies it.
        /// </summary>
        public static readonly DependencyProperty ControlItemSourceProperty =
            DependencyProperty.Register("ControlItemSource", typeof(IEnumerable<ConditionItem>), typeof(TextBoxWithHelper));

        public IEnumerable<ConditionItem> ControlItemSource
        {
            get { return (IEnumerable<ConditionItem>)GetValue(ControlItemSourceProperty); }
            set { this.SetValue(ControlItemSourceProperty, value); }
        }

        public static readonly DependencyProperty ControlTextTextProperty =
            DependencyProperty.Register("ControlText", typeof(string), typeof(TextBoxWithHelper));

        public TextBoxWithHelper()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A plain auto-property, not a dependency property, so setting it raises no change
        /// notification for bindings.
        /// </summary>
        public ConditionItem SelectedItem { get; set; }


        private void ConditionTextBox_OnGotFocus(object sender, RoutedEventArgs e)
        {
            OpenPopup();
        }

        private void ConditionTextBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            HelpPopup.IsOpen = false;
        }

        private void ConditionListBox_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Only clicks whose source is a TextBlock insert anything. The term is padded so it is
        /// separated by single spaces from its neighbours. Example: with text "A AND" and the caret
        /// at 1, previousChar is "A" and nextChar is " ", so " OR" is inserted, giving "A OR AND".
        /// With text "A" and the caret at 1, nextChar stays empty, so " OR " is inserted, and the
        /// final trim gives "A OR".
        /// </summary>
        private void UIElement_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TextBlock element = e.Source as TextBlock;
            if (element == null) return;
            string previousChar = "";
            string nextChar = "";
            int index = ConditionTextBox.CaretIndex;
            if (index == 0)
            {
                // nextChar is read only when at least two characters lie from the caret onward.
                // Otherwise it stays empty and is treated as a non-space.
                if (ConditionTextBox.CaretIndex + 1 < ConditionTextBox.Text.Length)
                {
                    nextChar = ConditionTextBox.Text.Substring(ConditionTextBox.CaretIndex, 1);
                }
                // An empty nextChar counts as not a space, so a space is added after the term.
                if (!nextChar.Equals(" "))
                {
                    ConditionTextBox.Text = ConditionTextBox.Text.Insert(
                        ConditionTextBox.CaretIndex,
                        element.Text + " ");
                    ConditionTextBox.Select(ConditionTextBox.Text.Length, 0);
                    ConditionTextBox.Focus();
                }
                else
                {
                    ConditionTextBox.Text = ConditionTextBox.Text.Insert(
                        ConditionTextBox.CaretIndex,
                        element.Text);
                    ConditionTextBox.Select(ConditionTextBox.Text.Length, 0);
                    ConditionTextBox.Focus();
                }

            }
            else
            {
                // Safe to read here because this branch runs only when the caret index is above
                // zero.
                previousChar = ConditionTextBox.Text.Substring(ConditionTextBox.CaretIndex - 1, 1);
                if (ConditionTextBox.CaretIndex + 1 < ConditionTextBox.Text.Length)
                {
                    nextChar = ConditionTextBox.Text.Substring(ConditionTextBox.CaretIndex, 1);
                }
                if (previousChar.Equals(" ") && nextChar.Equals(" "))
                {
                    ConditionTextBox.Text = ConditionTextBox.Text.Insert(
                        ConditionTextBox.CaretIndex,
                        element.Text);
                    ConditionTextBox.Select(ConditionTextBox.Text.Length, 0);
                    ConditionTextBox.Focus();
                }
                else if (previousChar.Equals(" ") && !nextChar.Equals(" "))
                {
                    ConditionTextBox.Text = ConditionTextBox.Text.Insert(
                        ConditionTextBox.CaretIndex,
                        element.Text + " ");
                    ConditionTextBox.Select(ConditionTextBox.Text.Length, 0);
                    ConditionTextBox.Focus();
                }
                else if (!previousChar.Equals(" ") && nextChar.Equals(" "))
                {
                    ConditionTextBox.Text = ConditionTextBox.Text.Insert(
                        ConditionTextBox.CaretIndex,
                        " " + element.Text);
                    ConditionTextBox.Select(ConditionTextBox.Text.Length, 0);
                    ConditionTextBox.Focus();
                }
                else
                {
                    ConditionTextBox.Text = ConditionTextBox.Text.Insert(
                        ConditionTextBox.CaretIndex,
                        " " + element.Text + " ");
                    ConditionTextBox.Select(ConditionTextBox.Text.Length, 0);
                    ConditionTextBox.Focus();
                }
            }
            // Trimming removes the trailing space that the padding adds at the end of the text.
            // The caret is then moved to the new end.
            ConditionTextBox.Text = ConditionTextBox.Text.TrimEnd();
            ConditionTextBox.CaretIndex = ConditionTextBox.Text.Length;
        }

        private void ConditionTextBox_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OpenPopup();
        }

        private bool isSubscribed;
        /// <summary>
        /// Window handlers are attached at most once, guarded by isSubscribed, so repeated opens do
        /// not stack them. If no ancestor Window is found, nothing is attached and the flag stays
        /// false, so a later open tries again.
        /// </summary>
        private void OpenPopup()
        {
            if (HelpPopup.IsOpen) { return; }

            var window = this.FindAncestor<Window>();

            if (window != null && !isSubscribed)
            {
                // The preview event sees every click in the window. The popup closes only while
                // the text box has focus and the mouse is over neither the popup nor the text box.
                window.PreviewMouseLeftButtonDown += (a, e) =>
                {
                    if (ConditionTextBox.IsFocused &&
                        !HelpPopup.IsMouseOver &&
                        !ConditionTextBox.IsMouseOver)
                    {
                        HelpPopup.IsOpen = false;
                    }
                };
                // A moved window closes the popup rather than leaving it at its old screen
                // position.
                window.LocationChanged += (a, e) =>
                {
                    HelpPopup.IsOpen = false;
                };
                isSubscribed = true;
            }
            HelpPopup.IsOpen = true;
        }

        /// <summary>
        /// Escape clears keyboard focus. When the binding waits for lost focus, the text is pushed
        /// to the source and the popup closes. The key is marked handled whatever the binding is.
        /// </summary>
        private void HelpPopup_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Keyboard.ClearFocus();
                var expr = GetBindingExpression(ControlTextTextProperty);
                if (expr != null && expr.ParentBinding.UpdateSourceTrigger == UpdateSourceTrigger.LostFocus)
                {
                    expr.UpdateSource();
                    HelpPopup.IsOpen = false;
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Return behaves like Escape, but the key event is not marked handled.
        /// </summary>
        private void ConditionTextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Keyboard.ClearFocus();
                var expr = GetBindingExpression(ControlTextTextProperty);
                if (expr != null && expr.ParentBinding.UpdateSourceTrigger == UpdateSourceTrigger.LostFocus)
                {
                    expr.UpdateSource();
                    HelpPopup.IsOpen = false;
                }
            }
        }

        private void TextBoxWithHelper_OnPreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }

        /// <summary>
        /// With any trigger other than LostFocus, nothing is pushed here and the popup is left as
        /// it is.
        /// </summary>
        private void TextBoxWithHelper_OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var expr = GetBindingExpression(ControlTextTextProperty);
            if (expr != null && expr.ParentBinding.UpdateSourceTrigger == UpdateSourceTrigger.LostFocus)
            {
                expr.UpdateSource();
                HelpPopup.IsOpen = false;
            }
        }

        private void TextBoxWithHelper_OnIsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
