/*
 * Converts a full path to the last component of its 8.3 short form through the Win32
 * GetShortPathName call, falling back to the original path when the conversion fails.
 */
using System;
using System.Text;
using SystemMonitoring.Utils.Native;

namespace SystemMonitoring.Utils
{
    static class FileUtils
    {
        private const uint MAX_SIZE = 32767;
        /// <summary>
        /// 32767 characters is the longest Windows extended path; one builder is reused by every
        /// call.
        /// </summary>
        private static StringBuilder strBuilder = new StringBuilder((int)MAX_SIZE);

        /// <summary>
        /// Получение имени файла в кодировке DOS  8.3 из полного имени файла
        /// </summary>
        /// <param name="path">Полное имя файла</param>
        /// <returns>Короткое имя файла</returns>
        public static string GetShortName(string path)
        {
            // A zero result means failure, so the last component of the given path is used
            // instead. Example: C:\Program Files\Application.exe with short form
            // C:\PROGRA~1\APPLIC~1.EXE yields APPLIC~1.EXE.
            if (NativeMethods.GetShortPathName(path, strBuilder, MAX_SIZE) == 0)
            {
                int idx = path.LastIndexOf('\\');
                // If there is no backslash, or the only one sits at index 0 or 1, the whole string
                // is returned.
                if (idx > 1)
                {
                    return path.Substring(idx + 1);
                }
                else
                {
                    return path;
                }
            }
            else
            {
                string res = strBuilder.ToString();
                int idx = res.LastIndexOf('\\');
                if (idx > 1)
                {
                    return res.Substring(idx + 1);
                }
                else
                {
                    return res;
                }
            }
        }
    }
}
