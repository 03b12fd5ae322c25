using BusinessLayer.Common.Messaging;
using System.Globalization;
using System.Windows.Controls;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    /// <summary>
    /// Business rule for checking if the given diff file is .xml or .mgp
    /// </summary>
    public class DiffFileIsXMLValidationRule : ValidationRule
    {
        /// <summary>
        /// Validates if file has right .xml or .mgp extension
        /// </summary>
        /// <param name="value">Value to validate</param>
        /// <param name="cultureInfo">In wich culture was made this action</param>
        /// <returns></returns>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string errMsg = Messages.GetText("EmptyPathWarningToolTip");
            if (value == null)
            {
                return new ValidationResult(false, errMsg);
            }

            string path = value as string;
            if (string.IsNullOrEmpty(path))
            {
                return new ValidationResult(false, errMsg);
            }

            string extension = ZlpPathHelper.GetExtension(path);
            // The comparison is case-sensitive, so ".XML" or ".MGP" is rejected.
            if (extension != null && (extension.Equals(".xml") || extension.Equals(".mgp")))
            {
                return new ValidationResult(true, null);
            }

            return new ValidationResult(false, Messages.GetText("ProjectPathExtensionWarning"));
        }
    }
}
