using BusinessLayer.Configurations;
using System.Globalization;
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    /// <summary>
    /// Business rule for checking if the diff file already exist in application database
    /// </summary>
    public class DiffFileExistsValidationRule : ValidationRule
    {
        /// <summary>
        /// Validates if file exists in the application package directory
        /// </summary>
        /// <param name="value">Value to validate</param>
        /// <param name="cultureInfo">In wich culture was made this action</param>
        /// <returns></returns>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string name = value as string;
            // An empty name passes here because another rule reports missing names; this rule only
            // rejects a name whose folder already exists under the package folder.
            if (string.IsNullOrEmpty(name))
            {
                return new ValidationResult(true, null);
            }

            var dir = new ZlpDirectoryInfo(ZlpPathHelper.Combine(GeneralConfiguration.PackageFolder, name));
            if (dir.Exists)
            {
                return new ValidationResult(false, Messages.GetText("CaptureWizardPackageNameIsInUse"));
            }

            return new ValidationResult(true, null);
        }
    }
}
