/*
 * Ignores the value entirely: while GeneralConfiguration.IsShowPackageNameWarning is set it always
 * fails with a warning, so the field shows that warning until the flag is cleared.
 */
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class ShowPackageNameWarningValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (!GeneralConfiguration.IsShowPackageNameWarning)
            {
                return new ValidationResult(true, null);
            }
            return new ValidationResult(false, Messages.GetText("WarningToolTipAutomaticaly"));
        }
    }
}
