/*
 * Requires a non-blank string: null, non-string values, "" and whitespace-only text such as "  "
 * fail with a fixed message, and everything else passes.
 */
using System.Globalization;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    public class ShortcutValidationRule : ValidationRule
    {
        #region Public Methods

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var resultValidation = new ValidationResult(true, null);
            if (string.IsNullOrWhiteSpace(value as string))
            {
                resultValidation = new ValidationResult(false, "This value can't be empty");
            }
            return resultValidation;
        }
        #endregion Public Methods
    }
}
