/*
 * Adapts a delegate into a WPF ValidationRule, so validation logic can be supplied as a function.
 * The culture argument is ignored and the value is passed straight to the delegate.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    internal class BindedValidationRule : ValidationRule
    {
        private readonly Func<object, ValidationResult> validateFunc;

        public BindedValidationRule(Func<object, ValidationResult> f)
        {
            validateFunc = f;
        }

        #region IValidationRule Members

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            return validateFunc(value);
        }

        #endregion IValidationRule Members
    }
}
