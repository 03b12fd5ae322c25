/*
 * Text box that offers completion for bracketed keys such as "[#Name]", where '[' may be followed
 * by one of %, ~, #, $ or !. As text changes, the handlers keep currentKey, the partial key being
 * typed, and resolvedKey, that key without its prefix. The lookup helper turns currentKey into a
 * suggestion list shown in a popup while the caret lies inside the key. Picking a suggestion with
 * the mouse or Enter inserts it with a closing ']'. Up/Down cycle through the list and rewrite the
 * key in place. isKeyBoardNavigation and isEnterInPopUp pass state between the key, selection and
 * focus handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.MsiDataModel;
using Tordadex.MsiEditor.Wpf.Helpers;
using Tordadex.MsiEditor.Wpf.Models;
using Tordadex.MsiEditor.Wpf.ViewModels;
using Helper = Tordadex.MsiEditor.Wpf.Helpers.Helper;
using System.Text.RegularExpressions;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// Interaction logic for InteliSenseTextBox.xaml
    /// </summary>
    public partial class InteliSenseTextBox
    {
        #region fields

        /// <summary>
        /// Suggestions are requested only while this is non-null and its Msi reports that lookups
        /// are loaded.
        /// </summary>
        public static readonly DependencyProperty CurrentTableProperty =
            DependencyProperty.Register("CurrentTable", typeof(MsiTable), typeof(InteliSenseTextBox));

        /// <summary>
        /// Bound text of the control. It is pushed to its source by hand on lost keyboard focus
        /// when its binding uses the LostFocus trigger.
        /// </summary>
        public static readonly DependencyProperty MainTextProperty =
            DependencyProperty.Register("MainText", typeof(string), typeof(InteliSenseTextBox));

        /// <summary>
        /// Registered as "IsVisibleImage" to match the CLR property. It is set to true whenever the
        /// text spans more than one line.
        /// </summary>
        public static readonly DependencyProperty IsImageVisibleProperty =
            DependencyProperty.Register("IsVisibleImage", typeof(bool), typeof(InteliSenseTextBox));

        /// <summary>
        /// Set when Enter is pressed with the popup open, or when an insertion closes the popup.
        /// While set, the lost-focus handler returns early. It is cleared only when the popup is
        /// opened from a closed state.
        /// </summary>
        private bool isEnterInPopUp;

        /// <summary>
        /// Caret position to restore after a mouse or Enter insertion, measured in the text after
        /// the insertion.
        /// </summary>
        private int lastCaretIndex;

        /// <summary>
        /// True from an Up/Down key that changes the selection until the in-place insertion it
        /// triggers. While it is true,
        /// text changes are not folded into currentKey.
        /// </summary>
        private bool isKeyBoardNavigation;

        /// <summary>
        /// Characters typed since the last '[' (spaces are skipped). It is cleared once it ends
        /// with ']' and after a mouse or Enter insertion.
        /// </summary>
        private string currentKey = "";

        /// <summary>
        /// currentKey with its prefix removed by ResolveKey, e.g. "[#Fi" gives "Fi". It filters the
        /// list and sets how many characters an insertion replaces.
        /// </summary>
        private string resolvedKey = "";

        /// <summary>
        /// Text as of the end of the previous TextChanged. Removal offsets refer to that text, so
        /// GetOffsetFromKey looks for the key there and not in the current text.
        /// </summary>
        private string lastModifiedText;
        #endregion

        #region ctor
        public InteliSenseTextBox()
        {
            InitializeComponent();
            // Builds the text box's template right after the XAML loads.
            IntelliSenceText.ApplyTemplate();
        }
        #endregion
        
        public string MainText
        {
            get { return (string)GetValue(MainTextProperty); }
            set { SetValue(MainTextProperty, value); }
        }

        public bool IsVisibleImage
        {
            get { return (bool)GetValue(IsImageVisibleProperty); }
            set { SetValue(IsImageVisibleProperty, value); }
        }

        public MsiTable CurrentTable
        {
            get { return (MsiTable)GetValue(CurrentTableProperty); }
            set { SetValue(CurrentTableProperty, value); }
        }

        #region intellisense event handlers

        private void IntelliSenceTextChanged(object sender, TextChangedEventArgs e)
        {
            if (IntelliSenceText.LineCount > 1)
            {
                IsVisibleImage = true;
            }
            else
            {
                IsVisibleImage = false;
            }

            // During keyboard navigation, the text change comes from the in-place insertion in the
            // selection handler, which updates currentKey itself.
            if (!isKeyBoardNavigation)
                {
                    string text = IntelliSenceText.Text;
                    foreach (TextChange textChange in e.Changes)
                    {
                        // A single removed character, such as from Backspace or Delete. Example:
                        // old text "a [#Fi" with key "[#Fi" at 2; Backspace removes offset 5,
                        // which is key offset 3, so the key becomes "[#F". Outside the key only
                        // resolvedKey is recomputed.
                        if (textChange.RemovedLength == 1)
                        {
                            int offset = GetOffsetFromKey(IntelliSenceText.CaretIndex, textChange.Offset);
                            if ((currentKey.Length - 1) >= 0 && offset >= 0 && offset < currentKey.Length)
                            {
                                currentKey = currentKey.Remove(offset, textChange.RemovedLength);
                            }
                            resolvedKey = ResolveKey(currentKey);
                        }

                        else if (textChange.RemovedLength > 0)
                        {
                            // A removal of several characters changes the key only when the whole
                            // removed range lies inside it.
                            int offset = GetOffsetFromKey(IntelliSenceText.CaretIndex, textChange.Offset);
                            if ((offset + textChange.RemovedLength) <= currentKey.Length && offset>=0)
                            {
                                currentKey = currentKey.Remove(offset, textChange.RemovedLength);
                                resolvedKey = ResolveKey(currentKey);
                            }
                        }


                        // Only one typed character is folded in; a paste of several characters is
                        // not. '[' starts a new key, and typing "[", "#", "F" gives currentKey
                        // "[#F" and resolvedKey "F".
                        if (textChange.AddedLength == 1)
                        {
                            int offset = textChange.Offset;
                            if (text[offset] != ' ')
                            {
                                if (text[offset] == '[')
                                {
                                    currentKey = "";
                                }
                                currentKey += text[offset];
                                resolvedKey = ResolveKey(currentKey);
                            }
                            // A closing ']' ends the key, so the following text is not treated as
                            // part of it.
                            if (currentKey != "" && currentKey.Last() == ']')
                            {
                                currentKey = "";
                                resolvedKey = "";
                            }
                        }
                    }
                    if (CurrentTable != null && GeneralContext.LookupHelper != null && CurrentTable.Msi.IsLookupLoaded)
                    {
                        // If the helper returns null, the list and popup are left as they were.
                        ObservableCollection<SpecialLookupCollectionItem> autoSuggestionList = GeneralContext.LookupHelper.OnFormattedValueChanged(currentKey);
                        if (autoSuggestionList != null)
                        {
                            IntelliSenseList.AutoSuggestionList = autoSuggestionList;
                            // The popup opens only when the caret lies inside the key; otherwise
                            // the list is emptied but the popup is not closed here.
                            if (CaretIsInScope(IntelliSenceText.CaretIndex))
                            {
                                if (!IntelliSensePopup.IsOpen)
                                {
                                    isEnterInPopUp = false;
                                }
                                IntelliSensePopup.IsOpen = true;
                                // An empty resolvedKey, e.g. just "[#", shows the full list;
                                // anything else filters the list.
                                if (string.IsNullOrEmpty(resolvedKey))
                                {
                                    IntelliSenseList.ShowAutoSuggestionList();
                                }
                                else
                                {
                                    IntelliSenseList.TextBoxTextChanged(resolvedKey);
                                }
                            }
                            else
                            {
                                IntelliSenseList.Items.Clear();
                            }
                        }
                    }
                }

            // Recorded even during navigation, so the next removal is measured against the text
            // that is now shown.
            lastModifiedText = IntelliSenceText.Text;
        }

        private void IntelliSenceListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            IntelliSenseListBox intelliSenseListBox = sender as IntelliSenseListBox;
            if (intelliSenseListBox == null)
            {
                return;
            }

            // A choice made by mouse or Enter. With no text selected, the resolvedKey characters
            // before the caret are replaced by the choice plus ']'. Example: "x [#Fi", caret 6,
            // choice "File1": "Fi" at 4 is removed and "File1]" inserted, giving "x [#File1]" with
            // the caret at 10.
            if (intelliSenseListBox.SelectedValue != null && !isKeyBoardNavigation)
            {

                    if (string.IsNullOrEmpty(IntelliSenceText.SelectedText))
                    {

                        int lastIndexOfCaret = IntelliSenceText.CaretIndex;
                        string insertedProperty = string.Concat(intelliSenseListBox.SelectedValue, "]");
                        int offset = (lastIndexOfCaret - resolvedKey.Length);
                        // If the caret is closer to the start than resolvedKey is long, nothing is
                        // removed and the choice is inserted at the caret.
                        if (offset >= 0)
                        {
                            lastIndexOfCaret -= resolvedKey.Length;
                            IntelliSenceText.Text = IntelliSenceText.Text.Remove(offset, resolvedKey.Length);
                        }
                        IntelliSenceText.Text = IntelliSenceText.Text.Insert(lastIndexOfCaret, insertedProperty);

                        currentKey = "";
                        lastCaretIndex = lastIndexOfCaret + insertedProperty.Length;
                    }
                    else if (!string.IsNullOrEmpty(IntelliSenceText.SelectedText))
                    {
                        // When text is selected, the selection is replaced by the choice without a
                        // ']'. The caret goes one character past the end of the choice.
                        var autoSuggestedProperty = intelliSenseListBox.SelectedValue.ToString();
                        lastCaretIndex = IntelliSenceText.SelectionStart + autoSuggestedProperty.Length + 1;
                        int selectionStart = IntelliSenceText.SelectionStart;
                        IntelliSenceText.Text = IntelliSenceText.Text
                            .Remove(selectionStart, IntelliSenceText.SelectionLength)
                            .Insert(selectionStart, autoSuggestedProperty);
                    }
                    IntelliSenceText.CaretIndex = lastCaretIndex;
                    IntelliSenceText.Focus();

                    Popup popup = Helper.FindFirstChild<Popup>(this);
                    if (popup != null && popup.IsOpen)
                    {
                        // Setting the flag before closing stops the lost-focus handler from acting
                        // on this close.
                        isEnterInPopUp = true;
                        popup.IsOpen = false;
                    }
            }
            else if (intelliSenseListBox.SelectedValue != null && isKeyBoardNavigation)
            {
                int lastIndexOfCaret = IntelliSenceText.CaretIndex;
                int nearesIndexOfKey = GetNearestIndexOfKey(lastIndexOfCaret) + 1;
                // Example: key "[#Fi" at index 2 gives 3 + 4 - 1 = 6, the end of the key. An empty
                // key gives 1.
                int staticIndexOfCaret = currentKey.Length == 0 ? nearesIndexOfKey : nearesIndexOfKey + currentKey.Length-1;
                if (lastIndexOfCaret != staticIndexOfCaret)
                {
                    lastIndexOfCaret = staticIndexOfCaret;
                }
                string insertedProperty = string.Concat(intelliSenseListBox.SelectedValue, "]");
                var offset = lastIndexOfCaret - resolvedKey.Length;
                if (offset >= 0)
                {
                    lastIndexOfCaret -= resolvedKey.Length;
                    IntelliSenceText.Text = IntelliSenceText.Text.Remove(offset, resolvedKey.Length);
                }

                // Replacing resolvedKey inside currentKey lets the next press swap out the
                // previous choice. Example: "[#Fi" becomes "[#File1]", and the next Down turns it
                // into "[#File2]" by removing the six characters "File1]".
                if (!currentKey.Contains(resolvedKey) || string.IsNullOrEmpty(resolvedKey))
                {
                    currentKey += insertedProperty;
                }
                else
                {
                    currentKey = currentKey.Replace(resolvedKey, insertedProperty);
                }
                
                resolvedKey = insertedProperty;
                IntelliSenceText.Text = IntelliSenceText.Text.Insert(lastIndexOfCaret, insertedProperty);
                // The caret stops just before the ']' so that it stays inside the key for the next
                // Up/Down.
                IntelliSenceText.CaretIndex = lastIndexOfCaret + (insertedProperty.Length - 1);
                // Cleared only after both Text assignments, so those changes are not folded into
                // currentKey by the text-changed handler.
                isKeyBoardNavigation = false;
                IntelliSenceText.Focus();

                Popup popup = Helper.FindFirstChild<Popup>(this);
                if (popup != null && popup.IsOpen)
                {
                    isEnterInPopUp = true;
                    popup.IsOpen = false;
                }
            }
        }

        private void IntelliSenceTextSelectionChanged(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(IntelliSenceText.SelectedText))
            {
                return;
            }

            // Builds a key from one character before the selection through its end. Example:
            // "[#File1]" with "File1" selected gives "#File1", which becomes "[#File1]", wait,
            // "[#File1" with resolvedKey "File1". If the range falls outside the text, the key is
            // empty and the full list is shown.
            if (!isKeyBoardNavigation)
            {
                int firstIndex = IntelliSenceText.SelectionStart - 1;
                int count = IntelliSenceText.SelectedText.Length + 1;
                string selectedKey = "";

                string[] formattedSymbols = { "%", "~", "#", "$", "!" };
                if (firstIndex >=0 && count< IntelliSenceText.Text.Length)
                {
                    selectedKey = IntelliSenceText.Text.Substring(firstIndex, count);
                }
                foreach (var format in formattedSymbols)
                {
                    // A key that has a prefix symbol but lost its '[' gets the '[' back. After one
                    // insertion, Contains("[") is true, so this happens at most once.
                    if (selectedKey.Contains(format) && !selectedKey.Contains("["))
                    {
                        selectedKey = selectedKey.Insert(0, "[");
                    }
                }
                currentKey = selectedKey;
                if (CurrentTable != null && GeneralContext.LookupHelper != null && CurrentTable.Msi.IsLookupLoaded)
                {
                    ObservableCollection<SpecialLookupCollectionItem> autoSuggestionList = GeneralContext.LookupHelper.OnFormattedValueChanged(currentKey);
                    resolvedKey = ResolveKey(currentKey);
                    if (autoSuggestionList != null)
                    {
                        IntelliSenseList.AutoSuggestionList = autoSuggestionList;
                        if (CaretIsInScope(IntelliSenceText.CaretIndex))
                        {
                            if (!IntelliSensePopup.IsOpen)
                            {
                                isEnterInPopUp = false;
                            }
                            IntelliSensePopup.IsOpen = true;
                            if (string.IsNullOrEmpty(resolvedKey))
                            {
                                IntelliSenseList.ShowAutoSuggestionList();
                            }
                            else
                            {
                                IntelliSenseList.TextBoxTextChanged(resolvedKey);
                            }
                        }
                        else
                        {
                            IntelliSenseList.Items.Clear();
                        }
                    }
                }
            }
        }

        private void IntelliSenceTextKeyDown(object sender, KeyEventArgs e)
        {
            var key = e.Key.ToString();
            // Enter with the popup open marks it, so that the focus loss that follows does not
            // close the popup.
            if (key == "Return")
            {
                Popup popup = Helper.FindFirstChild<Popup>(this);
                if (popup != null && popup.IsOpen)
                {
                    isEnterInPopUp = true;
                }
            }
            if (key == "Down")
            {
                // The flag is set before SelectedIndex changes, because the selection handler
                // reads it to choose the in-place path.
                isKeyBoardNavigation = true;
                int previousIndex = IntelliSenseList.SelectedIndex;
                if (IntelliSenseList.SelectedIndex >= 0 &&
                    IntelliSenseList.SelectedIndex < IntelliSenseList.Items.Count - 1)
                {
                    IntelliSenseList.SelectedIndex += 1;
                }
                else if (IntelliSenseList.SelectedIndex == -1 ||
                         IntelliSenseList.SelectedIndex == IntelliSenseList.Items.Count - 1)
                {
                    // Moving down from the last item or from no selection wraps to the first item.
                    IntelliSenseList.SelectedIndex = 0;
                }
                if (IntelliSenseList.SelectedIndex == previousIndex)
                {
                    // If the index did not change, e.g. with a single selected item, no selection
                    // change will clear the flag, so it is cleared here.
                    isKeyBoardNavigation = false;
                }
                IntelliSenseList.ScrollIntoView(IntelliSenseList.SelectedItem);
                return;
            }

            if (key == "Up")
            {
                isKeyBoardNavigation = true;
                int previousIndex = IntelliSenseList.SelectedIndex;
                if (IntelliSenseList.SelectedIndex > 0)
                {
                    IntelliSenseList.SelectedIndex -= 1;
                }
                else if (IntelliSenseList.SelectedIndex == -1 || IntelliSenseList.SelectedIndex == 0)
                {
                    // Moving up from the first item or from no selection wraps to the last item.
                    IntelliSenseList.SelectedIndex = IntelliSenseList.Items.Count - 1;
                }
                if (IntelliSenseList.SelectedIndex == previousIndex)
                {
                    isKeyBoardNavigation = false;
                }
                IntelliSenseList.ScrollIntoView(IntelliSenseList.SelectedItem);
                return;
            }

            if (key == "Left")
            {
                // KeyDown fires before the caret moves, so the position it is moving to is
                // checked. Outside the key the list is emptied; back inside an empty list, it is
                // refilled from resolvedKey.
                if (!CaretIsInScope(IntelliSenceText.CaretIndex - 1))
                {
                    IntelliSenseList.Items.Clear();
                }
                else
                {
                    if (IntelliSenseList.Items.Count == 0)
                    {
                        IntelliSenseList.TextBoxTextChanged(resolvedKey);
                    }
                }
                    
                return;
            }

            if (key == "Right")
            {
                if (!CaretIsInScope(IntelliSenceText.CaretIndex + 1))
                {
                    IntelliSenseList.Items.Clear();
                }
                else
                {
                    if (IntelliSenseList.Items.Count == 0)
                    {
                        IntelliSenseList.TextBoxTextChanged(resolvedKey);
                    }
                }
                    
                return;
            }

        }

        private void IntelliSenceTextMouseUp(object sender, MouseButtonEventArgs e)
        {
            // After a click the caret is already placed. The list is emptied outside the key and
            // refilled if it was empty inside.
            if (!CaretIsInScope(IntelliSenceText.CaretIndex) && IntelliSenseList != null)
            {
                IntelliSenseList.Items.Clear();
                return;
            }
            if (IntelliSenseList != null && IntelliSenseList.Items.Count == 0)
            {
                IntelliSenseList.TextBoxTextChanged(resolvedKey);
            }
        }

        private string ResolveKey(string key)
        {
            // Removes every "[%", "[~", "[#", "[$", "[!" and then "[" from the key. The
            // two-character forms must come first, or removing "[" alone would leave the symbol,
            // e.g. "[$Comp" gives "Comp" and not "$Comp".
            return new[] { "[%", "[~", "[#", "[$", "[!", "[" }.Aggregate(key, (current, formattedKey) => current.Replace(formattedKey, ""));
        }

        private bool CaretIsInScope(int caretIndex)
        {
            // The scope runs from one past the key's start to start + length - 1. Example: "[#Fi"
            // at 2 gives 3..5, so the caret before '[' is out. An empty key gives 1..0, which no
            // caret is inside.
            int nearesIndexOfKey = GetNearestIndexOfKey(caretIndex) + 1;
            if (caretIndex < nearesIndexOfKey || caretIndex > (nearesIndexOfKey + currentKey.Length - 1))
            {
                return false;
            }

            return true;
        }

        private int GetNearestIndexOfKey(int caretIndex)
        {
            // With no key there is nothing to look for, and 0 is returned. It is also returned
            // when no occurrence is found.
            if (string.IsNullOrEmpty(currentKey))
            {
                return 0;
            }

            //##: use this regex to get not only first occurrence of currentKey
            var regex = new Regex(Regex.Escape(currentKey));
            // Regex.Escape makes brackets and symbols match literally, and all occurrences are
            // gathered in ascending order.
            List<int> results = regex.Matches(IntelliSenceText.Text).Cast<Match>().Select(match => match.Index).ToList();
            int minCaretIndexOffset = int.MaxValue;
            int nearestKeyIndex = 0;
            // The occurrence whose start is closest to the caret wins; on a tie, the earlier one
            // is kept.
            foreach (var result in results)
            {
                var caretIndexOffset = caretIndex - result;
                if (caretIndexOffset < 0)
                {
                    caretIndexOffset *= -1;
                }
                if (caretIndexOffset < minCaretIndexOffset)
                {
                    minCaretIndexOffset = caretIndex - result;
                    nearestKeyIndex = result;
                }
            }

            return nearestKeyIndex;
        }

        /// <summary>
        /// Same search over supplied text, used with lastModifiedText when locating a removal.
        /// </summary>
        private int GetNearestIndexOfKey(int caretIndex, string text)
        {
            if (string.IsNullOrEmpty(currentKey))
            {
                return 0;
            }

            var regex = new Regex(Regex.Escape(currentKey));
            var results = regex.Matches(text).Cast<Match>().Select(match => match.Index).ToList();
            int minCaretIndexOffset = int.MaxValue;
            int nearestKeyIndex = 0;
            foreach (var result in results)
            {
                var caretIndexOffset = caretIndex - result;
                if (caretIndexOffset < 0)
                {
                    caretIndexOffset *= -1;
                }
                if (caretIndexOffset < minCaretIndexOffset)
                {
                    minCaretIndexOffset = caretIndex - result;
                    nearestKeyIndex = result;
                }
            }
            return nearestKeyIndex;
        }

        private int GetOffsetFromKey(int caretIndex, int changeOffset)
        {
            var lastOccuredKeyIndex = GetNearestIndexOfKey(caretIndex, lastModifiedText);

            // Turns a change offset in the old text into an offset within the key, e.g. 5 - 2 = 3.
            // The result is negative or beyond the key when the change lies outside it.
            return changeOffset - lastOccuredKeyIndex;
        }

        private void IntelliSenceTextLostFocus(object sender, RoutedEventArgs e)
        {
            // do not raises OnLostFocus event of a CellControl when new row is adding and special text editing occurs
            if (DataContext is NewRowViewModel)
            {
                e.Handled = true;
            }
            // Focus moving into the popup through Enter or an insertion should leave the popup as
            // it is.
            if (isEnterInPopUp)
            {
                return;
            }

            Popup popup = Helper.FindFirstChild<Popup>(this);
            if (popup != null && popup.IsOpen)
            {
                popup.IsOpen = false;
                // Closing the popup consumes the event so it does not reach the enclosing cell.
                e.Handled = true;
            }

        }
        #endregion

        private void InteliSenseTextBox_OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            BindingExpression exp = GetBindingExpression(MainTextProperty);

            // The expression is null when MainText is not bound. With a PropertyChanged trigger
            // the source is already up to date.
            if (exp != null && exp.ParentBinding.UpdateSourceTrigger == UpdateSourceTrigger.LostFocus)
            {
                exp.UpdateSource();
                Popup popup = Helper.FindFirstChild<Popup>(this);
                if (popup != null && popup.IsOpen)
                {
                    // Set before closing so that the lost-focus handler leaves the popup alone.
                    isEnterInPopUp = true;
                    popup.IsOpen = false;
                }
            }
        }
    }
}
