/*
 * Checks only that an MSI path is non-empty and can be turned into a FileInfo; neither the
 * extension nor the file's existence is checked.
 */
using System;
using System.IO;
using BusinessLayer.Common.Messaging;
using System.Windows.Controls;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public class MsiFilePathValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(false, Messages.GetText("EmptyMsiFilePathWarningToolTip"));
            }
            var filePath = value as string;
            if (String.IsNullOrEmpty(filePath))
            {
                return new ValidationResult(false, Messages.GetText("EmptyMsiFilePathWarningToolTip"));
            }
            try
            {
                // The FileInfo is built only to see whether the constructor throws, and is then
                // discarded.
                new FileInfo(filePath);
            }
            catch (PathTooLongException)
            {
                return new ValidationResult(true, null);
            }
            catch
            {
                return new ValidationResult(false, Messages.GetText("IncorectCharMsiFilePath"));
            }
            return new ValidationResult(true, null);
        }
    }
}
