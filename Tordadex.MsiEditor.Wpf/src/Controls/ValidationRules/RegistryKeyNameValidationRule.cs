/*
 * Rejects a registry key name that contains a backslash; empty strings, null and non-string values
 * pass.
 */
using System.Globalization;
using System.Windows.Controls;
using TranslationByMarkupExtension;
namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules {
    public class RegistryKeyNameValidationRule : ValidationRule {

        public override ValidationResult Validate( object value, CultureInfo cultureInfo ) {
            // Null matches neither type pattern and falls through to success.
            if ( value is string name && string.IsNullOrEmpty( name ) ) {
                return new ValidationResult( true, null );
            }
            // For example, "A\B" fails while "AB" passes.
            if ( value is string newName && newName.Contains( "\\" ) ) {
                return new ValidationResult( false, ResxTranslationProvider.TranslateFromResource( "WrongRegistryName" ) );
            }

            return new ValidationResult( true, null );
        }
    }
}
