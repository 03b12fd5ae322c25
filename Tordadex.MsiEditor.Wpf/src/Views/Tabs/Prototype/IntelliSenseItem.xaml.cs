namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for IntelliSenseItem
    /// </summary>
    public partial class IntelliSenseItem
    {

        /// <summary>
        /// <see cref="DependencyProperty"/> for the Text
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(IntelliSenseItem));

        /// <summary>
        /// <see cref="DependencyProperty"/> for Hint
        /// </summary>
        public static readonly DependencyProperty HintProperty =
            DependencyProperty.Register("Hint", typeof(string), typeof(IntelliSenseItem));

        /// <summary>
        /// Initializes a new instance of the <see cref="IntelliSenseItem"/> class.
        /// </summary>
        public IntelliSenseItem()
        {
            // InitializeComponent sets up the bindings of both TextBlocks to Text and Hint on this
            // control.
            this.InitializeComponent();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IntelliSenseItem"/> class.
        /// </summary>
        /// <param name="text">The content text</param>
        /// <param name="hint">The hint text</param>
        public IntelliSenseItem(string text, string hint) : this()
        {
            // The values are set after InitializeComponent, so the bindings to this UserControl
            // pick them up and show the bracketed text in bold before the hint.
            this.Text = text;
            this.Hint = hint;
        }

        /// <summary>
        /// Gets or sets the text
        /// </summary>
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Gets or sets the hint
        /// </summary>
        public string Hint
        {
            get { return (string)GetValue(HintProperty); }
            set { SetValue(HintProperty, value); }
        }
    }
}
