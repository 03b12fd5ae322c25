/*
 * Rejects a file path whose name part is too long; null, non-string and empty values get the
 * empty-path message instead.
 */
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.Utils;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class FileNameIsTooLongValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(false, Messages.GetText("EmptyPathWarningToolTip"));
            }
            var filePath = value as string;
            if (string.IsNullOrEmpty(filePath))
            {
                return new ValidationResult(false, Messages.GetText("EmptyPathWarningToolTip"));
            }
            // Only the value FileSystemHelper.GetFileNameWithoutExtension returns is measured, not
            // the folders of the path. The limit is inclusive: a name exactly
            // GeneralConfiguration.MaxLenghtFileFolderName characters long passes, and one more
            // character fails.
            string fileName = FileSystemHelper.GetFileNameWithoutExtension(filePath);
            if (fileName.Length > GeneralConfiguration.MaxLenghtFileFolderName)
            {
                return new ValidationResult(false, Messages.GetText("LongFileNameWarningToolTip"));
            }
            return new ValidationResult(true, null);
        }

    }
}
