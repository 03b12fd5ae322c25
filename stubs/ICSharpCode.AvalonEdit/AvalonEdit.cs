// Stand-in for ICSharpCode.AvalonEdit (the WPF text editor; not served): only the members the MSI editor calls.
// The editor is a WPF TextBox (TextArea) inside a TextEditor; the completion window is a WPF window with a ListBox;
// a syntax highlighting definition is read from the .xshd and kept (the TextBox shows plain text).
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit
{
    using System.Windows.Controls;
    using ICSharpCode.AvalonEdit.Document;
    using ICSharpCode.AvalonEdit.Editing;
    using ICSharpCode.AvalonEdit.Highlighting;

    /// <summary>Text editor control: a <see cref="TextArea"/> with its text, document and highlighting.</summary>
    public class TextEditor : ContentControl
    {
        public TextEditor()
        {
            TextArea = new TextArea();
            Content = TextArea;
        }

        public TextArea TextArea { get; }

        public TextDocument Document => TextArea.Document;

        public string Text
        {
            get { return TextArea.Text; }
            set { TextArea.Text = value ?? string.Empty; }
        }

        public IHighlightingDefinition SyntaxHighlighting { get; set; }
    }
}

namespace ICSharpCode.AvalonEdit.Document
{
    /// <summary>A range of text.</summary>
    public interface ISegment
    {
        int Offset { get; }

        int Length { get; }

        int EndOffset { get; }
    }

    /// <summary>A plain segment.</summary>
    public class TextSegment : ISegment
    {
        public int StartOffset { get; set; }

        public int Offset => StartOffset;

        public int Length { get; set; }

        public int EndOffset => StartOffset + Length;
    }

    /// <summary>The text of a <see cref="Editing.TextArea"/>.</summary>
    public class TextDocument
    {
        private readonly System.Windows.Controls.TextBox owner;

        public TextDocument(System.Windows.Controls.TextBox owner)
        {
            this.owner = owner;
        }

        public string Text => owner.Text;

        public void Insert(int offset, string text)
        {
            owner.Text = owner.Text.Insert(offset, text);
            owner.CaretIndex = offset + text.Length;
        }

        public void Replace(ISegment segment, string text)
        {
            owner.Text = owner.Text.Remove(segment.Offset, segment.Length).Insert(segment.Offset, text);
            owner.CaretIndex = segment.Offset + text.Length;
        }
    }
}

namespace ICSharpCode.AvalonEdit.Editing
{
    using System.Windows.Controls;
    using System.Windows.Input;
    using ICSharpCode.AvalonEdit.Document;

    /// <summary>The caret of a text area.</summary>
    public class Caret
    {
        private readonly TextBox owner;

        public Caret(TextBox owner)
        {
            this.owner = owner;
        }

        public int Offset
        {
            get { return owner.CaretIndex; }
            set { owner.CaretIndex = value; }
        }
    }

    /// <summary>The editing surface: a multi-line text box raising TextEntering before and TextEntered after typed text.</summary>
    public class TextArea : TextBox
    {
        /// <summary>
        /// AvalonEdit's TextArea is a Control that draws its own text; this one is a WPF TextBox,
        /// so the document and caret here only read and write its Text and CaretIndex.
        /// </summary>
        public TextArea()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            Document = new TextDocument(this);
            Caret = new Caret(this);
        }

        public event TextCompositionEventHandler TextEntering;

        public event TextCompositionEventHandler TextEntered;

        public TextDocument Document { get; }

        public Caret Caret { get; }

        /// <summary>
        /// Here TextEntering comes from the preview stage, before the TextBox takes the text;
        /// AvalonEdit raises it inside its own text input handling, just before inserting.
        /// </summary>
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            TextEntering?.Invoke(this, e);
            base.OnPreviewTextInput(e);
        }

        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            TextEntered?.Invoke(this, e);
        }
    }
}

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using ICSharpCode.AvalonEdit.Document;
    using ICSharpCode.AvalonEdit.Editing;

    /// <summary>An item of the completion list.</summary>
    public interface ICompletionData
    {
        ImageSource Image { get; }

        string Text { get; }

        object Content { get; }

        object Description { get; }

        double Priority { get; }

        void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
    }

    /// <summary>The list of a completion window.</summary>
    public class CompletionList : ListBox
    {
        private readonly ObservableCollection<ICompletionData> completionData = new ObservableCollection<ICompletionData>();

        public CompletionList()
        {
            ItemsSource = completionData;
            DisplayMemberPath = nameof(ICompletionData.Content);
        }

        public IList<ICompletionData> CompletionData => completionData;

        /// <summary>Raised when the selected item should be inserted.</summary>
        public event EventHandler InsertionRequested;

        public void RequestInsertion(EventArgs e)
        {
            InsertionRequested?.Invoke(this, e);
        }

        /// <summary>Selects the first item whose text starts with what was typed since the window opened.</summary>
        internal void SelectItem(string typed)
        {
            // AvalonEdit's list filters and ranks items by default; here all stay listed and the
            // first whose Text starts with the typed text, ignoring case, is selected, so an empty
            // typed text selects the first item and no match clears the selection.
            SelectedItem = completionData.FirstOrDefault(d => d.Text.StartsWith(typed, StringComparison.OrdinalIgnoreCase));
            if (SelectedItem != null)
            {
                ScrollIntoView(SelectedItem);
            }
        }
    }

    /// <summary>A window below the caret listing completions; inserting replaces the text typed since it opened.</summary>
    public class CompletionWindow : Window
    {
        private readonly TextArea textArea;
        private readonly int startOffset;

        public CompletionWindow(TextArea textArea)
        {
            this.textArea = textArea;
            startOffset = textArea.Caret.Offset;
            WindowStyle = WindowStyle.None;
            ShowInTaskbar = false;
            ShowActivated = false;
            SizeToContent = SizeToContent.Height;
            MaxHeight = 300;
            Owner = GetWindow(textArea);
            CompletionList = new CompletionList();
            Content = CompletionList;
            CompletionList.InsertionRequested += (s, e) => Insert(e);
            CompletionList.MouseDoubleClick += (s, e) => Insert(e);
            textArea.TextChanged += OnTextChanged;
            textArea.PreviewKeyDown += OnTextAreaKeyDown;
            textArea.LostKeyboardFocus += (s, e) => Close();
            Closed += (s, e) =>
            {
                textArea.TextChanged -= OnTextChanged;
                textArea.PreviewKeyDown -= OnTextAreaKeyDown;
            };
            var rect = textArea.GetRectFromCharacterIndex(startOffset);
            var point = textArea.PointToScreen(new Point(rect.Left, rect.Bottom));
            Left = point.X;
            Top = point.Y;
        }

        public CompletionList CompletionList { get; }

        private string Typed
        {
            get
            {
                int end = textArea.Caret.Offset;
                return end >= startOffset && end <= textArea.Text.Length ? textArea.Text.Substring(startOffset, end - startOffset) : null;
            }
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            var typed = Typed;
            if (typed == null)
            {
                Close();
                return;
            }

            CompletionList.SelectItem(typed);
        }

        /// <summary>
        /// AvalonEdit's list also moves on PageUp, PageDown, Home and End; here those keys reach
        /// the text box. Up and Down clamp to the list: with nothing selected (index -1), both
        /// select item 0.
        /// </summary>
        private void OnTextAreaKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    e.Handled = true;
                    Close();
                    break;
                case Key.Return:
                case Key.Tab:
                    e.Handled = true;
                    Insert(e);
                    break;
                case Key.Down:
                case Key.Up:
                    e.Handled = true;
                    int index = CompletionList.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
                    CompletionList.SelectedIndex = Math.Max(0, Math.Min(CompletionList.Items.Count - 1, index));
                    break;
            }
        }

        private void Insert(EventArgs e)
        {
            var item = CompletionList.SelectedItem as ICompletionData;
            var typed = Typed;
            if (item != null && typed != null)
            {
                item.Complete(textArea, new TextSegment { StartOffset = startOffset, Length = typed.Length }, e);
            }

            Close();
        }
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting
{
    using System.Collections.Generic;

    /// <summary>A highlighting definition: its name and the rules of its .xshd.</summary>
    public interface IHighlightingDefinition
    {
        string Name { get; }
    }

    /// <summary>Holds the definitions by name.</summary>
    public interface IHighlightingDefinitionReferenceResolver
    {
        IHighlightingDefinition GetDefinition(string name);
    }

    public class HighlightingManager : IHighlightingDefinitionReferenceResolver
    {
        private readonly Dictionary<string, IHighlightingDefinition> definitions = new Dictionary<string, IHighlightingDefinition>();

        /// <summary>
        /// AvalonEdit's Instance comes with built-in definitions; this one starts empty and holds
        /// only what HighlightingLoader.Load registered.
        /// </summary>
        public static HighlightingManager Instance { get; } = new HighlightingManager();

        public IHighlightingDefinition GetDefinition(string name)
        {
            IHighlightingDefinition definition;
            return name != null && definitions.TryGetValue(name, out definition) ? definition : null;
        }

        internal void Register(IHighlightingDefinition definition)
        {
            if (definition.Name != null)
            {
                definitions[definition.Name] = definition;
            }
        }
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>A definition read from an .xshd file: its name, colors (name to foreground) and span/rule patterns.</summary>
    public class XshdHighlightingDefinition : IHighlightingDefinition
    {
        public string Name { get; set; }

        public Dictionary<string, string> Colors { get; } = new Dictionary<string, string>();

        public List<string> Patterns { get; } = new List<string>();
    }

    public static class HighlightingLoader
    {
        /// <summary>
        /// AvalonEdit's loader validates against the .xshd schema and uses the resolver only to
        /// look up referenced definitions; this one checks nothing and registers the definition by
        /// name when the resolver is a HighlightingManager.
        /// </summary>
        public static IHighlightingDefinition Load(XmlReader reader, IHighlightingDefinitionReferenceResolver resolver)
        {
            var root = XDocument.Load(reader).Root;
            var definition = new XshdHighlightingDefinition { Name = (string)root.Attribute("name") };
            foreach (var color in root.Descendants().Where(e => e.Name.LocalName == "Color"))
            {
                definition.Colors[(string)color.Attribute("name") ?? string.Empty] = (string)color.Attribute("foreground");
            }

            foreach (var pattern in root.Descendants().Where(e => e.Name.LocalName == "Rule" || e.Name.LocalName == "Begin" || e.Name.LocalName == "End"))
            {
                definition.Patterns.Add(pattern.Value);
            }

            (resolver as HighlightingManager)?.Register(definition);
            return definition;
        }
    }
}
