using BusinessLayer.Common;
using BusinessLayer.Configurations;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    /// <summary>
    /// Business rule for checking if the entered name of package is valid
    /// </summary>
    public class DiffFileNameValidationRule : ValidationRule
    {
        /// <summary>
        /// Validates value populated with valid name characters
        /// </summary>
        /// <param name="value">Value to validate</param>
        /// <param name="cultureInfo">In which culture was made this action</param>
        /// <returns></returns>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string packageName = value as string;
            if (string.IsNullOrEmpty(packageName))
            {
                return new ValidationResult(false, Messages.GetText("CaptureWizardPackageNameIsMandatory"));
            }

            string path = ZlpPathHelper.Combine(GeneralConfiguration.PackageFolder, packageName);
            Regex regex = new Regex(@"[<>:""/\\\|\?\*]+", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
            // Rejects the characters that Windows does not allow in file names, so the name can be
            // used as a folder under the package folder.
            if (regex.IsMatch(packageName))
            {
                return new ValidationResult(false, Messages.GetText("PackageNameRestrictionMessage"));
            }

            // The FileInfo is built only to see whether the constructor accepts the name. A name
            // that is only too long still passes, because long paths are handled through
            // ZetaLongPaths.
            try
            {
                new FileInfo(packageName);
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
