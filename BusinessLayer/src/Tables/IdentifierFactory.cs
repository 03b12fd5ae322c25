/*
 * Creates Identifier keys from plain strings, always passing false as the second constructor
 * argument.
 */
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables
{
  internal class IdentifierFactory : IFactory<Identifier>
  {
    public Identifier CreateKey(string key)
    {
      return new Identifier(key, false);
    }
  }
}
