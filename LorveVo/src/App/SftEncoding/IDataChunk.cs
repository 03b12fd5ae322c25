/*
 * Contract for a data chunk with an id that takes in byte ranges and hands back bytes.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace App.SftEncoding {
	internal interface IDataChunk {
		short ChunkId { get; }

		void Feed(byte[] data, int offset, int count);

		byte[] Drain();
	}
}
