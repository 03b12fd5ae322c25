/*
 * Models a folder in an import/export tree. Scanning a disk folder builds nested TDirectory and
 * TFile nodes linked by ParentDirectory, and XML deserialization rebuilds the same shape, after
 * which PostDeserialized must run from the root to restore those parent links. Paths are not
 * stored whole: FullPath and ShortPath are rebuilt by walking parent links, so re-parenting a node
 * changes every path beneath it. Add operations merge by case-insensitive name and consult one
 * process-wide Overwrite answer that the user gives once per reset. Copy and move walk the tree
 * depth-first, filter files by inclusion and state, and keep going after failures, reporting them
 * through a shared error list and an all-succeeded flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security;
using System.Xml.Serialization;

using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Enums.AppV;
using BusinessLayer.Utils.Interfaces;

using VALVINEX.Common.MessageBox;

using ZetaLongPaths;

namespace BusinessLayer.TreeProcessing.ImportExport
{
    /// <summary>
    /// Serialized as a "dir" element whose name sits in the "path" attribute, with files and
    /// subdirectories as repeated "file" and "dir" children; ParentDirectory is not serialized,
    /// which is why PostDeserialized exists.
    /// </summary>
    [XmlRoot("dir")]
    public class TDirectory: TNode, IPostDeserialize
    {
        #region Ctors 
        //-----------------------------------------------------------------------------
        public TDirectory()
        {
            // Both lists start empty, so a freshly built node can be traversed and added to
            // without null checks; a node with no parent is treated as a root by FullPath and
            // ShortPath.
            Files = new List<TFile>();
            SubDirectories = new List<TDirectory>();
            ParentDirectory = null;
            ItemType = NodeType.Directory;
        }

        public TDirectory(string name): this()
        {
            Name = name;
            // ID is the lowercased name, e.g. "Program Files" gives "program files", matching the
            // case-insensitive name comparisons used when merging.
            ID = Name.ToLower();
        }

        /// <summary>
        /// Scans the folder on disk recursively; unreadable or too-long children are skipped
        /// silently, so the tree may hold fewer entries than the disk. A root scan passes null as
        /// parentdir, since a lone string takes the name-only constructor above.
        /// </summary>
        public TDirectory(string path, TDirectory parentdir) : this()
        {
            ParentDirectory = parentdir;

            // ZlpDirectoryInfo is used so that folders with paths longer than the classic Windows
            // limit can still be listed.
            var directoryInfo = new ZlpDirectoryInfo(path);
            Name = directoryInfo.Name;
            ID = directoryInfo.Name.ToLower();
            // Directories built from a disk scan get OverrideLocal; deserialized ones with no
            // attribute are decided in PostDeserialized instead.
            AppvIsolationMode = AppVIsolationModeEnum.OverrideLocal;

            // The outer try covers listing the folder itself: if that fails, the directory keeps
            // no subdirectories, yet the file scan below still runs. The inner try drops only the
            // one child that failed.
            try
            {
                foreach (var subdir in directoryInfo.GetDirectories())
                {
                    try
                    {
                        // Recursion passes this as the parent, so each child's FullPath resolves
                        // through this node.
                        SubDirectories.Add(new TDirectory(subdir.FullName, this));
                    }
                    catch (PathTooLongException)
                    {
                    }
                    catch (SecurityException)
                    {
                    }
                }
            }
            catch (SecurityException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            // Only a missing folder aborts the file listing here; per-file failures, including the
            // FileLoadException that TFile throws when a listed file no longer exists, skip just
            // that file.
            try
            {
                foreach (var file in directoryInfo.GetFiles())
                {
                    try
                    {
                        Files.Add(new TFile(file.FullName, this));
                    }
                    catch (FileLoadException)
                    {
                    }
                    catch (PathTooLongException)
                    {
                    }
                    catch (SecurityException)
                    {
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
            }
        }

        //-----------------------------------------------------------------------------
        #endregion
        #region Static Properties
        //-----------------------------------------------------------------------------
        private static bool? overwrite;
        /// <summary>
        /// Lazily asks the user whether colliding files should be replaced; the answer is cached in
        /// a static field shared by every TDirectory until OverwriteReset clears it.
        /// </summary>
        public static bool Overwrite
        {
            get
            {
                if (overwrite == null)
                {
                    var content = Messages.GetText("FILES_EXIST") + ".\n" + Messages.GetText("REPLACE_FILES") + "?";
                    var title = Messages.GetText("COLLISION");
                    // Dispatcher.Invoke is synchronous, so the dialog runs on the UI thread and
                    // overwrite is set before the getter reads it, even when the getter is called
                    // from a worker thread. It requires a running WPF Application.
                    System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, (System.Action)(() =>
                    {
                        overwrite = ValvinexMessageBox.Show(title, content, ValvinexMessageBoxButtons.YesNo, ValvinexMessageBoxImage.Question) == ValvinexMessageBoxResult.Yes;
                    }));
                }

                return overwrite.Value;
            }
        }

        /// <summary>
        /// Call this before a new batch of adds so the next collision prompts again instead of
        /// reusing the last answer.
        /// </summary>
        public static void OverwriteReset()
        {
            overwrite = null;
        }

        //-----------------------------------------------------------------------------
        #endregion
        #region Fields
        //-----------------------------------------------------------------------------

        /// <summary>
        /// Reperesents either a directory should be visible in Include tree
        /// It is designed to be use with xaml bindings
        /// It is calculates automatically
        /// If it is true all parents should be visible
        /// </summary>
        private bool isVisibleIncl = true;

        /// <summary>
        /// Reperesents either a directory should be visible in Exclude tree
        /// It is designed to be use with xaml bindings
        /// It is calculates automatically
        /// If it is true all parents should be visible
        /// </summary>
        private bool isVisibleExcl = true;

        //-----------------------------------------------------------------------------
        #endregion
        #region Serialized Properties
        //-----------------------------------------------------------------------------

        [XmlIgnore]
        [Obsolete]
        public bool IsVisibleIncl
        {
            get { return this.isVisibleIncl; }
            set
            {
                this.isVisibleIncl = value;
                // Only true propagates: making a node visible makes its ancestors visible, while
                // hiding it leaves them untouched.
                if (value)
                {
                    this.SetVisibleForParent("Incl");
                }
            }
        }

        [XmlIgnore]
        [Obsolete]
        public bool IsVisibleExcl
        {
            get { return this.isVisibleExcl; }
            set
            {
                this.isVisibleExcl = value;
                if (value)
                {
                    this.SetVisibleForParent("Excl");
                }
            }
        }

        /// <summary>
        /// Stored as an XML attribute; an Undefined value after deserialization is replaced in
        /// PostDeserialized.
        /// </summary>
        [XmlAttribute("AppvIsolationMode")]
        public AppVIsolationModeEnum AppvIsolationMode { get; set; }

        /// <summary>
        /// List of all files in the directory
        /// </summary>
        [XmlElement("file")]
        public List<TFile> Files { get; set; }

        /// <summary>
        /// List of all subdirectories in the directory
        /// </summary>
        [XmlElement("dir")]
        public List<TDirectory> SubDirectories { get; set; }

        /// <summary>
        /// Folder's name
        /// </summary>
        [XmlAttribute("path")]
        public override sealed string Name { get; set; }

        /// <summary>
        /// Folder's short name
        /// </summary>
        [XmlAttribute("shortname")]
        public string ShortName { get; set; }

        /// <summary>
        /// Current TDirectory parent directory
        /// </summary>
        [XmlIgnore]
        public TDirectory ParentDirectory { get; set; }

        //-----------------------------------------------------------------------------
        #endregion
        #region Calculated Properties
        //-----------------------------------------------------------------------------

        public uint IncludedFilesCount
        {
            get
            {
                // Counts included files that are not marked Removed, summed over the whole
                // subtree.
                uint count = 0;
                foreach (var file in Files)
                {
                    if (file.Included == IncExcl.Include && file.State != State.Removed)
                    {
                        count++;
                    }
                }
                foreach (var subdir in SubDirectories)
                {
                    count += subdir.IncludedFilesCount;
                }
                return count;
            }
        }

        /// <summary>
        /// Adds to the caller's counters rather than resetting them, so several roots can be
        /// totalled by reusing the same variables. Every file counts, whatever its inclusion or
        /// state, and an explicit stack walks the subtree without recursion.
        /// </summary>
        public void CalculateFilesCountAndTotalSize(ref int filesCount, ref long totalSize)
        {
            var dirs = new Stack<TDirectory>();
            dirs.Push(this);
            while (dirs.Count > 0)
            {
                var dir = dirs.Pop();
                foreach (var file in dir.Files)
                {
                    filesCount++;
                    totalSize += file.Size;
                }
                foreach (var subdir in dir.SubDirectories)
                {
                    dirs.Push(subdir);
                }
            }
        }

        /// <summary>
        /// Return absolute path (drive:\directory...) to the current directory
        /// </summary>
        public override string FullPath
        {
            get
            {
                // The path is rebuilt from parent links on each call; e.g. a root "C:" with a
                // child "Temp" gives "C:\Temp". The cost grows with depth.
                if (this.ParentDirectory == null)
                {
                    return (this.Name);
                }

                return (this.ParentDirectory.FullPath + @"\" + this.Name);
            }
        }

        /// <summary>
        /// Return absolute path (drive:\directory...) to the current directory
        /// </summary>
        public string ShortPath
        {
            get
            {
                // Same walk as FullPath but over ShortName. A root returns its ShortName as is,
                // and a null ShortName further down concatenates as empty text.
                if (this.ParentDirectory == null)
                {
                    return (this.ShortName);
                }
                else
                {
                    return (this.ParentDirectory.ShortPath + @"\" + this.ShortName);
                }
            }
        }

        /// <summary>
        /// Checks whether the directory has excluded files or directories
        /// </summary>
        public bool HasExcluded
        {
            get
            {
                // Returns at the first file or subdirectory whose IsIncluded is false, searching
                // subdirectories depth-first; an empty directory reports false.
                foreach (var file in Files)
                {
                    if (!file.IsIncluded) return (true);
                }
                foreach (var subdirectory in SubDirectories)
                {
                    if (!subdirectory.IsIncluded) return (true);
                    if (subdirectory.HasExcluded) return (true);
                }

                return false;
            }
        }

        //-----------------------------------------------------------------------------
        #endregion
        #region Methods
        //-----------------------------------------------------------------------------

        /// <summary>
        /// Returns the list of all of the directory's subdirectories
        /// </summary>
        /// <returns>List of subdirectories</returns>
        public List<TDirectory> GetAllSubdirectories(Func<TDirectory, bool> condition = null)
        {
            List<TDirectory> subdirectoryList = new List<TDirectory>();

            foreach (TDirectory subdirectory in this.SubDirectories)
            {
                // The condition filters only what is returned: a rejected directory's descendants
                // are still searched. Order is pre-order, each parent before its children.
                if (condition == null || condition(subdirectory))
                {
                    subdirectoryList.Add(subdirectory);
                }

                subdirectoryList.AddRange(subdirectory.GetAllSubdirectories(condition));
            }
            return subdirectoryList;
        }

        /// <summary>
        /// Returns the list of all of directory's files
        /// </summary>
        /// <returns>List of files</returns>
        public List<TFile> GetAllFiles(Func<TFile, bool> condition = null)
        {
            List<TFile> fileList = new List<TFile>();

            // A directory's own files come before those of its subdirectories in the result.
            foreach (TFile file in this.Files)
            {
                if (condition == null || condition(file))
                {
                    fileList.Add(file);
                }
            }

            foreach (TDirectory directory in this.SubDirectories)
            {
                fileList.AddRange(directory.GetAllFiles(condition));
            }

            return fileList;
        }

        //-----------------------------------------------------------------------------

        public void IncrementFilesInfo(ref Dictionary<State, uint> filesInfo, IncExcl type)
        {
            // filesInfo must already hold the Total, Added, Removed and Changed keys, because the
            // indexer increment throws KeyNotFoundException on a missing key. Every matching file
            // adds to Total; Appended is counted as Changed, and states not listed here add only
            // to Total.
            foreach(var file in Files)
            {
                if (file.Included == type)
                {
                    filesInfo[State.Total]++;
                    switch (file.State)
                    {
                        case State.Added: filesInfo[State.Added]++; break;
                        case State.Removed: filesInfo[State.Removed]++; break;
                        case State.Changed:
                        case State.Appended: filesInfo[State.Changed]++; break;
                    }
                }
            }

            foreach (var subdir in SubDirectories)
            {
                subdir.IncrementFilesInfo(ref filesInfo, type);
            }
        }

        /// <summary>
        /// Checks whether all files in the given directory are locked
        /// using the TNode.IsLocked method
        /// </summary>
        public ObservableCollection<KeyValuePair<TFile, string>> GetLockedFiles(ObservableCollection<KeyValuePair<TFile, string>> filesList = null, IncExcl included = IncExcl.Include)
        {
            // The same collection is threaded through the recursion, so a caller may pass an
            // existing list to append to; the return value is that list.
            var list = filesList ?? new ObservableCollection<KeyValuePair<TFile, string>>();

            foreach (var file in this.Files)
            {
                if (file.Included == included && file.State != State.Removed)
                {
                    // IsLocked(true) also raises the shared processed-files counter, so progress
                    // advances once per checked file.
                    if (file.IsLocked(true))
                    {
                        list.Add(new KeyValuePair<TFile, string>(file, file.FullPath));
                    }

                    if (TFile.PathIsTooLong(file.FullPath))
                    {
                        list.Add(new KeyValuePair<TFile, string>(file, file.FullPath));
                    }
                }
            }

            foreach (TDirectory directory in this.SubDirectories)
            {
                list = directory.GetLockedFiles(list, included);
            }

            return list;
        }

        /// <summary>
        /// Includes Directory and all of it's Parent Directories
        /// up to DriveDirectory
        /// </summary>
        public void IncludeDirectory()
        {
            // Walks from this node up to the root, marking each as included, so an added item is
            // not left under an excluded folder.
            for (var dir = this; dir != null; dir = dir.ParentDirectory)
            {
                dir.Included = IncExcl.Include;
            }
        }

        /// <summary>
        /// Adds a file to the current directory
        /// </summary>
        /// <param name="file">The file to add</param>
        public TFile AddFile(TFile file)
        {
            // Parents are included even when the incoming file is then rejected by a No answer.
            IncludeDirectory();

            foreach (TFile existingFile in this.Files)
            {
                // Names match case-insensitively; the first collision shows the Overwrite prompt
                // if no answer is cached.
                if (existingFile.Name.ToLower() == file.Name.ToLower())
                {
                    // On No, the existing node is kept and returned, and the incoming file is not
                    // attached.
                    if (!Overwrite)
                        return existingFile;
                    Files.Remove(existingFile);
                    // The break is required: removing from Files inside the foreach would make the
                    // next iteration throw.
                    break;
                }
            }

            // Re-parenting makes the file's FullPath resolve under this directory.
            file.ParentDirectory = this;
            this.Files.Add(file);

            return file;
        }

        public TDirectory AddDirectory(TDirectory directory)
        {
            IncludeDirectory();

            foreach (var subdir in this.SubDirectories)
            {
                // A same-named subdirectory absorbs the incoming one. Its files and children are
                // merged recursively through AddFile and AddDirectory, the existing node is
                // returned, and the incoming node is left unattached.
                if (subdir.Name.ToLower() == directory.Name.ToLower())
                {
                    foreach (var file in directory.Files)
                    {
                        subdir.AddFile(file);
                    }

                    foreach (var subsubdir in directory.SubDirectories)
                    {
                        subdir.AddDirectory(subsubdir);
                    }

                    return subdir;
                }
            }

            // With no match, the incoming subtree is attached whole, keeping its own children.
            directory.ParentDirectory = this;
            this.SubDirectories.Add(directory);

            return directory;
        }

        //-----------------------------------------------------------------------------

        public bool CopyTo(string targetdir, bool overWrite, ObservableCollection<KeyValuePair<TFile, string>> errlist = null, IncExcl included = IncExcl.Include, bool checkAble = false)
        {
            // The drive colon is stripped so a root named "C:" becomes a folder; e.g. targetdir
            // "D:\out" with this "C:" gives "D:\out\C", and a child "Temp" copies into
            // "D:\out\C\Temp".
            var thistargetdir = ZlpPathHelper.Combine(targetdir, this.Name.Replace(":", string.Empty));
            var bResult = true;
            foreach (var file in Files)
            {
                if (file.State != State.Removed && included == file.Included)
                {
                    // With checkAble set, only checked files are copied. The target folder is
                    // created lazily, so a directory with no qualifying files produces no folder
                    // here.
                    if (!checkAble || file.IsChecked)
                    {
                        if (!ZlpIOHelper.DirectoryExists(thistargetdir))
                            ZlpIOHelper.CreateDirectory(thistargetdir);

                        // &= keeps going after a failed file: one failure marks the whole result
                        // false without stopping the rest, and details go to errlist.
                        bResult &= file.CopyTo(ZlpPathHelper.Combine(thistargetdir, file.Name), overWrite, errlist);
                    }
                }
            }

            foreach (var subdirectory in this.SubDirectories)
            {
                bResult &= subdirectory.CopyTo(thistargetdir, overWrite, errlist, included, checkAble);
            }

            return bResult;
        }

        //-----------------------------------------------------------------------------

        public bool MoveTo(string targetdir, bool overWrite, bool copyAllFiles, ObservableCollection<KeyValuePair<TFile, string>> errlist = null, IncExcl included = IncExcl.Include, bool removesource = false)
        {
            var thistargetdir = ZlpPathHelper.Combine(targetdir, this.Name.Replace(":", string.Empty));

            var bResult = true;
            foreach (var file in Files)
            {
                // copyAllFiles ignores the inclusion filter, though Removed files are still
                // skipped. Destination folders are created by the file copy, not here.
                if (file.State != State.Removed && (included == file.Included || copyAllFiles))
                {
                    bResult &= file.MoveTo(ZlpPathHelper.Combine(thistargetdir, file.Name), overWrite, errlist, removesource);
                }
            }

            foreach (var subdirectory in this.SubDirectories)
            {
                bResult &= subdirectory.MoveTo(thistargetdir, overWrite, copyAllFiles, errlist, included, removesource);
            }

            // Children are processed first, so source folders are emptied bottom-up and a parent
            // can be deleted after its subfolders. The source on disk is located through FullPath,
            // so Name must hold the real on-disk name.
            if (removesource)
            {
                if (ZlpIOHelper.GetFiles(this.FullPath, "*.*").Length + ZlpIOHelper.GetDirectories(this.FullPath, "*").Length == 0)
                {
                    // Failures to delete the folder are swallowed; the move result depends only on
                    // the files.
                    try
                    {
                        ZlpIOHelper.DeleteDirectory(this.FullPath, false);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }

            return bResult;
        }

        // IPostDeserialize members

        public void PostDeserialized()
        {
            // A missing isolation mode defaults by State: newly Added directories get
            // OverrideLocal, and all others get CopyLocal.
            if (this.AppvIsolationMode == AppVIsolationModeEnum.Undefined)
            {
                this.AppvIsolationMode = (State == State.Added) ? AppVIsolationModeEnum.OverrideLocal : AppVIsolationModeEnum.CopyLocal;
            }

            // XmlIgnore leaves ParentDirectory unset after deserialization, and this restores it
            // top-down. Call it once on the root before using FullPath or the Add methods.
            foreach (TFile file in this.Files)
            {
                file.ParentDirectory = this;
                file.PostDeserialized();
            }
            foreach (TDirectory dir in this.SubDirectories)
            {
                dir.ParentDirectory = this;
                dir.PostDeserialized();
            }
        }

        //-----------------------------------------------------------------------------
        #endregion
        #region Private Methods
        //-----------------------------------------------------------------------------

        /// <summary>
        /// Set all TDirectory parents visible (to be used as UI indication) 
        /// </summary>
        private void SetVisibleForParent(string actionType)
        {
            // Starts at the parent and stops at the first ancestor that is already visible,
            // relying on the rule that a visible node's ancestors are visible too. Setting an
            // ancestor's property recurses through its own setter, so the walk here usually ends
            // at the next step.
            var dir = this.ParentDirectory;
            while (dir != null)
            {
                // Any string other than "Incl", compared case-insensitively, is treated as the
                // exclude tree.
                if (actionType.Equals("Incl", StringComparison.OrdinalIgnoreCase))
                {
                    if (dir.IsVisibleIncl) { break; }
                    else
                    {
                        dir.IsVisibleIncl = true;
                    }
                }
                else
                {
                    if (dir.IsVisibleExcl) { break; }
                    else
                    {
                        dir.IsVisibleExcl = true;
                    }
                }

                dir = dir.ParentDirectory;
            }
        }
        //-----------------------------------------------------------------------------
        #endregion
    }
    //-----------------------------------------------------------------------------
}
