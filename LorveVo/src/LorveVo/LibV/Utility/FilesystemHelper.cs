/*
 * File helpers built around a per-process scratch directory. The static constructor creates a
 * randomly named folder under the temp path and stores it in _scratchRoot. Scratch-file creation
 * and short-name generation use that folder as their default location, and DeleteScratchRoot
 * removes it and clears the field. Copying runs as a chain: CopyFile opens both files,
 * CopySeekableStreams rewinds them, and CopyStreamBuffered moves the data in 1 MiB chunks.
 * GenerateSafeFileName first asks Windows for an 8.3 name through GetShortFileName and falls back
 * to truncation.
 */
using Lorvevo.LibV;
using System;
using System.IO;
using LorveVo.LibV.Structures;

namespace LorveVo.LibV.Utility
{
    public static class FilesystemHelper
    {
        private static string _scratchRoot;

        static FilesystemHelper()
        {
            // Any failure here is swallowed, which leaves ScratchRoot null.
            try
            {
                string root = Path.GetTempPath();

                // Adds a separator so the random name becomes a child folder; for example,
                // "C:\Temp" becomes "C:\Temp\" before the name is appended.
                if (!root.EndsWith("\\"))
                    root += "\\";

                root += Path.GetRandomFileName();

                Directory.CreateDirectory(root);

                ScratchRoot = root;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes the folder and everything in it, and ignores errors. The field is cleared in
        /// finally whether or not the delete worked, so later callers see a null ScratchRoot.
        /// </summary>
        internal static void DeleteScratchRoot()
        {
            if (_scratchRoot != null)
            {
                try
                {
                    Directory.Delete(_scratchRoot, true);
                }
                catch (Exception)
                {
                }
                finally
                {
                    _scratchRoot = null;
                }
            }
        }

        public static string ScratchRoot { get { return _scratchRoot; } internal set { _scratchRoot = value; } }

        internal static void CopyStream(Stream src, Stream dest)
        {
            CopyStreamBuffered(src, dest, 1024 * 1024);
        }

        /// <summary>
        /// Reads until Read returns 0, which marks end of stream, and writes only the bytes
        /// actually read on each pass. Any exception is rethrown as an IOException with the
        /// original as its inner exception; I/O errors get their own message.
        /// </summary>
        internal static void CopyStreamBuffered(Stream src, Stream dest, int bufferSize)
        {
            int read = 0;
            byte[] buffer = new byte[bufferSize];
            try
            {
                while (true)
                {
                    read = src.Read(buffer, 0, buffer.Length);

                    if (read > 0)
                        dest.Write(buffer, 0, read);

                    if (read <= 0)
                        break;
                }
            }
            catch (System.IO.IOException ex)
            {
                throw new System.IO.IOException("Cannot copy file contents because of an I/O error", ex);
            }
            catch (System.Exception ex)
            {
                throw new System.IO.IOException("Failed to copy file contents", ex);
            }
            finally
            {
                // Let GC clean it up
                buffer = null;
            }
        }

        /// <summary>
        /// Both streams must support seeking. Both are rewound, so the whole source is copied
        /// starting at the beginning of dest, whatever their earlier positions were.
        /// </summary>
        internal static void CopySeekableStreams(Stream src, Stream dest)
        {
            if (!src.CanSeek)
                throw new IOException("Streams to copy do not support seeking");
            else if (!dest.CanSeek)
                throw new IOException("Streams to copy do not support seeking");

            src.Seek(0, SeekOrigin.Begin);
            dest.Seek(0, SeekOrigin.Begin);

            CopyStream(src, dest);
        }

        internal static void CopyFile(string pathSrc, string pathDest)
        {
            FileStream src = null;
            FileStream dest = null;

            try
            {
                // The source is opened read-only and shared for reading. FileMode.Create creates
                // the destination or truncates it, and FileShare.None keeps others out while the
                // copy runs.
                src = File.Open(pathSrc, FileMode.Open, FileAccess.Read, FileShare.Read);
                dest = File.Open(pathDest, FileMode.Create, FileAccess.Write, FileShare.None);

                CopySeekableStreams(src, dest);
            }
            catch (Exception ex)
            {
                // Every failure, including a failure to open either file, is reported with both
                // paths.
                throw new IOException("Cannot copy file '" + pathSrc + "' to '" + pathDest + "'", ex);
            }
            finally
            {
                // Only the streams that were actually opened are closed, since an open that fails
                // leaves its variable null.
                if (src != null)
                    src.Close();

                if (src != null)
                    src.Dispose();

                if (dest != null)
                    dest.Close();

                if (dest != null)
                    dest.Dispose();
            }
        }

        /// <summary>
        /// On success the caller owns the returned stream. FileShare.ReadWrite lets other handles
        /// open the same file meanwhile. On failure the method returns false; pathTempFile may
        /// still hold the attempted path, while tempFile is null.
        /// </summary>
        internal static bool TryCreateScratchFile(out string pathTempFile, out Stream tempFile, string directoryHint)
        {
            tempFile = null;
            pathTempFile = null;

            // A null or empty hint falls back to the scratch root.
            if (String.IsNullOrEmpty(directoryHint))
                directoryHint = _scratchRoot;

            try
            {
                pathTempFile = directoryHint + "\\" + Path.GetRandomFileName();
                tempFile = File.Open(pathTempFile, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
            }
            catch
            {
                if (tempFile != null)
                {
                    tempFile.Close();
                    tempFile.Dispose();
                }

                return false;
            }

            return true;
        }

        internal static bool TryCreateTempFile(out string pathTempFile, out Stream tempFile)
        {
            return TryCreateScratchFile(out pathTempFile, out tempFile, _scratchRoot);
        }

        internal static string GetShortFileName(string longPath)
        {
            System.Text.StringBuilder shortPathBuffer;
            int shortPathLength;

            shortPathBuffer = new System.Text.StringBuilder(2024);

            // A local path gets the "\\?\" long-path prefix. A UNC path "\\server\share" drops one
            // leading backslash and becomes "\\?\UNC\server\share".
            if (!longPath.StartsWith("\\\\"))
                shortPathLength = Win32Api.GetShortPathNameW(
                    "\\\\?\\" + longPath,
                    shortPathBuffer,
                    shortPathBuffer.Capacity
                    );
            else
                shortPathLength = Win32Api.GetShortPathNameW(
                    "\\\\?\\UNC" + longPath.Substring(1),
                    shortPathBuffer,
                    shortPathBuffer.Capacity
                    );

            // GetShortPathNameW returns 0 on failure, and that is reported as null.
            if (shortPathLength == 0)
                return null;

            // Substring(4) strips the four-character "\\?\" prefix, and only the final path
            // component is returned.
            return Path.GetFileName(
                shortPathBuffer.ToString().Substring(4)
                );
        }

        /// <summary>
        /// Converts a given filename to one that has every chance of working on FAT/VFAT
        /// </summary>
        internal static string GenerateSafeFileName(string path)
        {
            string filename, ext, res = null;

            filename = Path.GetFileNameWithoutExtension(path);
            ext = Path.GetExtension(path);

            // Extension length includes the dot, so "report.txt" (6 and 4) already fits and comes
            // back unchanged.
            if (filename.Length <= 8 && ext.Length <= 4)
                return path;

            try
            {
                {
                    // Creates a real file under the scratch root so Windows assigns it a short
                    // name, reads that name, then deletes the file.
                    string testFile = ScratchRoot + "\\" + path;
                    var stream = File.Create(testFile);

                    res = GetShortFileName(testFile);

                    stream.Close();
                    stream.Dispose();
                    File.Delete(testFile);

                    if (res != null)
                        return res;
                }

                // Fallback: the name is upper-cased, then cut to 8 characters and the extension to
                // 4 including the dot; for example, "LongDocumentName.html" becomes
                // "LONGDOCU.HTM".
                filename = filename.ToUpperInvariant();
                ext = ext.ToUpperInvariant();

                if (ext.Length > 4)
                    ext = ext.Substring(0, 4);

                if (filename.Length > 8)
                    filename = filename.Substring(0, 8);

                res = filename + ext;
            }
            catch
            {
                // Any exception along the way yields a random file name instead.
                res = Path.GetRandomFileName();
            }

            return res;
        }
    }
}
