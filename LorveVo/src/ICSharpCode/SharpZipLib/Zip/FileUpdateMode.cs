namespace ICSharpCode.SharpZipLib.Zip {
	/// <summary>
	/// Defines the desired handling when updating compressed archives.
	/// </summary>
	internal enum FileUpdateMode : int {
		/// <summary>
		/// Finds equivalent files by name updates them as if they were direct.
		/// </summary>
		Safe = 0,

		/// <summary>
		/// Update files directly.  Use only if you are sure that the update will be successful.
		/// </summary>
		Direct = 1,
	}
}
