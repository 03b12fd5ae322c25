/*
 * Rejects a file system name that contains any character from DirectoryMapItem.InvalidCharacters;
 * null, empty and non-string values pass.
 */
using System.Globalization;
using System.Windows.Controls;
using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;
using TranslationByMarkupExtension;
namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules {
    public class FileNameValidationRule : ValidationRule {
        public override ValidationResult Validate( object value, CultureInfo cultureInfo ) {
            var newFileSystemName = value as string;
            if( string.IsNullOrEmpty( newFileSystemName ) ) {
                return new ValidationResult( true, null );
            }
            // IndexOfAny returns -1 only when none of the listed characters occurs anywhere in the
            // name.
            if( newFileSystemName.IndexOfAny( DirectoryMapItem.InvalidCharacters ) != -1 ) {
                return new ValidationResult( false, ResxTranslationProvider.TranslateFromResource( "InvalidFileSystemName" ) );
            }

            return new ValidationResult( true, null );
        }
    }
}
