namespace VALVINEX.Common.RegistryParser.DataModel.Helpers
{
    using System.Linq;

    using VALVINEX.Common.RegistryParser.DataModel.RegValueTypes;

    using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// The reg value helper.
    /// </summary>
    public static class RegValueHelper
    {
        /// <summary>
        /// Lower-case hex with no separators, two characters per byte. For example {0x0A, 0xFF}
        /// gives "0aff".
        /// </summary>
        public static string ByteArrayToString(byte[] byteArray)
        {
            var hex = new StringBuilder(byteArray.Length * 2);
            foreach (var b in byteArray)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        /// <summary>
        /// Tokens are split on spaces and commas. Tokens that are not valid hex bytes are silently
        /// dropped, so "0a,zz,ff" gives {0x0A, 0xFF}. tempbyte is shared, which relies on the
        /// filter and projection running one item at a time.
        /// </summary>
        public static byte[] BytesFromRegHex(string val)
        {
            byte tempbyte = 0;
            return val.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                                          .Where(hex => byte.TryParse(hex, NumberStyles.HexNumber, null, out tempbyte))
                                          .Select(hex => tempbyte)
                                          .ToArray();
        }

        /// <summary>
        /// The reg file hex.
        /// </summary>
        /// <param name="val">
        /// The val.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public static string RegFileHex(string val)
        {
            // UTF-16 little-endian bytes followed by "00,00" for the terminating null. For example
            // "A" gives "41,00,00,00".
            var lst = new List<string>(StringToBytes(val).Select(bt => bt.ToString("x2")));
            lst.Add("00");
            lst.Add("00");
            return string.Join(",", lst);
        }

        /// <summary>
        /// The reg file hex.
        /// </summary>
        /// <param name="val">
        /// The val.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public static string RegFileHex(ulong val)
        {
            // Always 8 bytes in machine byte order, little-endian on Windows. For example 1 gives
            // "01,00,00,00,00,00,00,00".
            IEnumerable<string> lst = BitConverter.GetBytes(val).Select(bt => bt.ToString("x2"));
            return string.Join(",", lst);
        }

        /// <summary>
        /// The reg file hex.
        /// </summary>
        /// <param name="val">
        /// The val.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public static string RegFileHex(byte[] val)
        {
            IEnumerable<string> lst = val.Select(bt => bt.ToString("x2"));
            return string.Join(",", lst);
        }

        /// <summary>
        /// Version 5 decodes UTF-16. Version 4 widens each byte to one char. Any other version
        /// returns an empty string. Every failure is rethrown as a plain Exception, and the
        /// original error is lost.
        /// </summary>
        public static string StringFromBytes(byte[] bytes, int regEditVersion)
        {
            try
            {
                var val = string.Empty;
                if (regEditVersion == 5)
                {
                    val = Encoding.Unicode.GetString(bytes);
                }

                if (regEditVersion == 4)
                {
                    var chars = new char[bytes.Length];
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        var oneByte = new byte[] { bytes[i], 0 };
                        chars[i] = BitConverter.ToChar(oneByte, 0);
                    }
                    val = new string(chars);
                }

                return val;
            }
            catch
            {
                throw new Exception("Cann't convert bytes to string.");
            }
        }

        public static string StringFromRegHex(string val, int regEditVersion)
        {
            return StringFromBytes(BytesFromRegHex(val), regEditVersion);
        }

        /// <summary>
        /// The string to bytes.
        /// </summary>
        /// <param name="str">
        /// The str.
        /// </param>
        /// <returns>
        /// The <see cref="byte[]"/>.
        /// </returns>
        public static byte[] StringToBytes(string str)
        {
            var bytes = new List<byte>();
            foreach (char symbol in str)
            {
                bytes.AddRange(BitConverter.GetBytes(symbol));
            }

            return bytes.ToArray();
        }

        /// <summary>
        /// The type from string.
        /// </summary>
        /// <param name="typestr">
        /// The typestr.
        /// </param>
        /// <returns>
        /// The <see cref="RegistryDataType"/>.
        /// </returns>
        public static RegistryDataType TypeFromString(string typestr)
        {
            // Only a single hex digit inside "hex(...)" is recognised. A code above 11 (0xb), or a
            // longer code such as "hex(10)", falls through to REG_NONE.
            if (typestr.StartsWith("hex"))
            {
                var rg = new Regex(@"hex\((?<num>[\da-f])\)", RegexOptions.IgnoreCase);

                if (rg.IsMatch(typestr))
                {
                    int num;

                    if (int.TryParse(rg.Match(typestr).Groups["num"].Value, NumberStyles.HexNumber, null, out num) && num <= 11)
                    {
                        return (RegistryDataType)(byte)num;
                    }

                    return RegistryDataType.REG_NONE;
                }
            }

            // No prefix means a quoted string, "hex" means binary and "dword" a 32-bit number.
            switch (typestr.ToLower())
            {
                case "":
                    return RegistryDataType.REG_SZ;
                case "hex":
                    return RegistryDataType.REG_BINARY;
                case "dword":
                    return RegistryDataType.REG_DWORD;
                default:
                    return RegistryDataType.REG_NONE;
            }
        }

        /// <summary>
        /// Reverses the bracket escaping: "[~]" becomes the null separator, and "[\[]" and "[\]]"
        /// become literal brackets.
        /// </summary>
        public static string UnreplaceBrackets(string str)
        {
            return str.Replace("[~]", "\0").Replace("[\\[]", "[").Replace("[\\]]", "]");
        }

        /// <summary>
        /// Decodes with the given version and re-encodes the same way: one byte per character for
        /// version 4, UTF-16 for version 5. Bytes of any other version are returned unchanged.
        /// </summary>
        public static byte[] UnreplaceBrackets(byte[] bytes, int regEditVersion)
        {
            if (regEditVersion != 4 && regEditVersion != 5)
            {
                return bytes;
            }

            var str = UnreplaceBrackets(StringFromBytes(bytes, regEditVersion));
            return regEditVersion == 4 ? str.Select(c => (byte)c).ToArray() : StringToBytes(str);
        }
    }
}
