/*
 * Checks that text from a WPF binding is a GUID, and treats an empty string as a valid blank
 * entry.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using TranslationByMarkupExtension;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    public class GuidValidationRule : ValidationRule
    {
        #region Public Methods

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var v = value as string;

            // A null value fails with the translated empty-value message, and so does any
            // non-string input, because the as cast turns it into null.
            if (v == null)
            {
                return new ValidationResult(false, TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource(nameof(Resources.EmptyValueTextMessage)));
            }

            if (v == string.Empty)
            {
                return new ValidationResult(true, null);
            }

            Guid resultGuid;
            // Guid.TryParse accepts the standard layouts, with or without braces and hyphens, so
            // "abc" fails here while 32 hex digits pass.
            if (!Guid.TryParse(v, out resultGuid))
            {
                return new ValidationResult(false, TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource(nameof(Resources.ErrorNotValidValue)));
            }

            return new ValidationResult(true, null);
        }
        #endregion Public Methods
    }
}
