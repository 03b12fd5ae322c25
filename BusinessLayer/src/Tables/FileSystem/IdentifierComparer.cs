/*
 * Compares Identifier values by their string form with ordinal, case-insensitive rules, so
 * dictionaries and sets treat keys that differ only in letter case as one key.
 */
using System;
using System.Collections.Generic;
using MSILayer.ColumnDataTypes;
using StringComparer = System.StringComparer;

namespace BusinessLayer.Tables.FileSystem
{
    public class IdentifierComparer : IEqualityComparer<Identifier>
    {
        public bool Equals(Identifier x, Identifier y)
        {
            return x.ToString().Equals(y.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(Identifier obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.ToString());
        }
    }
}
