namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Media;
    using ICSharpCode.AvalonEdit;
    using ICSharpCode.AvalonEdit.CodeCompletion;
    using ICSharpCode.AvalonEdit.Document;
    using ICSharpCode.AvalonEdit.Editing;
    using ICSharpCode.AvalonEdit.Highlighting;
    using ICSharpCode.AvalonEdit.Highlighting.Xshd;
    using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps.Interfaces;
    using Tordadex.MsiEditor.Wpf.Configuration;
    using Tordadex.MsiEditor.Wpf.Models;

    /// <summary>
    /// Interaction logic for IntelliSenseDataEditor
    /// </summary>
    public partial class IntelliSenseDataEditor
    {
        /// <summary>
        /// <see cref="DependencyProperty"/> for the <see cref="Value"/>
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                "Value",
                typeof(object),
                typeof(IntelliSenseDataEditor),
                new PropertyMetadata(PropertyChangeCallBack));

        /// <summary>
        /// Holds list of completion data
        /// </summary>
        private List<FormattedCompletionData> completionData;

        /// <summary>
        /// Holds completion window currently shown
        /// </summary>
        private CompletionWindow completionWindow;

        /// <summary>
        /// Initializes a new instance of the <see cref="IntelliSenseDataEditor"/> class.
        /// </summary>
        public IntelliSenseDataEditor()
        {
            // Value on this class hides GridCellControl.Value; changing it rewrites the editor
            // text.
            this.InitializeComponent();
            // Event wiring and highlighting wait for Loaded, when the editor template is in place.
            Loaded += IntelliSenseDataEditorLoaded;
        }

        /// <summary>
        /// The get or set value <see cref="DependencyProperty"/>
        /// </summary>
        public object Value
        {
            get { return GetValue(ValueProperty); }

            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// Change text handler
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="arg">The event arguments</param>
        private static void PropertyChangeCallBack(DependencyObject sender, DependencyPropertyChangedEventArgs arg)
        {
            var editor = sender as IntelliSenseDataEditor;
            if (editor != null)
            {
                // Every change to Value, including the commit on lost focus, replaces the editor
                // text.
                editor.UpdateText();
            }
        }

        /// <summary>
        /// Update text
        /// </summary>
        public void UpdateText()
        {
            IntelliSenseEditor.Text = Value == null ? string.Empty : Value.ToString();
        }

        /// <summary>
        /// Subscribes editor events and loads highlighting on editor load
        /// </summary>
        private void IntelliSenseDataEditorLoaded(object sender, RoutedEventArgs e)
        {
            // TextEntering runs before a character is inserted and TextEntered after it;
            // completion is committed in the first and opened in the second.
            this.IntelliSenseEditor.TextArea.TextEntering -= this.textEditor_TextArea_TextEntering;
            this.IntelliSenseEditor.TextArea.TextEntering += this.textEditor_TextArea_TextEntering;
            this.IntelliSenseEditor.TextArea.TextEntered -= this.TextEditorTextAreaTextEntered;
            this.IntelliSenseEditor.TextArea.TextEntered += this.TextEditorTextAreaTextEntered;
            this.IntelliSenseEditor.LostFocus -= this.IntelliSenseEditorOnLostFocus;
            this.IntelliSenseEditor.LostFocus += this.IntelliSenseEditorOnLostFocus;
            this.IntelliSenseEditor.TextArea.PreviewKeyDown -= this.TextAreaOnPreviewKeyDown;
            this.IntelliSenseEditor.TextArea.PreviewKeyDown += this.TextAreaOnPreviewKeyDown;
            this.IntelliSenseEditor.GotFocus -= this.IntelliSenseEditorGotFocus;
            this.IntelliSenseEditor.GotFocus += this.IntelliSenseEditorGotFocus;

            // The highlighting definition is read from the configured path on each load, and the
            // reader is disposed once it is loaded.
            using (var reader = new System.Xml.XmlTextReader(GeneralConfig.FormatttedHighlightningPath))
            {
                this.IntelliSenseEditor.SyntaxHighlighting = HighlightingLoader.Load(reader, HighlightingManager.Instance);
            }

            // A null Value shows as empty text.
            IntelliSenseEditor.Text = Value != null ? Value.ToString() : string.Empty;
        }

        private void TextAreaOnPreviewKeyDown(object sender, KeyEventArgs keyEventArgs)
        {
            var textArea = sender as TextArea;
            // Escape reloads the committed text and clears focus; the lost-focus commit then
            // writes back that same text. Handled keeps the key from the grid.
            if (sender is TextArea && keyEventArgs.Key == Key.Escape)
            {
                this.IntelliSenseEditor.Text = Value != null ? Value.ToString() : string.Empty;
                Keyboard.ClearFocus();
                keyEventArgs.Handled = true;
            }

            if (textArea != null)
            {
                // Return commits the typed text, then clears focus, which runs
                // IntelliSenseEditorOnLostFocus and pushes to the binding source.
                if ((keyEventArgs.Key == Key.Return) || (keyEventArgs.Key == Key.Return))
                {
                    // Assigning only on a difference avoids rewriting the editor text through
                    // PropertyChangeCallBack.
                    if (Value?.ToString() != IntelliSenseEditor.Text)
                    {
                        Value = IntelliSenseEditor.Text;
                    }

                    Keyboard.ClearFocus();
                    keyEventArgs.Handled = true;
                }
            }
        }

        /// <summary>
        /// IntelliSenseEditor lost focus handler
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="routedEventArgs">Event args</param>
        private void IntelliSenseEditorOnLostFocus(object sender, RoutedEventArgs routedEventArgs)
        {
            var textEditor = sender as TextEditor;
            if (textEditor == null)
            {
                return;
            }

            // Any loss of focus commits the editor text and pushes it to the source, whatever the
            // binding's trigger.
            this.Value = textEditor.Text;
            BindingExpression be = this.GetBindingExpression(ValueProperty);
            if (be != null)
            {
                be.UpdateSource();
            }

            Keyboard.ClearFocus();
        }

        /// <summary>
        /// Got focus handler
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="routedEventArgs">Event args</param>
        private void IntelliSenseEditorGotFocus(object sender, RoutedEventArgs routedEventArgs)
        {
            // The list is built once, on first focus, from the MSI open then; later changes to the
            // lookup maps are not seen.
            if(completionData != null)
            {
                return;
            }

            var msi = GeneralConfig.MainWindowViewModel.CurrentView.Msi;

            // Order is directories, properties, environment variables, then files with '#' and
            // with '!', each sorted by id. A directory id Foo shows as "[Foo]" with its target
            // path as hint.
            this.completionData = 
                msi.LookupMaps.DirectoryMap.Values.OrderBy(x=>x.MapItemId)
                .Select(x => new FormattedCompletionData($"[{x.MapItemId}]", x.FullTargetPath))
                .ToList();

            this.completionData.AddRange(msi.LookupMaps.PropertyMap.Values.OrderBy(x=>x.MapItemId)
                .Select(x => new FormattedCompletionData($"[{x.MapItemId}]", x.Value)));

            // Environment entries get a '%' after the bracket, for example "[%Foo]".
            this.completionData.AddRange(GeneralContext.LookupHelper.GetEnvironmentVariables().OrderBy(x => x.Text).Select(
                x => new FormattedCompletionData($"[%{x.Text}]", x.InfoField)));

            // Materialised once because the file map is enumerated twice.
            IFileMapItem[] fileMapItems = msi.LookupMaps.FileMap.Values.OrderBy(x => x.MapItemId).ToArray();
            
            this.completionData.AddRange(
                fileMapItems.Select(
                    x => new FormattedCompletionData($"[#{x.MapItemId}]", x.FileTargetPath)));

            // Each file appears again with '!'; both forms show the file target path as hint.
            this.completionData.AddRange(
                fileMapItems.Select(
                    x => new FormattedCompletionData($"[!{x.MapItemId}]", x.FileTargetPath)));
        }

        private void TextEditorTextAreaTextEntered(object sender, TextCompositionEventArgs e)
        {
            // A new window is created for each '[' typed; its list is filled from completionData.
            if (e.Text == "[")
            {
                this.completionWindow = new CustomCompletionWindow(this.IntelliSenseEditor.TextArea);
                IList<ICompletionData> data = this.completionWindow.CompletionList.CompletionData;
                foreach (var item in this.completionData)
                {
                    data.Add(item);
                }

                this.completionWindow.Show();
                // Clearing the field on close stops TextEntering from asking a closed window for
                // insertion.
                this.completionWindow.Closed += delegate
                {
                    this.completionWindow = null;
                };
            }
        }

        private void textEditor_TextArea_TextEntering(object sender, TextCompositionEventArgs e)
        {
            if (e.Text.Length > 0 && this.completionWindow != null)
            {
                // '#', '!' and '%' begin completion items, so like letters and digits they keep
                // filtering instead of inserting the selection.
                if (!char.IsLetterOrDigit(e.Text[0]) && e.Text[0] != '#' && e.Text[0] != '!' && e.Text[0] != '%')
                {
                    // Whenever a non-letter is typed while the completion window is open,
                    // insert the currently selected element.
                    this.completionWindow.CompletionList.RequestInsertion(e);
                }
            }
        }

        /// <summary>
        /// Class to hold custom item for <see cref="CompletionWindow"/>
        /// </summary>
        public class FormattedCompletionData : ICompletionData
        {
            /// <summary>
            /// Content of item to show
            /// </summary>
            private readonly string content;

            /// <summary>
            /// Hint of item (value) to show
            /// </summary>
            private readonly string hint;

            /// <summary>
            /// Initializes a new instance of the <see cref="FormattedCompletionData"/> class.
            /// </summary>
            /// <param name="text">Content of item to show</param>
            /// <param name="hint">Hint of item (value) to show</param>
            public FormattedCompletionData(string text, string hint)
            {
                this.content = text;
                this.hint = hint;
                // The typed '[' stays in the document before the replaced segment, so the inserted
                // text drops it: "[Foo]" inserts "Foo]".
                Text = this.content.TrimStart('[');
            }

            /// <summary>
            /// No image object (can´t be null if image is not necessary)
            /// </summary>
            public ImageSource Image
            {
                get { return null; }
            }

            /// <summary>
            /// Text to be inserted into document
            /// </summary>
            public string Text { get; private set; }

            /// <summary>
            /// Content of item to show
            /// </summary>
            public object Content
            {
                // A new IntelliSenseItem is built on each read, showing the full bracketed text
                // and the hint.
                get { return new IntelliSenseItem(this.content, this.hint); }
            }

            /// <summary>
            /// Hint of item (value) to show
            /// </summary>
            public object Description
            {
                get { return this.hint; }
            }

            /// <summary>
            /// Inserts text into document.
            /// </summary>
            /// <param name="textArea">Text area of the editor</param>
            /// <param name="completionSegment">Segment to be replaced</param>
            /// <param name="insertionRequestEventArgs">Insertion request arguments</param>
            public void Complete(TextArea textArea, ISegment completionSegment, System.EventArgs insertionRequestEventArgs)
            {
                textArea.Document.Replace(completionSegment, this.Text);
            }

            /// <summary>
            /// Priority
            /// </summary>
            public double Priority
            {
                // All items have equal priority.
                get { return 0; }
            }
        }

        private class CustomCompletionWindow : CompletionWindow
        {
            public CustomCompletionWindow(TextArea textArea) : base(textArea)
            {
                // Equal MinWidth and MaxWidth fix the window width at 500.
                this.MinWidth = 500;
                this.MaxWidth = 500;
                this.SizeToContent = SizeToContent.Width;
                this.AllowsTransparency = true;
                this.ResizeMode = ResizeMode.NoResize;
            }
        }
    }
}
