/*
 * Same signature as DirectoryErrorHandler: a sender and a CharDataTable argument.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace App.SftEncoding {
	internal delegate void ErrorOccurredHandler(object sender, CharDataTable e);
}
