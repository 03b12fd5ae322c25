/*
 * Checks that a value is not already a key in the sequence table map picked by the custom action
 * view's SequenceListFilterSelected, unless that key belongs to the selected item's own row. All
 * context and maps come from the global main window view model. When the context or the chosen map
 * is missing, the value passes.
 */
using System.Globalization;
using System.Windows.Controls;
using Tordadex.MsiEditor.Constants.Enums;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Models;
using TranslationByMarkupExtension;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    public class UniqueSequenceValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var customActionVm = GeneralConfig.MainWindowViewModel?.CurrentView?.CustomActionViewModel;
            var currentSequenceItem = customActionVm?.SelectedSequenceItem;
            // A value passes unchecked when it is not a string, is empty, no item is selected, or
            // it equals the selected item's Action string.
            if (!(value is string newSequence) || currentSequenceItem == null
                                               || string.IsNullOrEmpty(newSequence) 
                                               || string.Equals(currentSequenceItem.Action, newSequence))
            {
                return new ValidationResult(true, null);
            }
            // This chain uses no null-conditional operators. It is reached only after
            // currentSequenceItem was read as non-null, which required every link of the chain to
            // be non-null when read above.
            switch (GeneralConfig.MainWindowViewModel.CurrentView.CustomActionViewModel.SequenceListFilterSelected)
            {
                // Each case follows the same steps: fetch that table's map, pass if the map is
                // absent, and fail only when the key exists on a different row.
                case SequenceItemType.InstallExecuteSequenceItem:
                {
                    var installExecuteSequenceMap = GeneralConfig.MainWindowViewModel?.CurrentView?.LookupMaps?.InstallExecuteSequenceMap;
                    if (installExecuteSequenceMap == null)
                    {
                        return new ValidationResult(true, null);
                    }

                    // For example, if key "X" maps to row R1, the value fails while R2 is selected
                    // and passes while R1 is selected.
                    if (installExecuteSequenceMap.ContainsKey(newSequence)
                        && installExecuteSequenceMap[newSequence].CurrentMsiRow != currentSequenceItem.MsiRow)
                    {
                        return new ValidationResult(false, 
                            string.Format(ResxTranslationProvider.TranslateFromResource("SameValueInTableMessage"), "InstallExecuteSequence"));
                    }

                    break;
                }
                // The message for this case names the table InstallUISequence, with "UI" in
                // capitals.
                case SequenceItemType.InstallUiSequenceItem:
                {
                    var installUiSequenceMap = GeneralConfig.MainWindowViewModel?.CurrentView?.LookupMaps?.InstallUiSequenceMap;
                    if (installUiSequenceMap == null)
                    {
                        return new ValidationResult(true, null);
                    }

                    if (installUiSequenceMap.ContainsKey(newSequence)
                        && installUiSequenceMap[newSequence].CurrentMsiRow != currentSequenceItem.MsiRow)
                    {
                        return new ValidationResult(false, 
                            string.Format(ResxTranslationProvider.TranslateFromResource("SameValueInTableMessage"), "InstallUISequence"));
                    }
                    break;
                }
                // The admin execute sequence is checked against its own map, so equal keys in
                // other sequence tables do not conflict.
                case SequenceItemType.AdminExecuteSequenceItem:
                {
                    var adminExecuteSequenceMap = GeneralConfig.MainWindowViewModel?.CurrentView?.LookupMaps?.AdminExecuteSequenceMap;
                    if (adminExecuteSequenceMap == null)
                    {
                        return new ValidationResult(true, null);
                    }

                    if (adminExecuteSequenceMap.ContainsKey(newSequence)
                        && adminExecuteSequenceMap[newSequence].CurrentMsiRow != currentSequenceItem.MsiRow)
                    {
                        return new ValidationResult(false, 
                            string.Format(ResxTranslationProvider.TranslateFromResource("SameValueInTableMessage"), "AdminExecuteSequence"));
                    }
                    break;
                }

            }
            
            
            // Filter values other than the three listed cases leave the switch and pass.
            return new ValidationResult(true, null);
        }
    }
}
