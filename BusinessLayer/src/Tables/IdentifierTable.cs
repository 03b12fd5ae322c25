/*
 * Specializes the generic table base for Identifier keys, which get their new keys from
 * IdentifierFactory and can use a caller-supplied key comparer.
 */
using MSILayer.ColumnDataTypes;
using System.Collections.Generic;

namespace BusinessLayer.Tables
{
  internal abstract class IdentifierTable<TValue> : TableBase<Identifier, TValue, IdentifierFactory> where TValue : IRecord
  {
    public IdentifierTable()
    {
    }

    protected IdentifierTable(IEqualityComparer<Identifier> comparer)
      : base(comparer)
    {
    }
  }
}
