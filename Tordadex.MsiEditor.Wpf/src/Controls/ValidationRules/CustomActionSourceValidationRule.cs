/*
 * Validates a custom action source through CustomActionHelper.ValidateActionSource, using
 * soft-validation settings from the configured XML path and lookup helper. The helper's message
 * becomes the error content.
 */
using System.Globalization;
using System.Windows.Controls;
using Tordadex.MsiEditor.Constants;
using Tordadex.MsiEditor.Helpers.SoftValidation;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Models;
using Tordadex.MsiEditor.Wpf.Models.TabsModels.CustomActionTab.CustomAction;
using TranslationByMarkupExtension;
namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules {
    public class CustomActionSourceValidationRule : ValidationRule {
        public override ValidationResult Validate( object value, CultureInfo cultureInfo ) {
            // Null is valid, so an unset source shows no error.
            if ( value == null )
                return new ValidationResult( true, null );

            // The as cast yields null for any non-string value, so such values pass here together
            // with empty strings.
            string newActionSource = value as string;

            if ( string.IsNullOrEmpty( newActionSource ) )
                return new ValidationResult( true, null );

            // A SoftValidationConfig is constructed anew on each call.
            var isValidName = CustomActionHelper
                .ValidateActionSource( newActionSource, out var validationMessage,
                    new SoftValidationConfig( GeneralConfig.SoftValidationConfigXmlPath, GeneralContext.LookupHelper ) );
            
            return isValidName ? new ValidationResult( true, null ) : new ValidationResult( false, validationMessage );
        }
    }
}
