/*
 * Holds an integer field as a nullable int and converts it to and from text with the invariant
 * culture. Empty text maps to null or 0, depending on whether the column is nullable.
 */
using System;
using System.Globalization;

namespace VALVINEX.Common.MsiDllWrapper
{
    class MSIValueInt : IMSIValue
    {
        public MSIValueInt(int? value, MSIColumnInfo colInfo)
        {
            ColumnInfo = colInfo;
            IntegerData = value;
        }

        public MSIColumnInfo ColumnInfo { get; private set; }
        public Int32? IntegerData { get; set; }

        public string StringData
        {
            get
            {
                if (ColumnInfo == null) return string.Empty;
                // A null value prints as empty for a nullable column and as "0" otherwise.
                if (IntegerData == null) return ColumnInfo.IsNullable ? string.Empty : "0";
                return IntegerData.Value.ToString(CultureInfo.InvariantCulture);
            }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    IntegerData = ColumnInfo.IsNullable ? (int?)null : 0;
                    return;
                }
                int iValue = 0;
                // Text that does not parse, such as "abc", leaves the current value unchanged.
                if (Int32.TryParse(value, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out iValue))
                    IntegerData = iValue;
            }
        }

        public override string ToString()
        {
            return StringData;
        }
    }
}
