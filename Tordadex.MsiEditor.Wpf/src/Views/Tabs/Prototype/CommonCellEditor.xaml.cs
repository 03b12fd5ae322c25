/*
 * Edits a grid cell through a text editor. Tab, Escape, the arrow keys, Home, End, Page Up and
 * Page Down are passed to the base class's MoveTextEditCaretIndex along with the text editor, and
 * Return is passed only while IsValid holds. When the control loads inside the grid, its text is
 * focused and fully selected so the first keystroke replaces it.
 */
namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    using global::VALVINEX.Common.Logging;
    using System.Windows;
    using System.Windows.Input;

    public partial class CommonCellEditor : GridCellControl
    {
        public CommonCellEditor()
        {
            InitializeComponent();
        }

        public override void ProcessKeyEvent(KeyEventArgs keyEventArgs)
        {
            switch (keyEventArgs.Key)
            {
                case Key.Tab:
                    MoveTextEditCaretIndex(this.TextEditor, keyEventArgs);
                    break;
                // Return is forwarded only for a valid value, so an invalid cell gets no Return
                // handling here; any other key not listed is ignored.
                case Key.Return:
                    if (IsValid)
                    {
                        MoveTextEditCaretIndex(this.TextEditor, keyEventArgs);
                    }

                    break;
                case Key.Escape:
                case Key.Left:
                case Key.Up:
                case Key.Right:
                case Key.Down:
                case Key.Home:
                case Key.End:
                case Key.Next:
                case Key.Prior:
                    MoveTextEditCaretIndex(this.TextEditor, keyEventArgs);
                    break;
            }
        }

        protected override void OnLoadedInsideGrid(object sender, RoutedEventArgs e)
        {
            TextEditor.Focus();
            TextEditor.SelectAll();
            // The text editor, not this control, is passed on as the sender to the base handler.
            base.OnLoadedInsideGrid(this.TextEditor, e);
        }
    }
}
