/*
 * Requires a non-empty string. Null, non-string and empty values all get the same empty-value
 * warning, while whitespace-only text passes.
 */
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class InstallTailorPropertyValueValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            var name = value as string;
            if (name == null)
            {
                return new ValidationResult(false,
                    Messages.GetText("WarningInstallTailoringNewPropertyEmptyValue"));
            }
            // After the null check above, only the empty string can fail here.
            if (string.IsNullOrEmpty(name))
            {
                return new ValidationResult(false, Messages.GetText("WarningInstallTailoringNewPropertyEmptyValue"));
            }
            return new ValidationResult(true, null);
        }

    }
}
