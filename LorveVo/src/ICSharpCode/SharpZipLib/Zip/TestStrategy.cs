namespace ICSharpCode.SharpZipLib.Zip {
	/// <summary>
	/// Determines how far a test run goes.
	/// </summary>
	internal enum TestStrategy : int {
		/// <summary>
		/// Find the first error and return.
		/// </summary>
		FindFirstError = 0,

		/// <summary>
		/// Find all tests and their outcomes.
		/// </summary>
		FindAllErrors = 1,
	}
}
