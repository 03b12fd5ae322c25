/*
 * Copies stream contents in fixed-size blocks and builds 8.3-style short file names.
 * GenerateShortName cleans a name with RemoveInvalidCharactersFromString and cuts the base to
 * eight characters and the extension to three. It then adds a ~N suffix, counting N up until the
 * result differs, ignoring case, from every entry in existingPaths. IsShortFileName checks only
 * those two lengths, not the characters. The methods share no state.
 */
using System;
using System.IO;
using System.Text;

namespace Helpers
{
    internal static class FileHelper
    {
        /// <summary>
        /// Copies all contents between streams
        /// </summary>
        /// <param name="src">Source stream (will be read from and possibly seeked)</param>
        /// <param name="dst">Destination stream (will be written to)</param>
        internal static void CopyStream(this Stream src, Stream dst)
        {
            // The buffer is 1024 * 1024 = 1,048,576 bytes.
            CopyStreamBuffered(src, dst, 1024 * 1024);
        }

        /// <summary>
        /// Copies all contents between streams
        /// </summary>
        /// <param name="src">Source stream (will be read from and possibly seeked)</param>
        /// <param name="dst">Destination stream (will be written to)</param>
        /// <param name="blockSize">Size of buffer to use for the streams</param>
        internal static void CopyStreamBuffered(this Stream src, Stream dst, int blockSize)
        {
            int readCount = 0;
            // A negative blockSize fails here, before the try, so that OverflowException is not
            // wrapped.
            byte[] buffer = new byte[blockSize];
            try
            {
                do
                {
                    // Reading stops at the first zero-length read; the streams are not flushed,
                    // rewound or closed here, so callers position and dispose them.
                    readCount = src.Read(buffer, 0, buffer.Length);
                    if (readCount > 0)
                    { 
                        // Only readCount bytes are written, because the last read usually fills
                        // just part of the buffer.
                        dst.Write(buffer, 0, readCount); 
                    }
                } while (readCount > 0);
            }
            catch (IOException ioe)
            {
                // An IOException is wrapped with the original kept as the inner exception, and any
                // other failure also becomes an IOException, so callers need to catch only that
                // type.
                throw new IOException("Cannot copy file contents because of an I/O error", ioe);
            }
            catch (Exception e)
            {
                throw new IOException("Failed to copy file contents", e);
            }
            buffer = null;
        }

        internal static bool IsShortFileName(this String unsafeString)
        {
            // A null or empty string counts as short.
            if (string.IsNullOrEmpty(unsafeString))
                return true; //no characters to an 8.3 that are invalid

            string nameOfPath = Path.GetFileNameWithoutExtension(unsafeString);
            // GetExtension includes the dot, so the limit of 4 allows three characters after it:
            // "report.html" gives ".html" (5) and fails, while "notes.txt" passes.
            string extension = Path.GetExtension(unsafeString);

            //verify that the name is not too long
            if (!string.IsNullOrEmpty(nameOfPath) && nameOfPath.Length > 8)
                return false;

            //verify that the extension is not too long
            if (!string.IsNullOrEmpty(extension) && extension.Length > 4)
                return false;

            return true;
        }
        /// <summary>
        /// Keeps digits, ASCII letters, the listed punctuation and characters 128 to 255, and drops
        /// everything else, including spaces and dots, so "my file.v2" becomes "myfilev2".
        /// </summary>
        private static string RemoveInvalidCharactersFromString(string name)
        {
            StringBuilder safeString = new StringBuilder();
            foreach (char s in name)
            {
                //accepted range
                if (s >= '0' && s <= '9')
                    safeString.Append(s);

                //accepted range
                else if (s >= 'A' && s <= 'Z')
                    safeString.Append(s);

                //accepted range
                else if (s >= 'a' && s <= 'z')
                    safeString.Append(s);

                // !, #, $, %, &, ', (, ), _, -, @, ^, `, {, }, ~
                else if (s.Equals('!') || s.Equals('#') || s.Equals('$') || s.Equals('%') || s.Equals('&') || 
                    s.Equals('\'') || s.Equals('(') || s.Equals(')') || s.Equals('_') || s.Equals('-') || 
                    s.Equals('@') || s.Equals('^') || s.Equals('`') || s.Equals('{') || s.Equals('}') || s.Equals('~'))
                    safeString.Append(s);

                //any character between 128 and 255
                else if (s >= 128 && s <= 255)
                    safeString.Append(s);
            }
            return safeString.ToString();
        }
        internal static string GenerateShortName(this string name, string[] existingPaths = null)
        {
            // A null or empty name is returned unchanged.
            if (string.IsNullOrEmpty(name))
                return name;

            // Resolves the exception triggered when an input name (invalid) is ".", as this 
            // would resolve to an empty safename and no default file or extension, in this case
            // it will merely revert to the default behaviour.
            if (name.StartsWith(".") || name.EndsWith("."))
                name = name.Trim(new char[] { '.' });
            
            string currentName = Path.GetFileNameWithoutExtension(name);
            string currentExt = Path.GetExtension(name);
            string extensionPart = string.Empty;
            string fileBase = string.Empty;

            if (!string.IsNullOrEmpty(currentExt))
            {
                // The extension still carries its dot, which the filter then removes, so taking
                // four characters leaves at most three: ".html" becomes ".htm" and then "htm".
                if (currentExt.Length > 4)
                    extensionPart = RemoveInvalidCharactersFromString(currentExt.Substring(0, 4));
                else
                    extensionPart = RemoveInvalidCharactersFromString(currentExt);
            }

            // With no base name the cleaned extension serves as the base; with neither, a random
            // name is returned.
            if (string.IsNullOrEmpty(currentName))
            {
                if (string.IsNullOrEmpty(extensionPart))
                    return Path.GetRandomFileName();

                fileBase = extensionPart;
            }
            else
            {
                currentName = RemoveInvalidCharactersFromString(currentName);

                // Length is measured after cleaning, and a name whose characters are all filtered
                // out gets a random name.
                if (currentName.Length > 8)
                    fileBase = currentName.Substring(0, 8);
                else if (currentName.Length > 0)
                    fileBase = currentName;
                else
                    return Path.GetRandomFileName();
            }

            if (string.IsNullOrEmpty(currentName))
                currentName = string.Empty;

            string acceptedName = null;
            // A ~1 suffix is used from the start only when the cleaned name is longer than eight;
            // shorter names are first tried without one. Example: "Documentation.txt" gives
            // fileBase "Document", suffix "~1" and limit 6, so the result is "Docume~1.txt".
            int tildeNumeral = currentName.Length <= 8 ? 0 : 1;
            string tildeString = currentName.Length <= 8 ? "" : "~1";
            bool invalidName = false;
            int charLimit = 0;

            do
            {
                invalidName = false;
                // The base is cut so that base plus suffix stays at eight characters: "~10" takes
                // three, so "Docume~9" is followed by "Docum~10".
                charLimit = 8 - tildeString.Length;
                acceptedName = fileBase.Length <= charLimit ?
                    fileBase + tildeString :
                    fileBase.Substring(0, charLimit) + tildeString;

                // Collisions are tested on the full name with its extension, so existingPaths
                // entries must be bare file names to match.
                string check = string.IsNullOrEmpty(extensionPart) ? acceptedName : acceptedName + "." + extensionPart;

                if (existingPaths != null)
                {
                    foreach (string exists in existingPaths)
                    {
                        if (string.Equals(exists, check, StringComparison.InvariantCultureIgnoreCase))
                        {
                            invalidName = true;
                            break;
                        }
                    }
                }

                if (!invalidName)
                    break;

                // After 9999999 collisions a random name is returned instead.
                if (tildeNumeral >= 9999999)
                    return Path.GetRandomFileName();
                
                tildeNumeral++;
                tildeString = "~" + tildeNumeral.ToString(System.Globalization.CultureInfo.InvariantCulture);
            } while (true);

            return string.IsNullOrEmpty(extensionPart) == false ? acceptedName + "." + extensionPart : acceptedName;
        }
    }
}
