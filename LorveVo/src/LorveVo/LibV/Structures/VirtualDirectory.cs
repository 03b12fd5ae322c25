/*
 * Models one directory in a package's virtual file tree and holds its child files and
 * subdirectories. Children are kept twice: in typed lists that give traversal order, and in two
 * sorted maps keyed by lowercased long name and short name for case-insensitive lookup. Add,
 * Remove and the rename handler keep the lists and maps in step, each collection under its own
 * lock. Renames and moves are finished by RefreshPaths and UpdatePaths, which rebuild the full,
 * short and guard paths of the whole subtree. CloneTree copies a directory, and optionally all its
 * descendants, into a target package.
 */
namespace LorveVo.LibV.Structures {
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.IO;
    using System.Security;
    using System.Security.AccessControl;
    using System.Threading;
    using App.SftEncoding;
    using LorveVo.LibV.Utility;

    public partial class VirtualDirectory : VirtualDirectoryEntry, IDisposable {
        #region Private Fields

        /// <summary>
        /// Backing delegate for the ParentPackage event; it is only read or replaced through the
        /// compare-and-swap loops in that event's accessors.
        /// </summary>
        private EventHandler<RenameEventArgs> renameHandler;
        /// <summary>
        /// Each collection has its own lock object, so a method that touches several collections
        /// takes the locks one at a time and never holds two at once.
        /// </summary>
        private volatile object entriesLock = new object();
        /// <summary>
        /// Children keyed by their long name lowercased with the current culture; lookups by name
        /// go through this map rather than the lists.
        /// </summary>
        private readonly SortedList<string, VirtualDirectoryEntry> entries =
            new SortedList<string, VirtualDirectoryEntry>();
        private volatile object shortNamesLock = new object();
        /// <summary>
        /// Children keyed by their lowercased short name; Add keeps these keys unique by rewriting
        /// a clashing short name before the entry is stored.
        /// </summary>
        private readonly SortedList<string, VirtualDirectoryEntry> shortNames =
            new SortedList<string, VirtualDirectoryEntry>();
        private volatile object directoriesLock = new object();
        /// <summary>
        /// Subdirectories in insertion order; UpdatePaths, Dispose and CloneTree walk this list,
        /// and UpdatePaths indexes into it by position.
        /// </summary>
        private readonly IList<VirtualDirectory> directories = new List<VirtualDirectory>();
        private volatile object filesLock = new object();
        private readonly IList<VirtualFile> files = new List<VirtualFile>();
        private bool disposed;

        #endregion

        #region Constructors

        /// <summary>
        /// Bare constructor used by CloneTree, which fills in every field itself.
        /// </summary>
        internal VirtualDirectory() {
        }

        /// <summary>
        /// Creates a new, empty directory stamped with the current UTC time, version 1 and a fresh
        /// id, and derives a short name from the long name through FilesystemHelper.
        /// </summary>
        public VirtualDirectory(string directoryName, SftPackage parentPackage) {
            this._filename = directoryName;
            this._parentPackage = parentPackage;
            this._dosFilename = FilesystemHelper.GenerateSafeFileName(directoryName);
            this.FilesystemFlags = FileAttributes.Directory;
            this.CreationTime = DateTime.UtcNow;
            this.LastWriteTime = this.CreationTime;
            this._accessedTimestamp = this.CreationTime;
            this._version = 1u;
            this.SoftricityFlags = SoftricityFileAttributes.None;
            this._id = Guid.NewGuid();
            this._isNew = true;
        }

        /// <summary>
        /// Same as the two-argument constructor except that the caller supplies the short name,
        /// which is stored as given with no collision check.
        /// </summary>
        public VirtualDirectory(string directoryName, string shortName, SftPackage parentPackage) {
            this._filename = directoryName;
            this._dosFilename = shortName;
            this._parentPackage = parentPackage;
            this.FilesystemFlags = FileAttributes.Directory;
            this.CreationTime = DateTime.UtcNow;
            this.LastWriteTime = this.CreationTime;
            this._accessedTimestamp = this.CreationTime;
            this._version = 1u;
            this.SoftricityFlags = SoftricityFileAttributes.None;
            this._id = Guid.NewGuid();
            this._isNew = true;
        }

        /// <summary>
        /// Builds a directory entry from an existing directory on disk, copying its name,
        /// attributes, UTC timestamps and short name, and optionally its security descriptor in
        /// SDDL form. It throws ArgumentException if the path does not exist, and any later
        /// failure, including the SecurityException thrown below, is rethrown as
        /// NotSupportedException with the cause as inner exception.
        /// </summary>
        public VirtualDirectory(string physicalDirectoryPath, SftPackage parentPackage, bool getSecurity) {
            if (!System.IO.Directory.Exists(physicalDirectoryPath)) {
                throw new ArgumentException("physicalDirectoryPath");
            }

            this._parentPackage = parentPackage;
            try {
                var directoryInfo = new DirectoryInfo(physicalDirectoryPath);
                this._filename = directoryInfo.Name;
                this.FilesystemFlags = directoryInfo.Attributes;
                this.CreationTime = directoryInfo.CreationTimeUtc;
                this.LastWriteTime = directoryInfo.LastWriteTimeUtc;
                this._accessedTimestamp = directoryInfo.LastAccessTimeUtc;
                this._dosFilename = FilesystemHelper.GetShortFileName(physicalDirectoryPath);
                if (getSecurity) {
                    try {
                        // First tries to read every section of the descriptor, including the audit
                        // section, which normally needs extra privileges.
                        var security = directoryInfo.GetAccessControl(AccessControlSections.All);
                        var sddl = security.GetSecurityDescriptorSddlForm(AccessControlSections.All);
                        this._securityDescriptor = new RawSecurityDescriptor(sddl);
                    } catch {
                        try {
                            // Fallback: read only owner, group and access sections, and fail only
                            // if even this smaller read fails.
                            var security = directoryInfo.GetAccessControl(
                                AccessControlSections.Access | AccessControlSections.Owner
                                | AccessControlSections.Group);
                            var sddl = security.GetSecurityDescriptorSddlForm(AccessControlSections.All);
                            this._securityDescriptor = new RawSecurityDescriptor(sddl);
                        } catch (Exception ex) {
                            throw new SecurityException(
                                "Unable to get security information for the directory", ex);
                        }
                    }
                }
            } catch (Exception ex) {
                throw new NotSupportedException("Cannot instantiate new virtual directory", ex);
            }

            this._version = 1u;
            this.SoftricityFlags = SoftricityFileAttributes.None;
            this._id = Guid.NewGuid();
            this.files = new List<VirtualFile>();
            this.directories = new List<VirtualDirectory>();
            this._isNew = true;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Propagates a mode change. Default is pushed down to all files and, through this same
        /// setter, to every subdirectory in the subtree. Override is pushed down to subdirectories
        /// only. Any other mode walks up the parents instead, turning each Override ancestor into
        /// Merge and stopping at the first ancestor that is not Override.
        /// </summary>
        public VirtualFilesystemMode VfsMode {
            get {
                return base.VfsMode;
            }
            set {
                base.VfsMode = value;
                if (value == VirtualFilesystemMode.Default) {
                    lock (this.filesLock) {
                        foreach (var file in this.files) {
                            // Writes the file's field directly, so no per-file setter logic runs.
                            file._vfsMode = value;
                        }
                    }

                    lock (this.directoriesLock) {
                        foreach (var directory in this.directories) {
                            directory.VfsMode = value;
                        }
                    }
                } else if (value == VirtualFilesystemMode.Override) {
                    lock (this.directoriesLock) {
                        foreach (var directory in this.directories) {
                            directory.VfsMode = VirtualFilesystemMode.Override;
                        }
                    }
                } else {
                    var parent = this.Parent;
                    while (parent != null) {
                        if (parent.VfsMode != VirtualFilesystemMode.Override) {
                            return;
                        }

                        // Sets the field rather than the property, so the change does not cascade
                        // back down through this setter.
                        parent._vfsMode = VirtualFilesystemMode.Merge;
                        parent = parent.Parent;
                    }
                }
            }
        }

        /// <summary>
        /// Lock-free event accessors: each reads the current delegate, builds the combined or
        /// reduced delegate, and swaps it in only if no other thread replaced the field meanwhile,
        /// otherwise retrying with the newer value.
        /// </summary>
        internal event EventHandler<RenameEventArgs> ParentPackage {
            add {
                var current = this.renameHandler;
                EventHandler<RenameEventArgs> previous;
                do {
                    previous = current;
                    var combined = (EventHandler<RenameEventArgs>)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(
                        ref this.renameHandler, combined, previous);
                } while (current != previous);
            }

            remove {
                var current = this.renameHandler;
                EventHandler<RenameEventArgs> previous;
                do {
                    previous = current;
                    var reduced = (EventHandler<RenameEventArgs>)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(
                        ref this.renameHandler, reduced, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// After a rename, paths are rebuilt only if this directory already has a full path, that
        /// is, it has been placed in a tree. A RenameEventArgs carrying the previous name is raised
        /// only when the name really changed.
        /// </summary>
        public override string Name {
            get {
                return base.Name;
            }

            set {
                var oldName = this.Name;
                base.Name = value;
                if (!string.IsNullOrEmpty(this.fullPath)) {
                    this.RefreshPaths();
                }

                if (!this.Name.Equals(oldName)) {
                    this.RaiseEntryChanged(new RenameEventArgs(
                        this, oldName, RenameTarget.DirectoryFullname));
                }
            }
        }

        /// <summary>
        /// Mirrors the Name setter for the short name, testing the short path and raising a
        /// short-name rename.
        /// </summary>
        public override string ShortName {
            get {
                return base.ShortName;
            }

            set {
                var oldShortName = this.ShortName;
                base.ShortName = value;

                if (!string.IsNullOrEmpty(this.shortPath)) {
                    this.RefreshPaths();
                }

                if (!this.ShortName.Equals(oldShortName)) {
                    this.RaiseEntryChanged(new RenameEventArgs(
                        this, oldShortName, RenameTarget.DirectoryShortname));
                }
            }
        }

        /// <summary>
        /// Case-insensitive lookup of a direct child of either kind; returns null when no child has
        /// that name. A null name throws, since it is lowercased before the lookup.
        /// </summary>
        public VirtualDirectoryEntry this[string name] {
            get {
                if (this.entries == null) {
                    return null;
                }

                var key = name.ToLower(CultureInfo.CurrentCulture);
                VirtualDirectoryEntry entry;
                lock (this.entriesLock) {
                    if (this.entries.ContainsKey(key)) {
                        entry = this.entries[key];
                    } else {
                        return null;
                    }
                }

                return entry;
            }
        }

        /// <summary>
        /// Returns a read-only wrapper over the live list, so later additions and removals show
        /// through the returned object.
        /// </summary>
        public IList<VirtualDirectory> Directories {
            get {
                return new ReadOnlyCollection<VirtualDirectory>(this.directories);
            }
        }

        public IList<VirtualFile> Files {
            get {
                return new ReadOnlyCollection<VirtualFile>(this.files);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// A name with a backslash is treated as a relative path and walked one directory at a
        /// time; otherwise only direct children are searched.
        /// </summary>
        public VirtualFile GetFile(string fileName) {
            if (fileName.IndexOf(@"\", StringComparison.OrdinalIgnoreCase)
                >= 0) {
                return this.GetFileByPath(fileName);
            }

            return this.GetFileByName(fileName);
        }

        public VirtualDirectory GetDirectory(string directoryName) {
            if (directoryName.IndexOf(@"\", StringComparison.OrdinalIgnoreCase)
                >= 0) {
                return this.GetDirectoryByPath(directoryName);
            }

            return this.GetDirectoryByName(directoryName);
        }

        /// <summary>
        /// True for any stored entry that is not a VirtualFile, so a name held by a file gives
        /// false.
        /// </summary>
        public bool HasDirectory(string directoryName) {
            var key = directoryName.ToLower(CultureInfo.CurrentCulture);
            VirtualDirectoryEntry entry;
            lock (this.entriesLock) {
                if (this.entries.ContainsKey(key)) {
                    entry = this.entries[key];
                } else {
                    return false;
                }
            }

            if (entry == null) {
                return false;
            }

            return entry is VirtualFile ? false : true;
        }

        /// <summary>
        /// Counterpart of HasDirectory: true for any stored entry that is not a VirtualDirectory.
        /// </summary>
        public bool HasFile(string fileName) {
            var key = fileName.ToLower(CultureInfo.CurrentCulture);
            VirtualDirectoryEntry entry;
            lock (this.entriesLock) {
                if (this.entries.ContainsKey(key)) {
                    entry = this.entries[key];
                } else {
                    return false;
                }
            }

            if (entry == null) {
                return false;
            }

            return entry is VirtualDirectory ? false : true;
        }

        /// <summary>
        /// Adds a child after checking that its long name is free, and throws ArgumentException if
        /// it is taken. A clashing short name is not an error; it is rewritten into a numbered 8.3
        /// form until it is unique. The entry itself is then stored by AddEntry.
        /// </summary>
        public void Add(VirtualDirectoryEntry entryToAdd) {
            var nameExists = false;

            var name = entryToAdd.Name.ToLower(CultureInfo.CurrentCulture);
            var shortName = entryToAdd.ShortName.ToLower(CultureInfo.CurrentCulture);

            lock (this.entriesLock) {
                if (this.entries.ContainsKey(name)) {
                    nameExists = true;
                }
            }

            if (nameExists) {
                throw new ArgumentException(
                    "File or directory with the same name ('" + entryToAdd.Name
                    + "') already exists in the virtual directory",
                    "entryToAdd");
            }

            lock (this.shortNamesLock) {
                if (this.shortNames.ContainsKey(shortName)) {
                    try {
                        // Base and extension come from the original short name once, so each pass
                        // replaces only the numeric suffix instead of stacking suffixes.
                        var extension = System.IO.Path.GetExtension(entryToAdd.ShortName);
                        var baseName = System.IO.Path.GetFileNameWithoutExtension(
                            entryToAdd.ShortName);

                        // Example: with "LONGNAME.TXT" taken, the base is 8 characters, so pass 1
                        // tries "LONGNA~1.TXT", then "LONGNA~2.TXT"; a short base such as "DOC"
                        // gives "DOC~1.TXT". From counter 10 the suffix is three characters and
                        // the base is cut to five.
                        var counter = 1;
                        while (this.shortNames.ContainsKey(shortName)) {
                            var suffix = "~" + counter.ToString();
                            if (baseName.Length == 8) {
                                entryToAdd._dosFilename =
                                    baseName.Substring(0, 8 - suffix.Length) + suffix + extension;
                            } else if (baseName.Length <= 8 - suffix.Length) {
                                entryToAdd._dosFilename = baseName + suffix + extension;
                            } else {
                                entryToAdd._dosFilename =
                                    baseName.Substring(0, 8 - suffix.Length) + suffix + extension;
                            }

                            // The key is recomputed from the rewritten short name so the loop
                            // tests the new candidate.
                            shortName = entryToAdd.ShortName.ToLower(
                                CultureInfo.CurrentCulture);
                            counter++;
                        }
                    } catch (Exception) {
                        throw new ArgumentException(
                            "Could not create new short filename for file or directory ('"
                            + entryToAdd.ShortName + "') and virtual directory"
                            + " already contains another file or directory"
                            + " with the same short filename.", "entryToAdd");
                    }
                }
            }

            this.AddEntry(entryToAdd, true, true);
        }

        /// <summary>
        /// Re-keys a child after it was renamed. The new key comes from the sender's current name,
        /// the old key from the name carried in e.NewName, and both are lowercased invariantly. The
        /// long-name map or the short-name map is updated depending on the target, and an
        /// ArgumentException is thrown if the new key is already taken.
        /// </summary>
        private void OnEntryRenamed(object sender, RenameEventArgs e) {
            string name, newKey, oldKey;
            if (e.Target == RenameTarget.DirectoryFullname) {
                name = ((VirtualDirectoryEntry)sender).Name;
                newKey = name.ToLowerInvariant();
                oldKey = e.NewName.ToLowerInvariant();
            } else if (e.Target == RenameTarget.FileFullname) {
                name = ((VirtualDirectoryEntry)sender).Name;
                newKey = name.ToLowerInvariant();
                oldKey = e.NewName.ToLowerInvariant();
            } else {
                name = ((VirtualDirectoryEntry)sender).ShortName;
                newKey = name.ToLowerInvariant();
                oldKey = e.NewName.ToLowerInvariant();
            }

            // Nothing to re-key when the name changed only in case, or not at all.
            if (newKey.Equals(oldKey)) {
                return;
            }

            // Removing the old key and adding the new one happen under one lock, so no reader sees
            // the entry missing or stored twice.
            if (e.Target == RenameTarget.DirectoryFullname) {
                lock (this.entriesLock) {
                    if (this.entries.ContainsKey(newKey)) {
                        throw new ArgumentException(
                            "File or directory with the same name ('" + name + "')"
                            + " already exists in the virtual directory '"
                            + this.Path + "'", string.Empty);
                    }

                    this.entries.Remove(oldKey);
                    this.entries.Add(newKey, (VirtualDirectory)e.Subject);
                }
            }

            if (e.Target == RenameTarget.FileFullname) {
                lock (this.entriesLock) {
                    if (this.entries.ContainsKey(newKey)) {
                        throw new ArgumentException(
                            "File or directory with the same name ('" + name + "')"
                            + " already exists in the virtual directory '"
                            + this.Path + "'", string.Empty);
                    }

                    this.entries.Remove(oldKey);
                    this.entries.Add(newKey, (VirtualFile)e.Subject);
                }
            }

            if (e.Target == RenameTarget.DirectoryShortname) {
                lock (this.shortNamesLock) {
                    if (this.shortNames.ContainsKey(newKey)) {
                        throw new ArgumentException(
                            "File or directory with the same shortname ('"
                            + name + "')"
                            + " already exists in the virtual directory '"
                            + this.Path + "'", string.Empty);
                    }

                    this.shortNames.Remove(oldKey);
                    this.shortNames.Add(newKey, (VirtualDirectory)e.Subject);
                }
            }

            if (e.Target == RenameTarget.FileShortname) {
                lock (this.shortNamesLock) {
                    if (this.shortNames.ContainsKey(newKey)) {
                        throw new ArgumentException(
                            "File or directory with the same shortname ('"
                            + name + "')"
                            + " already exists in the virtual directory '"
                            + this.Path + "'", string.Empty);
                    }

                    this.shortNames.Remove(oldKey);
                    this.shortNames.Add(newKey, (VirtualFile)e.Subject);
                }
            }
        }

        /// <summary>
        /// Removes a direct child by name: first from its typed list, then from the long-name map,
        /// then from the short-name map if its short name is present there. Throws
        /// ArgumentException when no child has that name.
        /// </summary>
        public void Remove(string fileOrDirectoryName) {
            var entry = this[fileOrDirectoryName];
            if (entry == null) {
                throw new ArgumentException(
                    "Cannot find file or directory by that name",
                    "nameOfFileOrDirectory");
            }

            try {
                if (entry is VirtualDirectory) {
                    lock (this.directoriesLock) {
                        this.directories.Remove((VirtualDirectory)entry);
                    }
                }

                if (entry is VirtualFile) {
                    lock (this.filesLock) {
                        this.files.Remove((VirtualFile)entry);
                    }
                }
            } catch (Exception ex) {
                throw new NotSupportedException(
                    "Cannot remove directory or file from the virtual directory",
                    ex);
            }

            // The keys are taken from the entry's current names, which should match the keys it
            // was stored under.
            var name = entry.Name.ToLower(CultureInfo.CurrentCulture);
            var shortName = entry.ShortName.ToLower(CultureInfo.CurrentCulture);
            lock (this.entriesLock) {
                this.entries[name].DataSize -= this.OnEntryRenamed;
                this.entries.Remove(name);
            }

            lock (this.shortNamesLock) {
                if (this.shortNames.ContainsKey(shortName)) {
                    this.shortNames.Remove(shortName);
                }
            }
        }

        /// <summary>
        /// Recovers the parent part of each current path by cutting at the last backslash, for
        /// example "A\B\C" gives "A\B", and passes these parts to UpdatePaths. A path with no
        /// backslash gives a null parent, which UpdatePaths treats as a root.
        /// </summary>
        internal void RefreshPaths() {
            int fullIndex = -1, guardIndex = -1, shortIndex = -1;
            try {
                if (this.fullPath != null) {
                    fullIndex = this.fullPath.LastIndexOf(@"\", StringComparison.OrdinalIgnoreCase);
                }

                if (this.guardPath != null) {
                    guardIndex = this.guardPath.LastIndexOf(@"\", StringComparison.OrdinalIgnoreCase);
                }

                if (this.shortPath != null) {
                    shortIndex = this.shortPath.LastIndexOf(@"\", StringComparison.OrdinalIgnoreCase);
                }
            } catch {
            }

            string fullParentPath = fullIndex >= 0 ? this.fullPath.Substring(0, fullIndex) : null;
            string shortParentPath = shortIndex >= 0 ? this.shortPath.Substring(0, shortIndex) : null;
            string guardParentPath = guardIndex >= 0 ? this.guardPath.Substring(0, guardIndex) : null;

            this.UpdatePaths(fullParentPath, shortParentPath, guardParentPath);
        }

        /// <summary>
        /// Recomputes the three paths of this directory, its files and every descendant, using an
        /// explicit depth-first walk instead of recursion. For each directory it keeps the child
        /// index to visit next and the parent paths it was built from. A child is entered while the
        /// index is still below the child count; otherwise the walk pops back to the parent and
        /// advances to the parent's next child. It ends when the stack is empty.
        /// </summary>
        internal void UpdatePaths(string fullParentPath, string shortParentPath, string guardParentPath) {
            var directoryStack = new Stack<VirtualDirectory>();
            var indexStack = new Stack<int>();
            var processedStack = new Stack<bool>();
            var fullPathStack = new Stack<string>();
            var shortPathStack = new Stack<string>();
            var guardPathStack = new Stack<string>();

            var directory = this;
            var childIndex = 0;
            var processed = false;
            var fullParent = fullParentPath;
            var shortParent = shortParentPath;
            var guardParent = guardParentPath;

            while (directory != null) {
                if (!processed) {
                    // Root case: the paths are just the names, and only the guard path gets a
                    // fixed prefix; the guard parent is ignored here.
                    if (string.IsNullOrEmpty(fullParent)) {
                        directory.fullPath = directory._filename;
                        directory.shortPath = directory._dosFilename;
                        directory.guardPath = @"\??\%SFT_MNT%\" + directory._filename;
                    } else {
                        // Example: parent "A\B" and directory "C" give full path "A\B\C", and a
                        // file "f.txt" in it gets "A\B\C\f.txt".
                        directory.fullPath = fullParent + @"\" + directory._filename;
                        directory.shortPath = shortParent + @"\" + directory._dosFilename;
                        directory.guardPath = guardParent + @"\" + directory._filename;
                    }

                    if (directory.files != null && directory.files.Count > 0) {
                        foreach (var file in directory.files) {
                            file.fullPath = directory.fullPath + @"\" + file._filename;
                            file.shortPath = directory.shortPath + @"\" + file._dosFilename;
                            file.guardPath = directory.guardPath + @"\" + file._filename;
                        }
                    }

                    // Marks the directory as done so that returning to it from a child does not
                    // rebuild its paths again.
                    processed = true;
                }

                // A child exists at childIndex; save this directory's state and descend into that
                // child with the current paths as its parents.
                if (directory.directories.Count >= childIndex + 1) {
                    directoryStack.Push(directory);
                    indexStack.Push(childIndex);
                    processedStack.Push(processed);
                    fullPathStack.Push(fullParent);
                    shortPathStack.Push(shortParent);
                    guardPathStack.Push(guardParent);
                    fullParent = directory.fullPath;
                    shortParent = directory.shortPath;
                    guardParent = directory.guardPath;
                    directory = directory.directories[childIndex];
                    childIndex = 0;
                    processed = false;
                    continue;
                }

                if (directoryStack.Count == 0) {
                    return;
                }

                directory = directoryStack.Pop();
                // Resumes the parent at the sibling after the child just finished.
                childIndex = indexStack.Pop() + 1;
                processed = processedStack.Pop();
                fullParent = fullPathStack.Pop();
                shortParent = shortPathStack.Pop();
                guardParent = guardPathStack.Pop();
            }
        }

        public void Dispose() {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes every child directory (recursively) and file, then empties both lists; the flag
        /// makes later calls do nothing. The name maps are left as they are.
        /// </summary>
        private void Dispose(bool disposing) {
            if (this.disposed) {
                return;
            }

            if (disposing) {
                if (this.directories != null) {
                    if (this.directories.Count > 0) {
                        foreach (var directory in this.directories) {
                            directory.Dispose();
                        }
                    }

                    this.directories.Clear();
                }

                if (this.files != null) {
                    if (this.files.Count > 0) {
                        foreach (var file in this.files) {
                            file.Dispose();
                        }
                    }

                    this.files.Clear();
                }
            }

            this.disposed = true;
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Copies this directory's attributes, timestamps, names, paths, version, mode and tag into
        /// a new object bound to the given package. It either keeps the id or draws a new one. With
        /// recursive set, it clones every subdirectory and duplicates every file, pointing each
        /// copy's parent id at the clone.
        /// </summary>
        internal VirtualDirectory CloneTree(bool recursive, bool generateNewIds, SftPackage package) {
            var clone = new VirtualDirectory {
                _accessedTimestamp = this._accessedTimestamp,
                FilesystemFlags = this.FilesystemFlags,
                _bmapIndexId = this._bmapIndexId,
                CreationTime = this.CreationTime,
                _dosFilename = this._dosFilename,
                _filename = this._filename
            };

            if (generateNewIds) {
                clone._id = Guid.NewGuid();
            } else {
                clone._id = this._id;
            }

            clone._isPropertiesModified = this._isPropertiesModified;
            clone.shortPath = this.shortPath;
            clone.fullPath = this.fullPath;
            clone.LastWriteTime = this.LastWriteTime;
            clone._parentId = this._parentId;
            clone._parentPackage = package;
            if (this._securityDescriptor != null) {
                // The security descriptor is round-tripped through its binary form, so the clone
                // gets its own descriptor object.
                var descriptorBytes = new byte[this._securityDescriptor.BinaryLength];
                this._securityDescriptor.GetBinaryForm(descriptorBytes, 0);
                clone._securityDescriptor = new RawSecurityDescriptor(descriptorBytes, 0);
            }

            clone._securityDescriptorLink = this._securityDescriptorLink;
            clone.SoftricityFlags = this.SoftricityFlags;
            clone._version = this._version;
            if (this._vfsMapsTo != null) {
                // Each mapping target is cloned one by one into a new list instead of sharing the
                // original list.
                clone.MapsTo = new List<VfsMappingTarget>();
                foreach (var mapping in this._vfsMapsTo) {
                    clone.MapsTo.Add(mapping.Clone());
                }
            }

            clone._vfsMode = this._vfsMode;
            clone.Tag = this.Tag;

            if (recursive) {
                foreach (var directory in this.directories) {
                    var childDirectory = directory.CloneTree(recursive, generateNewIds, package);
                    childDirectory._parentId = clone._id;
                    // Children are placed straight into the clone's lists and maps, bypassing Add
                    // and its short-name renumbering.
                    clone.directories.Add(childDirectory);
                    clone.AddClonedEntry(childDirectory);
                }

                foreach (var file in this.files) {
                    var childFile = file.Duplicate(generateNewIds, package);
                    childFile.ParentId = clone._id;
                    clone.files.Add(childFile);
                    clone.AddClonedEntry(childFile);
                }
            }

            return clone;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Registers a cloned child in both maps and subscribes it to rename tracking. A duplicate
        /// long name throws from SortedList.Add; a duplicate short name silently replaces the
        /// earlier map entry.
        /// </summary>
        private void AddClonedEntry(VirtualDirectoryEntry entry) {
            lock (this.entriesLock) {
                this.entries.Add(entry.Name.ToLower(CultureInfo.CurrentCulture), entry);
            }

            lock (this.shortNamesLock) {
                this.shortNames[entry.ShortName.ToLower(CultureInfo.CurrentCulture)] = entry;
            }

            entry.StructureChanged += this.OnEntryRenamed;
        }

        /// <summary>
        /// Looks up a direct child by lowercased name and returns it only if it is not a directory;
        /// null otherwise.
        /// </summary>
        private VirtualFile GetFileByName(string fileName) {
            string key = null;
            if (this.entries == null) {
                return null;
            }

            key = fileName.ToLower(CultureInfo.CurrentCulture);

            VirtualDirectoryEntry entry = null;
            lock (this.entriesLock) {
                if (this.entries.ContainsKey(key)) {
                    entry = this.entries[key];
                } else {
                    return null;
                }
            }

            if (entry == null) {
                return null;
            }

            if (entry is VirtualDirectory) {
                return null;
            }

            return (VirtualFile)entry;
        }

        /// <summary>
        /// Splits off the first path segment only, e.g. "a\b\c.txt" gives "a" and "b\c.txt", then
        /// resolves "a" as a subdirectory and recurses into it with the rest. Empty segments are
        /// dropped, so a leading backslash is ignored.
        /// </summary>
        private VirtualFile GetFileByPath(string filePath) {
            var parts = filePath.Split(new[] { @"\" }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1) {
                return this.GetFileByName(parts[0]);
            }

            var directory = this.GetDirectoryByName(parts[0]);
            if (directory == null) {
                return null;
            }

            return directory.GetFileByPath(parts[1]);
        }

        /// <summary>
        /// Directory counterpart of GetFileByName: returns null for a missing name or a name held
        /// by a file.
        /// </summary>
        private VirtualDirectory GetDirectoryByName(string directoryName) {
            string key = null;
            if (this.entries == null) {
                return null;
            }

            key = directoryName.ToLower(CultureInfo.CurrentCulture);

            VirtualDirectoryEntry entry = null;
            lock (this.entriesLock) {
                if (this.entries.ContainsKey(key)) {
                    entry = this.entries[key];
                } else {
                    return null;
                }
            }

            if (entry == null) {
                return null;
            }

            if (entry is VirtualFile) {
                return null;
            }

            return (VirtualDirectory)entry;
        }

        /// <summary>
        /// Like GetFileByPath, but it resolves the rest through the public GetDirectory, which
        /// again sends it to a path walk or a name lookup depending on whether a backslash remains.
        /// </summary>
        private VirtualDirectory GetDirectoryByPath(string directoryPath) {
            var parts = directoryPath.Split(new[] { @"\" }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1) {
                return this.GetDirectoryByName(parts[0]);
            }

            var directory = this.GetDirectoryByName(parts[0]);
            if (directory == null) {
                return null;
            }

            return directory.GetDirectory(parts[1]);
        }

        #endregion
    }
}
