/*
 * Rejects a server name that contains a space. Null, empty and non-string values pass, and the
 * failure message is the InvalidFileSystemName resource text.
 */
using System.Globalization;
using System.Windows.Controls;
using TranslationByMarkupExtension;
namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules {
    public class SccmWizardServerNameValidationRule : ValidationRule {

        /// <summary>
        /// Only the space character is listed, so tabs and other whitespace are not matched.
        /// </summary>
        private readonly char[] invalidCharacters = new char[] { ' '};

        public override ValidationResult Validate( object value, CultureInfo cultureInfo ) {
            var serverName = value as string;
            if( string.IsNullOrEmpty( serverName ) ) {
                return new ValidationResult( true, null );
            }
            // For "srv 01", IndexOfAny returns 3, so the name fails.
            if( serverName.IndexOfAny( this.invalidCharacters ) != -1 ) {
                return new ValidationResult( false, ResxTranslationProvider.TranslateFromResource( "InvalidFileSystemName" ) );
            }

            return new ValidationResult( true, null );
        }
    }
}
