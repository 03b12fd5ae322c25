using System;
using System.Collections.Generic;

namespace BusinessLayer.Common.Utils
{
    public static class Extensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
            {
                action(item);
            }
        }

        /// <summary>
        /// "True"/"False" for a text that parses as a boolean, the text itself otherwise.
        /// </summary>
        public static string TryParseBooleanToString(this string text)
        {
            bool value;
            return bool.TryParse(text, out value) ? value.ToString() : text;
        }

        /// <summary>
        /// The object's text, an empty string for null.
        /// </summary>
        public static string TryParseToString(this object value)
        {
            return value == null ? string.Empty : value.ToString();
        }

        /// <summary>
        /// Splits at each character for which isSeparator is true (called once per character, in
        /// order); the separators are dropped.
        /// </summary>
        public static IEnumerable<string> Split(this string text, Func<char, bool> isSeparator)
        {
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (isSeparator(text[i]))
                {
                    yield return text.Substring(start, i - start);
                    start = i + 1;
                }
            }

            yield return text.Substring(start);
        }
    }
}
