/*
 * Holds a text registry value and renders it for a .reg file. REG_SZ becomes a quoted, escaped
 * string. Every other type becomes UTF-16 hex with the type number in the prefix.
 */
using System;
using VALVINEX.Common.RegistryFileParser.RegestryNodes;

namespace VALVINEX.Common.RegistryFileParser.RegValueTypes
{
    using VALVINEX.Common.RegistryParser.DataModel.Helpers;

    /// <summary>
    /// The reg value string.
    /// </summary>
    public class RegValueString : IRegistryValue
    {
        private string val;

        public RegValueString(string str)
        {
            this.val = str;
        }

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

        public string RegFileString(RegistryDataType type, int regEditVersion)
        {
            if (type == RegistryDataType.REG_SZ)
            {
                string str = val;
                
                // A value starting with "##" loses its first character, so "##x" is written as
                // "#x".
                if (val.StartsWith("##"))
                {
                    str= str.Substring(1, str.Length - 1);
                } 

                // Bracket escapes such as "[\]]" are resolved to their bare characters before
                // quoting.
                str = RegExpHelper.UnescapeCharacters(str);

                // Backslashes are doubled before quotes are escaped, so the backslash added for a
                // quote is not doubled again: a"b\ becomes "a\"b\\".
                return "\"" + str.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            }
            else if (type == RegistryDataType.REG_MULTI_SZ)
            {
                // RegFileHex already adds 00,00, and this appends another 00,00, which gives four
                // zero bytes after the list.
                return "hex(" + ((byte)type).ToString("x") + "):" + RegValueHelper.RegFileHex(RegValueHelper.UnreplaceBrackets(this.val)) + ",00,00";
            }

            return "hex(" + ((byte)type).ToString("x") + "):" + RegValueHelper.RegFileHex(this.val);
        }

        public override string ToString()
        {
            return val;
        }
    }
}
