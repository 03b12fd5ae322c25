namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    using System.Globalization;
    using System.Windows.Controls;

    using Tordadex.MsiEditor.Wpf.Configuration;
    
    public class ExistedDirectoryIdentifierValidationRule : ValidationRule
    {
        /// <summary>
        /// Provides check if the given entry is not existed in current msi database
        /// </summary>
        /// <param name="value"> From Directory table Directory column or Component table Directory_ column</param>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var stringValue = value as string;
            // Empty input passes; a required value must be enforced by another rule.
            if (string.IsNullOrEmpty(stringValue))
            {
                return new ValidationResult(true, null);
            }

            // With no directory map loaded yet, every value passes rather than being flagged as
            // missing.
            if (GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps == null || GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps.DirectoryMap == null)
            {
                return new ValidationResult(true, null);
            }

            // Fails only when the identifier is absent from the Directory map; the lookup uses the
            // map's own key comparison.
            if (!GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps.DirectoryMap.ContainsKey(stringValue))
            {
                return new ValidationResult(false, TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("DontExistsDirectoryInMSI"));
            }

            return new ValidationResult(true, null);
        }
    }
}
