using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using Helpers;
using Lorvevo.LibV.PackageFiles;

namespace Lorvevo.LibV.Data
{
    /// <summary>Paths of the package's top folders, as the file system names them.</summary>
    public static class VirtualizedFolders
    {
        public const string Root = "Root";
        public const string RootVfs = @"Root\VFS";
    }

    /// <summary>
    /// A file or directory of the package's virtual file system: long and short name, parent.
    /// </summary>
    public abstract class VirtualizedDirectoryEntry : AppVPackageObjectBase
    {
        /// <summary>Load-time facts of an entry: made from the metadata, and its stored part.</summary>
        internal sealed class EntryState
        {
            private bool createdFromMetadata;
            private AppVFile.StoredPart zipEntry;

            internal bool IsCreatedFromMetadata() { return createdFromMetadata; }
            internal void SetCreatedFromMetadata(bool value) { createdFromMetadata = value; }
            internal AppVFile.StoredPart GetZipEntry() { return zipEntry; }
            internal void SetZipEntry(AppVFile.StoredPart value) { zipEntry = value; }
        }

        private readonly EntryState state = new EntryState();
        private string name;

        internal VirtualizedDirectoryEntry(string name, string shortName, AppVPackage package)
        {
            this.name = name;
            ShortName = shortName;
            SetPackage(package);
        }

        /// <summary>
        /// The long name; renaming an entry inside a directory re-files it there under the new name.
        /// </summary>
        public string Name
        {
            get { return name; }
            set
            {
                if (Parent != null && !string.Equals(name, value, StringComparison.Ordinal))
                    Parent.Rename(this, name, value);
                name = value;
            }
        }

        public string ShortName { get; set; }

        public VirtualizedDirectory Parent { get; internal set; }

        /// <summary>The path below the package's top folder, e.g. Root\VFS\ProgramFilesX86\App.</summary>
        public string Path
        {
            get { return BuildPath(false); }
        }

        /// <summary>The same path made of the short (8.3) names where an entry has one.</summary>
        public string ShortPath
        {
            get { return BuildPath(true); }
        }

        private string BuildPath(bool shortNames)
        {
            string own = shortNames && !string.IsNullOrEmpty(ShortName) ? ShortName : Name;
            if (Parent == null || Parent.Parent == null && string.IsNullOrEmpty(Parent.Name))
                return own ?? string.Empty;
            return Parent.BuildPath(shortNames) + "\\" + own;
        }

        /// <summary>Gives the entry an 8.3 name not taken by its siblings.</summary>
        public void AssignShortName()
        {
            var taken = new List<string>();
            if (Parent != null)
            {
                foreach (var sibling in Parent.Entries)
                    if (!ReferenceEquals(sibling, this) && !string.IsNullOrEmpty(sibling.ShortName))
                        taken.Add(sibling.ShortName);
            }
            ShortName = FileHelper.GenerateShortName(Name, taken.ToArray());
        }

        internal EntryState GetInternalState()
        {
            return state;
        }
    }

    /// <summary>A directory of the virtual file system; names are matched case-insensitively.</summary>
    public class VirtualizedDirectory : VirtualizedDirectoryEntry
    {
        private readonly List<VirtualizedDirectory> directories = new List<VirtualizedDirectory>();
        private readonly List<VirtualizedFile> files = new List<VirtualizedFile>();

        public VirtualizedDirectory(string name, AppVPackage package)
            : this(name, null, package)
        {
        }

        public VirtualizedDirectory(string name, string shortName, AppVPackage package)
            : base(name, shortName, package)
        {
        }

        internal VirtualizedDirectory(string name, string shortName, AppVPackage package, bool createdFromMetadata)
            : this(name, shortName, package)
        {
            GetInternalState().SetCreatedFromMetadata(createdFromMetadata);
        }

        public VirtualFilesystemMode VfsMode { get; set; }

        /// <summary>
        /// The path this folder stands for on a client, as tokens: Root\VFS\ProgramFilesX86\App is
        /// [{ProgramFilesX86}]\App, Root\Bin is [{AppVPackageRoot}]\Bin.
        /// </summary>
        public ParseableString VfsMapsTo
        {
            get
            {
                string path = Path, mapped = null;
                if (path.StartsWith(VirtualizedFolders.RootVfs + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    string rest = path.Substring(VirtualizedFolders.RootVfs.Length + 1);
                    int separator = rest.IndexOf('\\');
                    mapped = "[{" + (separator < 0 ? rest : rest.Substring(0, separator)) + "}]" + (separator < 0 ? string.Empty : rest.Substring(separator));
                }
                else if (path.Equals(VirtualizedFolders.Root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(VirtualizedFolders.Root + "\\", StringComparison.OrdinalIgnoreCase))
                    mapped = "[{AppVPackageRoot}]" + path.Substring(VirtualizedFolders.Root.Length);
                return new ReadOnlyParseableString(mapped, true, GetPackage(), ParseContext.VirtualFilesystem);
            }
        }

        public ReadOnlyCollection<VirtualizedDirectory> Directories
        {
            get { return directories.AsReadOnly(); }
        }

        public ReadOnlyCollection<VirtualizedFile> Files
        {
            get { return files.AsReadOnly(); }
        }

        internal IEnumerable<VirtualizedDirectoryEntry> Entries
        {
            get
            {
                foreach (var d in directories) yield return d;
                foreach (var f in files) yield return f;
            }
        }

        private bool IsSaving
        {
            get { return GetPackage() != null && GetPackage().IsSaving; }
        }

        /// <summary>Adds a file or directory; a name already used in this directory throws.</summary>
        public void Add(VirtualizedDirectoryEntry entry)
        {
            if (entry == null)
                throw new ArgumentNullException("entry");
            if (IsSaving)
                throw new InvalidOperationException("Package is currently saving, cannot add or remove files.");
            if (string.IsNullOrEmpty(entry.Name))
                throw new ArgumentException("Entry name cannot be empty", "entry");
            if (FindChild(entry.Name) != null)
                throw new ArgumentException(string.Format("An entry named {0} already exists in {1}", entry.Name, Path), "entry");
            entry.Parent = this;
            if (entry is VirtualizedDirectory)
                directories.Add((VirtualizedDirectory)entry);
            else
                files.Add((VirtualizedFile)entry);
        }

        internal void AddEntry(VirtualizedDirectoryEntry entry)
        {
            Add(entry);
        }

        internal void RemoveEntry(string name)
        {
            var entry = FindChild(name);
            if (entry == null)
                return;
            entry.Parent = null;
            if (entry is VirtualizedDirectory)
                directories.Remove((VirtualizedDirectory)entry);
            else
                files.Remove((VirtualizedFile)entry);
        }

        public void DeleteFile(string name)
        {
            if (IsSaving)
                throw new InvalidOperationException("Package is currently saving, cannot add or remove files.");
            if (FindChild(name) is VirtualizedFile)
                RemoveEntry(name);
        }

        public void DeleteDirectory(string name)
        {
            if (IsSaving)
                throw new InvalidOperationException("Package is currently saving, cannot add or remove files.");
            if (FindChild(name) is VirtualizedDirectory)
                RemoveEntry(name);
        }

        internal void Rename(VirtualizedDirectoryEntry entry, string oldName, string newName)
        {
            var existing = FindChild(newName);
            if (existing != null && !ReferenceEquals(existing, entry))
                throw new ArgumentException(string.Format("An entry named {0} already exists in {1}", newName, Path));
        }

        private VirtualizedDirectoryEntry FindChild(string name)
        {
            foreach (var entry in Entries)
                if (string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase))
                    return entry;
            return null;
        }

        /// <summary>Follows a relative path (backslash separated) down from this directory.</summary>
        private VirtualizedDirectoryEntry Find(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            VirtualizedDirectoryEntry current = this;
            foreach (string part in path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var directory = current as VirtualizedDirectory;
                if (directory == null)
                    return null;
                current = directory.FindChild(part);
                if (current == null)
                    return null;
            }
            return ReferenceEquals(current, this) ? null : current;
        }

        public VirtualizedFile GetFile(string path)
        {
            return Find(path) as VirtualizedFile;
        }

        public VirtualizedDirectory GetDirectory(string path)
        {
            return Find(path) as VirtualizedDirectory;
        }

        public bool ContainsFile(string path)
        {
            return GetFile(path) != null;
        }

        public bool ContainsDirectory(string path)
        {
            return GetDirectory(path) != null;
        }
    }

    /// <summary>
    /// An executable's load-time dependency on another file of the package.
    /// </summary>
    public class StaticDependency
    {
        public StaticDependency(VirtualizedFile dependendFile)
        {
            DependendFile = dependendFile;
        }

        public VirtualizedFile DependendFile { get; private set; }

        public int? Ordinal { get; set; }
    }

    /// <summary>One block (64 KiB or the rest) of a file: its SHA-256 hash and the feature block it streams in.</summary>
    public class VirtualFileBlock
    {
        internal VirtualFileBlock(byte[] hash, int size)
        {
            Hash = hash;
            Size = size;
            AbsoluteOffset = -1;
            FeatureBlock = FeatureBlockType.StreamFaulted;
        }

        public byte[] Hash { get; private set; }

        public int Size { get; private set; }

        public long AbsoluteOffset { get; internal set; }

        public FeatureBlockType FeatureBlock { get; set; }
    }

    /// <summary>
    /// A file of the virtual file system. Its content is a stored part of a loaded package or,
    /// once written to, a temporary file of the Lib-V cache.
    /// </summary>
    public class VirtualizedFile : VirtualizedDirectoryEntry
    {
        internal const int BlockSize = 65536;

        private string contentPath;
        private FeatureBlockType? featureBlock;

        public VirtualizedFile(string name, AppVPackage package)
            : this(name, null, package)
        {
        }

        public VirtualizedFile(string name, string shortName, AppVPackage package)
            : base(name, shortName, package)
        {
            Blocks = new List<VirtualFileBlock>();
            StaticDependencies = new List<StaticDependency>();
        }

        public long Length { get; set; }

        public IList<VirtualFileBlock> Blocks { get; private set; }

        public IList<VirtualFileBlock> BlockMap
        {
            get { return Blocks; }
        }

        /// <summary>The distinct feature blocks of the file's blocks, in block order.</summary>
        public FeatureBlockType[] FeatureBlocks
        {
            get
            {
                var result = new List<FeatureBlockType>(2);
                foreach (var block in Blocks)
                    if (!result.Contains(block.FeatureBlock))
                        result.Add(block.FeatureBlock);
                return result.ToArray();
            }
        }

        public IList<StaticDependency> StaticDependencies { get; private set; }

        /// <summary>Streams the whole file in the given feature block (also the blocks it gets when saved).</summary>
        public void SetFileToFeatureBlock(FeatureBlockType block)
        {
            featureBlock = block;
            foreach (var fileBlock in Blocks)
                fileBlock.FeatureBlock = block;
        }

        public bool HasStaticDependencyOnFile(VirtualizedFile file)
        {
            foreach (var dependency in StaticDependencies)
                if (ReferenceEquals(dependency.DependendFile, file))
                    return true;
            return false;
        }

        /// <summary>
        /// Opens the content. Reading a stored part streams it from the package; any write access
        /// first moves the content to a temporary file, which then holds it.
        /// </summary>
        public Stream GetStream(FileAccess access)
        {
            if (contentPath == null && (access != FileAccess.Read || GetStoredPart() == null))
            {
                string path = LibV.CreateTempFilePath();
                LibV.TrackTempFile(GetPackage(), path);
                using (var target = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    if (GetStoredPart() != null)
                        using (var source = GetStoredPart().Open())
                            source.CopyTo(target);
                }
                contentPath = path;
                GetInternalState().SetZipEntry(null);
            }
            if (contentPath != null)
                return new FileStream(contentPath, FileMode.Open, access, FileShare.Read);
            return GetStoredPart().Open();
        }

        internal Stream GetRawStream(FileAccess access)
        {
            return GetStream(access);
        }

        internal Stream OpenStream(FileAccess access)
        {
            return GetStream(access);
        }

        internal AppVFile.StoredPart GetStoredPart()
        {
            return GetInternalState().GetZipEntry();
        }

        /// <summary>Makes a saved part the content; the temporary copy is no longer used.</summary>
        internal void SetStoredPart(AppVFile.StoredPart part)
        {
            GetInternalState().SetZipEntry(part);
            contentPath = null;
        }

        /// <summary>
        /// Reads the content once, filling Length and the block hashes (64 KiB blocks); a block
        /// keeps the feature block it had, else the file's.
        /// </summary>
        internal void ComputeBlocks(HashAlgorithm hasher, Stream copyTo)
        {
            var previous = new List<VirtualFileBlock>(Blocks);
            Blocks.Clear();
            long length = 0;
            var buffer = new byte[BlockSize];
            using (Stream source = GetStream(FileAccess.Read))
            {
                int read;
                while ((read = FillBlock(source, buffer)) > 0)
                {
                    var block = new VirtualFileBlock(hasher.ComputeHash(buffer, 0, read), read);
                    block.FeatureBlock = featureBlock ?? (Blocks.Count < previous.Count ? previous[Blocks.Count].FeatureBlock : FeatureBlockType.StreamFaulted);
                    Blocks.Add(block);
                    if (copyTo != null)
                        copyTo.Write(buffer, 0, read);
                    length += read;
                }
            }
            Length = length;
        }

        private static int FillBlock(Stream source, byte[] buffer)
        {
            int total = 0, read;
            while (total < buffer.Length && (read = source.Read(buffer, total, buffer.Length - total)) > 0)
                total += read;
            return total;
        }
    }
}
