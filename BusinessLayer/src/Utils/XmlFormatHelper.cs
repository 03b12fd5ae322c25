using System.Linq;
using System.Xml;

namespace BusinessLayer.Helpers
{
    public static class XmlFormatHelper
    {
        /// <summary>
        /// Drops the characters XML 1.0 cannot hold (control characters, lone surrogates); null
        /// stays null.
        /// </summary>
        public static string CleanInvalidXmlChars(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            var chars = text.Where((c, i) => XmlConvert.IsXmlChar(c)
                || (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                || (char.IsLowSurrogate(c) && i > 0 && char.IsHighSurrogate(text[i - 1])));
            return new string(chars.ToArray());
        }
    }
}
