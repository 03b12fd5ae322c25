/*
 * Identifies a validation record by table and column name, built from two strings, a record, or
 * one space-separated string; equality and hashing both use the text "Table\nColumn".
 */
using MSILayer.ColumnDataTypes;
using System;

namespace BusinessLayer.Tables.Core
{
    internal class ValidationKey : IEquatable<ValidationKey>
    {
        #region Properties

        public ValidationKey(string table, string column)
        {
            Table = table;
            Column = column;
        }

        public ValidationKey(ValidationRecord rec)
        {
            Table = rec.Table;
            Column = rec.Column;
        }

        public ValidationKey(string key)
        {
            // Splits at the first space only: "File Component_" gives File and Component_, and a
            // string with no space throws at keys[1].
            var keys = key.Split(new char[] { ' ' }, 2);
            Table = keys[0];
            Column = keys[1];
        }

        public Identifier Table { get; private set; }
        public Identifier Column { get; private set; }

        #endregion

        #region IEquatable implementation

        public bool Equals(ValidationKey other)
        {
            // Equal hash codes count as equal; other must not be null.
            return GetHashCode() == other.GetHashCode();
        }

        public override int GetHashCode()
        {
            return string.Concat(Table, "\n", Column).GetHashCode();
        }

        #endregion
    }
}
