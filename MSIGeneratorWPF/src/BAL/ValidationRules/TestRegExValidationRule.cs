/*
 * Accepts text only if it compiles as a .NET regular expression; null, non-string and empty text
 * fail first.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    class TestRegExValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            var text = value as string;
            if (string.IsNullOrEmpty(text))
            {
                return new ValidationResult(false, Messages.GetText("Value_is_empty"));
            }
            try
            {
                // The pattern is trimmed before compiling and the compiled object is discarded.
                // Whitespace-only text therefore compiles as an empty pattern and passes, while an
                // unbalanced pattern such as ( throws and fails.
                Regex regex = new Regex(text.Trim());
            }
            catch (Exception)
            {
                return new ValidationResult(false, Messages.GetText("regularexpressionaddedit_tbWarn"));
            }
            return new ValidationResult(true, null);
        }
    }
}
