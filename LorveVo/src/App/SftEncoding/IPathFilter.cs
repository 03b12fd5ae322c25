/*
 * Contract that decides whether a name passes a filter.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace App.SftEncoding {
	internal interface IPathFilter {
		bool Matches(string name);
	}
}
