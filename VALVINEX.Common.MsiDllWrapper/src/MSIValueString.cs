/*
 * Holds a string field and offers an integer view of it, parsing and formatting with the invariant
 * culture.
 */
using System;
using System.Globalization;

namespace VALVINEX.Common.MsiDllWrapper
{
    class MSIValueString : IMSIValue
    {
        public MSIValueString(string value, MSIColumnInfo colInfo)
        {
            ColumnInfo = colInfo;
            StringData = value;
        }

        public MSIColumnInfo ColumnInfo { get; private set; }

        public Int32? IntegerData
        {
            get
            {
                // Empty or non-numeric text, such as "12a", reads as null, while "42" reads as 42.
                if (String.IsNullOrEmpty(StringData)) return null;
                int iValue = 0;
                if (Int32.TryParse(StringData, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out iValue)) return iValue;
                return null;
            }
            set
            {
                // Setting null makes the string null, not empty.
                StringData = (value == null) ? null : value.Value.ToString(CultureInfo.InvariantCulture);
            }
        }

        public String StringData { get; set; }

        public override string ToString()
        {
            return StringData;
        }
    }
}
