/*
 * Accepts a path only when nothing exists there yet, optionally resolving it under the package
 * folder first.
 */
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class PathExistsValidationRule : ValidationRule
    {
        /// <summary>
        /// When true, the value is taken as relative to GeneralConfiguration.PackageFolder; with a
        /// package folder of C:\Pkg, App becomes C:\Pkg\App before the checks.
        /// </summary>
        public bool NeedToAddProjectFolder { get; set; }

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
            if (NeedToAddProjectFolder)
            {
                path = ZlpPathHelper.Combine(GeneralConfiguration.PackageFolder, path);
            }
            // Both checks run before either result is used. An existing file is reported ahead of
            // a directory, and the value passes only when neither exists.
            bool fileExists = ZlpIOHelper.FileExists(path);
            bool isDir = ZlpIOHelper.DirectoryExists(path);
            if (fileExists)
            {
                return new ValidationResult(false, Messages.GetText("AlreadyExistsFileWarningToolTip"));
            }
            if (isDir)
            {
                return new ValidationResult(false, Messages.GetText("AlreadyExistsDirectoryWarningToolTip"));
            }
            return new ValidationResult(true, null);
        }
    }
}
