/*
 * Whether a numeric editor shows and reads values in hexadecimal or decimal.
 */
namespace Tordadex.MsiEditor.Wpf.Controls.DataEditors
{
    public enum NumericMode
    {
        Hex,
        Decimal
    }
}
