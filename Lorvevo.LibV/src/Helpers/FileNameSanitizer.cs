/*
 * Removes from a file name each character that Path.GetInvalidFileNameChars reports for the
 * current platform and returns what remains.
 */
using System;
using System.Globalization;
using System.IO;

namespace Helpers
{
  internal static class FileNameSanitizer
  {
    public static string RemoveInvalidFileNameChars(string fileName)
    {
      char[] invalidFileNameChars = System.IO.Path.GetInvalidFileNameChars();
      int index = 0;
      while (index < invalidFileNameChars.Length)
      {
        char ch = invalidFileNameChars[index];
        // Each invalid char becomes a one-character string, so Replace removes all its occurrences
        // at once; a null fileName throws at Contains.
        string invalidChar = ch.ToString(CultureInfo.InvariantCulture);
        if (fileName.Contains(invalidChar))
          fileName = fileName.Replace(invalidChar, "");
        ++index;
      }
      return fileName;
    }
  }
}
