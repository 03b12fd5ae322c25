using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using BusinessLayer.Common.Messaging;
using MSIGeneratorWPF.Collections;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    /// <summary>
    /// Validation rule to check if there is a key with just same path (disregarding letter case)
    /// </summary>
    public class CheckSamePathInListValidatiobRule : ValidationRule
    {
        /// <summary>
        /// Validates that the value is a correct path which is not already used in the pool
        /// </summary>
        /// <param name="value">Value to validate</param>
        /// <param name="cultureInfo">In which culture was made this action</param>
        /// <returns></returns>
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // value should not be null
            if (value == null)
            {
                return new ValidationResult(false, Messages.GetText("Path_cannot_be_empty"));
            }

            // value should not be an empty string
            string curValue = value as string;
            if (string.IsNullOrEmpty(curValue))
            {
                return new ValidationResult(false, Messages.GetText("Path_cannot_be_empty"));
            }

            // value should meet requirements
            Wrappers.ProfileSettingsWrapper profileWrapper = Pools.GetWrapper(FormName.ProfileSettings) as Wrappers.ProfileSettingsWrapper;
            // Without a profile wrapper there is no pool to compare against, so the value is
            // rejected.
            if (profileWrapper == null)
            {
                return new ValidationResult(false, Messages.GetText("PoolList_is_Empty"));
            }

            // Check for incorrect symbols in name
            char[] invalidCharsOut = Path.GetInvalidPathChars();

            // if this is path without disk
            if (Regex.IsMatch(curValue, @"^([a-z]:|\\\\[^\\]+)(\\[^\\]+)*\\?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) == true)
            {
                // check incorrect chars in folders
                List<string> folders = curValue.Split("\\".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
                if (folders.Count > 0)
                {
                    // remove first one as it contains no symbols (just I:\ for example)
                    folders.RemoveAt(0);
                }

                char[] invalidCharsInFolders = Path.GetInvalidFileNameChars();
                foreach (string item in folders)
                {
                    if (invalidCharsInFolders.Any(ch => item.Contains(ch)) == true)
                    {
                        return new ValidationResult(false, Messages.GetText("Path_has_incorrect_symbols"));
                    }
                }
            }

            // This check also runs after the block above, so anything that does not match the
            // drive or UNC pattern fails here.
            if (invalidCharsOut.Any(ch => curValue.Contains(ch)) == true ||
                Regex.IsMatch(curValue, @"^([a-z]:|\\\\[^\\]+)(\\[^\\]+)*\\?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) == false)
            {
                return new ValidationResult(false, Messages.GetText("Path_has_incorrect_symbols"));
            }

            // value should not alredy exist in pool;
            DispatchedObservableCollection<MsmPoolLocationItem> poolLocations = new DispatchedObservableCollection<MsmPoolLocationItem>();
            poolLocations.AddRange(profileWrapper.MsmPoolList);

            // !!! If this is an EDIT operation, cur. edited value should be excluded from check list
            if (profileWrapper.SelectEditItem != null)
            {
                poolLocations.Remove(profileWrapper.SelectEditItem);
            }

            // The comparison ignores case, so "C:\Pool" and "c:\pool" count as the same path.
            if (poolLocations.Any(el => string.Equals(el.Path.ToLower(), curValue.ToLower())))
            {
                return new ValidationResult(false, Messages.GetText("This_value_already_existed_in_the_pool"));
            }

            return new ValidationResult(true, null);
        }
    }
}
