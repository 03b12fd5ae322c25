/*
 * Requires a non-empty file name that contains no character from Path.GetInvalidFileNameChars;
 * null and non-string values count as empty.
 */
using System.Windows.Controls;
using System.Linq;
using System.IO;
using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class FileNameValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(false, Messages.GetText("EmptyFileNameWarningToolTip"));
            }
            var text = value as string;
            if (string.IsNullOrEmpty(text))
            {
                return new ValidationResult(false, Messages.GetText("EmptyFileNameWarningToolTip"));
            }
            // Backslash, slash and colon are in the invalid set, so a full path such as
            // C:\temp\a.txt is rejected here and only a bare name passes.
            if (text.Any(ch => Path.GetInvalidFileNameChars().Contains(ch)))
            {
                return new ValidationResult(false, Messages.GetText("FileNameInvalidCharsWarningToolTip"));
            }
            return new ValidationResult(true, null);
        }
    }
}
