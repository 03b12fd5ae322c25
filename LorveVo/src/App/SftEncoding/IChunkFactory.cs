using ICSharpCode.SharpZipLib.Zip;

namespace App.SftEncoding {
	/// <summary>
	/// Defines factory methods for creating new extra data blocks
	/// </summary>
	internal interface IChunkFactory {
		/// <summary>
		/// Create an instance based on the tag and data provided.
		/// </summary>
		IDataChunk CreateChunk(short tag, byte[] data, int offset, int count);
	}
}
