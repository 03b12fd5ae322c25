/*
 * Composite key for ODBC attribute rows, pairing a driver Identifier with an attribute name. It
 * can be built from parts, from an ODBCAttributeRecord or from a "Driver Attribute" string, and
 * compares by value.
 */
using System;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry
{
    internal class ODBCAttributeKey : IEquatable<ODBCAttributeKey>
    {
        private readonly Identifier driver;
        private readonly string attribute;

        public ODBCAttributeKey(Identifier driverId, string attribute)
        {
            driver = driverId;
            this.attribute = attribute;
        }

        public ODBCAttributeKey(ODBCAttributeRecord record)
        {
            driver = record.Driver_;
            attribute = record.Attribute;
        }

        public ODBCAttributeKey(string id)
        {
            // Exactly one single space must separate the two parts: "D A" works. "D A B" or a
            // doubled space gives a count other than 2 and throws.
            var items = id.Split(' ');
            if (items.Length != 2)
            {
                throw new ArgumentException("ID should be in format \"Driver Attribute\"", nameof(id));
            }
            // The raw string is assigned straight to the Identifier field, so this compiles only
            // through a conversion from string that Identifier defines.
            driver = items[0];
            attribute = items[1];
        }

        public Identifier Driver
        {
            get { return driver; }
        }

        public string Attribute
        {
            get { return attribute; }
        }

        /// <summary>
        /// Equality compares driver and attribute; null throws.
        /// </summary>
        public bool Equals(ODBCAttributeKey other)
        {
            return object.Equals(driver, other.driver) && string.Equals(attribute, other.attribute);
        }

        public override int GetHashCode()
        {
            return driver.GetHashCode() ^ attribute.GetHashCode();
        }
    }
}
