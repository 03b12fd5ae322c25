using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;

using App.SftEncoding;
using LorveVo.LibV.Exceptions;
using LorveVo.LibV.Utility;

namespace LorveVo.LibV.Structures
{
    /// <summary>
    /// This class represents a virtual file in SFT Virtual Filesystem. 
    /// </summary>
    public partial class VirtualFile : VirtualDirectoryEntry, IDisposable
    {
        #region Variables, Properties, Enums, Internal methods and Event declarations
        ushort blockNum;

        internal UInt32 FileLength;
        Boolean virtualFont;
        Boolean blocksStale;
        IList<VirtualFileBlock> diskFileBlocks;
        internal IList<VirtualFileBlock> WorkingBlocks;
        Boolean disposed;
        String backingFile;
        Boolean isTemporary;
        VirtualFileStream content;
        Boolean contentsModified;

        /// <summary>
        /// Gets or sets the feature block number.
        /// </summary>
        /// <value>The feature block number.</value>
        /// <remarks>If the value is 0 then it is calculated from Blocks property.</remarks>
        public ushort PreferredFeatureBlock
        {
            get
            {
                // Zero means no preference was set. The value is then 1 if there are no blocks or
                // any block belongs to feature block 1, and 2 only when every block is in feature
                // block 2.
                if (blockNum == 0)
                {
                    if (WorkingBlocks == null)
                        return 1;

                    foreach (VirtualFileBlock vb in WorkingBlocks)
                        if (vb.FeatureBlockNum == 1)
                            return 1;

                    return 2;
                }

                return this.blockNum;
            }
            set
            {
                // Only the two feature blocks exist. Zero cannot be set back from outside and
                // stays reserved for the derived value.
                if (value < 1 || value > 2)
                    throw new ArgumentOutOfRangeException("PreferredFeatureBlock",
                        "Preferred feature block number must be 1 or 2");

                blockNum = value;
            }
        }

        internal event EventHandler<RenameEventArgs> PropertiesRenamed;

        /// <summary>
        /// Gets the name of the file. This is same as file name + extension for 8.3 DOS-based system.
        /// </summary>
        /// <value>The long file name.</value>
        public new String Name
        {
            get
            {
                return base.Name;
            }
            set
            {
                String oldValue = this.Name;
                base.Name = value;

                // Only the last path segment is replaced. A path with no separator keeps its old
                // text, and the same holds for guardPath on its own.
                if (!String.IsNullOrEmpty(fullPath))
                {
                    Int32 lastIdx = fullPath.LastIndexOf('\\');
                    Int32 shortDirNameIdx = this.guardPath.LastIndexOf('\\');
                    if (lastIdx >= 0)
                        fullPath = fullPath.Substring(0, lastIdx) + "\\" + value;
                    if (shortDirNameIdx >= 0)
                        this.guardPath = this.guardPath.Substring(0, shortDirNameIdx) + "\\" + value;
                }

                // The rename event fires only when the name actually changed, so assigning the
                // same value is silent.
                if (!Name.Equals(oldValue))
                    this.RaiseEntryChanged(new RenameEventArgs(this, oldValue, RenameTarget.FileFullname));
            }
        }

        /// <summary>
        /// Gets The name of the entry according to DOS 8.3 format if the entry can be represented by DOS 8.3 file system. Superset of XP/Vista and DOS.
        /// </summary>
        /// <value>The short name.</value>
        public new String ShortName
        {
            get
            {
                return base.ShortName;
            }
            set
            {
                String oldValue = this.ShortName;
                base.ShortName = value;

                // When shortPath has no separator, the setter returns before raising the rename
                // event.
                if (!String.IsNullOrEmpty(shortPath))
                {
                    Int32 lastIdx = shortPath.LastIndexOf('\\');
                    if (lastIdx < 0)
                        return;
                    this.shortPath = shortPath.Substring(0, lastIdx) + "\\" + value;
                }

                // The event fires only on a real change of the short name.
                if (!ShortName.Equals(oldValue))
                    this.RaiseEntryChanged(new RenameEventArgs(this, oldValue, RenameTarget.FileShortname));
            }
        }

        #endregion

        /// <summary>
        /// Object which is used for serializing access to <see cref="VirtualFile.GetStream"/> method.
        /// </summary>
        private volatile Object contentLock = new Object();

        internal VirtualFile() : base() { }

        private void InitValues()
        {
            _isNew = true;
            this._id = Guid.NewGuid();
            this.FilesystemFlags = FileAttributes.Normal;
            this.CreationTime = DateTime.UtcNow;
            this.LastWriteTime = this.CreationTime;
            this._accessedTimestamp = this.CreationTime;
            this._version = 1;
            this.SoftricityFlags = SoftricityFileAttributes.None;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualFile"/> class.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="parentPackage">The parent package.</param>
        public VirtualFile(String fileName, SftPackage parentPackage)
            : base()
        {
            this._filename = fileName;
            this._parentPackage = parentPackage;
            this._dosFilename = FilesystemHelper.GenerateSafeFileName(fileName);
            InitValues();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualFile"/> class.
        /// </summary>
        /// <param name="fileName">Name of the file in SFT package.</param>
        /// <param name="shortName">The short name of the file in SFT package.</param>
        /// <param name="parentPackage">The parent package.</param>
        public VirtualFile(String fileName, String shortName, SftPackage parentPackage)
            : base()
        {
            this._filename = fileName;
            this._dosFilename = shortName;
            this._parentPackage = parentPackage;
            InitValues();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualFile"/> class.
        /// </summary>
        /// <param name="physicalFilePath">Path containing the file.</param>
        /// <param name="parentPackage">The parent package.</param>
        /// <param name="getSecurity">if set to <c>true</c> file attributes and access control List is retreived.</param>
        /// <param name="verifyAccess">if set to <c>true</c> verifies access to the file.</param>
        /// <param name="createCopy">The file routine creates a copy of the file in the Scratch directory of the parent package and assigns this new file to the virtual file. This means that any user modifications to the file as reflected in the original file will not be passed to this virtualfile.</param>
        /// <exception cref="IOException">Thrown when the file does not exist or cannot be opened in read mode.</exception>
        /// <exception cref="NotSupportedException">Thrown when file information cannot be retrieved.</exception>
        public VirtualFile(String physicalFilePath, SftPackage parentPackage, Boolean getSecurity, Boolean verifyAccess, Boolean createCopy)
            : base()
        {
            // This check comes before anything else, so a missing file never touches the package
            // or InitValues.
            if (!File.Exists(physicalFilePath))
                throw new ArgumentException("physicalFilePath");

            this._parentPackage = parentPackage;
            InitValues();

            FileStream fs = null;
            // The file is opened with ReadWrite sharing so that a file another process is writing
            // can still be read. When only verifying access, the handle is closed straight away.
            // For a copy, it stays open for the copy below.
            if (verifyAccess || createCopy)
            {
                try
                {
                    fs = File.Open(physicalFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }
                catch (Exception e)
                {
                    throw new IOException("Cannot access file '" + physicalFilePath + "'", e);
                }

                if (!createCopy)
                {
                    fs.Close();
                    fs.Dispose();
                    fs = null;
                }
            }

            try
            {
                FileInfo fi = new FileInfo(physicalFilePath);

                // SFT stores lengths as 32-bit values. The cast below depends on this check.
                if (fi.Length > uint.MaxValue)
                    throw new ArgumentOutOfRangeException("physicalFilePath", "Files for SFT package cannot exceed 4 GB");

                this._filename = fi.Name;
                this.FilesystemFlags = fi.Attributes;
                this.CreationTime = fi.CreationTimeUtc;
                this.LastWriteTime = fi.LastWriteTimeUtc;
                this._accessedTimestamp = fi.LastAccessTimeUtc;
                this.FileLength = (UInt32)fi.Length;
                this._dosFilename = FilesystemHelper.GetShortFileName(physicalFilePath);

                if (getSecurity)
                {
                    try
                    {
                        // Reading all sections, including the audit list, can need privileges the
                        // caller lacks. In that case it falls back to access, owner and group
                        // only. A failure there as well becomes a SecurityException, which the
                        // outer catch wraps in NotSupportedException.
                        FileSecurity fSec = fi.GetAccessControl(AccessControlSections.All);
                        String secDescriptorStr = fSec.GetSecurityDescriptorSddlForm(AccessControlSections.All);
                        this._securityDescriptor = new RawSecurityDescriptor(secDescriptorStr);
                    }
                    catch
                    {
                        try
                        {
                            FileSecurity fSec2 = fi.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group);
                            String secDescriptorStr = fSec2.GetSecurityDescriptorSddlForm(AccessControlSections.All);
                            this._securityDescriptor = new RawSecurityDescriptor(secDescriptorStr);
                        }
                        catch (Exception e)
                        {
                            throw new System.Security.SecurityException("Unable to get security information for the file", e);
                        }
                        
                    }
                }
            }
            catch (Exception e)
            {
                // The handle left open for the copy is released here. Otherwise it would stay held
                // after the exception.
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
                throw new NotSupportedException("Cannot instantiate new virtual file", e);
            }

            // Without a copy, the original file itself becomes the content. Later changes on disk
            // show through, and Dispose never deletes it because isTemporary stays false.
            if (!createCopy)
            {
                this.backingFile = physicalFilePath;
                return;
            }

            Stream s = null;
            String tmpFilename = null;
            if (!FilesystemHelper.TryCreateScratchFile(out tmpFilename, out s, parentPackage.ScratchRoot))
            {
                fs.Close();
                fs.Dispose();
                throw new IOException("Cannot create temporary backing file in order to create copy of file");
            }

            try
            {
                // Whatever happens, both the source and the scratch stream are closed in finally.
                // On failure the partial scratch file is deleted before the exception is rethrown.
                FilesystemHelper.CopySeekableStreams(fs, s);
            }
            catch (Exception e)
            {
                System.IO.File.Delete(tmpFilename);
                throw new IOException("Cannot copy file contents to temporary backing file", e);
            }
            finally
            {
                fs.Close();
                fs.Dispose();

                if (s != null)
                {
                    s.Close();
                    s.Dispose();
                }
            }

            // Marks the scratch copy as owned, so Dispose deletes it.
            this.isTemporary = true;
            this.backingFile = tmpFilename;
        }

        internal void ClearContentModified()
        {
            base.ResetState();
            this.contentsModified = false;
        }

        /// <summary>
        /// Gets the uncompressed file length in bytes.
        /// </summary>
        /// <value>The length.</value>
        public new UInt32 Length
        {
            get
            {
                // With no backing file, the content is still inside the package and the recorded
                // length applies.
                if (backingFile == null)
                    return this.FileLength;
                FileInfo fi = new FileInfo(backingFile);
                if (fi.Length > uint.MaxValue)
                    throw new ArgumentOutOfRangeException("Length", "File size exceeds SFT limitation of 4GB");

                return Convert.ToUInt32(fi.Length);
            }
        }

        /// <summary>
        /// Gets or sets a value specifying if this file is a virtual font or not.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this file is a virtual font; otherwise, <c>false</c>.
        /// </value>
        /// <remarks>Virtual Fonts are used by SFT VFS to support font applications.</remarks>
        public Boolean IsVirtualFont
        {
            get
            {
                return this.virtualFont;
            }
            set
            {
                if (this._vfsMode == VfsMode.None)
                    throw new InvalidOperationException("File cannot be virtual font if it is not under Virtual Filesystem");
                this.virtualFont = value;
            }
        }

        internal Boolean BlocksStale
        {
            get
            {
                return this.blocksStale;
            }
            set
            {
                this.blocksStale = value;
            }
        }

        /// <summary>
        /// Gets the file blocks defining this file.
        /// </summary>
        /// <value>The blocks.</value>
        public IList<VirtualFileBlock> Blocks
        {
            get
            {
                // Stale blocks get their headers reread from the package stream. A fresh copy of
                // the headers is then kept as the on-disk set that Reset returns to.
                if (this.blocksStale)
                {
                    if (WorkingBlocks != null)
                    {
                        this.diskFileBlocks = new List<VirtualFileBlock>(WorkingBlocks.Count);
                        for (Int32 i = 0; i < WorkingBlocks.Count; i++)
                            WorkingBlocks[i].ReadHeader(this.ParentPackage.PackageHandle.BaseStream, this.ParentPackage.Properties.BlockSize);
                        this.blocksStale = false;
                        SnapshotBlocks();
                    }
                }
                return this.WorkingBlocks;
            }
            internal set
            {
                this.WorkingBlocks = value;
            }
        }

        internal IList<VirtualFileBlock> Blocks_Ro
        {
            get
            {
                // Callers get a read-only wrapper. They cannot change the list itself, although
                // the blocks in it are the stored objects.
                if (this.diskFileBlocks != null)
                    return new System.Collections.ObjectModel.ReadOnlyCollection<VirtualFileBlock>(this.diskFileBlocks);
                return null;
            }
            set
            {
                this.diskFileBlocks = value;
            }
        }

        /// <summary>
        /// Clones each block, so later edits to the working blocks do not reach the saved on-disk
        /// set.
        /// </summary>
        internal void SnapshotBlocks()
        {
            if (this.WorkingBlocks != null)
            {
                diskFileBlocks = new List<VirtualFileBlock>(this.WorkingBlocks.Count);
                foreach (VirtualFileBlock vfb in this.WorkingBlocks)
                    diskFileBlocks.Add(vfb.Clone());
            }
        }

        /// <summary>
        /// Cuts the current content into blocks of at most fileSize bytes and gives each one a
        /// feature block number and a package block offset. For example, with fileSize 65536 and a
        /// length of 150000, it makes three blocks at offsets 0, 65536 and 131072, with lengths
        /// 65536, 65536 and 18928. An empty file gets an empty list.
        /// </summary>
        internal void BuildBlocks(UInt32 fileSize, IDictionary<UInt32, UInt32> clusters, IDictionary<UInt32, UInt16> splits, UInt16 featureBlockNum, UInt64 blockmapOffset)
        {
            this.WorkingBlocks = new List<VirtualFileBlock>();
            // Length reads the backing file when there is one, so the blocks follow the current
            // content rather than the stored FileLength.
            Int64 totalLen = this.Length;
            Int64 cumOff = 0;
            UInt32? activeClustOffset = null;

            while (cumOff < totalLen)
            {
                VirtualFileBlock vfb = new VirtualFileBlock();

                if (totalLen - cumOff < fileSize)
                    vfb.Length = (UInt32)(totalLen - cumOff);
                else
                    vfb.Length = fileSize;
                vfb.Offset = (UInt32)cumOff;
                if (splits != null && splits.Count > 0)
                {
                    // Takes the first split, in enumeration order, whose key is at or below the
                    // block offset. A split only applies from its own offset onward, so the
                    // dictionary has to enumerate keys from highest to lowest for the nearest one
                    // to be chosen.
                    foreach (var split in splits)
                    {
                        if (split.Key > vfb.Offset)
                            continue;
                        vfb.FeatureBlockNum = split.Value;
                        break;
                    }
                }
                else
                    vfb.FeatureBlockNum = featureBlockNum;

                if (clusters != null && clusters.Count > 0)
                {
                    activeClustOffset = null;
                    // Uses the same rule as for splits: the first cluster key at or below the
                    // block offset selects the starting package offset.
                    foreach (var cluster in clusters)
                    {
                        if (cluster.Key > vfb.Offset)
                            continue;
                        vfb.SftOffset = cluster.Value;
                        activeClustOffset = cluster.Key;
                        break;
                    }

                    // Advances the stored offset of the chosen cluster by one. The next block that
                    // falls in the same cluster then gets the following package block offset, so
                    // callers must expect the dictionary to be changed.
                    if (activeClustOffset != null)
                        clusters[(UInt32)activeClustOffset]++;
                }
                else
                {
                    try
                    {
                        vfb.SftOffset = (UInt32)blockmapOffset;
                    }
                    catch (Exception)
                    {
                        throw new SftException("Package block offset exceeds 4GB boundary!");
                    }
                    // Without clusters, blocks take consecutive package block offsets, starting at
                    // blockmapOffset.
                    blockmapOffset++;
                }

                // Compressed length is not known until the block is written, so it starts at zero.
                vfb.CompressedLength = 0;
                cumOff += vfb.Length;
                this.WorkingBlocks.Add(vfb);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the file is different from the version inside SFT package.
        /// </summary>
        /// <value><c>true</c> if the file contents or properties is modified; otherwise, <c>false</c>.</value>
        public Boolean IsModified
        {
            get
            {
                // A change to either the contents or the properties counts as modified.
                return (this.contentsModified ? true : this._isPropertiesModified);
            }
        }

        internal Boolean ContentModified
        {
            get
            {
                return this.contentsModified;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Releases all resources used by this <see cref="VirtualFile"/>.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        private void Dispose(Boolean disposing)
        {
            // Repeated calls do nothing. Cleanup runs only on an explicit Dispose, because there
            // is no finalizer path that releases managed state.
            if (this.disposed)
                return;

            if (disposing)
                lock (contentLock)
                {
                    if (content != null)
                    {
                        this.content.RaiseStreamClosing(true);
                        this.content.Dispose();
                        this.content = null;
                    }
                    // Only a scratch file owned by this object is deleted. A file imported in
                    // place is left on disk.
                    if (this.backingFile != null && this.isTemporary)
                        System.IO.File.Delete(this.backingFile);

                    this.WorkingBlocks = null;
                }

            this.disposed = true;
        }
        #endregion

        internal String FileStream
        {
            get
            {
                return this.backingFile;
            }
            set
            {
                this.backingFile = value;
            }
        }

        /// <summary>
        /// Resets the file contents. All changes made are undone. This is useful when the virtual file is branched off from a file in the package
        /// and the changes to the branched file are now deemed invalid.
        /// </summary>
        /// <remarks>This is valid only for a file branched off from a file inside the package.</remarks>
        public void Reset()
        {
            // Only files read from the package have on-disk blocks to return to.
            if (this._isNew)
                throw new InvalidOperationException("Cannot reset file as it is not branched from the file inside SFT");

            Boolean ownerPresent = false;
            // Reset is refused while a stream is open, because that stream may still write to the
            // backing file.
            lock (contentLock)
            {
                if (content != null)
                    ownerPresent = true;
            }
            if (ownerPresent)
                throw new IOException("Content cannot be reset when virtual file has open VirtualFileStream associated with it");

            try
            {
                // Failure to delete the old backing file is ignored. The object forgets the file
                // either way, and content then comes from the package blocks.
                System.IO.File.Delete(this.backingFile);
            }
            catch
            {
            }

            this.backingFile = null;
            this.contentsModified = false;
            // Without a saved on-disk set, the working blocks are left as they are.
            if (this.diskFileBlocks == null)
                return;

            this.WorkingBlocks = new List<VirtualFileBlock>(this.diskFileBlocks.Count);

            foreach (VirtualFileBlock vfb in this.diskFileBlocks)
                WorkingBlocks.Add(vfb.Clone());
        }

        /// <summary>
        /// Gets a read-only stream for the file.
        /// </summary>
        /// <returns>An instance of <see cref="VirtualFileStream"/> representing read-only stream to a file inside SFT package.</returns>
        public VirtualFileStream GetStream()
        {
            return GetStream(false);
        }

        /// <summary>
        /// Runs when a stream hands back its contents. If the stream wrote changes, its file
        /// becomes the backing file and the blocks are dropped, since they no longer describe the
        /// content. The feature block of the first block is kept as the preference for rebuilding
        /// them. The stream is released in every case, so a later GetStream starts fresh.
        /// </summary>
        void content_FileContentsMangled(object sender, EventArgs e)
        {
            lock (contentLock)
            {
                if (content.HasChanges)
                {
                    this.backingFile = content.FilePath;
                    this.contentsModified = true;
                    this.LastWriteTime = DateTime.UtcNow;

                    if (WorkingBlocks != null && WorkingBlocks.Count > 0)
                    {
                        PreferredFeatureBlock = WorkingBlocks[0].FeatureBlockNum;
                    }
                    WorkingBlocks = null;
                }
                content.Dispose();
                content = null;
            }
        }

        /// <summary>
        /// After a stream has closed, the backing file is treated as owned, so Dispose deletes it.
        /// </summary>
        void content_FileStreamClosed(object sender, EventArgs e)
        {
            this.isTemporary = true;
        }

        /// <summary>
        /// Builds a separate copy. The security descriptor goes through its binary form and the
        /// mapping targets and blocks are rebuilt, so changes to the copy do not reach this file.
        /// The backing file path is shared, not copied, and any open stream is not carried over.
        /// </summary>
        internal VirtualFile Duplicate(Boolean copyId, SftPackage parentPackage)
        {
            VirtualFile ret = new VirtualFile();

            #region VirtualDirectoryEntry Properties
            ret._accessedTimestamp = _accessedTimestamp;
            ret._bmapIndexId = _bmapIndexId;
            ret.CreationTime = CreationTime;
            ret._dosFilename = this._dosFilename;
            // Keeping the same id makes the copy stand for the same package entry. A new id makes
            // it a distinct entry.
            ret._id = (copyId ? this._id : Guid.NewGuid());
            ret._isPropertiesModified = _isPropertiesModified;

            ret.shortPath = shortPath;
            ret.FileLength = FileLength;
            ret._filename = _filename;
            ret.fullPath = fullPath;
            ret.FilesystemFlags = FilesystemFlags;
            ret._parentId = _parentId;
            // The copy belongs to the package that was passed in, which can differ from this
            // file's package.
            ret._parentPackage = parentPackage;
            if (_securityDescriptor != null)
            {
                var buffer = new byte[_securityDescriptor.BinaryLength];
                _securityDescriptor.GetBinaryForm(buffer, 0);
                ret._securityDescriptor = new RawSecurityDescriptor(buffer, 0);
            }
            ret._securityDescriptorLink = _securityDescriptorLink;
            ret.SoftricityFlags = SoftricityFlags;
            ret.LastWriteTime = LastWriteTime;
            ret._version = _version;
            #endregion

            if (this._vfsMapsTo != null)
            {
                ret.MapsTo = new List<VfsMappingTarget>();
                foreach (VfsMappingTarget vmt in _vfsMapsTo)
                    ret.MapsTo.Add(vmt.Clone());
            }

            #region VirtualFile properties
            ret.virtualFont = this.virtualFont;
            ret._vfsMode = this._vfsMode;
            ret.backingFile = this.backingFile;
            ret.blocksStale = this.blocksStale;
            ret.contentsModified = this.contentsModified;

            ret._isNew = this._isNew;
            ret.Tag = this.Tag;

            ret._isPropertiesModified = this._isPropertiesModified;
            if (this.diskFileBlocks != null)
            {
                ret.diskFileBlocks = new List<VirtualFileBlock>();
                foreach (VirtualFileBlock vfb in diskFileBlocks)
                {
                    VirtualFileBlock v = new VirtualFileBlock();
                    v.CompressedLength = vfb.CompressedLength;
                    v.FeatureBlockNum = vfb.FeatureBlockNum;
                    v.Length = vfb.Length;
                    v.Offset = vfb.Offset;
                    v.SftOffset = vfb.SftOffset;

                    ret.diskFileBlocks.Add(v);
                }
            }
            if (this.WorkingBlocks != null)
            {
                ret.WorkingBlocks = new List<VirtualFileBlock>();
                foreach (VirtualFileBlock vfb in WorkingBlocks)
                {
                    VirtualFileBlock v = new VirtualFileBlock();
                    v.CompressedLength = vfb.CompressedLength;
                    v.FeatureBlockNum = vfb.FeatureBlockNum;
                    v.Length = vfb.Length;
                    v.Offset = vfb.Offset;
                    v.SftOffset = vfb.SftOffset;

                    ret.WorkingBlocks.Add(v);
                }
            }
            #endregion

            return ret;
        }
    }
}
