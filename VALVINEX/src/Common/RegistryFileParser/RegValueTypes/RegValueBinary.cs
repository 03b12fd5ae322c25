/*
 * Holds raw registry bytes, shows them as Base64 text through Value, and renders them as a .reg
 * hex line whose prefix and trailing zero bytes depend on the data type passed in.
 */
using System;
using VALVINEX.Common.RegistryFileParser.RegestryNodes;

namespace VALVINEX.Common.RegistryFileParser.RegValueTypes
{
    /// <summary>
    /// The reg value binary.
    /// </summary>
    public class RegValueBinary : IRegistryValue
    {
        private byte[] val;

        public RegValueBinary(byte[] binary)
        {
            this.val = binary;
        }

        public String Value
        {
            get { return Convert.ToBase64String(val); }
            set
            {
                // Text that is not valid Base64 makes Convert.FromBase64String throw
                // FormatException, and the old bytes stay in place.
                this.val = Convert.FromBase64String(value);
            }
        }

        public string RegFileString(RegistryDataType type, int regEditVersion)
        {
            switch (type)
            {
                case RegistryDataType.REG_SZ:
                case RegistryDataType.REG_EXPAND_SZ:
                case RegistryDataType.REG_LINK:
                    // String types get two zero bytes appended as the UTF-16 terminator.
                    return "hex(" + ((byte)type).ToString("x") + "):" + RegValueHelper.RegFileHex(this.val) + ",00,00";
                case RegistryDataType.REG_MULTI_SZ:
                    // Bracket escapes are resolved with the given regedit version first, then four
                    // zero bytes close the list.
                    return "hex(" + ((byte)type).ToString("x") + "):" + RegValueHelper.RegFileHex(RegValueHelper.UnreplaceBrackets(this.val, regEditVersion)) + ",00,00,00,00";
                case RegistryDataType.REG_BINARY:
                    return "hex:" + RegValueHelper.RegFileHex(this.val);
                default:
                    // Any other type keeps its number in the prefix, for example "hex(b):" when
                    // the type casts to 11.
                    return "hex(" + ((byte)type).ToString("x") + "):" + RegValueHelper.RegFileHex(this.val);
            }
        }
        
        public override string ToString()
        {
            return Value;
        }
    }
}
