/*
 * Provides file and folder helpers built on ZetaLongPaths, so paths beyond the classic length
 * limit can be used. They cover copying, moving, deleting, unique-name generation, timestamps and
 * XML loading. CopyTempMsiCabs ties several of them together. It opens a temporary MSI through
 * MSILayer to list its media cabinets, then copies each external cabinet found next to the
 * original MSI into a "_files" folder beside the temporary MSI. Each copy goes through
 * CopyFileWithDelay, which waits until the source file's size stops changing. The methods share no
 * state.
 */
using BusinessLayer.Common.Messaging;
using VALVINEX.Common.Logging;
using VALVINEX.Common.Utils.Win32ApiHelpers;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using ZetaLongPaths;
using ZetaLongPaths.Native;

namespace BusinessLayer.Utils
{
    /// <summary>
    /// Helper class for collection of some methods used in repeating situations
    /// </summary>
    public static class FileSystemHelper
    {
        public static string GetFileNameWithoutExtension(string path)
        {
            string fileName = ZlpPathHelper.GetFileNameFromFilePath(path);

            // A name without a dot is returned whole; only dotted names go through the
            // extension-stripping helper.
            if (!fileName.Contains("."))
            {
                return fileName;
            }

            return ZlpPathHelper.GetFileNameWithoutExtension(path);
        }

        public static void DeletingFile(string path)
        {
            try
            {
                ZlpIOHelper.DeleteFile(path);
            }
            catch (Win32Exception ex)
            {
                // A Win32Exception whose native error code is 0 is swallowed. Any other code is
                // rethrown to the caller.
                if (ex.NativeErrorCode != 0)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Copying files from one directory to another
        /// </summary>
        /// <param name="sourceFolder">Source directory</param>
        /// <param name="destFolder">Destination directory</param>
        /// <param name="overwrite">Overwriting files at destination</param>
        public static void CopyFiles(string sourceFolder, string destFolder, bool overwrite = false, string pattern = null)
        {
            // A null or empty pattern means all files ("*.*").
            var files = string.IsNullOrEmpty(pattern) ? ZlpIOHelper.GetFiles(sourceFolder, "*.*") : ZlpIOHelper.GetFiles(sourceFolder, pattern);

            foreach (var file in files)
            {
                string name = ZlpPathHelper.GetFileNameFromFilePath(file.FullName);
                if (!string.IsNullOrEmpty(name))
                {
                    string dest = ZlpPathHelper.Combine(destFolder, name);
                    // Without overwrite, files that already exist at the destination are left
                    // untouched and skipped.
                    if (overwrite)
                    {
                        ZlpIOHelper.CopyFile(file.FullName, dest, true);
                    }
                    else if (!ZlpIOHelper.FileExists(dest))
                    {
                        ZlpIOHelper.CopyFile(file.FullName, dest, false);
                    }
                }
            }
        }

        public static void CopyFileWithDelay(string sourceFile, string destFile)
        {
            // The differing start values (-1 and 0) force at least one pass. The loop then
            // re-reads the size every 500 ms until two consecutive reads match, and only then
            // copies. The copy does not overwrite, so the destination must not exist yet.
            long oldFileSize = -1, fileSize = 0;

            while (oldFileSize != fileSize)
            {
                oldFileSize = new ZlpFileInfo(sourceFile).Length;
                System.Threading.Thread.Sleep(500);
                fileSize = new ZlpFileInfo(sourceFile).Length;
            }
            ZlpIOHelper.CopyFile(sourceFile, destFile, false);
        }

        public static bool CopyTempMsiCabs(string originalMsiPath, string tempMsiPath)
        {
            try
            {
                MSILayer.Facade facade = MSILayer.Facade.CreateFacade(tempMsiPath, true);

                if (facade == null)
                {
                    Logger.Log(LogLevel.Error, Messages.GetText("FAILED_OPEN_MSI"), tempMsiPath);
                    return false;
                }

                MSILayer.SummaryInfo summaryInfo;
                facade.GetSummaryInfo(out summaryInfo);

                var listOfCabs = facade.GetMediaCabinets();

                // The facade is disposed before any file work, once the cabinet names have been
                // read.
                facade.Dispose();

                if (!listOfCabs.Any())
                {
                    return true;
                }

                // For example, a temporary MSI at D:\t\x.msi uses the folder D:\t\x.msi_files.
                string tempFilesFolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(tempMsiPath) + "\\" + ZlpPathHelper.GetFileNameFromFilePath(tempMsiPath) + "_files";

                if (!ZlpIOHelper.DirectoryExists(tempFilesFolder))
                {
                    ZlpIOHelper.CreateDirectory(tempFilesFolder);
                }

                // Cabinet names starting with "#" refer to cabinets stored inside the MSI, so only
                // external cabinet files are copied. A cabinet that is missing beside the original
                // MSI is skipped without an error.
                foreach (var cab in listOfCabs.Where(item => !item.StartsWith("#")))
                {
                    string orgCabPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(originalMsiPath) + "\\" + cab;
                    if (ZlpIOHelper.FileExists(orgCabPath))
                    {
                        string tempCabPath = tempFilesFolder + "\\" + cab;
                        // Up to three copy attempts; after the third failure the error is logged
                        // and ends the whole operation, which then returns false.
                        int attempt = 0;
                        while (true)
                        {
                            try
                            {
                                // A stale copy is deleted first, because CopyFileWithDelay copies
                                // without overwriting.
                                if (ZlpIOHelper.FileExists(tempCabPath))
                                {
                                    ZlpIOHelper.DeleteFile(tempCabPath);
                                }
                                FileSystemHelper.CopyFileWithDelay(orgCabPath, tempCabPath);
                                break;
                            }
                            catch (Exception ex)
                            {
                                if (++attempt < 3)
                                    continue;
                                Logger.Log(LogLevel.Error, ex.Message, tempCabPath);
                                throw;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public static string GetNewUniqFolderName(string name)
        {
            string temp = name;
            int i = 1;

            // Appends _1, _2 and so on until no directory with that name exists. For example, if
            // Out and Out_1 exist, the result is Out_2. Nothing is created.
            while (ZlpIOHelper.DirectoryExists(temp))
            {
                temp = name + "_" + i++;
            }
            return temp;
        }

        public static string GetTimeStampString()
        {
            // The leading underscore lets the result be appended straight to a name. The "ff" part
            // adds hundredths of a second.
            return DateTime.Now.ToString("_yy.MM.dd-HH.mm.ss.ff");
        }

        /// <summary>
        /// Gets the full path of the temporary file created in the temporary path.
        /// </summary>
        /// <returns>&Temp%\\&39392-3989\\[snapshotName]</returns>
        public static string GetTempSnapshotPath(string snapshotName = "")
        {
            // A new GUID folder is used on each call, so two calls never share a parent. The path
            // is only composed and not created.
            return ZlpPathHelper.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), snapshotName);
        }

        public static string GetShortPathName(string path)
        {
            string name = path;

            // Paths over 250 characters get the "\\?\" long-path prefix before the API call. Four
            // characters are cut from the result to strip that prefix again. Shorter paths are
            // returned exactly as given.
            bool isValuePathLong = name.Length > 250;
            if (isValuePathLong)
            {
                name = "\\\\?\\" + name;
            }

            var result = FileSystem.GetShortPathName(name);

            if (isValuePathLong && result.ToString().Length > 5)
            {
                name = result.ToString().Substring(4);
            }

            return name;
        }

        public static XDocument LoadXDocumentFromExistingFile(string path)
        {
            // The handle is opened through ZetaLongPaths, so long paths work. OpenExisting makes a
            // missing file fail instead of creating it, and other processes may still read the
            // file while it is open.
            using (FileStream fs = new FileStream(new ZlpFileInfo(path).CreateHandle(CreationDisposition.OpenExisting, ZetaLongPaths.Native.FileAccess.GenericRead, ZetaLongPaths.Native.FileShare.Read), System.IO.FileAccess.Read))
            {
                using (XmlTextReader reader = new XmlTextReader(fs))
                {
                    // With no resolver, the reader does not fetch external DTDs or entities
                    // referenced by the XML.
                    reader.XmlResolver = null;
                    var doc = XDocument.Load(reader);
                    reader.Close();
                    return doc;
                }
            }
        }

        public static void MoveDirectory(string sourceFolderPath, string destinationFolderPath)
        {
            // Only files are listed. Each file's folder relative to the source is rebuilt under
            // the destination, so folders without files are not recreated.
            foreach (var item in ZlpIOHelper.GetFiles(sourceFolderPath, SearchOption.AllDirectories))
            {
                // The relative part is the file's directory with the source path text removed. For
                // example, with source C:\a, a file in C:\a\b\c goes under destination\b\c.
                var subPath = ZlpPathHelper.SetBackSlashBegin(item.DirectoryName.Replace(sourceFolderPath, string.Empty), false);
                var newSubPath = Path.Combine(destinationFolderPath, subPath);

                if (!ZlpIOHelper.DirectoryExists(newSubPath))
                {
                    ZlpIOHelper.CreateDirectory(newSubPath);
                }

                var destFilePath = Path.Combine(destinationFolderPath, subPath, item.Name);
                ZlpIOHelper.CopyFile(item.OriginalPath, destFilePath, true);
            }

            // The source tree is deleted recursively only after every file has been copied with
            // overwrite. A copy failure throws before this line, so the source is kept.
            ZlpIOHelper.DeleteDirectory(sourceFolderPath, true);
        }
    }
}
