/*
 * Holds the library's version as compile-time string constants, from the separate major, minor and
 * patch parts to the combined short, three-part and four-part forms.
 */
using LorveVo.LibV;
using System;

namespace LorveVo.LibV {
    public static class LibVVersionInfo {
        internal const string MajorVersion = "6";
        internal const string MinorVersion = "6";
        internal const string PatchVersion = "1";

        public const string BUILDVERSION = "2100";

        public const string ShortVersion = "6.6";

        public const string Version = "6.6.1";

        /// <summary>
        /// Each combined string is a literal, not built from the parts above, so changing any part
        /// means editing every combined string to match.
        /// </summary>
        public const string FullVersion = "6.6.1.2100";
        internal static char[] KeyChars = "KEY_PLACEHOLDER".ToCharArray();
    }
}
