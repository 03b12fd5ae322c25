using System;
using System.Text.RegularExpressions;

namespace BusinessLayer.Snapshots.Snapshots.Filtering
{
    /// <summary>
    /// Tests exclusion rules (regular expressions on a resource's location and name) against paths.
    /// </summary>
    public static class FilterManager
    {
        /// <summary>
        /// result: the text matches the rule. With location and name both used, the location is
        /// matched against the text without its file name and the name against fileName; with one
        /// of them, it is matched against the whole text. False when a pattern is no valid
        /// regular expression.
        /// </summary>
        public static bool ExpresionTest(bool usedLoc, string location, string text, bool usedName, string name, string fileName, ref bool result)
        {
            try
            {
                fileName = fileName ?? string.Empty;
                string locationText = usedName ? text.Substring(0, text.Length - fileName.Length).TrimEnd('\\') : text;
                string nameText = usedLoc ? fileName : text;
                result = (!usedLoc || Regex.IsMatch(locationText, location, RegexOptions.IgnoreCase))
                         && (!usedName || Regex.IsMatch(nameText, name, RegexOptions.IgnoreCase));
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
