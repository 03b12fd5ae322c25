/*
 * Rejects a feature identifier that is already a key in the current view's feature lookup map.
 * Both the selected tree item and the map are read from global main-window state on each run.
 */
using System.Globalization;
using System.Windows.Controls;
using Tordadex.MsiEditor.Constants;
using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;
using Tordadex.MsiEditor.Wpf.Configuration;
using TranslationByMarkupExtension;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    public class UniqueFeatureIdentifierValidationRule : ValidationRule
    {
        #region Public Methods

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var selectedItem = GeneralConfig.MainWindowViewModel.CurrentView.FeatureComponentTabViewModel.SelectedItemInFeatureComponentTree;
            var v = value as string;
            // An unchanged name passes by ordinal comparison with the selected feature's name:
            // renaming "Core" to "Core" passes, while renaming it to "Extras" fails when "Extras"
            // is a key in FeatureMap.
            if (string.IsNullOrEmpty(v) || selectedItem.TreeItemType != Constants.Enums.TreeItemType.Feature || string.Equals(selectedItem.Name, v))
            {
                return new ValidationResult(true, null);
            }

            // While no lookup maps are loaded, uniqueness cannot be checked, so the value passes.
            if (GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps == null ||
                GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps.FeatureMap == null)
            {
                return new ValidationResult(true, null);
            }

            if (GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps.FeatureMap.ContainsKey(v))
            {
                return new ValidationResult(false, TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource(nameof(Resources.SameValueAlreadyExistsMessage)));
            }

            return new ValidationResult(true, null);
        }
        #endregion Public Methods
    }
}
