/*
 * Contract for turning a name into another form and back again.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace App.SftEncoding {
	internal interface INameMapper {
		string MapForward(string name);

		string MapBack(string name);
	}
}
