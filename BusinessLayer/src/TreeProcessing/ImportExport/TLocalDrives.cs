/*
 * Exposes an XML-serialized tree of drive directories (TDirectory) and answers questions about it,
 * mostly by looping over Drives and handing each drive to the matching TDirectory method, then
 * adding up or joining the results. One static counter is shared by every instance: CopyTo,
 * MoveTo, GetLockedFiles and FilesProcessed_Reset set it to zero, and FilesProcessed_Rise adds
 * one. PostDeserialized is the step that passes post-deserialization on to every drive. The lookup
 * methods walk the tree by full path and ignore case. The shortcut methods filter files down to
 * parsed shortcuts and match them against an application's path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.DiffModel.AppV;
using BusinessLayer.Utils;
using BusinessLayer.Utils.Interfaces;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using BusinessLayer.Common.Events;
using GalaSoft.MvvmLight.Messaging;
using ZetaLongPaths;
using System.Linq;

namespace BusinessLayer.TreeProcessing.ImportExport
{


    [XmlRoot("localdrives")]
    public class TLocalDrives : IPostDeserialize
    {
        /// <summary>
        /// Processed files count
        /// </summary>
        static private uint filesprocessed = 0;

        #region constructors

        public TLocalDrives()
        {
            // Starting with an empty list means the loops below see zero drives on a new instance
            // instead of a null list.
            Drives = new List<TDirectory>();            
        }
        #endregion

        #region properties

        static public uint FilesProcessed
        {
            get { return filesprocessed; }
        }

        [XmlElement("dir")]
        public List<TDirectory> Drives { get; set; }

        public uint IncludedFilesCount
        {
            get
            {                
                // Adds up the counts for each drive; with no drives the result is 0.
                uint c = 0;
                foreach (TDirectory d in Drives)
                {
                    c += d.IncludedFilesCount;
                }
                return c;
            }
        }

        public void CalculateFilesCountAndTotalSize(out Int32 filesCount, out Int64 totalSize)
        {
            // The out values are zeroed once, then each drive adds into the same variables by ref,
            // so the totals build up across all drives.
            filesCount = 0;
            totalSize = 0;

            foreach (TDirectory d in Drives)
            {
                d.CalculateFilesCountAndTotalSize(ref filesCount, ref totalSize);
            }
        }

        public Dictionary<State, uint> FilesInfo(IncExcl type)
        {
            // All four keys are set to zero first, so the result has them even when Drives is
            // empty; each drive then updates this same dictionary.
            Dictionary<State, uint> result = new Dictionary<State, uint>();
            result[State.Added] = 0;
            result[State.Changed] = 0;
            result[State.Deleted] = 0;
            result[State.Total] = 0;
            foreach (TDirectory d in Drives)
            {
                d.IncrementFilesInfo(ref result, type);
            }
            return result;
        }

        /// <summary>
        /// Path to original files load location
        /// After deserialization it indicates the location of ORIGINAL FILES DIRECTORY
        /// </summary>
        [XmlAttribute("cp1_path")]
        public string OriginalFilesDir
        {
            get;
            set;
        }

        //Due to big amount of files reading
        public static void FilesProcessed_Reset()
        {
            filesprocessed = 0;
        }

        public static string ExpandPath(string path)
        {
            // Only a leading ".\" is expanded (ordinal compare, so "./" and "..\" are not): with
            // the diff file at C:\work\x.diff, ".\files\a.txt" becomes C:\work\files\a.txt. Any
            // other path comes back unchanged.
            if (path.StartsWith(@".\", StringComparison.Ordinal))
            {
                return ZlpPathHelper.Combine(
                    ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation),
                    path.Remove(0, 2));
            }
            else
            {
                return path;
            }
        }

        /// <summary>
        /// Returns the copy of TLocalDrives directories
        /// </summary>
        public ReadOnlyCollection<TDirectory> GetAllDirectories(Func<TDirectory, bool> condition = null)
        {
            List<TDirectory> dirs = new List<TDirectory>();

            foreach (TDirectory d in Drives)
            {
                // The condition only decides whether the drive itself is added; its subdirectories
                // are still gathered with the same condition, so a drive that fails does not prune
                // its subtree. Each drive comes before its own subdirectories.
                if (condition == null || (condition != null && condition(d)))
                {
                    dirs.Add(d);
                }

                dirs.AddRange(d.GetAllSubdirectories(condition));
            }

            // The list is new, but it holds the same TDirectory objects as the tree.
            return dirs.AsReadOnly();
        }


        /// <summary>
        /// Returns the copy of TLocalDrives TFiles
        /// </summary>
        public ReadOnlyCollection<TFile> GetAllFiles(Func<TFile, bool> condition = null)
        {
            List<TFile> files = new List<TFile>();

            foreach (TDirectory d in Drives)
            {
                // Filtering is left to each drive's GetAllFiles; with a null condition every file
                // is expected to come back.
                files.AddRange(d.GetAllFiles(condition));
            }

            return files.AsReadOnly();
        }

        public ReadOnlyCollection<string> GetAllDirectoriesPaths(Func<TDirectory, bool> condition = null)
        {
            return GetAllDirectories(condition).Select(directory => directory.FullPath).ToList().AsReadOnly();
        }

        public bool CopyTo(string path, bool overwrite, ObservableCollection<KeyValuePair<TFile, string>> errlist = null)
        {
            bool result = true;
            TLocalDrives.filesprocessed = 0;

            // Clearing the caller's list means that afterwards it holds only the errors from this
            // call.
            if (errlist != null) errlist.Clear();

            foreach (TDirectory d in Drives)
            {
                // With &= one failed drive makes the result false, but it does not stop the loop,
                // so later drives are still copied.
                result &= d.CopyTo(path, overwrite, errlist);
            }
            return result;
        }

        public bool MoveTo(string path, Boolean overwrite, Boolean copyAllFiles, ObservableCollection<KeyValuePair<TFile, string>> errlist = null)
        {
            bool result = true;
            TLocalDrives.filesprocessed = 0;

            // As in CopyTo, the list is cleared, and every drive is tried even after one fails.
            if (errlist != null) errlist.Clear();

            foreach (TDirectory d in Drives)
            {
                result &= d.MoveTo(path, overwrite, copyAllFiles, errlist);
            }
            return result;
        }

        /// <summary>
        /// Adds drive with given name (if not exists)
        /// </summary>
        /// <param name="driveletter"></param>
        public bool CreateDrive(Char driveletter)
        {
            //Create root element
            TDirectory drive = new TDirectory();
            // For 'C' the name is "C:" and the ID is "c:"; the duplicate check compares
            // lower-cased names, so 'c' and 'C' clash.
            drive.Name = driveletter.ToString() + ":";
            drive.ID = drive.Name.ToLower();
            drive.IsVisibleIncl = true;

            foreach (TDirectory d in Drives)
            {
                if (d.Name.ToLower() == drive.Name.ToLower())
                {
                    // An existing drive is left untouched and nothing is added.
                    return false;
                }
            }
            Drives.Add(drive);
            return true;
        }


        /// <summary>
        /// Same as CreateDrive, except that it returns the new drive (null on a duplicate) and does
        /// not set IsVisibleIncl.
        /// </summary>
        public TDirectory CreateDriveNew(Char driveletter)
        {
            //Create root element
            TDirectory drive = new TDirectory();
            drive.Name = driveletter.ToString() + ":";
            drive.ID = drive.Name.ToLower();

            foreach (TDirectory d in Drives)
            {
                if (d.Name.ToLower() == drive.Name.ToLower())
                {
                    return null;
                }
            }
            Drives.Add(drive);
            return drive;
        }

        public ObservableCollection<KeyValuePair<TFile, string>> GetLockedFiles(ObservableCollection<KeyValuePair<TFile, string>> filesList = null, IncExcl included = IncExcl.Include)
        {
            // A list passed in is appended to, not cleared, unlike the errlist handling in CopyTo
            // and MoveTo.
            ObservableCollection<KeyValuePair<TFile, string>> result = filesList ?? new ObservableCollection<KeyValuePair<TFile, string>>();

            TLocalDrives.filesprocessed = 0;
            foreach (TDirectory d in Drives)
            {
                // Each drive returns the collection to use next, so the result is reassigned
                // rather than assumed to stay the same object.
                result = d.GetLockedFiles(result, included);
            }
            return result;
        }
        #endregion

        #region IPostDeserialize methods

        public void PostDeserialized()
        {
            foreach (TDirectory d in Drives)
            {
                d.PostDeserialized();
            }
        }
        #endregion

        /// <summary>
        /// Returns the copy of TLocalDrives TFiles
        /// </summary>
        public ReadOnlyCollection<TFile> GetFiles()
        {
            // This is the only method here that checks for a null Drives, which a setter or the
            // serializer could leave behind.
            if (Drives == null)
            {
                return new ReadOnlyCollection<TFile>(new List<TFile>());
            }

            return GetFiles(Drives).AsReadOnly();
        }
        #region Methods
        internal static void FilesProcessed_Rise()
        {
            TLocalDrives.filesprocessed++;
        }

        private List<TFile> GetFiles(List<TDirectory> dirs)
        {
            // Depth-first: each directory's own files come before the files in its subdirectories.
            // Unlike GetAllFiles, no filter is applied.
            List<TFile> files = new List<TFile>();   
            foreach (TDirectory d in dirs)
            {
                files.AddRange(d.Files);
                files.AddRange(GetFiles(d.SubDirectories));
            }

            return files;
        }

        /// <summary>
        /// Gets directory by its full path. 
        /// If directory was not found return value is null.
        /// </summary>
        public TDirectory FindDirectoryByPath(string fullPath)
        {
            // Drives are searched in list order, and the first match wins.
            foreach (var drive in Drives)
            {
                var res = FindDirectoryByPath(drive, fullPath);

                if (res != null)
                {
                    return res;
                }
            }

            return null;
        }

        public TFile FindFileByPath(string filePath)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException("filePath");
            }

            // The folder part has to equal some directory's FullPath exactly, apart from case;
            // otherwise the result is null.
            string folderPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(filePath);
            
            //finding directory with the given path
            TDirectory dir = FindDirectoryByPath(folderPath);

            if (dir == null)
            {
                return null;
            }

            string fileName = ZlpPathHelper.GetFileNameFromFilePath(filePath);

            // The file name is matched ordinally and ignoring case, and the first match is
            // returned.
            return dir.Files.FirstOrDefault(file => string.Equals(file.Name, fileName, StringComparison.OrdinalIgnoreCase));
        }

        private TDirectory FindDirectoryByPath(TDirectory dir, string fullPath)
        {
            // Pre-order search: a directory is checked before its children, and the search stops
            // at the first hit.
            if (dir.FullPath.Equals(fullPath, StringComparison.InvariantCultureIgnoreCase))
            {
                return dir;
            }                
            
            foreach (var subdir in dir.SubDirectories)
            {                    
                var res = FindDirectoryByPath(subdir, fullPath);

                if (res != null)
                {
                    return res;
                }
            }

            return null;
        }

        public ReadOnlyCollection<TShortcut> GetShortcuts()
        {
            var files = GetFiles();
            // Only files typed as shortcuts, with a Shortcut object and Parsed equal to 1, count;
            // other parse states are left out.
            var shortcuts = files.Where(file => file.Type == FileType.Shortcut && file.Shortcut != null && file.Parsed == 1)
                                 .Select(file => file.Shortcut);

            return shortcuts.ToList().AsReadOnly();
        }

        public bool IsAnyIncludedLinkedShortcut(ApplicationModel application)
        {
            if (application == null)
            {
                // A null application raises ArgumentException, not ArgumentNullException.
                throw new ArgumentException("ApplicationModel application is null");
            }

            // A shortcut counts when its Target equals the application path (ordinal, ignoring
            // case) and the shortcut is included.
            var linkedShortcut = GetShortcuts().FirstOrDefault(shortcut => string.Equals(shortcut.Target, application.Path, StringComparison.OrdinalIgnoreCase)
                                                                  && shortcut.Included == IncExcl.Include);

            if (linkedShortcut != null)
            {
                return true;
            }

            return false;
        }

        public void ExcludeShortcuts(ApplicationModel application)
        {
            if (application == null)
            {
                throw new ArgumentException("ApplicationModel application is null");
            }

            // Every shortcut pointing at the application is excluded, whatever its current state.
            GetShortcuts().Where(shortcut => string.Equals(shortcut.Target, application.Path, StringComparison.OrdinalIgnoreCase))
                          .ToList()
                          .ForEach(s =>
                          {
                              s.Included = IncExcl.Exclude;
                          });

            // The MVVM Light messenger broadcasts an "Included" change so that listeners can
            // refresh; it is sent even when no shortcut matched.
            Messenger.Default.Send(new TShortEvent
            {
                ChangedPropertyName = "Included"
            });
        }
        #endregion
    }
}
