/*
 * Delegate type for handlers that get a sender and directory event arguments.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace App.SftEncoding {
	internal delegate void DirectoryScannedHandler(object sender, DirectoryEventArgs e);
}
