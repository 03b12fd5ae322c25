/*
 * WPF validation rule that accepts a value only when its text parses as an int matching the Code
 * of a code page in the shared schema storage.
 */
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using Tordadex.MsiEditor.MsiDataModel.Schema;
using TranslationByMarkupExtension;
namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules {
    public class CodePageValidationRule : ValidationRule {
        public override ValidationResult Validate( object value, CultureInfo cultureInfo ) {
            int codePage;
            if( value == null || !int.TryParse( value.ToString(), out codePage ) ) {
                return new ValidationResult( false, ResxTranslationProvider.TranslateFromResource( "CodePageDoesNotExist" ) );
            }
            // !All(x.Code != codePage) means at least one entry matches. For example, 1252 passes
            // only if a code page with Code 1252 is listed, and an empty list rejects every value.
            if ( !TableBase.SchemaStorage.CodePages.All( x => x.Code != codePage ) ) {
                return new ValidationResult( true, null );
            }
            return new ValidationResult( false, ResxTranslationProvider.TranslateFromResource( "CodePageDoesNotExist" ) );
        }
    }
}
