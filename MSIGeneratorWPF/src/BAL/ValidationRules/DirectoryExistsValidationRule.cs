/*
 * Validates a project path by requiring that its directory part does not exist yet; null,
 * non-string and empty values are rejected with the empty-path message.
 */
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    /// <summary>
    /// Check target project directory. It should not exist yet
    /// </summary>
    public class DirectoryExistsValidationRule : ValidationRule
    {

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(false, Messages.GetText("EmptyPathWarningToolTip"));
            }
            var path = value as string;
            if (string.IsNullOrEmpty(path))
            {
                return new ValidationResult(false, Messages.GetText("EmptyPathWarningToolTip"));
            }

            // Only the directory part is tested. For C:\Projects\App\App.xyz the rule checks
            // C:\Projects\App, and the value passes only when that directory is missing.
            if (!ZlpIOHelper.DirectoryExists(ZlpPathHelper.GetDirectoryPathNameFromFilePath(path)))
            {
                return new ValidationResult(true, null);
            }
            return new ValidationResult(false, Messages.GetText("ProjectPathExists"));
        }
    }
}
