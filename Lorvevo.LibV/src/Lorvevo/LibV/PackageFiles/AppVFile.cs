/*
 * Reads and writes a package container as a ZIP archive. Opening a stream records each ZIP entry
 * as a StoredPart, keyed by name without regard to case. Each part's data offset comes from
 * reading the ZIP headers directly, apart from ZipArchive. ReadContents turns the part names into
 * a directory tree whose files point back at their parts. WriteContents truncates the stream and
 * writes every file, the block map and the content types, then reopens the parts from the new
 * bytes. LoadPackage builds the tree and reads the package's metadata files in a fixed order.
 * SavePackage hands the work to PackageSaver and restores identifiers when saving fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Helpers;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;

namespace Lorvevo.LibV.PackageFiles
{
    /// <summary>
    /// The .appv file: a ZIP (OPC) container holding the package files under their escaped
    /// paths, the block map (SHA-256 of each 64 KiB block) and the content types.
    /// </summary>
    public class AppVFile : AppVPackageObjectBase
    {
        internal const string BlockMapNamespace = "http://schemas.microsoft.com/appx/2010/blockmap";
        /// <summary>
        /// This name and ContentTypesPartName are reserved at the container root: WriteContents
        /// skips root files with these names and writes freshly built parts instead.
        /// </summary>
        internal const string BlockMapPartName = "AppxBlockMap.xml";
        internal const string ContentTypesPartName = "[Content_Types].xml";

        /// <summary>A part stored in the container.</summary>
        public sealed class StoredPart
        {
            /// <summary>
            /// The entry belongs to the archive that produced it, so a part can be read only while
            /// that archive stays open.
            /// </summary>
            private readonly ZipArchiveEntry entry;

            internal StoredPart(ZipArchiveEntry entry, long localDataOffset)
            {
                this.entry = entry;
                // The offset is -1 when the header scan found no central directory record for this
                // entry.
                LocalDataOffset = localDataOffset;
            }

            /// <summary>The part's name in the container, e.g. Root/VFS/ProgramFilesX86/My%20App/a.exe.</summary>
            public string Name { get { return entry.FullName; } }

            /// <summary>
            /// This is the uncompressed size of the entry.
            /// </summary>
            public long Length { get { return entry.Length; } }

            /// <summary>Offset of the part's data in the container file (after its local header).</summary>
            public long LocalDataOffset { get; private set; }

            /// <summary>
            /// Returns a stream of the entry's decompressed content.
            /// </summary>
            internal Stream Open() { return entry.Open(); }
        }

        /// <summary>
        /// SavePackage sets this after construction, and Release(true) sets it to null.
        /// </summary>
        private Stream stream;
        private readonly bool ownsStream;
        private ZipArchive archive;
        /// <summary>
        /// Keys are ZIP entry names compared without regard to case, so names differing only in
        /// case share one slot.
        /// </summary>
        private readonly Dictionary<string, StoredPart> parts = new Dictionary<string, StoredPart>(StringComparer.OrdinalIgnoreCase);

        public string OriginalPath { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// Opens the container held by the stream (null or empty: a package not saved yet).
        /// </summary>
        internal AppVFile(Stream stream, bool ownsStream)
        {
            this.stream = stream;
            this.ownsStream = ownsStream;
            // A null, unreadable or empty stream leaves the parts empty, which is how a package
            // that has not been saved yet starts.
            if (stream != null && stream.CanRead && stream.Length > 0)
                OpenParts();
        }

        private void OpenParts()
        {
            // The raw header scan moves the stream's position, so the stream is rewound before
            // ZipArchive reads it; leaveOpen keeps the archive from closing the stream, which
            // stays under Release's control.
            stream.Position = 0;
            var offsets = ReadLocalDataOffsets(stream);
            stream.Position = 0;
            archive = new ZipArchive(stream, ZipArchiveMode.Read, true);
            // Clearing the parts lets WriteContents call this again to rebuild them from the newly
            // written container.
            parts.Clear();
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                long offset;
                // If two entries have the same name, the later one replaces the earlier.
                parts[entry.FullName] = new StoredPart(entry, offsets.TryGetValue(entry.FullName, out offset) ? offset : -1);
            }
        }

        internal StoredPart GetStoredPart(string partName)
        {
            StoredPart part;
            // A null name returns null instead of reaching the dictionary, which would throw on a
            // null key.
            return partName != null && parts.TryGetValue(partName, out part) ? part : null;
        }

        /// <summary>Closes the container; with closeStream the underlying stream too (when owned).</summary>
        internal void Release(bool closeStream)
        {
            // Release(false) drops the archive and parts but keeps the stream, so it can be
            // written again.
            if (archive != null)
                archive.Dispose();
            archive = null;
            parts.Clear();
            if (closeStream && ownsStream && stream != null)
                stream.Dispose();
            // The stream reference is dropped even when the stream is not owned; in that case it
            // is left open for its owner.
            if (closeStream)
                stream = null;
        }

        /// <summary>Part name of a package path: segments escaped, joined with '/'.</summary>
        internal static string EncodePartName(string path)
        {
            // For example, Root\VFS\My App\a.exe becomes Root/VFS/My%20App/a.exe: each segment is
            // escaped on its own, so the separators survive.
            var segments = path.Split('\\');
            for (int i = 0; i < segments.Length; i++)
                segments[i] = Uri.EscapeDataString(segments[i]);
            return string.Join("/", segments);
        }

        internal static string DecodePartName(string partName)
        {
            // Removing empty entries drops the trailing slash of a directory entry: Root/VFS/
            // decodes to Root\VFS.
            var segments = partName.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < segments.Length; i++)
                segments[i] = Uri.UnescapeDataString(segments[i]);
            return string.Join("\\", segments);
        }

        /// <summary>
        /// Builds the file tree of the container: one directory per path segment, one file per
        /// part (its content stays in the container until written to).
        /// </summary>
        internal VirtualizedDirectory ReadContents(AppVPackage package)
        {
            var root = new VirtualizedDirectory(null, package);
            foreach (StoredPart part in parts.Values)
            {
                // ZIP directory entries end in '/', and for them only the directory chain is
                // built.
                bool isDirectory = part.Name.EndsWith("/", StringComparison.Ordinal);
                string[] segments = DecodePartName(part.Name).Split('\\');
                VirtualizedDirectory current = root;
                // For Root/VFS/a.exe, the three segments give two directories and then a file; for
                // Root/VFS/, both segments are directories and no file is added.
                int directoryCount = isDirectory ? segments.Length : segments.Length - 1;
                for (int i = 0; i < directoryCount; i++)
                {
                    // Existing directories are reused, so parts that share a path prefix share one
                    // node.
                    VirtualizedDirectory next = current.GetDirectory(segments[i]);
                    if (next == null)
                    {
                        next = new VirtualizedDirectory(segments[i], package);
                        current.Add(next);
                    }
                    current = next;
                }
                if (isDirectory)
                    continue;
                var file = new VirtualizedFile(segments[segments.Length - 1], package);
                // The file keeps a link to its part, so its content is read from the container
                // only when it is needed.
                file.SetStoredPart(part);
                file.Length = part.Length;
                current.Add(file);
            }
            return root;
        }

        /// <summary>
        /// Writes every file of the tree as a part, then the block map and the content types.
        /// Each written file keeps its part name as attached data, for binding to the saved parts.
        /// </summary>
        internal bool WriteContents(VirtualizedDirectory root, PackageSaver saver, AppVSaveOptions saveOptions, AppVPackageSaveProgressCallback progressCallback)
        {
            // Depth-first walk: subdirectories are pushed in reverse, so they are popped in their
            // listed order.
            var files = new List<VirtualizedFile>();
            var pending = new Stack<VirtualizedDirectory>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                VirtualizedDirectory directory = pending.Pop();
                foreach (VirtualizedFile file in directory.Files)
                    if (!(ReferenceEquals(directory, root) && (IsName(file, BlockMapPartName) || IsName(file, ContentTypesPartName))))
                        files.Add(file);
                for (int i = directory.Directories.Count - 1; i >= 0; i--)
                    pending.Push(directory.Directories[i]);
            }

            // Extensions are collected once each, without regard to case, for the content types
            // part.
            var extensions = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // Truncating makes the new archive start at offset 0 with no bytes of the previous
            // container left behind.
            stream.SetLength(0);
            using (var writer = new ZipArchive(stream, ZipArchiveMode.Create, true))
            using (HashAlgorithm hasher = SHA256.Create())
            {
                var blockMap = new XmlDocument();
                blockMap.AppendChild(blockMap.CreateXmlDeclaration("1.0", "UTF-8", null));
                XmlElement blockMapNode = blockMap.CreateElement("BlockMap", BlockMapNamespace);
                blockMapNode.SetAttribute("HashMethod", "http://www.w3.org/2001/04/xmlenc#sha256");
                blockMap.AppendChild(blockMapNode);

                for (int i = 0; i < files.Count; i++)
                {
                    VirtualizedFile file = files[i];
                    string partName = EncodePartName(file.Path);
                    // ComputeBlocks receives the shared hasher and the entry stream; the blocks it
                    // produces fill the file's block map entry below.
                    using (Stream entryStream = writer.CreateEntry(partName, CompressionLevel.Optimal).Open())
                        file.ComputeBlocks(hasher, entryStream);
                    // The part name is stored on the file so it can be bound to the saved part
                    // later.
                    file.SetAttachedData(partName);
                    // A file with no extension adds an empty string, which BuildContentTypes
                    // skips.
                    extensions.Add(Path.GetExtension(file.Name).TrimStart('.'));

                    XmlElement fileNode = blockMap.CreateElement("File", BlockMapNamespace);
                    // The block map names the file by its package path with backslashes, not by
                    // its escaped part name.
                    fileNode.SetAttribute("Name", file.Path);
                    fileNode.SetAttribute("Size", file.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    foreach (VirtualFileBlock block in file.Blocks)
                    {
                        XmlElement blockNode = blockMap.CreateElement("Block", BlockMapNamespace);
                        blockNode.SetAttribute("Hash", Convert.ToBase64String(block.Hash));
                        fileNode.AppendChild(blockNode);
                    }
                    blockMapNode.AppendChild(fileNode);
                    if (saver != null)
                        saver.ReportProgress(100 * (i + 1) / files.Count, AppVPackageSavePhase.PackageSavingStart);
                }

                // The block map and content types are the last two entries, written after every
                // file part.
                using (Stream entryStream = writer.CreateEntry(BlockMapPartName, CompressionLevel.Optimal).Open())
                    blockMap.Save(entryStream);
                using (Stream entryStream = writer.CreateEntry(ContentTypesPartName, CompressionLevel.Optimal).Open())
                    BuildContentTypes(extensions).Save(entryStream);
            }
            // Flushing first ensures OpenParts reads back the complete new container.
            stream.Flush();
            // Reopening rebuilds the parts and their offsets from the container just written; this
            // method always returns true.
            OpenParts();
            return true;
        }

        private static bool IsName(VirtualizedFile file, string name)
        {
            return string.Equals(file.Name, name, StringComparison.OrdinalIgnoreCase);
        }

        private static XmlDocument BuildContentTypes(IEnumerable<string> extensions)
        {
            const string ns = "http://schemas.openxmlformats.org/package/2006/content-types";
            var document = new XmlDocument();
            document.AppendChild(document.CreateXmlDeclaration("1.0", "UTF-8", null));
            XmlElement types = document.CreateElement("Types", ns);
            document.AppendChild(types);
            foreach (string extension in extensions)
            {
                // An empty extension (a file without one) gets no Default entry.
                if (extension.Length == 0)
                    continue;
                XmlElement node = document.CreateElement("Default", ns);
                node.SetAttribute("Extension", extension);
                node.SetAttribute("ContentType", "appv/vfs-file");
                types.AppendChild(node);
            }
            // Two fixed overrides name the manifest and the block map by part name, with a leading
            // slash as the content types format uses.
            foreach (var part in new[] { new[] { "/AppxManifest.xml", "application/vnd.ms-appx.manifest+xml" }, new[] { "/" + BlockMapPartName, "application/vnd.ms-appx.blockmap+xml" } })
            {
                XmlElement node = document.CreateElement("Override", ns);
                node.SetAttribute("PartName", part[0]);
                node.SetAttribute("ContentType", part[1]);
                types.AppendChild(node);
            }
            return document;
        }

        /// <summary>
        /// Offsets of each entry's data, from the central directory and the local headers.
        /// </summary>
        private static Dictionary<string, long> ReadLocalDataOffsets(Stream zip)
        {
            var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            var reader = new BinaryReader(zip, Encoding.UTF8);
            // 65557 is the 22-byte end-of-central-directory record plus the largest possible
            // 65535-byte ZIP comment; a shorter file is read whole.
            long tail = Math.Min(zip.Length, 65557);
            zip.Position = zip.Length - tail;
            byte[] end = reader.ReadBytes((int)tail);
            int eocd = -1;
            // Scanning backward from the last place the 22-byte record can start finds the
            // end-of-central-directory signature nearest the end of the file.
            for (int i = end.Length - 22; i >= 0; i--)
                if (BitConverter.ToUInt32(end, i) == 0x06054b50) { eocd = i; break; }
            if (eocd < 0)
                throw new DecodingException("The file is not a ZIP container");
            // In that record, the total entry count is at offset 10 and the central directory's
            // start offset is at offset 16.
            int count = BitConverter.ToUInt16(end, eocd + 10);
            long position = BitConverter.ToUInt32(end, eocd + 16);
            for (int i = 0; i < count; i++)
            {
                zip.Position = position;
                // Each central directory record starts with its own signature; a mismatch stops
                // the scan, and the entries not yet reached get offset -1.
                if (reader.ReadUInt32() != 0x02014b50)
                    break;
                zip.Position = position + 28;
                // The name, extra field and comment lengths are at offsets 28, 30 and 32; the
                // local header offset is at 42, and the name follows the fixed 46-byte header.
                int nameLength = reader.ReadUInt16(), extraLength = reader.ReadUInt16(), commentLength = reader.ReadUInt16();
                zip.Position = position + 42;
                long localHeader = reader.ReadUInt32();
                string name = Encoding.UTF8.GetString(reader.ReadBytes(nameLength));
                // The next record starts after the 46-byte header and its three variable-length
                // fields.
                position += 46 + nameLength + extraLength + commentLength;
                long back = zip.Position;
                zip.Position = localHeader + 26;
                // The local header keeps its own name and extra lengths at offsets 26 and 28; the
                // data follows the fixed 30 bytes plus both. For a header at 0 with a 20-byte name
                // and no extra field, the data starts at 50.
                result[name] = localHeader + 30 + reader.ReadUInt16() + reader.ReadUInt16();
                zip.Position = back;
            }
            return result;
        }

        /// <summary>
        /// Writes the package into a new container on the stream; the new container is returned
        /// (readable) through savedFile.
        /// </summary>
        internal static bool SavePackage(AppVPackage package, Stream stream, bool ownsStream, out AppVFile savedFile,
            AppVSaveOptions saveOptions, AppVPackageSaveProgressCallback progressCallback)
        {
            // The stream is assigned after construction, so the constructor does not try to open
            // whatever the stream already holds.
            savedFile = new AppVFile(null, ownsStream) { stream = stream };
            var saver = new PackageSaver(progressCallback);
            try
            {
                if (saver.SavePackage(package, savedFile, saveOptions))
                    return true;
            }
            catch
            {
                // Identifiers are restored both when saving throws and when it returns false, but
                // not after a successful save.
                saver.RestoreIdentifiers(package);
                throw;
            }
            saver.RestoreIdentifiers(package);
            return false;
        }

        /// <summary>
        /// Opens a package from the container: files, metadata, manifest, block map, stream map,
        /// history and registry.
        /// </summary>
        internal static AppVPackage LoadPackage(Stream stream, AppVLoadOptions loadOptions, AppVPackageLoadProgressCallback progressCallback)
        {
            AppVPackage package;
            AppVFile file;
            try
            {
                package = new AppVPackage();
                file = new AppVFile(stream, true);
            }
            catch
            {
                // Until the file is attached to a package, nothing else owns the stream, so it is
                // disposed here when construction fails.
                stream.Dispose();
                throw;
            }
            package.Sources.PackageFile = file;
            try
            {
                ReadPackage(package, file, loadOptions, progressCallback);
            }
            catch
            {
                package.Close();
                // Once the file is attached, closing the package cleans up after a failed read.
                throw;
            }
            return package;
        }

        private static void ReadPackage(AppVPackage package, AppVFile file, AppVLoadOptions loadOptions, AppVPackageLoadProgressCallback progressCallback)
        {
            // The lenient flag is passed to every metadata loader.
            bool lenient = EnumFlagHelper.IsSet(loadOptions, AppVLoadOptions.LenientDecode);
            var reporter = new LoadProgressReporter(progressCallback);
            package.Parser = VariableParser.CreateParser(package);
            package.VirtualEnvironment.Filesystem.Root = file.ReadContents(package);
            package.VirtualEnvironment.Filesystem.SetHashAlgorithm(SHA256.Create());
            VirtualizedDirectory root = package.VirtualEnvironment.Filesystem.Root;

            // Filesystem metadata is optional and is loaded before the manifest; a missing
            // manifest, or one that fails to load, aborts the whole load.
            if (root.ContainsFile("FilesystemMetadata.xml"))
                package.LoadFilesystemMetadata(root.GetFile("FilesystemMetadata.xml"), lenient);
            if (!root.ContainsFile("AppxManifest.xml") || !package.LoadAppxManifest(root.GetFile("AppxManifest.xml"), reporter, lenient))
                throw new AppxManifestDecodingException("The package has no readable AppxManifest.xml");
            // A metadata-only load skips the block map and stream map, but still reads the package
            // history and the registry.
            bool metadataOnly = EnumFlagHelper.IsSet(loadOptions, AppVLoadOptions.MetadataOnly);
            if (!metadataOnly && root.ContainsFile(BlockMapPartName))
                package.LoadBlockMap(root.GetFile(BlockMapPartName), loadOptions);
            if (!metadataOnly && root.ContainsFile("StreamMap.xml"))
                package.LoadStreamMap(root.GetFile("StreamMap.xml"), lenient);
            if (root.ContainsFile("PackageHistory.xml"))
                package.LoadPackageHistory(root.GetFile("PackageHistory.xml"), lenient);
            // Without Registry.dat, the package gets a registry made by VirtualRegistry.Create
            // instead of one loaded from the file.
            VirtualizedRegistryKey registryRoot = root.ContainsFile("Registry.dat")
                ? VirtualRegistryHelper.LoadRegistryFromFile(root.GetFile("Registry.dat"), package) : null;
            package.VirtualEnvironment.Registry = registryRoot != null
                ? new VirtualRegistry { RegistryRoot = registryRoot } : VirtualRegistry.Create(package);
            package.Parser.Refresh(null);
        }
    }
}
