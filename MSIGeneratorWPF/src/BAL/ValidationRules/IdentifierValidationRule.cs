/*
 * Validates identifiers against one of two patterns, chosen by IsEnvoromentVariables, while
 * IsEmptyAllowed lets blank text through.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    class IdentifierValidationRule : ValidationRule
    {
        /// <summary>
        /// The first character must be a letter or underscore, followed by letters, digits,
        /// underscores or dots. MY.PROP_1 matches and 1ABC does not.
        /// </summary>
        private readonly Regex identifierRegex = new Regex(@"^[_A-Za-z][\._A-Za-z0-9]*$");
        /// <summary>
        /// Same as the other pattern but without dots, so MY.PROP_1 fails here while MY_PROP_1
        /// passes.
        /// </summary>
        private readonly Regex identifierEnviromentRegex = new Regex(@"^[a-zA-Z_][a-zA-Z0-9_]*$");

        public bool IsEnvoromentVariables { get; set; }

        public bool IsEmptyAllowed { get; set; }
        
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null)
            {
                // A null value is accepted whatever IsEmptyAllowed says.
                return new ValidationResult(true, null);
            }
            string stringValue = value as string;
            
            // Empty or whitespace-only text passes only when IsEmptyAllowed is set; otherwise it
            // falls through and fails the pattern check.
            if (string.IsNullOrWhiteSpace(stringValue) && IsEmptyAllowed)
            {
                return new ValidationResult(true, null);
            }
            // A non-null value that is not a string reaches this point and fails without a
            // message.
            if (stringValue == null)
            {
                return new ValidationResult(false, null);
            }
            if (IsEnvoromentVariables)
            {
                if (!identifierEnviromentRegex.IsMatch(stringValue))
                {
                    return new ValidationResult(false, Messages.GetText("InvalidIdentifierText"));
                }
                return new ValidationResult(true, null);
            }
            if (!identifierRegex.IsMatch(stringValue))
            {
                return new ValidationResult(false, Messages.GetText("InvalidIdentifierText"));
            }
            return new ValidationResult(true, null);
        }
    }
}
