/*
 * Accepts a language given as a decimal culture identifier: either 0 or a number the runtime
 * resolves to a culture.
 */
using System.Globalization;
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class LanguageValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            var language = value as string;
            // Empty text, whitespace-only text and non-string values are rejected first.
            if (string.IsNullOrEmpty(language) || string.IsNullOrWhiteSpace(language))
            {
                return new ValidationResult(false, Messages.GetText("LanguageEmptyMessage"));
            }
            int languageId;
            // Text that int.TryParse rejects, such as en-US, fails with the format message;
            // culture names are not accepted.
            if (int.TryParse(language, out languageId))
            {
                // Zero passes without a lookup. Other numbers, such as 1033, go through
                // CultureInfo.GetCultureInfo, and any exception from an unknown or negative number
                // fails the value.
                if (languageId != 0)
                {
                    try
                    {
                        CultureInfo.GetCultureInfo(languageId);
                    }
                    catch
                    {
                        return new ValidationResult(false,
                            Messages.GetText("LanguageFormat"));
                    }
                }
                return new ValidationResult(true, null);
            }
            return new ValidationResult(false, Messages.GetText("LanguageFormat"));
        }

    }
}
