/*
 * A grid-cell editor built on an AvalonEdit text editor that pops up a list of bracketed MSI
 * references when "[" is typed, and writes the edited text back to the bound Value. Changes to
 * Value flow into the editor text through the property callback, and the Loaded handler wires the
 * editor events and loads a syntax highlighting definition from a configured file. The completion
 * items are built on first focus from the current MSI's directory, property and file maps plus
 * environment variables. Enter or losing focus commits the text to Value, Escape restores it from
 * Value, and both hand control back to the grid with a synthetic key press.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using Tordadex.MsiEditor.MsiDataModel;
using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps.Interfaces;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Models;
using VALVINEX.Common.Logging;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    public partial class FbIntelliSenseDataEditor : GridCellControl
    {
        /// <summary>
        /// The change callback means every change to Value, including one from a binding, rewrites
        /// the editor text through UpdateText.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(FbIntelliSenseDataEditor), new PropertyMetadata(PropertyChangeCallBack));
        /// <summary>
        /// Stays null until the editor first gets focus, then is kept for the life of the control.
        /// </summary>
        private List<FormattedCompletionData> completionData;
        /// <summary>
        /// Non-null only while a completion popup is open; TextEntering checks it to decide whether
        /// a keystroke should insert the selected item.
        /// </summary>
        private CompletionWindow completionWindow;

        public FbIntelliSenseDataEditor()
        {
            InitializeComponent();
            
            Loaded += IntelliSenseDataEditorLoaded;
        }

        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public void UpdateText()
        {
            IntelliSenseEditor.Text = Value == null ? string.Empty : Value.ToString();
        }

        private static void PropertyChangeCallBack(DependencyObject sender, DependencyPropertyChangedEventArgs arg)
        {
            var self = sender as FbIntelliSenseDataEditor;
            if (self != null)
                self.UpdateText();
        }

        private void IntelliSenseDataEditorLoaded(object sender, RoutedEventArgs e)
        {
            // Each handler is removed before it is added, so Loaded firing again when the control
            // re-enters the visual tree does not attach duplicates.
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
            // The highlighting file is read again on every Loaded; with XmlResolver set to null,
            // external resources referenced by the XML are not resolved.
            using (var reader = new System.Xml.XmlTextReader(GeneralConfig.FormatttedHighlightningPath))
            {
                reader.XmlResolver = null;
                IntelliSenseEditor.SyntaxHighlighting = HighlightingLoader.Load(reader, HighlightingManager.Instance);
            }

            IntelliSenseEditor.Text = Value != null ? Value.ToString() : string.Empty;
        }

        private void IntelliSenseEditorGotFocus(object sender, RoutedEventArgs routedEventArgs)
        {
            // Returns early once the list exists, so later focus events reuse items taken from the
            // maps as they were at first focus.
            if (completionData != null)
                return;

            Msi msi = GeneralConfig.MainWindowViewModel.CurrentView.Msi;

            // Directory ids become entries such as "[INSTALLDIR]", sorted by id, with the full
            // target path as the hint.
            completionData = msi.LookupMaps.DirectoryMap.Values.OrderBy(x => x.MapItemId).Select(x => new FormattedCompletionData(String.Format("[{0}]", x.MapItemId), x.FullTargetPath)).ToList();

            // properties
            completionData.AddRange(msi.LookupMaps.PropertyMap.Values.OrderBy(x => x.MapItemId).Select(x => new FormattedCompletionData(String.Format("[{0}]", x.MapItemId), x.Value)));

            // Environment variables use the "[%Name]" form, sorted by their text, with InfoField
            // as the hint.
            completionData.AddRange(GeneralContext.LookupHelper.GetEnvironmentVariables().OrderBy(x=>x.Text).Select(x => new FormattedCompletionData(String.Format("[%{0}]", x.Text), x.InfoField)));

            // full source file path
            var fileMapItems = msi.LookupMaps.FileMap.Values.OrderBy(x => x.MapItemId).ToArray();
            // Every file id produces two entries, "[#Id]" and "[!Id]", and both take the file's
            // target path as the hint.
            completionData.AddRange(fileMapItems.Select(x => new FormattedCompletionData(String.Format("[#{0}]", x.MapItemId), x.FileTargetPath)));
            //full source directory file path 
            completionData.AddRange(fileMapItems.Select(x => new FormattedCompletionData(String.Format("[!{0}]", x.MapItemId), x.FileTargetPath)));
        }

        private void IntelliSenseEditorOnLostFocus(object sender, RoutedEventArgs routedEventArgs)
        {
            var editor = sender as ICSharpCode.AvalonEdit.TextEditor;
            if (editor == null)
                return;
            // Commits the text and pushes it to the binding source at once, whatever the binding's
            // update trigger, then drops keyboard focus.
            Value = editor.Text;
            var expression = GetBindingExpression(ValueProperty);
            if (expression != null)
            {
                expression.UpdateSource();
            }
            Keyboard.ClearFocus();
        }

        private void RaiseKeyDownEvent(UIElement textEditor)
        {
            try
            {
                // When the editor is not attached to a presentation source, no event is raised and
                // the grid does not get control back.
                PresentationSource textEditorSource = PresentationSource.FromVisual(textEditor);
                if (textEditorSource != null)
                {
                    //we need to raise an event telling the editor to return control to the grid
                    //this behaviour works well for both Enter and Escape keys
                    //actual key will not be checked in the grid control
                    var args = new KeyEventArgs(Keyboard.PrimaryDevice, textEditorSource, 0, Key.Escape)
                                {
                                    RoutedEvent = Keyboard.KeyDownEvent
                                };
                    // Raised on the text area itself so that it bubbles up to the containing grid.
                    textEditor.RaiseEvent(args);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so an Enter or Escape in the editor still
                // finishes normally.
                Logger.Log(LogLevel.Error, string.Format("Could not return focus to the grid cell. {0}", ex.Message));
            }
        }

        private void TextAreaOnPreviewKeyDown(object sender, KeyEventArgs keyEventArgs)
        {
            var textArea = sender as TextArea;
            if (textArea == null)
                return;

            if (keyEventArgs.KeyboardDevice.IsKeyDown(Key.Return))
            {
                // Shift+Enter or Alt+Enter inserts a carriage return at the caret and is marked
                // handled, so it never reaches the commit branch below.
                if (keyEventArgs.KeyboardDevice.Modifiers == ModifierKeys.Shift || keyEventArgs.KeyboardDevice.Modifiers == ModifierKeys.Alt)
                {
                    IntelliSenseEditor.Document.Insert(IntelliSenseEditor.TextArea.Caret.Offset, "\r");
                    keyEventArgs.Handled = true;
                    return;
                }
            }

            // Escape throws away the edit by reloading the text from Value before giving control
            // back.
            if (keyEventArgs.Key == Key.Escape)
            {
                IntelliSenseEditor.Text = Value != null ? Value.ToString() : string.Empty;
                Keyboard.ClearFocus();
                keyEventArgs.Handled = true;
                RaiseKeyDownEvent(textArea);
                return;
            }
            if (keyEventArgs.Key == Key.Return || keyEventArgs.Key == Key.Return)
            {
                // The null-conditional compare makes a null Value differ from any text, so with
                // Value null and empty text, Value becomes "".
                if (Value?.ToString() != IntelliSenseEditor.Text)
                {
                    Value = IntelliSenseEditor.Text;
                }
                Keyboard.ClearFocus();
                keyEventArgs.Handled = true;
                RaiseKeyDownEvent(textArea);
            }
        }

        private void TextEditorTextAreaTextEntered(object sender, TextCompositionEventArgs e)
        {
            // Each "[" opens a new popup filled with every precomputed item; typed characters
            // after it then filter the list.
            if (e.Text == "[")
            {
                // Open code completion after the user has pressed an opening bracket:
                completionWindow = new CustomCompletionWindow(IntelliSenseEditor.TextArea);
                IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;

                foreach (FormattedCompletionData item in completionData)
                {
                    data.Add(item);
                }
                completionWindow.Show();
                // Clearing the field on close makes TextEntering stop forwarding keystrokes to a
                // popup that is gone.
                completionWindow.Closed += (a, d) => { completionWindow = null; };
            }
        }

        private void textEditor_TextArea_TextEntering(object sender, TextCompositionEventArgs e)
        {
            if (e.Text.Length > 0 && completionWindow != null)
            {
                // The reference prefixes '#', '!' and '%' are let through with letters and digits
                // so they keep filtering, while a character such as ']' or a space first inserts
                // the selected item.
                if (!(char.IsLetterOrDigit(e.Text[0]) || e.Text[0] == '#' || e.Text[0] == '!' || e.Text[0] == '%'))
                {
                    // Whenever a non-letter is typed while the completion window is open,
                    // insert the currently selected element.
                    completionWindow.CompletionList.RequestInsertion(e);
                }
            }
        }

        #region Nested type: CustomCompletionWindow

        private class CustomCompletionWindow : CompletionWindow
        {
            public CustomCompletionWindow(TextArea textArea)
                : base(textArea)
            {
                // Equal minimum and maximum fix the popup at 500 pixels wide regardless of
                // content.
                MinWidth = 500;
                MaxWidth = 500;
                SizeToContent = SizeToContent.Width;
                AllowsTransparency = true;
                ResizeMode = ResizeMode.NoResize;
            }
        }

        #endregion

        #region Nested type: FormattedCompletionData

        /// <summary>
        /// One completion entry: the full bracketed text is shown in the list through
        /// IntelliSenseItem, and the hint is shown as its description.
        /// </summary>
        public class FormattedCompletionData : ICompletionData
        {
            private readonly string content;
            private readonly string hint;

            public FormattedCompletionData(string text, string hint)
            {
                content = text;
                this.hint = hint;
                // Only the leading brackets are removed, since the user has already typed one; for
                // "[#File1]" the inserted text is "#File1]", which also closes the bracket.
                Text = content.TrimStart(new[] { '[' });
            }

            #region ICompletionData Members

            public object Content
            {
                get { return new IntelliSenseItem(content, hint); }
            }

            public object Description
            {
                get { return hint; }
            }

            public System.Windows.Media.ImageSource Image
            {
                get { return null; }
            }

            public double Priority
            {
                // Every entry has priority 0, so the list gives no entry precedence.
                get { return 0; }
            }

            public string Text { get; private set; }

            public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
            {
                // The segment starts where the popup opened, just after the typed "[", so any
                // filter characters typed since are replaced by Text.
                textArea.Document.Replace(completionSegment, Text);
            }

            #endregion
        }

        #endregion
    }
}
