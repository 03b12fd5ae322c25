using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using LorveVo.LibV.Structures;
using LorveVo.LibV.Encoder;
using LorveVo.LibV.Exceptions;

namespace LorveVo.LibV
{
    /// <summary>
    /// Virtual file system layer of an SFT systems package.
    /// </summary>
    public class SftPackageFilesystem
    {

        private ulong m_LaunchDataSize;
        private uint m_uintDirectorySize;
        private uint m_uintPackageDataSize;
        private uint m_uintPackageCompressedDataSize;
        private uint m_uiVersion;
        private DateTime m_CreationTimeUtc;
        private DateTime m_ModificationTimeUtc;
        VirtualDirectory m_VirtualDirectory;

        /// <summary>
        /// Systems package file format version.
        /// </summary>
        public uint Version
        {
            get { return m_uiVersion; }
            internal set { m_uiVersion = value; }
        } // Version


        /// <summary>
        /// Gets the size in bytes of the compressed and streaming-optimized data.
        /// </summary>
        public ulong LaunchDataSize
        {
            get { return m_LaunchDataSize; }
            internal set { m_LaunchDataSize = value; }
        } // LaunchDataSize

        /// <summary>
        /// Size in bytes of the directory encoding section defining the directory-tree of the virtual file system.
        /// </summary>
        public uint DirectorySize
        {
            get { return m_uintDirectorySize; }
            internal set { m_uintDirectorySize = value; }
        } // DirectorySize

        /// <summary>
        /// Size in bytes of the de-compressed user data contained in the systems package.
        /// </summary>
        public uint PackageDataSize
        {
            get { return m_uintPackageDataSize; }
            internal set { m_uintPackageDataSize = value; }
        } // PackageDataSize


        /// <summary>
        /// Size in bytes of the compressed user data contained in the systems package.
        /// </summary>
        public uint PackageCompressedDataSize
        {
            get { return m_uintPackageCompressedDataSize; }
            internal set { m_uintPackageCompressedDataSize = value; }
        } // PackageCompressedDataSize

        /// <summary>
        /// Time in UTC this systems package was created.
        /// </summary>
        /// <value>The timecode of this systems package creation.</value>
        public DateTime CreationTimeUtc
        {
            get { return m_CreationTimeUtc; }
            internal set { m_CreationTimeUtc = value; }
        } // CreationTimeUtc

        /// <summary>
        /// Time in UTC this systems package was last modified.
        /// </summary>
        public DateTime ModicationTimeUtc
        {
            get { return m_ModificationTimeUtc; }
            internal set { m_ModificationTimeUtc = value; }
        } // ModicationTimeUtc

        /// <summary>
        /// A directory representing the root of the systems package virtual file system. See <see cref="VirtualDirectory"/>.
        /// </summary>
        /// <value>A virtual directory.</value>
        public VirtualDirectory DirectoryRoot
        {
            get { return m_VirtualDirectory; }
            internal set { m_VirtualDirectory = value; }
        } // DirectoryRoot

        /// <summary>
        /// Builds a new filesystem whose directory tree is a deep copy of this one, walked
        /// iteratively with explicit stacks instead of recursion, so deep trees cannot exhaust the
        /// call stack. Sizes, version and timestamps are copied as they stand.
        /// </summary>
        internal SftPackageFilesystem CloneForPackage (SftPackage parentPackage)
        {
            SftPackageFilesystem clonedFilesystem = new SftPackageFilesystem ();
            Stack<VirtualDirectory> directoryStack = new Stack<VirtualDirectory> ();
            // Holds the copied directory that matches each entry of directoryStack. The two stacks
            // are always pushed and popped together, so the source and copy stay in step.
            Stack<VirtualDirectory> crawlerStack = new Stack<VirtualDirectory> ();
            Stack<int> directoryIndexStack = new Stack<int> ();
            // Records, for each saved level, whether that directory's children were already
            // copied, so returning to it does not copy them a second time.
            Stack<bool> callBackStack = new Stack<bool> ();  // True on callback

            VirtualDirectory crawlerDir = this.DirectoryRoot;
            int index = 0;
            bool callback = false;

            // The root and the directories and files below it are all cloned with parentPackage.
            VirtualDirectory copiedDir = crawlerDir.CloneTree (false, false, parentPackage);
            VirtualDirectory copiedRoot = copiedDir;

            clonedFilesystem.LaunchDataSize = LaunchDataSize;
            clonedFilesystem.DirectorySize = DirectorySize;
            clonedFilesystem.Version = Version;
            clonedFilesystem.PackageDataSize = PackageDataSize;
            clonedFilesystem.PackageCompressedDataSize = PackageCompressedDataSize;
            clonedFilesystem.CreationTimeUtc = CreationTimeUtc;
            clonedFilesystem.ModicationTimeUtc = ModicationTimeUtc;

            do
            {
                // The first visit to a directory copies its immediate children. Later visits,
                // after a child has been walked, only advance the index.
                if (!callback)
                {
                    // Copy the immediate sub-directories and files of the
                    // current directory into its copy.
                    foreach (VirtualDirectory iterDir in crawlerDir.Directories)
                    {
                        VirtualDirectory crawlerCopyDir = iterDir.CloneTree (false, false, parentPackage);
                        copiedDir.AddDirectoryEntry (crawlerCopyDir, false, false);
                    }

                    foreach (VirtualFile iterFile in crawlerDir.Files)
                    {
                        VirtualFile crawlerCopyFile = iterFile.Duplicate (false, parentPackage);
                        copiedDir.AddDirectoryEntry (crawlerCopyFile, false, false);
                    }

                    callback = true;
                }

                // Descending by position relies on the copy listing its sub-directories in the
                // same order as the source, since both are indexed with the same index.
                if (index < crawlerDir.Directories.Count)
                {
                    directoryStack.Push (crawlerDir);
                    directoryIndexStack.Push (index);
                    callBackStack.Push (callback);
                    crawlerStack.Push (copiedDir);

                    crawlerDir = crawlerDir.Directories [index];
                    // Moves into the copy that was just added for the same child, so its own
                    // children are filled in on the next pass.
                    copiedDir = copiedDir.Directories [index];
                    index = 0;
                    callback = false;
                }
                else
                    if (directoryStack.Count > 0)
                {
                    crawlerDir = directoryStack.Pop ();
                    copiedDir = crawlerStack.Pop ();
                    // Resumes the parent at the next sibling. For example, after child 0 is
                    // finished, the parent continues with child 1.
                    index = directoryIndexStack.Pop () + 1;
                    callback = callBackStack.Pop ();
                }
                else {
                    // The root's children are exhausted and no parent is left, so a null
                    // crawlerDir ends the loop.
                    crawlerDir = null;
                    copiedDir = null;
                }
            }
            while (null != crawlerDir);

            clonedFilesystem.DirectoryRoot = copiedRoot;

            return clonedFilesystem;

        } // CloneForPackage(params)

    } // public class SftPackageFilesystem
} //LorveVo.LibV
