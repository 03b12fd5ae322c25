/*
 * A grid cell editor built around a combo box whose choices come from the LookupCollection
 * dependency property. Once loaded in the grid, it focuses the combo box, selects all of its text
 * and hands the combo box to the base handler. Navigation keys go to MoveTextEditCaretIndex, while
 * Return goes there only when IsValid is true.
 */
using Tordadex.MsiEditor.Helpers;
using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.Wpf.Helpers.Validators;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    /// <summary>
    /// Interaction logic for LookupDataEditor.xaml
    /// </summary>
    public partial class LookupDataEditor : GridCellControl
    {
        /// <summary>
        /// Registered without metadata, so LookupCollection stays null until a binding or caller
        /// sets it.
        /// </summary>
        public static readonly DependencyProperty LookupCollectionProperty =
            DependencyProperty.Register("LookupCollection", typeof(IEnumerable<string>), typeof(LookupDataEditor));

        public LookupDataEditor()
        {
            InitializeComponent();
        }

        public IEnumerable<string> LookupCollection
        {
            get => (IEnumerable<string>) GetValue(LookupCollectionProperty);
            set => SetValue(LookupCollectionProperty, value);
        }

        protected override void OnLoadedInsideGrid(object sender, RoutedEventArgs e)
        {
            ComboBoxEdit.Focus();
            ComboBoxEdit.SelectAll();
            // The combo box is passed as the sender in place of the original sender, so the base
            // handler works with the inner editor.
            base.OnLoadedInsideGrid(ComboBoxEdit, e);
        }

        public override void ProcessKeyEvent(KeyEventArgs keyEventArgs)
        {
            switch (keyEventArgs.Key)
            {
                case Key.Escape:
                case Key.Tab:
                case Key.PageUp:
                case Key.PageDown:
                case Key.End:
                case Key.Home:
                case Key.Left:
                case Key.Up:
                case Key.Right:
                case Key.Down:
                    MoveTextEditCaretIndex(ComboBoxEdit, keyEventArgs);
                    break;
                // While the value is invalid, Return is ignored here and nothing reaches
                // MoveTextEditCaretIndex.
                case Key.Return:
                    if (IsValid)
                        MoveTextEditCaretIndex(ComboBoxEdit, keyEventArgs);
                    break;
            }
        }
    }
}
