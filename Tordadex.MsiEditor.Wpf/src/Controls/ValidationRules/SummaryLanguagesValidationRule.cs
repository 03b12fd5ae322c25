/*
 * Checks that a string is a comma-separated list of numbers, allowing one trailing comma. Null,
 * empty and non-string input fails with WrongLanguages.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using TranslationByMarkupExtension;
namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules {
    public class SummaryLanguagesValidationRule : ValidationRule {
        public override ValidationResult Validate( object value, CultureInfo cultureInfo ) {
            string newValue = value as string;
            if( string.IsNullOrEmpty( newValue ) ) {
                return new ValidationResult( false, ResxTranslationProvider.TranslateFromResource( "WrongLanguages" ) );
            }
            // "1033", "1033,1031" and "1033," match, while ",1033", "1033,,1031" and any value
            // with spaces do not. The Regex is constructed on every call.
            Regex regex = new Regex( @"^\d+$|^\d+(,\d+)*,?$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.Singleline );
            if( !regex.IsMatch( newValue ) ) {
                return new ValidationResult( false, ResxTranslationProvider.TranslateFromResource( "WrongLanguages" ) );
            }

            return new ValidationResult( true, null );
        }
    }
}
