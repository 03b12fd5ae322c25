/*
 * Checks a property name for emptiness, then length, then allowed characters; a null value is
 * accepted.
 */
using System.Text.RegularExpressions;
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class PublicPropertyNameValidationRule : ValidationRule
    {
        /// <summary>
        /// IgnoreCase widens a-z to include A-Z. A leading letter or underscore may be followed by
        /// up to 30 letters, digits, dots or underscores, so at most 31 characters match.
        /// </summary>
        private static readonly Regex validationRegex =
            new Regex(@"^[a-z_][a-z_\.\d]{0,30}$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(true, null);
            }

            var name = value.ToString();
            if (string.IsNullOrEmpty(name))
            {
                return new ValidationResult(false, Messages.GetText("PROPNAME_EMPTY"));
            }
            // Names of 71 or more characters get the too-long message; names of 32 to 70
            // characters pass this check and then fail the pattern with the invalid-character
            // message.
            if (name.Length > 70)
            {
                return new ValidationResult(false, Messages.GetText("PROPNAME_TOOLONG"));
            }

            if (!validationRegex.IsMatch(name))
            {
                return new ValidationResult(false, Messages.GetText("PROPNAME_INVALIDCHAR"));
            }
            return new ValidationResult(true, null);
        }
    }
}
