/*
 * Base for tables keyed by a Pair of an Identifier and a second value of type TKey2, with a helper
 * that builds such a key from a string and that second value.
 */
using BusinessLayer.Tables.Factories;
using BusinessLayer.Utils;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Base
{
    internal abstract class CompositeIdentifierTable<TValue, TKey2> : TableBase<Pair<Identifier, TKey2>, 
        TValue, CompositeIdentifierFactory<TKey2>>
        where TValue : IRecord
    {
        public abstract override string TableName { get; }

        protected Pair<Identifier, TKey2> NewCompositeUniqueKey(string first, TKey2 second)
        {
            var factory = new CompositeIdentifierFactory<TKey2>();
            return factory.CreateKey(new Identifier(first), second);
        }
        
    }
}
