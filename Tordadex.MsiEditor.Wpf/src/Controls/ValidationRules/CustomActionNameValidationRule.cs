/*
 * Validates a custom action name by passing it to CustomActionHelper.ValidateActionName with
 * soft-validation settings built from the configured XML path and the global lookup helper. The
 * helper's message becomes the error content.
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
    public class CustomActionNameValidationRule : ValidationRule {
        public override ValidationResult Validate( object value, CultureInfo cultureInfo ) {
            // Null counts as valid, so an unset binding shows no error.
            if (value == null) {
                return new ValidationResult(true, null);
            }

            // A non-string value fails with no error message.
            if (!(value is string newActionName)) {
                return new ValidationResult( false, null );
            }
            
            // A new SoftValidationConfig is constructed on every call, so each validation pass
            // builds one.
            var isValidName = CustomActionHelper
                .ValidateActionName( newActionName, out var validationMessage,
                    new SoftValidationConfig( GeneralConfig.SoftValidationConfigXmlPath, GeneralContext.LookupHelper ) );
            return isValidName ? new ValidationResult( true, null ) : new ValidationResult( false, validationMessage );
        }
    }
}
