/*
 * Requires a non-blank inventory name.
 */
using System;
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    /// <summary>
    /// Class for validating the name of inventory
    /// </summary>
    public class InventoryNameValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // The as-cast turns a non-string value into null, so non-strings, null, empty and
            // whitespace-only text all fail with the same message.
            if (String.IsNullOrWhiteSpace(value as string))
                return new ValidationResult(false, Messages.GetText("Inventory_Name_is_Empty"));
            return new ValidationResult(true, null);
        }
    }
}
