/*
 * Rejects a custom action name already used by another row in the current view's CustomAction
 * lookup map, which is keyed by action name. The selected sequence item from the global main
 * window view model supplies the current name and row. Whenever any link of that chain is missing,
 * the rule passes.
 */
using System.Globalization;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Models;
using TranslationByMarkupExtension;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    public class UniqueCustomActionNameValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var customActionVm = GeneralConfig.MainWindowViewModel?.CurrentView?.CustomActionViewModel;
            var currentSequenceItem = customActionVm?.SelectedSequenceItem;
            // An unchanged name passes, so the edited item is never flagged against its own entry;
            // empty and non-string values also pass.
            if (!(value is string newActionName) || currentSequenceItem == null
                                                || string.IsNullOrEmpty(newActionName) 
                                                || string.Equals(currentSequenceItem.Action, newActionName))
            {
                return new ValidationResult(true, null);
            }

            var customActionMap = GeneralConfig.MainWindowViewModel?.CurrentView?.LookupMaps?.CustomActionMap;
            if (customActionMap == null)
            {
                return new ValidationResult(true, null);
            }

            // A matching key fails only when its row differs from the selected item's row. For
            // example, renaming to a name held by another row fails.
            if (customActionMap.ContainsKey(newActionName)
                && customActionMap[newActionName].CurrentMsiRow != currentSequenceItem.MsiRow)
            {
                // The {0} placeholder of SameValueInTableMessage receives the table name.
                return new ValidationResult(false, 
                    string.Format(ResxTranslationProvider.TranslateFromResource("SameValueInTableMessage"), "CustomAction"));
            }
            return new ValidationResult(true, null);
        }
    }
}
