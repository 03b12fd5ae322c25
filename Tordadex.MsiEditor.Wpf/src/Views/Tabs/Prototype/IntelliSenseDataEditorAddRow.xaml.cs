/*
 * Edits a text cell in an add-row form with an AvalonEdit TextEditor, offering bracketed installer
 * references as completions. On load it attaches its handlers, loads syntax highlighting and shows
 * Value. On the first focus it builds the completion list from the open package's maps and the
 * environment variables, and typing '[' opens a completion window filled from that list. Escape
 * reverts the text to Value. Return, Tab and loss of focus write the text back to Value, and Tab
 * or Return then moves focus to the next cell of the enclosing ControlsCollection, or to ButtonOk
 * after the last cell.
 */
using Tordadex.MsiEditor.MsiDataModel;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Helpers;
using Tordadex.MsiEditor.Wpf.Models;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using ICSharpCode.AvalonEdit.Highlighting;
using Tordadex.MsiEditor.ConfigurationXmlStructure;
using System.Windows.Controls;
using System.Xml;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    public partial class IntelliSenseDataEditorAddRow
    {
        /// <summary>
        /// The callback copies every new Value into the editor text through UpdateText, including
        /// values this control sets itself.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value",
            typeof(object),
            typeof(IntelliSenseDataEditorAddRow),
            new PropertyMetadata(PropertyChangeCallBack));

        public IntelliSenseDataEditorAddRow()
        {
            InitializeComponent();
            Loaded += IntelliSenseDataEditorLoaded;
        }

        /// <summary>
        /// Stays null until the first GotFocus builds it; later focus events reuse the cached list.
        /// </summary>
        private List<FormattedCompletionData> completionData;

        /// <summary>
        /// Each handler is removed before it is added because Loaded can fire more than once, for
        /// example when the control is re-parented, and would otherwise subscribe it twice.
        /// </summary>
        private void IntelliSenseDataEditorLoaded(object sender, RoutedEventArgs e)
        {
            IntelliSenseEditor.TextArea.TextEntering -= textEditor_TextArea_TextEntering;
            IntelliSenseEditor.TextArea.TextEntering += textEditor_TextArea_TextEntering;
            IntelliSenseEditor.TextArea.TextEntered -= TextEditorTextAreaTextEntered;
            IntelliSenseEditor.TextArea.TextEntered += TextEditorTextAreaTextEntered;
            IntelliSenseEditor.LostFocus -= IntelliSenseEditorOnLostFocus;
            IntelliSenseEditor.LostFocus += IntelliSenseEditorOnLostFocus;
            IntelliSenseEditor.TextArea.PreviewKeyDown -= TextAreaOnPreviewKeyDown;
            IntelliSenseEditor.TextArea.PreviewKeyDown += TextAreaOnPreviewKeyDown;
            IntelliSenseEditor.GotFocus -= IntelliSenseEditorGotFocus;
            IntelliSenseEditor.GotFocus += IntelliSenseEditorGotFocus;

            // The highlighting definition is parsed from the configured XSHD file on every load,
            // and the reader is disposed once parsing is done.
            using (var reader = new XmlTextReader(GeneralConfig.FormatttedHighlightningPath))
            {
                IntelliSenseEditor.SyntaxHighlighting = HighlightingLoader.Load(reader, HighlightingManager.Instance);
            }
            // A null Value shows as empty text.
            IntelliSenseEditor.Text = Value != null ? Value.ToString() : string.Empty;
        }

        /// <summary>
        /// Return is matched twice. The inner branch writes the text and clears focus, and then the
        /// Tab/Return block below writes again, which does nothing because the text now matches,
        /// and moves focus to the next cell.
        /// </summary>
        private void TextAreaOnPreviewKeyDown(object sender, KeyEventArgs keyEventArgs)
        {
            var textArea = sender as TextArea;
            if (textArea != null &&
                keyEventArgs.Key == Key.Escape)
            {
                IntelliSenseEditor.Text = Value != null ? Value.ToString() : string.Empty;
                var window = Helper.FindAncestor<Window>(this);
                window?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
                keyEventArgs.Handled = true;
            }
            else
            {
                if (textArea != null &&
                    (keyEventArgs.Key == Key.Return || keyEventArgs.Key == Key.Return))
                {
                    // A null Value gives null here, which never equals the editor's string, so
                    // even empty text is written as "".
                    if (Value?.ToString() != IntelliSenseEditor.Text)
                    {
                        Value = IntelliSenseEditor.Text;
                    }

                    Keyboard.ClearFocus();
                    keyEventArgs.Handled = true;
                }
            }

            if (textArea != null &&
                 (keyEventArgs.Key == Key.Tab ||
                  keyEventArgs.Key == Key.Return))
            {
                if (Value?.ToString() != IntelliSenseEditor.Text)
                {
                    Value = IntelliSenseEditor.Text;
                }

                // The index starts at -1, so if this column is not found, the increment gives 0
                // and focus goes to the first cell. Example: with three cells and this one at
                // index 1, the index becomes 2, which is the third cell's container.
                var index = -1;
                var parent = Helper.FindAncestor<ControlsCollection>(this);
                var items = parent.Items.Cast<ContainerItem>().ToList();
                var currentItem = items.FirstOrDefault(x => x.ColumnName.Equals(ColumnInfo.ColumnName));
                if (currentItem != null)
                {
                    index = items.IndexOf(currentItem);
                }

                index++;

                // ContainerFromIndex returns null past the last item (index 3 of 3), and that is
                // how the end of the row is detected.
                var container = (ContentPresenter)parent.ItemContainerGenerator.ContainerFromIndex(index);

                if (container == null)
                {
                    // After the last cell, focus goes to the window's control named ButtonOk. The
                    // key is marked handled whether or not that button is found, so WPF's own Tab
                    // handling does not also run.
                    var button = Helper.FindChild<Button>(Helper.FindAncestor<Window>(this), "ButtonOk");
                    if (button == null)
                    {
                        keyEventArgs.Handled = true;
                        return;
                    }

                    button.Focus();
                    keyEventArgs.Handled = true;
                    return;
                }

                var firstControl = Helper.FindFirstChild<Control>(container);
                if (firstControl == null)
                {
                    keyEventArgs.Handled = true;
                    return;
                }

                // Focus moves in tab order starting from the first Control found inside the next
                // cell's container.
                firstControl.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                keyEventArgs.Handled = true;
            }
        }

        /// <summary>
        /// Leaving the editor commits its text. UpdateSource pushes it to the binding source at
        /// once, whatever the binding's update trigger; be is null when Value is not bound.
        /// </summary>
        private void IntelliSenseEditorOnLostFocus(object sender, RoutedEventArgs routedEventArgs)
        {
            var textEditor = sender as TextEditor;
            if (textEditor == null)
            {
                return;
            }

            Value = textEditor.Text;
            var be = this.GetBindingExpression(ValueProperty);
            be?.UpdateSource();

            Keyboard.ClearFocus();
        }

        /// <summary>
        /// The groups are added in a fixed order, each sorted by id or name: directories as [Id]
        /// with the full target path, properties as [Id] with their value, environment variables as
        /// [%Name], then every file twice, as [#Id] and as [!Id], both with the target path. The
        /// list is built once, so later changes to the package's maps do not show in it.
        /// </summary>
        private void IntelliSenseEditorGotFocus(object sender, RoutedEventArgs routedEventArgs)
        {
            if (completionData != null)
            {
                return;
            }

            // Requires the main window view model's current view to have a loaded package by the
            // time the editor gets focus.
            var msi = GeneralConfig.MainWindowViewModel.CurrentView.Msi;

            completionData = msi.LookupMaps.DirectoryMap.Values.OrderBy(x => x.MapItemId).Select(x => new FormattedCompletionData("[" + x.MapItemId + "]", x.FullTargetPath)).ToList();
            completionData.AddRange(msi.LookupMaps.PropertyMap.Values.OrderBy(x => x.MapItemId).Select(x => new FormattedCompletionData("[" + x.MapItemId + "]", x.Value)));
            completionData.AddRange(GeneralContext.LookupHelper.GetEnvironmentVariables().OrderBy(x => x.Text).Select(x => new FormattedCompletionData("[%" + x.Text + "]", x.InfoField)));

            var fileMapItems = msi.LookupMaps.FileMap.Values.OrderBy(x => x.MapItemId).ToArray();

            completionData.AddRange(fileMapItems.Select(x => new FormattedCompletionData("[#" + x.MapItemId + "]", x.FileTargetPath)));
            completionData.AddRange(fileMapItems.Select(x => new FormattedCompletionData("[!" + x.MapItemId + "]", x.FileTargetPath)));
        }

        /// <summary>
        /// When TextEntered fires, the '[' is already in the document and the window starts at the
        /// caret after it. Completion therefore replaces only the text after the bracket.
        /// </summary>
        private void TextEditorTextAreaTextEntered(object sender, TextCompositionEventArgs e)
        {
            if (e.Text == "[")
            {
                completionWindow = new CustomCompletionWindow(IntelliSenseEditor.TextArea);
                var dataSource = completionWindow.CompletionList.CompletionData;

                foreach (var data in completionData)
                {
                    dataSource.Add(data);
                }

                completionWindow.Show();
                // Clearing the field on close is what stops TextEntering from forwarding keys to a
                // window that is gone.
                completionWindow.Closed += (a, b) => completionWindow = null;
            }
        }

        private void textEditor_TextArea_TextEntering(object sender, TextCompositionEventArgs e)
        {
            if (e.Text.Length > 0 && completionWindow != null)
            {
                // '#', '!' and '%' are let through as filter characters because they begin the
                // file and environment-variable entries, for example "[#" or "[%".
                if (!char.IsLetterOrDigit(e.Text[0])
                    && e.Text[0] != '#'
                    && e.Text[0] != '!'
                    && e.Text[0] != '%')
                {
                    // Whenever a non-letter is typed while the completion window is open,
                    // insert the currently selected element.
                    completionWindow.CompletionList.RequestInsertion(e);
                }
            }

            // Do not set e.Handled=true.
            // We still want to insert the character that was typed.
        }

        /// <summary>
        /// Non-null only while a completion window is open: it is set when '[' is typed and cleared
        /// by the window's Closed handler.
        /// </summary>
        private ICSharpCode.AvalonEdit.CodeCompletion.CompletionWindow completionWindow;

        public object Value
        {
            get
            {
                return GetValue(ValueProperty);
            }

            set
            {
                SetValue(ValueProperty, value);
            }
        }

        private static void PropertyChangeCallBack(DependencyObject sender, DependencyPropertyChangedEventArgs arg)
        {
            var editor = sender as IntelliSenseDataEditorAddRow;
            editor?.UpdateText();
        }

        /// <summary>
        /// Runs on every Value change, including writes from the key and focus handlers, where the
        /// text already matches.
        /// </summary>
        public void UpdateText()
        {
            IntelliSenseEditor.Text = Value == null ? string.Empty : Value.ToString();
        }

        /// <summary>
        /// The content field keeps the full bracketed string shown in the list, while Text has its
        /// leading '[' characters trimmed and is both what the list filters on and what is
        /// inserted. Example: "[#File1]" becomes Text "#File1]", so completing after a typed '['
        /// yields "[#File1]".
        /// </summary>
        public class FormattedCompletionData : ICompletionData
        {
            public FormattedCompletionData(string text, string hint)
            {
                content = text;
                this.hint = hint;

                this.Text = content.TrimStart('[');
            }
            public System.Windows.Media.ImageSource Image
            {
                get { return null; }
            }

            public string Text { get; private set; }

            public object Content
            {
                // A new IntelliSenseItem is created on every read of Content.
                get { return new IntelliSenseItem(this.content, this.hint); }
            }

            public object Description
            {
                get { return hint; }
            }

            public void Complete(TextArea textArea, ISegment completionSegment,
                EventArgs insertionRequestEventArgs)
            {
                textArea.Document.Replace(completionSegment, this.Text);
            }

            public double Priority
            {
                // Every entry has the same priority, so none is preferred when matches are ranked.
                get { return 0; }
            }

            private readonly string content;
            private readonly string hint;
        }
        private class CustomCompletionWindow : CompletionWindow
        {
            public CustomCompletionWindow(TextArea textArea)
                : base(textArea)
            {
                // MinWidth equals MaxWidth, so the window stays 500 wide whatever SizeToContent
                // would choose.
                MinWidth = 500;
                MaxWidth = 500;
                SizeToContent = SizeToContent.Width;
                AllowsTransparency = true;
                ResizeMode = ResizeMode.NoResize;
            }
        }
    }
}
