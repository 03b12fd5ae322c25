/*
 * Accepts a value only when its text parses as a short that appears in
 * TableBase.SchemaStorage.AvailableSchemas.
 */
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using Tordadex.MsiEditor.MsiDataModel.Schema;
using TranslationByMarkupExtension;
namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules {
    public class SchemaValidationRule : ValidationRule {
        public override ValidationResult Validate( object value, CultureInfo cultureInfo ) {
            short schema;
            // Null or unparseable text fails with SchemaDoesNotExist, for example "abc", or
            // "70000", which lies beyond the short range.
            if( value == null || !short.TryParse( value.ToString(), out schema ) ) {
                return new ValidationResult( false, ResxTranslationProvider.TranslateFromResource( "SchemaDoesNotExist" ) );
            }
            // !All(x != schema) means some listed schema equals the value, so an empty list
            // rejects every value.
            if ( !TableBase.SchemaStorage.AvailableSchemas.All( x => x != schema ) ) {
                return new ValidationResult( true, null );
            }
            return new ValidationResult( false, ResxTranslationProvider.TranslateFromResource( "SchemaDoesNotExist" ) );
        }
    }
}
