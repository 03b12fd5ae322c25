/*
 * Accepts an exclusion folder path only if it names an existing directory; null, non-string, empty
 * and missing paths all get the same warning text.
 */
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class ExclusionFolderPathValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(false, Messages.GetText("configuration_tbWarnExclPath"));
            }

            var path = value as string;
            if (string.IsNullOrEmpty(path))
            {
                return new ValidationResult(false, Messages.GetText("configuration_tbWarnExclPath"));
            }
            // ZlpDirectoryInfo is used so that paths longer than the classic Windows limit can
            // still be checked.
            var directoryInfo = new ZlpDirectoryInfo(path);
            if (!directoryInfo.Exists)
            {
                return new ValidationResult(false, Messages.GetText("configuration_tbWarnExclPath"));
            }
            return new ValidationResult(true, null);
        }
    }
}
