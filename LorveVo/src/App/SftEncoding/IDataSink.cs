/*
 * Contract for a byte sink that counts the bytes written and can be reset.
 */
namespace App.SftEncoding {
	internal interface IDataSink {
		long BytesWritten { get; }

		void Reset();

		void Write(int value);

		void Write(byte[] data);

		void Write(byte[] data, int offset, int count);
	}
}
