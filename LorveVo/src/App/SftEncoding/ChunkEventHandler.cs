/*
 * Delegate type for handlers that get a sender and chunk event arguments.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace App.SftEncoding {
	internal delegate void ChunkEventHandler(object sender, ChunkEventArgs e);
}
