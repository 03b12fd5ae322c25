/*
 * Accepts a value whose text parses as an int inside the inclusive MinValue to MaxValue range,
 * with both bounds set as properties from XAML. Every failure reports the same
 * SccmOptionMaxRunTimeValidationMessage.
 */
using System.Globalization;
using System.Windows.Controls;
using TranslationByMarkupExtension;
namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules {
    public class SccmWizardRunTimeValidationRule : ValidationRule {
        /// <summary>
        /// Both bounds default to 0 when unset, in which case only 0 passes.
        /// </summary>
        public int MaxValue {
            get; set;
        }
        public int MinValue {
            get; set;
        }

        public override ValidationResult Validate( object value, CultureInfo cultureInfo ) {
            if ( value == null )
                return new ValidationResult( false, ResxTranslationProvider.TranslateFromResource( "SccmOptionMaxRunTimeValidationMessage" ) );
            var intValue = 0;
            if ( !int.TryParse( value.ToString(), out intValue ) )
                return new ValidationResult( false, ResxTranslationProvider.TranslateFromResource( "SccmOptionMaxRunTimeValidationMessage" ) );
            // The range is inclusive: with MinValue 15 and MaxValue 720, both 15 and 720 pass
            // while 14 fails.
            if ( intValue >= MinValue && intValue <= MaxValue )
                return new ValidationResult( true, null );
            return new ValidationResult( false, ResxTranslationProvider.TranslateFromResource( "SccmOptionMaxRunTimeValidationMessage" ) );
        }
    }
}
