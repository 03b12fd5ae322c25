/*
 * Builds version strings from constant parts at compile time: ShortVersion is "6.6", Version is
 * "6.6.1" and FullVersion is "6.6.1.2100"; PayloadBytes is null until something assigns it.
 */
namespace Lorvevo.LibV {
	public static class LibVVersionInfo {
		internal const string MajorPart = "6";
		internal const string MinorPart = "6";
		internal const string RevisionPart = "1";
		public const string BUILDVERSION = "2100";
		public const string ShortVersion = MajorPart + "." + MinorPart;
		public const string Version = ShortVersion + "." + RevisionPart;
		public const string FullVersion = Version + "." + BUILDVERSION;
		internal static byte[] PayloadBytes;
	}
}
