using ICSharpCode.SharpZipLib.Zip;

namespace App.SftEncoding {
	/// <summary>
	/// Delegate invoked when processing compressed files.
	/// </summary>
	/// <param name="sender">The sender of the event.</param>
	/// <param name="name">The name of the file for the event.</param>
	internal delegate void ArchiveNameHandler(ArchiveInfo sender, string name);
}
