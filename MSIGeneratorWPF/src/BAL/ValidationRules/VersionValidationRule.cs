/*
 * Accepts versions of two to four dot-separated numbers, each within a fixed range.
 */
using System;
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    class VersionValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            var stringValue = value as string;
            Version version;
            // Version.TryParse needs at least two parts, so a bare 1 fails with the format
            // message, as do blank and non-string values.
            if (!string.IsNullOrWhiteSpace(stringValue) && Version.TryParse(stringValue, out version))
            {
                // A missing build or revision part reads as -1 and is allowed. 1.2 and
                // 255.255.65535.65535 pass, while 256.0 fails with the range message.
                if (version.Major >= 0 && version.Major <= 255 &&
                    (version.Minor >= 0 && version.Minor <= 255) &&
                    (version.Build == -1 || (version.Build >= 0 && version.Build <= 65535)) &&
                    (version.Revision == -1 || (version.Revision >= 0 && version.Revision <= 65535)))
                {
                    return new ValidationResult(true, null);
                }
                return new ValidationResult(false, Messages.GetText("VersionRange"));
            }
            return new ValidationResult(false, Messages.GetText("VersionFormat"));
        }
    }

}
