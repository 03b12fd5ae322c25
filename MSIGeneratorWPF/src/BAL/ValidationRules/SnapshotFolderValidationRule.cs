/*
 * Requires the snapshot folder to exist; null, non-string, empty and missing paths all get the
 * same does-not-exist message.
 */
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class SnapshotFolderValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(false, Messages.GetText("configuration_SnapshotFolderDoesntExist"));
            }

            var path = value as string;
            if (string.IsNullOrEmpty(path))
            {
                return new ValidationResult(false, Messages.GetText("configuration_SnapshotFolderDoesntExist"));
            }
            // ZlpDirectoryInfo is used so that folders with long paths can still be found; the
            // path is used as given, without trimming.
            var directoryInfo = new ZlpDirectoryInfo(path);
            if (!directoryInfo.Exists)
            {
                return new ValidationResult(false, Messages.GetText("configuration_SnapshotFolderDoesntExist"));
            }
            return new ValidationResult(true, null);
        }
    }
}
