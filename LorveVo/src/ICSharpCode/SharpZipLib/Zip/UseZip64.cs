namespace ICSharpCode.SharpZipLib.Zip {
	/// <summary>
	/// Determines whether the Zip64 extensions are used when creating
	/// a ZipFile or ZipOuptutStream.
	/// </summary>
	internal enum UseZip64 : int {
		/// <summary>
		/// Zip64 will not be forced on entries during processing.
		/// </summary>
		Off     = 0,

		/// <summary>
		/// Zip64 should always be used.
		/// </summary>
		On      = 1,

		/// <summary>
		/// #ZipLib will use Zip64 when it deems it necessary.
		/// </summary>
		Dynamic = 2,
	}
}
