/*
 * Contract for any object that can hand out a stream on request.
 */
using ICSharpCode.SharpZipLib.Zip;
using System.IO;

namespace App.SftEncoding {
	internal interface IStreamSource {
		System.IO.Stream GetStream();
	}
}
