/*
 * Rejects null, non-string and empty values; whitespace-only text passes because only
 * IsNullOrEmpty is checked.
 */
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class NotEmptyStringValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            var text = value as string;
            if (string.IsNullOrEmpty(text))
            {
                return new ValidationResult(false, Messages.GetText("ValidataionMessage_ValueCouldNotBeEmpty"));
            }
            return new ValidationResult(true, null);
        }
    }
}
