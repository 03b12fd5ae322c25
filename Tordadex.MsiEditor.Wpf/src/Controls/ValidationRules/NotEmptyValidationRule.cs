/*
 * Fails when the value is null, not a string, empty or only whitespace, returning the
 * EmptyValueTextMessage resource text.
 */
using System.Globalization;
using System.Windows.Controls;
using TranslationByMarkupExtension;
namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules {
    public class NotEmptyValidationRule : ValidationRule {
        public override ValidationResult Validate( object value, CultureInfo cultureInfo ) {
            // A boxed number becomes null through as, so it fails too.
            return string.IsNullOrWhiteSpace( value as string )
                ? new ValidationResult( false, ResxTranslationProvider.TranslateFromResource( "EmptyValueTextMessage" ) )
                : new ValidationResult( true, null );
        }
    }
}
