/*
 * Rejects a component identifier that is already a key in the current view's component lookup map.
 * SelectedItemInFeatureComponentTree supplies the item being edited and must be set before
 * validation, while the map is read from global main-window state.
 */
using System.Globalization;
using System.Windows.Controls;
using Tordadex.MsiEditor.Constants;
using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;
using Tordadex.MsiEditor.Wpf.Configuration;
using TranslationByMarkupExtension;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    public class UniqueComponentIdentifierValidationRule : ValidationRule
    {
        public ComponentTreeItem SelectedItemInFeatureComponentTree { get; set; }

        #region Public Methods

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var selectedItem = SelectedItemInFeatureComponentTree;
            var v = value as string;
            // Passes early on empty input, on a selection that is not a component, or on a value
            // equal to the item's own name, so an item is never reported as a duplicate of itself.
            if (string.IsNullOrEmpty(v) || selectedItem.TreeItemType != Constants.Enums.TreeItemType.Component || string.Equals(selectedItem.Name, v))
            {
                return new ValidationResult(true, null);
            }

            // If no lookup map is loaded, there is nothing to compare against, and the value
            // passes.
            if (GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps == null ||
                GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps.ComponentMap == null)
            {
                return new ValidationResult(true, null);
            }

            if (GeneralConfig.MainWindowViewModel.CurrentView.LookupMaps.ComponentMap.ContainsKey(v))
            {
                return new ValidationResult(false, TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource(nameof(Resources.SameValueAlreadyExistsMessage)));
            }
            return new ValidationResult(true, null);
        }
        #endregion Public Methods
    }
}
