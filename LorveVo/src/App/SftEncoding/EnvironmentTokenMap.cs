/*
 * Holds two static lookup tables from strings to integers, both null until assigned.
 */
namespace App.SftEncoding
{
	internal sealed class EnvironmentTokenMap {
		static internal System.Collections.Generic.Dictionary<string, int> SymbolIndex;

		static internal System.Collections.Generic.Dictionary<string, int> AliasIndex;
	}
}
