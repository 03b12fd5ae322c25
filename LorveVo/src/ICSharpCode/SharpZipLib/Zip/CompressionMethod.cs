/*
 * Method codes are explicit and have gaps, for example Deflated is 8 and BZip2 is 11.
 */
namespace ICSharpCode.SharpZipLib.Zip {
	internal enum CompressionMethod : int {
		Stored = 0,

		Deflated = 8,

		Deflate64 = 9,

		BZip2 = 11,

		WinZipAES = 99
	}
}
