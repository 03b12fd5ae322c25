using System.Collections.Generic;
using System.Globalization;
using System.Windows.Controls;

namespace VALVINEX.Common.UI.Dialogs.Helpers
{
    /// <summary>A field that failed validation: its display name and the failing rule's message.</summary>
    public class PropertyValidationMessage
    {
        public PropertyValidationMessage(string propertyName, string message)
        {
            PropertyName = propertyName;
            Message = message;
        }

        public string PropertyName { get; }

        public string Message { get; }

        public override string ToString() => $"{PropertyName}: {Message}";
    }

    public static class ValidationHelper
    {
        /// <summary>
        /// Runs the rules in order; the first that fails adds its message for the field to errors, and the answer is false.
        /// </summary>
        public static bool IsPropertyValid(object value, IEnumerable<ValidationRule> rules, string propertyDisplayName,
            List<PropertyValidationMessage> errors)
        {
            foreach (var rule in rules)
            {
                var result = rule.Validate(value, CultureInfo.CurrentCulture);
                if (!result.IsValid)
                {
                    errors.Add(new PropertyValidationMessage(propertyDisplayName, result.ErrorContent?.ToString()));
                    return false;
                }
            }

            return true;
        }
    }
}
