/*
 * Accepts a value only if the SecurityIdentifier constructor can parse it as a Windows security
 * identifier.
 */
using System.Globalization;
using System.Security.Principal;
using System.Windows.Controls;
using TranslationByMarkupExtension;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    class SidValidationRule : ValidationRule
    {
        #region Public Methods

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Exceptions from the string cast or the constructor, as with a non-string or
            // malformed text, are swallowed, so control falls through to the translated WrongSid
            // failure.
            try
            {
                SecurityIdentifier securityIdentifier = new SecurityIdentifier((string)value);
                var sidText = securityIdentifier.ToString();
                if (sidText.Length > 0)
                    return new ValidationResult(true, "");
            }
            catch (System.Exception)
            {
            }
            return new ValidationResult(false, TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource(nameof(Resources.WrongSid)));
        }
        #endregion Public Methods
    }
}
