/*
 * Rejects a missing publisher, including the placeholder text <no manufacturer>.
 */
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class PublisherValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(false, Messages.GetText("PublisherNameWarningToolTip"));
            }
            var text = value as string;
            // The placeholder match is exact and case-sensitive, so <No Manufacturer> passes;
            // non-string values become null and fail as empty.
            if (string.IsNullOrEmpty(text) || text.Equals("<no manufacturer>"))
            {
                return new ValidationResult(false, Messages.GetText("PublisherNameWarningToolTip"));
            }
            return new ValidationResult(true, null);
        }
    }
}
