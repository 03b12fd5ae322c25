/*
 * Converts between .reg hex text, byte arrays, strings and type tokens. BytesFromRegHex turns
 * "41,00" text into bytes. StringFromBytes decodes those bytes according to the regedit version.
 * StringToBytes and the RegFileHex overloads go the other way and produce comma-separated
 * lowercase hex pairs. UnreplaceBrackets chains three steps: it decodes the bytes with a version,
 * replaces the bracket escapes, and re-encodes with the same version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using VALVINEX.Common.RegistryFileParser.RegestryNodes;

namespace VALVINEX.Common.RegistryFileParser.RegValueTypes
{
    public static class RegValueHelper
    {
        public static byte[] BytesFromRegHex(string val)
        {
            // The where clause's TryParse writes tempbyte and the select reads it straight after
            // for the same token, and ToArray runs the query at once; tokens that are not one hex
            // byte are dropped silently, so "41,zz,142" gives { 0x41 }.
            byte tempbyte = 0;
            return (from hex in val.Replace(',', ' ').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    where byte.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out tempbyte)
                    select tempbyte).ToArray();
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
            var lst = new List<string>(from bt in StringToBytes(val)
                                        select bt.ToString("x2"));
            // The two zero bytes are the UTF-16 terminator; on a little-endian machine "A" becomes
            // "41,00,00,00".
            lst.Add("00");
            lst.Add("00");
            return string.Join(",", lst.ToArray());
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
            // A ulong always yields eight bytes in machine order, so on a little-endian machine 1
            // becomes "01,00,00,00,00,00,00,00".
            IEnumerable<string> lst = from bt in BitConverter.GetBytes(val)
                                      select bt.ToString("x2");
            return string.Join(",", new List<string>(lst).ToArray());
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
            IEnumerable<string> lst = from bt in val
                                      select bt.ToString("x2");
            return string.Join(",", new List<string>(lst).ToArray());
        }

        public static string StringFromBytes(byte[] bytes, int regEditVersion)
        {
            try
            {
                var val = string.Empty;
                // Any version other than 4 or 5 falls through both branches and returns an empty
                // string.
                if (regEditVersion == 5)
                {
                    // Version 5 reads two bytes per character; with an odd byte count the last
                    // BitConverter.ToChar call throws, and that is rethrown below as a plain
                    // Exception.
                    for (int i = 0; i < bytes.Length; i += 2)
                    {
                        val += new string(BitConverter.ToChar(bytes, i), 1);
                    }
                }

                if (regEditVersion == 4)
                {
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        // Version 4 widens each byte into a character with a zero high byte, so
                        // 0x41 becomes 'A'.
                        var oneByte = new byte[] { bytes[i], 0 };
                        val += new string(BitConverter.ToChar(oneByte, 0), 1);
                    }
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
        /// The byte array to string.
        /// </summary>
        /// <param name="byteArray">
        /// The byte array.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public static string ByteArrayToString(byte[] byteArray)
        {
            var hex = new StringBuilder(byteArray.Length * 2);
            foreach (var b in byteArray)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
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
            // Only a single hex digit inside the parentheses matches: "hex(7)" gives 7, while
            // "hex(10)" does not match and falls through to the switch as REG_NONE.
            var rg = new Regex(@"hex\((?<num>[\da-f])\)", RegexOptions.IgnoreCase);

            if (rg.IsMatch(typestr))
            {
                int num;

                // Digits c to f parse as 12 to 15, which is above 11, so they map to REG_NONE.
                if (int.TryParse(rg.Match(typestr).Groups["num"].Value, System.Globalization.NumberStyles.HexNumber, null, out num) && num <= 11)
                {
                    return (RegistryDataType)(byte)num;
                }

                return RegistryDataType.REG_NONE;
            }

            // An empty token means the value had no type prefix, as a quoted string does.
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

        public static string UnreplaceBrackets(string str)
        {
            // "[~]" becomes a NUL character and the escaped brackets become plain brackets, so
            // "a[~]b[\[]" turns into "a\0b[".
            return str.Replace("[~]", "\0").Replace("[\\[]", "[").Replace("[\\]]", "]");
        }

        public static byte[] UnreplaceBrackets(byte[] bytes, int regEditVersion)
        {
            // Other versions have no decoding here, so the bytes pass through unchanged.
            if (regEditVersion != 4 && regEditVersion != 5)
            {
                return bytes;
            }

            var str = UnreplaceBrackets(RegValueHelper.StringFromBytes(bytes, regEditVersion));
            // Version 4 truncates each character back to one byte; version 5 re-encodes it as two
            // bytes per character.
            return regEditVersion == 4 ? str.Select(c => (byte)c).ToArray() : RegValueHelper.StringToBytes(str);
        }
    }
}
