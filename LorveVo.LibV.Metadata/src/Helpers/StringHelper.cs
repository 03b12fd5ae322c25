/*
 * Makes a string initial-capital, with invariant culture rules: upper-cases the first character
 * and lower-cases the rest.
 */
using System;

namespace LorveVo.LibV.Metadata.Helpers
{
    static class StringHelper        {        
        /// <summary>
        /// Null or empty input is returned unchanged; for example, "hELLO" becomes "Hello".
        /// </summary>
        internal static string Capitalize(string value) { if (string.IsNullOrEmpty(value)) return value;
        
            switch (value.Length)
            {
                case 1: return char.ToUpperInvariant(value[0]).ToString();
                default: return char.ToUpperInvariant(value[0]) + value.Substring(1).ToLowerInvariant();
            }
        }
    }

    
}
