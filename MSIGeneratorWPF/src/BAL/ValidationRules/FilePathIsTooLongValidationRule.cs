/*
 * Rejects a path whose total length exceeds GeneralConfiguration.MaxLenghtFileFolderName; null,
 * non-string and empty values get the empty-path message.
 */
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class FilePathIsTooLongValidationRule : ValidationRule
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
            // The whole string is measured, folders and extension included, so a path of exactly
            // the limit passes and one character more fails.
            if (filePath.Length > GeneralConfiguration.MaxLenghtFileFolderName)
            {
                return new ValidationResult(false, Messages.GetText("FilePathLongWarningToolTip"));
            }

            return new ValidationResult(true, null);
        }

    }
}
