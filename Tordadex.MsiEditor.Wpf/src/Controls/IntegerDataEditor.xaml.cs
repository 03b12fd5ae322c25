/*
 * Hosts a numeric text box as a grid cell editor. It binds the box's text to the inherited
 * Binding, moves keyboard focus into the box, and passes on the column name. When the table column
 * is flagged ShowHex, it flips the box between decimal and hex and reformats the text.
 */
namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// Interaction logic for IntegerDataEditor.xaml
    /// </summary>
    public partial class IntegerDataEditor
    {
        public IntegerDataEditor()
        {
            InitializeComponent();
        }

        protected override void SetFocus()
        {
            base.SetFocus();
            // The base handling runs first, then focus moves into the inner box so typing goes
            // straight to it.
            tbText.Focus();
        }

        protected override void SetBindingMode()
        {
            base.SetBindingMode();
            tbText.SetBinding(System.Windows.Controls.TextBox.TextProperty, Binding);
            // The conversion runs only after the binding is attached, so the box already holds the
            // bound value when it is reformatted.
            if (Table.Columns[ColumnName].ShowHex)
            {
                ConvertValueToCurrent();
            }
        }

        private void ConvertValueToCurrent()
        {
            tbText.Type = Type;
            // The mode is toggled rather than set. A box in Decimal becomes Hex, and any other
            // mode becomes Decimal. The switch then applies the matching conversion.
            tbText.CurrentMode = tbText.CurrentMode == Wpf.Controls.DataEditors.NumericMode.Decimal
                                                             ? Wpf.Controls.DataEditors.NumericMode.Hex
                                                             : Wpf.Controls.DataEditors.NumericMode.Decimal;
            switch( tbText.CurrentMode )
            {
                case Wpf.Controls.DataEditors.NumericMode.Decimal:
                    tbText.SwitchToDec();
                    break;
                case Wpf.Controls.DataEditors.NumericMode.Hex:
                    tbText.SwitchToHex();
                    break;
                default:
                    break;
            }
            // Putting the caret after the last character lets the user keep typing after the
            // reformatted value.
            tbText.CaretIndex = tbText.Text.Length;
        }

        public override void SetColumnName( string columnName )
        {
            base.SetColumnName( columnName );
            tbText.ColumnName = columnName;
        }
    }
}
