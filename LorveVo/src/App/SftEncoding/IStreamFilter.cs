/*
 * Contract for opening a stream or wrapping an existing one, then finishing.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace App.SftEncoding {
	internal interface IStreamFilter {
		System.IO.Stream OpenStream();

		System.IO.Stream Wrap(System.IO.Stream stream);

		void Finish();
	}
}
