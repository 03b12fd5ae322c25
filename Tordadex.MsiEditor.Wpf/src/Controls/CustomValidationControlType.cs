/*
 * The kinds of editor control that a custom validation can target.
 */
namespace Tordadex.MsiEditor.Wpf.Controls
{
    public enum CustomValidationControlType
    {
        TextBox,
        NumericComboBox,
        MultiLineTextBox,
    }
}
