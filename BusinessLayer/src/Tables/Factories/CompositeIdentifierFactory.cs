/*
 * Builds composite keys that pair an Identifier with a second value of any type.
 */
using System;

namespace BusinessLayer.Tables.Factories
{
	/// <summary>
	/// Factory for composite keys
	/// </summary>
	class CompositeIdentifierFactory<TKey2> : ICompositeFactory<MSILayer.ColumnDataTypes.Identifier, TKey2>
	{
		public Utils.Pair<MSILayer.ColumnDataTypes.Identifier, TKey2> CreateKey(string key)
		{
			// A single string holds no second part, so callers must pass both parts to the
			// overload below.
			throw new NotSupportedException();
		}

		public Utils.Pair<MSILayer.ColumnDataTypes.Identifier, TKey2> CreateKey(MSILayer.ColumnDataTypes.Identifier first, TKey2 second)
		{
			return new Utils.Pair<MSILayer.ColumnDataTypes.Identifier, TKey2>(first, second);
		}
	}
}
