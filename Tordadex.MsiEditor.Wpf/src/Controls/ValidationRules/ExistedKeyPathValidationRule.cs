/*
 * Checks a component key path against the current view's lookup maps. It must be non-empty and
 * must name an existing ODBC data source, file or registry entry. The check is skipped, returning
 * valid, while CurrentView is unset or its feature/component tab has not completely loaded.
 */
namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    using System.Globalization;
    using System.Windows.Controls;

    using Tordadex.MsiEditor.Wpf.ViewModels;

    public class ExistedKeyPathValidationRule : ValidationRule
    {
        #region Properties

        public MsiViewModel CurrentView { get; set; }

        #endregion

        #region ValidationRule Members

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // A null value passes here, while an empty string fails below, so the two are handled
            // differently.
            if (value == null || this.CurrentView == null || !this.CurrentView.FeatureComponentTabViewModel.CompletelyLoaded)
            {
                return new ValidationResult(true, null);
            }

            var strValue = value.ToString();
            if (strValue.Equals(string.Empty))
            {
                return new ValidationResult(false, TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("KeyPathValidationRule.KeyPathIsEmpty"));
            }

            // The three maps are tried in turn and the first hit accepts the value. For example, a
            // key found only in RegistryMap passes on the third check.
            if (this.CurrentView.LookupMaps.OdbcDataSourceMap.ContainsKey(strValue))
            {
                return new ValidationResult(true, null);
            }

            if (this.CurrentView.LookupMaps.FileMap.ContainsKey(strValue))
            {
                return new ValidationResult(true, null);
            }

            if (this.CurrentView.LookupMaps.RegistryMap.ContainsKey(strValue))
            {
                return new ValidationResult(true, null);
            }

            return new ValidationResult(false, TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("KeyPathValidationRule.KeyPathDoesNotExistInCurMsi"));
        }

        #endregion
    }
}
