using System.Windows.Controls;

namespace MSIGeneratorWPF.UI.Controls
{
    /// <summary>
    /// A text box whose binding's validation errors show as its tooltip.
    /// </summary>
    public class ValidationTextBox : TextBox
    {
        public ValidationTextBox()
        {
            Validation.AddErrorHandler(this, (s, e) => ToolTip = Validation.GetHasError(this) ? Validation.GetErrors(this)[0].ErrorContent : null);
        }

        public bool HasError => Validation.GetHasError(this);
    }
}
