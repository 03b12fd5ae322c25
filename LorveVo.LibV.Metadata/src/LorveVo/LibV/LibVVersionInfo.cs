/*
 * Holds the library version parts as string constants and joins them into short, normal and full
 * version strings.
 */
namespace Lorvevo.LibV
{
    #region LibVVersionInfo

    public static class LibVVersionInfo
    {
        internal const string Major = "6";
        internal const string Minor = "6";
        internal const string Revision = "1";

        public const string BUILDVERSION = "2100";
        public const string ShortVersion = Major + "." + Minor;
        public const string Version = Major + "." + Minor + "." + Revision;
        /// <summary>
        /// With the current parts this gives "6.6.1.2100"; const values are folded at compile time,
        /// so callers embed the text.
        /// </summary>
        public const string FullVersion = Major + "." + Minor + "." + Revision + "." + BUILDVERSION;
    }

    #endregion
}
