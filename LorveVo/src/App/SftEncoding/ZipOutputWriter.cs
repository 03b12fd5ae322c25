/*
 * Adds settings for the comment, compression level and Zip64 mode on top of the deflater base,
 * plus helpers that write little-endian integers and pass data along in 4096-byte slices. SetLevel
 * updates both an inner object and a stored copy, but GetLevel reads only the inner one.
 */
using System;
using ICSharpCode.SharpZipLib.Zip;

namespace App.SftEncoding {
	internal sealed class ZipOutputWriter : DeflaterBase
	{
		public bool HasNoStream {
			get { return kn == null; }
		}

		/// <summary>
		/// Set the comment.
		/// </summary>
		/// <exception cref="ArgumentOutOfRangeException">
		/// Encoded comment length is greater than 0xffff.
		/// </exception>
		public void SetComment(string comment) {
			byte[] encoded = CommentEncoder.ႣႥ(comment);

			// The check runs before assignment, so a comment that is too long leaves the earlier
			// one in place.
			if (encoded.Length > 0xffff) {
				throw new ArgumentOutOfRangeException("comment");
			}

			ku = encoded;
		}

		public void SetLevel(int level)
		{
			ki.Ⴜ(level);
			kq = level;
		}

		public int GetLevel()
		{
			return ki.ႥႤ();
		}

		/// <summary>
		/// Get / set a value indicating wether Zip64 extensions should be used.
		/// </summary>
		public UseZip64 Zip64Mode {
			get { return ky; }
			set { ky = value; }
		}

		#region Local Header
		/// <summary>
		/// Low byte first: 0x1234 is written as 0x34, then 0x12.
		/// </summary>
		void WriteLeShort(int value)
		{
			kj.WriteByte((byte)(value & 0xff));
			kj.WriteByte((byte)((value >> 8) & 0xff));
		}

		void WriteLeInt(int value)
		{
			WriteLeShort(value);
			WriteLeShort(value >> 16);
		}

		void WriteLeLong(long value)
		{
			WriteLeInt((int)value);
			WriteLeInt((int)(value >> 32));
		}
		#endregion
		#region Deflater Support

		/// <summary>
		/// Copies into a scratch buffer, hands each slice to the base class and then writes it out;
		/// 10000 bytes go as 4096, 4096 and 1808.
		/// </summary>
		void WriteBuffered(byte[] data, int offset, int count)
		{
			byte[] buffer = new byte[4096];

			while (count > 0) {
				int chunk = count < 4096 ? count : 4096;
				Array.Copy(data, offset, buffer, 0, chunk);
				base.Ⴈ(buffer, 0, chunk);

				kj.Write(buffer, 0, chunk);
				offset += chunk;
				count -= chunk;
			}
		}
		#endregion
	}
}
