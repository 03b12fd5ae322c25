using System.Globalization;
using System.IO;
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    /// <summary>
    /// Business rule for checking if the entered path for project is valid or not
    /// </summary>
    public class DiffFilePathValidationRule : ValidationRule
    {
        /// <summary>
        /// Validates if path project folder contains right path
        /// </summary>
        /// <param name="value">Value to validate</param>
        /// <param name="cultureInfo">In wich culture was made this action</param>
        /// <returns></returns>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string errMsg = Messages.GetText("ProjectPathEmptyWarningToolTip");
            if (value == null)
            {
                return new ValidationResult(false, errMsg);
            }

            string path = value as string;
            if (string.IsNullOrEmpty(path))
            {
                return new ValidationResult(false, errMsg);
            }

            // Only the FileInfo constructor's view of the path is tested. An over-long path is
            // accepted, and any other exception marks the path as invalid.
            try
            {
                new FileInfo(path);
            }
            catch (PathTooLongException)
            {
                return new ValidationResult(true, null);
            }
            catch
            {
                return new ValidationResult(false, Messages.GetText("ProjectPathWarning"));
            }

            return new ValidationResult(true, null);
        }
    }
}
