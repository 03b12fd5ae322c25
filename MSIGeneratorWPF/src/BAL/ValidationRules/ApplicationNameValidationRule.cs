using System.Globalization;
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    /// <summary>
    /// Validation rule for application name and vendor text boxes 
    /// </summary>
    public class ApplicationNameValidationRule : ValidationRule
    {
        /// <summary>
        /// Validates input value if its populated with any valuable data
        /// </summary>
        /// <param name="value">Value to vallidate</param>
        /// <param name="cultureInfo">In wich culture was made this action</param>
        /// <returns></returns>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var errMsg = Messages.GetText("EmptyApplicationNameWarningToolTip");

            if (value == null)
            {
                return new ValidationResult(false, errMsg);
            }

            // A value that is not a string also fails here, because the cast gives null.
            if (string.IsNullOrEmpty(value as string))
            {
                return new ValidationResult(false, errMsg);
            }

            return new ValidationResult(true, null);
        }
    }
}
