/*
 * Checks a non-empty string against the static regex
 * ViewModels.Helper.MsiIdentifierValidationRuleRegex. Null, empty and non-string values pass, so
 * emptiness has to be enforced by a separate rule.
 */
using System.Globalization;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels;
using TranslationByMarkupExtension;
namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules {
    
    public class MsiIdentifierValidationRule : ValidationRule {
        public override ValidationResult Validate( object value, CultureInfo cultureInfo ) {
            string newName = value as string;
            if( string.IsNullOrEmpty( newName ) ) {
                return new ValidationResult( true, null );
            }
            else if( !ViewModels.Helper.MsiIdentifierValidationRuleRegex.IsMatch( newName ) ) {
                // The failure message is the WrongIdentifierFormat resource text.
                return new ValidationResult( false, ResxTranslationProvider.TranslateFromResource( "WrongIdentifierFormat" ) );
            }

            return new ValidationResult( true, null );
        }
    }
}
