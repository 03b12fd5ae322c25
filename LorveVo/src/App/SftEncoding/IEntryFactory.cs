/*
 * Contract for creating or looking up file and directory entries by name, with a name mapper that
 * can be swapped.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace App.SftEncoding {
	internal interface IEntryFactory {
		ByteData MakeFile(string name);

		ByteData MakeDirectory(string name, bool option);

		ByteData FindEntry(string name);

		ByteData FindDirectory(string name, bool option);

		INameMapper NameMapper { get; set; }
	}
}
