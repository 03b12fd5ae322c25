/*
 * Composite key for class rows, made of a CLSID string plus context and component Identifiers. It
 * can be built from raw parts, from a ClassRecord or from a space-separated string, and compares
 * by value for use in hashed collections.
 */
using System;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry
{
    internal class ClassKey: IEquatable<ClassKey>
    {
        private readonly string clsid;
        private readonly Identifier component;
        private readonly Identifier context;

        public ClassKey(string clsidGuid, Identifier contextId, Identifier componentId)
        {
            clsid = clsidGuid;
            context = contextId;
            component = componentId;
        }

        public ClassKey(ClassRecord record)
        {
            clsid = record.CLSID;
            context = record.Context;
            component = record.Component_;
        }

        public ClassKey(string id)
        {
            // Splits on single spaces, so "A B C" gives clsid A, context B and component C. "A  B
            // C" yields four items, one of them empty, and throws.
            var items = id.Split(' ');
            if (items.Length != 3)
            {
                throw new ArgumentException("ID should be in format \"clsid context component\"", nameof(id));
            }

            clsid = items[0];
            context = new Identifier(items[1]);
            component = new Identifier(items[2]);
        }

        /// <summary>
        /// Equality compares clsid, context and component; a null argument is not equal.
        /// </summary>
        public bool Equals(ClassKey other)
        {
            if (other is null)
            {
                return false;
            }

            // Identifiers are compared through static object.Equals, so two null contexts or two
            // null components count as equal.
            return string.Equals(clsid, other.clsid) && Equals(context, other.context) && Equals(component, other.component);
        }

        public override int GetHashCode()
        {
            return clsid.GetHashCode() ^ context.GetHashCode() ^ component.GetHashCode();
        }
    }
}
