/*
 * Hands the check of a non-empty server name to ViewModels.Helper.IsValidServerNameAndIp; null,
 * empty and non-string input passes without reaching it.
 */
using System.Globalization;
using System.Windows.Controls;
using TranslationByMarkupExtension;
namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules {
    public class SccmWizardServerNameAndIpValidationRule : ValidationRule {

        public override ValidationResult Validate( object value, CultureInfo cultureInfo ) {
            var serverName = value as string;
            if( string.IsNullOrEmpty( serverName ) ) {
                return new ValidationResult( true, null );
            }
            if ( !ViewModels.Helper.IsValidServerNameAndIp( serverName ) ) {
                // A failure returns the InvalidFileSystemName resource text as its message.
                return new ValidationResult( false, ResxTranslationProvider.TranslateFromResource( "InvalidFileSystemName" ) );
            }

            return new ValidationResult( true, null );
        }
    }
}
