/*
 * Holds the raw bytes of a registry value, exposes them as Base64 for data-contract serialization,
 * and writes them in .reg hex notation.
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
    public class RegValueBinary : IRegistryValue
    {
        private byte[] val;

        public RegValueBinary(byte[] binary)
        {
            this.val = binary;
        }

        [DataMember]
        public string Value
        {
            get
            {
                // Base64 keeps arbitrary bytes intact through a string data member. The setter
                // decodes the text and replaces the whole array.
                return Convert.ToBase64String(this.val);
            }

            set
            {
                this.val = Convert.FromBase64String(value);
            }
        }

        public override string ToString()
        {
            return this.Value;
        }

        public string RegFileString(RegistryDataType type, int regEditVersion)
        {
            switch (type)
            {
                case RegistryDataType.REG_SZ:
                case RegistryDataType.REG_EXPAND_SZ:
                case RegistryDataType.REG_LINK:
                    // String types get two zero bytes appended as a terminator. The type's numeric
                    // value goes inside hex(...) in lowercase hex.
                    return @"hex("+((byte)type).ToString("x")+"):" + RegValueHelper.RegFileHex(this.val) + ",00,00";

                case RegistryDataType.REG_MULTI_SZ:
                    // Multi-string data ends with four zero bytes: a terminator for the last
                    // string plus one more for the list. regEditVersion only reaches
                    // UnreplaceBrackets.
                    return @"hex(" + ((byte)type).ToString("x") + "):" + RegValueHelper.RegFileHex(RegValueHelper.UnreplaceBrackets(this.val, regEditVersion)) + ",00,00,00,00";

                default:
                    return @"hex(" + ((byte)type).ToString("x") + "):" + RegValueHelper.RegFileHex(this.val);
            }
        }
    }
}
