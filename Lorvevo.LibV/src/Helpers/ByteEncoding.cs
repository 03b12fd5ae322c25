using System;
using System.Text;
using System.Globalization;

namespace Helpers
{
    /// <summary>
    /// Hex conversion and XPath string quoting.
    /// </summary>
    internal static class ByteEncoding
    {
        #region [internal] static byte[] HexToBytes(this string)
        /// <summary>
        /// Converts a string representing a hex based set of bytes into a byte[]
        /// 
        /// Note: The lenght of string s MUST be %2 == 0, else return null (ie the number of bytes must be even-valued)
        /// </summary>
        /// <param name="s">Hex string, spaces are ignored</param>
        /// <returns>The bytes, or null if s is null or has an odd number of characters</returns>
        internal static byte[] HexToBytes(this string s)
        {
            if (s == null)
                return null;
            if (s == string.Empty)
                return new byte[0];

            // Spaces are removed before the length check, so "0A 1B" gives two bytes. Characters
            // that are not hex make byte.Parse throw instead of returning null.
            s = s.Replace(" ", "");

            if (s.Length % 2 > 0)
            {
                //strings with an odd number of chars can not be converted into a valid byte[]
                return null;
            }

            byte[] bytes = new byte[s.Length / 2];

            int offset = 0;
            for (int i = 0; i < s.Length; i = i + 2)
            {
                // Each pair of characters is one byte, for example "FF10" gives { 0xFF, 0x10 }.
                bytes[offset] = byte.Parse(s[i] + "" + s[i + 1], NumberStyles.HexNumber);
                offset++;
            }

            return bytes;
        }
        #endregion

        #region [internal] string BytesToHex(this byte[])
        internal static string BytesToHex(this byte[] b)
        {
            if (b == null)
                return null;
            if (b.Length == 0)
                return string.Empty;

            // The bytes are written with no separator, for example "0A1B", which HexToBytes reads
            // straight back.
            return BitConverter.ToString(b).Replace("-", "");
        }
        #endregion

        /// <summary>
        /// XPath 1.0 literals cannot escape quotes. A string holding either quote is built with
        /// concat(), and each quote goes in as a literal of the other quote kind. For example a'b
        /// becomes concat('a', "'", 'b').
        /// </summary>
        internal static string ToXPathLiteral(this string s)
        {
            char[] invalidChars = { '\'','"'};
            int index = s.IndexOfAny(invalidChars);
            if (index == -1)
                return string.Format("'{0}'", s);
            else
            {
                string remainingStr = s;
                StringBuilder sb = new StringBuilder("concat(", s.Length + 10);
                while (index != -1)
                {
                    string currentStr = remainingStr.Substring(0, index);
                    sb.Append('\'');
                    sb.Append(currentStr);
                    sb.Append("', ");
                    if (remainingStr.Substring(index, 1) == "'")
                        sb.Append("\"'\", ");
                    else
                        sb.Append("'\"', ");
                    // Drops the text up to and including the quote just handled.
                    remainingStr = remainingStr.Substring(index + 1, remainingStr.Length - index - 1);
                    index = remainingStr.IndexOfAny(invalidChars);
                }
                sb.Append('\'');
                sb.Append(remainingStr);
                sb.Append("')");
                return sb.ToString();
            }
        }

        
    }
}
