/*
 * Delegate type for handlers that get a sender and a CharDataTable.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace App.SftEncoding {
	internal delegate void DirectoryErrorHandler(object sender, CharDataTable e);
}
