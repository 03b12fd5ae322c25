/*
 * Rejects a value whose string form is empty but accepts null; values of any type are judged by
 * ToString.
 */
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    /// <summary>
    /// Class for validation value in install tailoring tab
    /// </summary>
    public class InstallTailorDirectoryValueValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(true, null);
            }
            // Whitespace is not treated as empty here, so a single space passes.
            if (string.IsNullOrEmpty(value.ToString()))
            {
                return new ValidationResult(false, Messages.GetText("PROPNAME_EMPTY"));
            }
            return new ValidationResult(true, null);
        }
    }
}
