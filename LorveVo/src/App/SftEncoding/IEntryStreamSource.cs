/*
 * Contract for opening a stream over the named entry of the given data.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace App.SftEncoding {
	internal interface IEntryStreamSource {
		System.IO.Stream OpenEntry(ByteData data, string name);
	}
}
