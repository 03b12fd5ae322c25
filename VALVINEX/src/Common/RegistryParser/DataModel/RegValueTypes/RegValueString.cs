/*
 * Holds a string registry value and writes it in .reg notation: REG_SZ as a quoted, escaped string
 * and every other type as hex bytes.
 */
using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;
using VALVINEX.Common.RegistryFileParser.Abstraction.RegistryValues;
using VALVINEX.Common.RegistryParser.DataModel.Helpers;
using VALVINEX.Common.RegistryParser.DataModel.RegistryKeyValue;
using System;
using System.Runtime.Serialization;

namespace VALVINEX.Common.RegistryParser.DataModel.RegValueTypes
{
    [DataContract()]
    [KnownType(typeof(CommonRegistryKeyValue))]
    public class RegValueString : IRegistryValue
    {
        private string val;

        public RegValueString(string str)
        {
            this.val = str;
        }

        [DataMember]
        public string Value
        {
            get
            {
                return this.val;
            }

            set
            {
                this.val = value;
            }
        }

        public override string ToString()
        {
            return this.val;
        }

        public string RegFileString(RegistryDataType type, int regEditVersion)
        {
            if (type == RegistryDataType.REG_SZ)
            {
                // Backslashes are doubled before quotes are escaped; in the other order, the
                // backslash added for each quote would be doubled too. For example, a"b\c becomes
                // "a\"b\\c".
                return @"""" + this.val.Replace("\\", "\\\\").Replace(@"""", "\\\"") + @"""";
            }
            else if (type == RegistryDataType.REG_MULTI_SZ)
            {
                // Multi-string text goes through UnreplaceBrackets before hex encoding and gets
                // two zero bytes appended.
                return @"hex("+((byte)type).ToString("x")+"):"+RegValueHelper.RegFileHex(RegValueHelper.UnreplaceBrackets(this.val)) + ",00,00";
            }
            else 
            {
                return @"hex(" + ((byte)type).ToString("x") + "):" + RegValueHelper.RegFileHex(this.val);
            }
        }
    }
}
