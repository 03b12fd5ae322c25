/*
 * Checks a GUID field only while the create-MSI wrapper has ChechGenerateGUIDs set; at any other
 * time every value passes.
 */
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;
using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class GuidValidationRule : System.Windows.Controls.ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            var text = value as string;
            // If no wrapper is registered for FormName.CreateMSI, or it is not a CreateMSIWrapper,
            // the rule has nothing to consult and accepts the value.
            var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
            if (createMsiWrapper == null)
            {
                return new ValidationResult(true, null);
            }
            if (createMsiWrapper.ChechGenerateGUIDs)
            {
                // A null text means the value was null or not a string, and it fails; an empty
                // string is accepted as a blank field.
                if (text == null)
                {
                    return new ValidationResult(false, Messages.GetText("EmptyValue"));
                }
                if (text == string.Empty)
                {
                    return new ValidationResult(true, null);
                }
                System.Guid val;
                // Guid.TryParse accepts the standard forms with or without hyphens and braces, so
                // a 32-hex-digit value and its hyphenated 8-4-4-4-12 form both pass.
                if (!System.Guid.TryParse(text, out val))
                {
                    return new ValidationResult(false, Messages.GetText("ErrorNotValidValue"));
                }
                return new ValidationResult(true, null);
            }
            return new ValidationResult(true, null);
        }
    }
}
