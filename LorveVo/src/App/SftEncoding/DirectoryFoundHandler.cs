/*
 * Delegate type for handlers that get a sender and path event arguments.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace App.SftEncoding {
	internal delegate void DirectoryFoundHandler(object sender, PathEventArgs e);
}
