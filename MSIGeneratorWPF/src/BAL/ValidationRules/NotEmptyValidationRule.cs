/*
 * Applies the same test as NotEmptyStringValidationRule with a different message: null, non-string
 * and empty values fail, and whitespace passes.
 */
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class NotEmptyValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            var text = value as string;
            return string.IsNullOrEmpty(text)
                ? new ValidationResult(false, Messages.GetText("EmptyValue"))
                : new ValidationResult(true, null);
        }
    }
}
