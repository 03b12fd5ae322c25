/*
 * Validates that a feature identifier exists in the FeatureMap lookup of the currently displayed
 * MSI view, reached through the global main window view model.
 */
namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{    
    using System.Globalization;
    using System.Windows.Controls;

    using Tordadex.MsiEditor.Wpf.Configuration;
   
    public class ExistedFeatureIdentifierValidationRule : ValidationRule
    {
        #region ValidationRule Overrides

        /// <summary>
        /// Provides check if the given Feature is not existed in current msi database
        /// </summary>
        /// <param name="value"> From Feature or FeatureComponents Table</param>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var stringValue = value as string;
            // Null, empty or non-string values pass without a lookup.
            if (string.IsNullOrEmpty(stringValue))
            {
                return new ValidationResult(true, null);
            }

            // Without loaded lookup maps there is nothing to check against, so the value passes
            // instead of failing.
            if (GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps == null || GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps.FeatureMap == null)
            {
                return new ValidationResult(true, null);
            }

            // A miss returns the translated DontExistsFeatureInMSI text as the error content.
            if (!GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps.FeatureMap.ContainsKey(stringValue))
            {
                return new ValidationResult(false, TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("DontExistsFeatureInMSI"));
            }

            return new ValidationResult(true, null);
        }

        #endregion
    }
}
