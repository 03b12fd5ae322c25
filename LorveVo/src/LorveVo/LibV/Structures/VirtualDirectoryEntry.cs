/*
 * Abstract base for entries in a package's virtual filesystem, holding identity, parent links,
 * file and Softricity attributes, timestamps, security descriptor, names, VFS mode with its
 * mapping targets, and the location of the entry's data. Most public setters for metadata also
 * raise a shared modified flag, which IsModified and PropertiesModified report and ResetState
 * clears along with the new-entry flag. Mapping paths are decoded by the encoder picked from the
 * parent package's file format version. A static helper measures a serialized directory entry as a
 * fixed-size header plus two name lengths read from that header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using App.SftEncoding;
using LorveVo.LibV.Exceptions;
using LorveVo.LibV.Encoder;

namespace LorveVo.LibV.Structures
{
    public abstract class VirtualDirectoryEntry
    {
        /// <summary>
        /// Package this entry belongs to; GetDecodedMappingPaths reads its FileformatVersion to
        /// pick a decoder and falls back to the Unknown version when this is null.
        /// </summary>
        protected SftPackage _parentPackage;

        protected uint _version;
        public uint Version
        {
            get { return this._version; }
            // Setting the version counts as a metadata change, unlike setting Id, ParentId or
            // Parent, which leave the modified flag alone.
            internal set { this._isPropertiesModified = true; this._version = value; }
        }

        protected System.Guid _id;
        /// <summary>Virtual Filesystem UUID</summary>
        public System.Guid Id
        {
            get { return this._id; }
            internal set { this._id = value; }
        }

        protected internal uint _bmapIndexId;

        protected Guid _parentId;

        /// <summary>
        /// Id of the parent directory, kept apart from the Parent object reference; the two are
        /// assigned independently here and nothing in this class keeps them in step.
        /// </summary>
        internal Guid ParentId
        {
            get { return this._parentId; }
            set { this._parentId = value; }
        }

        protected VirtualDirectory _parentDirectory;
        /// <summary>Parent VirtualDirectory object. null if item is root virtual filesystem node.</summary>
        public VirtualDirectory Parent
        {
            get { return this._parentDirectory; }
            internal set { this._parentDirectory = value; }
        }
        
        internal System.IO.FileAttributes FilesystemFlags;
        public System.IO.FileAttributes FilesystemAttributes
        {
            get { return this.FilesystemFlags; }
            set { this._isPropertiesModified = true; this.FilesystemFlags = value; }
        }

        internal SoftricityFileAttributes SoftricityFlags;
        public SoftricityFileAttributes SoftricityAttributes
        {
            get { return this.SoftricityFlags; }
            set { this._isPropertiesModified = true; this.SoftricityFlags = value; }
        }
        
        internal System.DateTime CreationTime;
        public System.DateTime CreationTimeUtc
        {
            get { return this.CreationTime; }
            set { this._isPropertiesModified = true; this.CreationTime = value; }
        }

        internal System.DateTime LastWriteTime;
        public System.DateTime LastWriteTimeUtc
        {
            get { return this.LastWriteTime; }
            set { this._isPropertiesModified = true; this.LastWriteTime = value; }
        }

        protected internal System.DateTime _accessedTimestamp;
        public System.DateTime LastAccessTimeUtc
        {
            get { return this._accessedTimestamp; }
            set { this._isPropertiesModified = true; this._accessedTimestamp = value; }
        }

        protected internal ushort _securityDescriptorLink;

        protected internal RawSecurityDescriptor _securityDescriptor;
        /// <summary>File Security Descriptor</summary>
        public RawSecurityDescriptor Security
        {
            get { return this._securityDescriptor; }
            set { this._isPropertiesModified = true; this._securityDescriptor = value; }
        }

        /// <summary>Occurs when the entry changes.</summary>
        internal event EventHandler<RenameEventArgs> StructureChanged;

        /// <summary>Raises the StructureChanged event.</summary>
        internal void RaiseEntryChanged(RenameEventArgs e)
        {
            
            if(this.StructureChanged != null)
            {
                this.StructureChanged(this, e);
            }
        }

        protected internal string _filename;
        /// <summary>File Name and Extension, case sensitive.</summary>
        public string Name
        {
            get { return this._filename; }
            set { this._isPropertiesModified = true; this._filename = value; }
        }

        protected internal string _dosFilename;
        /// <summary>Case insensitive MS-DOS file name used for sorting Filetable.</summary>
        public string ShortName
        {
            get { return this._dosFilename; }
            set { this._isPropertiesModified = true; this._dosFilename = value; }
        }

        protected internal VirtualFilesystemMode _vfsMode;
        /// <summary>Virtual Filesystem Runtime Behavior, the default VfsMode is VirtualFilesystemMode.Ignore.</summary>
        public VirtualFilesystemMode VfsMode
        {
            get { return this._vfsMode; }
            set { this._isPropertiesModified = true; this._vfsMode = value; }
        }

        protected List<VfsMappingTarget> _vfsMapsTo;
        /// <summary>VirtualFilesystem MapsTo List, not created while VfsMode is Ignore.</summary>
        public List<VfsMappingTarget> MapsTo
        {
            get
            {
                if (this._vfsMode == VirtualFilesystemMode.Ignore)
                    return this._vfsMapsTo;
                
                if (this._vfsMapsTo == null)
                    this._vfsMapsTo = new List<VfsMappingTarget>();
                
                return this._vfsMapsTo; 
            }
            internal set { this._vfsMapsTo = value; }
        }

        /// <summary>
        /// These three paths are only readable from outside (SystemguardPath, Path, ShortPath) and
        /// are assigned by internal code; they stay null until then.
        /// </summary>
        internal string guardPath;
        
        internal string fullPath;

        internal string shortPath;
        
        private uint _dataOffset;
        /// <summary>
        /// DataOffset and DataSize are plain storage and do not mark the entry as modified.
        /// </summary>
        internal uint DataOffset
        { 
            get 
            { 
                return this._dataOffset; 
            }
            set 
            { 
                this._dataOffset = value; 
            }
        }
        private uint _dataSize;
        internal uint DataSize
        { 
            get 
            { 
                return this._dataSize; 
            }
            set 
            { 
                this._dataSize = value; 
            }
        }

        /// <summary>Decoded array of all mapping paths associated with this file.</summary>
        public IList<string> GetDecodedMappingPaths()
        {
            if (this._vfsMapsTo == null)
                return null;

            IList<string> decodedPaths = new List<string>(this._vfsMapsTo.Count);
            int index = 0;
            foreach(VfsMappingTarget mapPath in this._vfsMapsTo)
            {
                string rawpath = mapPath.RawVirtualPath;
                string decodedpath = null;
                
                // IndexOf gives -1 when there is no '%', and doubling it gives -2, which takes the
                // else branch and keeps the raw path. A '%' at character 3 gives 6, and that
                // single value is passed to DecodeString as the only position.
                index = rawpath.IndexOf("%") * 2;
                if(index >= 0)
                {
                    if(this._parentPackage != null)
                        decodedpath = IntermediateValueManager.Version(this._parentPackage.FileformatVersion).DecodeString(rawpath, new List<int>() { index });
                    else
                        decodedpath = IntermediateValueManager.Version(SftFileformatVersion.Unknown).DecodeString(rawpath, new List<int>() { index });
                }
                else
                {
                    decodedpath = rawpath;
                }
                
                decodedPaths.Add(decodedpath);
            }
            return decodedPaths;
        }

        /// <summary>Returns the systemguard path (virtual filesystem path with %PackageGuid%) for this file</summary>
        public string SystemguardPath
        {
            get { return this.guardPath; }
        }
        
        /// <summary>Returns the path (virtual filesystem path with %PackageGuid%) for this file</summary>
        public string Path
        {
            get { return this.fullPath; }
        }
        
        /// <summary>Returns the dos/short path (virtual filesystem path with %PackageGuid%) for this file</summary>
        public string ShortPath
        {
            get { return this.shortPath; }
        }

        /// <summary>
        /// Shared dirty flag set by the public metadata setters; IsModified and PropertiesModified
        /// both read this same field.
        /// </summary>
        protected bool _isPropertiesModified;
        
        protected bool _isNew;
        public bool IsNew
        {
            get { return this._isNew; }
            internal set { this._isNew = value; }
        }

        internal SftPackage ParentPackage
        {
            get { return this._parentPackage; }
            set { this._parentPackage = value; }
        }

        internal bool PropertiesModified
        {
            get { return this._isPropertiesModified; }
            set { this._isPropertiesModified = value; }
        }
        
        /// <summary>
        /// Clears both the new and modified flags, so afterwards IsNew and IsModified report false
        /// until a setter runs again.
        /// </summary>
        internal void ResetState()
        {
            this._isNew = false;
            this._isPropertiesModified = false;
        }
        
        public bool IsModified
        {
            get { return this._isPropertiesModified; }
        }

        /// <summary>
        /// Bytes in the fixed part of a serialized directory entry, before the two variable-length
        /// name fields.
        /// </summary>
        private const int SftFilesystemEntryMetadataTableEntrySize = 92;
        /// <summary>Read the total size of a directory entry (used for seeks and such)</summary>
        internal static uint ComputeEntryLength(byte[] packageBytes, int seekOffset)
        {
            ushort fileNameLength = 0, fileNameLowerLength = 0;
            uint dirEntrySize;
            
            // The whole fixed header must fit in the buffer before the length fields at +36 and
            // +38 are read; a shorter buffer throws SftParsingException instead of reading past
            // the end.
            if( (packageBytes.Length < (seekOffset + SftFilesystemEntryMetadataTableEntrySize)) )
                throw new SftParsingException("Unexpected end of directory map", null);
            
            fileNameLength = System.BitConverter.ToUInt16(packageBytes, seekOffset + 36);
            fileNameLowerLength = System.BitConverter.ToUInt16(packageBytes, seekOffset + 38);
            
            // The total is the header plus both name lengths as stored. For example, lengths 20
            // and 20 give 92 + 20 + 20 = 132. The sum of two ushorts and 92 is never negative, so
            // the conversion to uint cannot fail.
            dirEntrySize = System.Convert.ToUInt32(SftFilesystemEntryMetadataTableEntrySize + fileNameLength + fileNameLowerLength);
            
            return dirEntrySize;
        }

        /// <summary>
        /// Returns the internal full path, which is null until it has been assigned.
        /// </summary>
        public override string ToString()
        {
            return this.fullPath;
        }

        /// <summary>
        /// Caller-owned value that is never read by this class and does not affect the modified
        /// flag.
        /// </summary>
        private object _tag;
        /// <summary>Custom application data associated with this object.</summary>
        public object Tag
        {
            get { return this._tag; }
            set { this._tag = value; }
        }
    }
}
