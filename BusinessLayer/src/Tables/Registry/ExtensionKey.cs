/*
 * Identifies an extension record by its extension text and owning component, taken from explicit
 * values, from a record or from a space-separated id string. Equality and hashing both use only
 * these two fields, so keys built any of the three ways match when their parts match.
 */
using System;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// Key of an extension record: extension plus component.
    /// </summary>
    internal class ExtensionKey: IEquatable<ExtensionKey>
    {
        private readonly string extension;
        private readonly Identifier component;

        public ExtensionKey(string extensionId, Identifier componentId)
        {
            extension = extensionId;
            component = componentId;
        }

        public ExtensionKey(ExtensionRecord record)
        {
            extension = record.Extension;
            component = record.Component_;
        }

        /// <summary>
        /// Expects "extension component" as exactly two space-separated parts; other counts throw.
        /// </summary>
        public ExtensionKey(string id)
        {
            // Splits on single spaces: "txt Comp" gives extension "txt" and component "Comp",
            // while "txt" or "a  b" (three parts, one empty) is rejected.
            var items = id.Split(' ');
            if (items.Length != 2)
            {
                throw new ArgumentException("ID should be in format \"extension component\"", nameof(id));
            }
            extension = items[0];
            component = new Identifier(items[1]);
        }

        public string Extension
        {
            get { return extension; }
        }

        public Identifier Component
        {
            get { return component; }
        }

        /// <summary>
        /// Equality compares extension and component.
        /// </summary>
        public bool Equals(ExtensionKey other)
        {
            // The == string comparison is ordinal and case-sensitive, and a null argument throws
            // because other is dereferenced.
            return extension == other.extension && Equals(component, other.component);
        }

        public override int GetHashCode()
        {
            // XOR combines the same two fields Equals compares; a null extension or component
            // throws here.
            return extension.GetHashCode() ^ component.GetHashCode();
        }
    }
}
