/*
 * Accepts a profiles folder path only when it names an existing directory; null, non-string, empty
 * and missing paths share one warning.
 */
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class ProfilesFolderPathValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(false, Messages.GetText("configuration_tbWarnProfPath"));
            }

            var path = value as string;
            if (string.IsNullOrEmpty(path))
            {
                return new ValidationResult(false, Messages.GetText("configuration_tbWarnProfPath"));
            }
            // ZlpDirectoryInfo handles paths longer than the classic Windows limit, so a deeply
            // nested profiles folder can still be found.
            var directoryInfo = new ZlpDirectoryInfo(path);
            if (!directoryInfo.Exists)
            {
                return new ValidationResult(false, Messages.GetText("configuration_tbWarnProfPath"));
            }
            return new ValidationResult(true, null);
        }
    }
}
