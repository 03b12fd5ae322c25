/*
 * Checks an MSI file name: it must not be blank, must contain no invalid file-name characters, and
 * must end in .msi.
 */
using System.Windows.Controls;
using System.Linq;
using System.IO;
using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class MsiFileNameValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(false, Messages.GetText("EmptyMsiFilePathWarningToolTip"));
            }
            var filePath = value as string;
            // Whitespace-only names are rejected here as empty.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return new ValidationResult(false, Messages.GetText("EmptyMsiFilePathWarningToolTip"));
            }
            // Path separators count as invalid, so only a bare name passes: setup.msi is accepted,
            // while C:\out\setup.msi is rejected before the extension check.
            if (filePath.Any(ch => Path.GetInvalidFileNameChars().Contains(ch)))
            {
                return new ValidationResult(false, Messages.GetText("FileNameInvalidCharsWarningToolTip"));
            }
            // The extension must be ".msi" in any letter case, so "SETUP.MSI" passes.
            var extension = Path.GetExtension(filePath);
            // A name with no extension yields an empty extension and fails, as does setup.msi.bak,
            // whose extension is .bak.
            if (!extension.Equals(".msi", System.StringComparison.CurrentCultureIgnoreCase))
            {
                return new ValidationResult(false, Messages.GetText("InvalidMSIExtention"));
            }
            return new ValidationResult(true, null);
        }
    }
}
