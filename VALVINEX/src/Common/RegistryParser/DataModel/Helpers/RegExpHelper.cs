/*
 * Holds the shared regular expressions used to split .reg value text, and a routine that turns
 * bracket escapes of the form [\c] into the bare character c.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace VALVINEX.Common.RegistryParser.DataModel.Helpers
{
	public class RegExpHelper
    {
        /// <summary>
        /// The parent regex.
        /// </summary>
        public static Regex ParentRegex = new Regex("[^\\\\]*$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.IgnorePatternWhitespace);

        public static string UnescapeCharacters(string inputString)
        {            
            // Each match captures the single character after the backslash, so "[\]]" captures
            // "]".
            var matches = new Regex(@"\[\\(.)\]").Matches(inputString);
            var symbols = new List<string>(matches.Count);

            foreach (Match match in matches)
            {
                if (match.Groups != null && match.Groups.Count >= 2)
                {
                    symbols.Add(match.Groups[1].Value);
                }
            }

            // Each captured character is replaced everywhere in the string, so "a[\]]b[\]]"
            // becomes "a]b]"; a repeated capture only repeats a replacement that has already been
            // done.
            symbols.ForEach(symbolToReplace =>
            {
                inputString = inputString.Replace(@"[\" + symbolToReplace + "]", symbolToReplace);
            });

            return inputString;
        }

        /// <summary>
        /// The parse name value.
        /// </summary>
        public static Regex ParseNameValue = new Regex(@"((?<type>dword|hex(|\([\da-f]+\))):)?(?<value>.+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase
                                                                                                                | RegexOptions.CultureInvariant);

        /// <summary>
        /// The match escape symbols reg ex.
        /// </summary>
        public static Regex MatchEscapeSymbolsRegEx = new Regex(@"\[\\(.)\]", RegexOptions.Compiled);
    }
}
