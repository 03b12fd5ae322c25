/*
 * Accepts a value only if its text is non-empty and parses as a 16-bit short, covering -32768 to
 * 32767. For example, "40000" fails with ErrorNotValidValue.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using TranslationByMarkupExtension;
namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules {
    public class IntValidationRule : ValidationRule {
        public override ValidationResult Validate( object value, CultureInfo cultureInfo ) {
            // On null, value.ToString() throws, so the catch reports ErrorNotValidValue rather
            // than the empty-value message.
            try {
                if( String.IsNullOrEmpty( value.ToString() ) ) {
                    return new ValidationResult( false, ResxTranslationProvider.TranslateFromResource( "IsNullWarningCA" ) );
                }
                short convertedValue;
                // The parsed number is discarded; only the success of the parse matters.
                if( !short.TryParse( value.ToString(), out convertedValue ) ) {
                    return new ValidationResult( false, ResxTranslationProvider.TranslateFromResource( "ErrorNotValidValue" ) );
                }
            }
            catch {
                return new ValidationResult( false, ResxTranslationProvider.TranslateFromResource( "ErrorNotValidValue" ) );
            }

            return new ValidationResult( true, null );
        }
    }
}
