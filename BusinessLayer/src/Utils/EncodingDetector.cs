/*
 * Guesses a text file's encoding from its first five bytes by checking for a byte order mark,
 * falling back to the given default or the system default. Files that cannot be opened or read
 * return null.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Text;
using ZetaLongPaths;
using ZetaLongPaths.Native;
namespace BusinessLayer.Utils
{
   public static class EncodingDetector
   {
      /// <summary>
      /// Tries to detect file encoding
      /// </summary>
      /// <param name="srcFile">File name</param>
      /// <param name="defaultEncoding">Default encoding</param>
      /// <returns>Detected encoding; otherwise null</returns>
      public static System.Text.Encoding GetFileEncoding(string srcFile, System.Text.Encoding defaultEncoding = null)
      {
         // The fallback is used when no known mark is found, so a plain file starting with "ab"
         // gets this encoding.
         var encoding = defaultEncoding ?? System.Text.Encoding.Default;
         // *** Detect byte order mark if any - otherwise assume default
         var buffer = new byte[5];
         // Only these listed exception types become null; other exceptions propagate to the
         // caller.
         try
         {
            using (var file = new FileStream(ZlpIOHelper.CreateFileHandle(srcFile, CreationDisposition.OpenExisting, global::ZetaLongPaths.Native.FileAccess.GenericRead, global::ZetaLongPaths.Native.FileShare.Read), System.IO.FileAccess.Read))
            {
               // Files shorter than five bytes leave the remaining buffer bytes at zero.
               file.Read(buffer, 0, 5);
               file.Close();
            }
         }
         catch (NotSupportedException)
         {
            return null;
         }
         catch (IOException)
         {
            return null;
         }
         catch (ObjectDisposedException)
         {
            return null;
         }
         catch (SecurityException)
         {
            return null;
         }
         catch (Win32Exception)
         {
            return null;
         }
         // Marks are tested in this order, so FF FE is taken as Unicode before any longer pattern
         // is considered.
         if (buffer[0] == 0xef && buffer[1] == 0xbb && buffer[2] == 0xbf)
            encoding = System.Text.Encoding.UTF8;
         else if (buffer[0] == 0xfe && buffer[1] == 0xff)
            encoding = System.Text.Encoding.BigEndianUnicode;
         else if (buffer[0] == 0xff && buffer[1] == 0xfe)
            encoding = System.Text.Encoding.Unicode;
         else if (buffer[0] == 0 && buffer[1] == 0 && buffer[2] == 0xfe && buffer[3] == 0xff)
            encoding = System.Text.Encoding.UTF32;
         else if (buffer[0] == 0x2b && buffer[1] == 0x2f && buffer[2] == 0x76) encoding = System.Text.Encoding.UTF7;
         return encoding;
      }
   }
}
