/*
 * Rejects a feature-parent value that equals the name of the feature selected in the main window's
 * feature/component tree, so a feature cannot be its own parent.
 */
using System.Globalization;
using System.Windows.Controls;
using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;
using Tordadex.MsiEditor.Wpf.Configuration;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    public class SameFeatureParentAndFeatureIdentifierValidationRule : ValidationRule
    {
        #region Public Methods

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var featureParentString = value as string;
            if (string.IsNullOrEmpty(featureParentString))
                return new ValidationResult(true, null);

            // The selection is read from global window state at validation time, not from a
            // property on the rule.
            var selectedItem = GeneralConfig.MainWindowViewModel.CurrentView.FeatureComponentTabViewModel
                .SelectedItemInFeatureComponentTree;

            if (selectedItem is FeatureTreeItem)
            {
                var featureTreeItem = selectedItem as FeatureTreeItem;

                // The comparison is ordinal and case-sensitive, so parent "Main" against selected
                // feature "main" passes; selections that are not features skip the check.
                if (featureParentString.Equals(featureTreeItem.Name))
                {
                    return new ValidationResult(false, "Feature cannot be a parent to itself.");
                }
            }

            return new ValidationResult(true, null);
        }
        #endregion Public Methods
    }
}
