/*
 * Composite key for ODBC data source attribute rows, pairing a data source Identifier with an
 * attribute name. It can be built from parts, from an ODBCSourceAttributeRecord or from a
 * "DataSource Attribute" string, and compares by value.
 */
using System;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry
{
    internal class ODBCSourceAttributeKey : IEquatable<ODBCSourceAttributeKey>
    {
        private readonly Identifier dataSource;
        private readonly string attribute;

        public ODBCSourceAttributeKey(Identifier dataSourceId, string attribute)
        {
            dataSource = dataSourceId;
            this.attribute = attribute;
        }

        public ODBCSourceAttributeKey(ODBCSourceAttributeRecord record)
        {
            dataSource = record.DataSource_;
            attribute = record.Attribute;
        }

        public ODBCSourceAttributeKey(string id)
        {
            var items = id.Split(' ');
            // Requires exactly two space-separated parts. "S A" works, while "S" alone or "S A "
            // with a trailing space gives a different count and throws.
            if (items.Length != 2)
            {
                throw new ArgumentException("ID should be in format \"DataSource Attribute\"", nameof(id));
            }
            dataSource = items[0];
            attribute = items[1];
        }

        public Identifier DataSource
        {
            get { return dataSource; }
        }

        public string Attribute
        {
            get { return attribute; }
        }

        /// <summary>
        /// Equality compares data source and attribute; null is never equal.
        /// </summary>
        public bool Equals(ODBCSourceAttributeKey other)
        {
            return other != null && Equals(dataSource, other.dataSource) && string.Equals(attribute, other.attribute);
        }

        public override int GetHashCode()
        {
            // XORs both field hashes so that equal keys hash alike; both fields must be non-null
            // for this to succeed.
            return dataSource.GetHashCode() ^ attribute.GetHashCode();
        }
    }
}
