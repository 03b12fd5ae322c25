/*
 * Reads an App-V package's metadata through the package library and fills a DiffFile capture model
 * with its products, files, registry, shortcuts, applications, services, file type associations
 * and URL protocols. Convert checks its arguments, loads the package, runs the Import steps in a
 * fixed order and releases the library in a finally block. The file-system step rebuilds the
 * virtual file system as a tree of TDirectory drive and folder nodes, and copies each visited
 * packaged file into a "<project>_files" folder beside the project file whose path is kept in
 * _mgpFilePath. Later steps, shortcuts above all, look up nodes in that tree, so they depend on it
 * being built first. Registry keys are walked recursively into TRegKey trees, and the current-user
 * branches are split out of the USER root.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.IO;
using Lorvevo.LibV;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.IntegrationSubsystems;
using Lorvevo.LibV.PackageFiles;
using VALVINEX.Common.Logging;
using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;
using ZetaLongPaths;
using AppVPackage = Lorvevo.LibV.AppVPackage;
using FileType = BusinessLayer.FileType;
using Native = ZetaLongPaths.Native;

namespace AppV5Builder
{
    using BusinessLayer;
    using BusinessLayer.Common;
    using BusinessLayer.Common.Messaging;
    using BusinessLayer.Configurations;
    using BusinessLayer.DiffModel;
    using BusinessLayer.DiffModel.AppV;
    using BusinessLayer.DiffModel.AppV.Fta;
    using BusinessLayer.Enums.AppV;
    using BusinessLayer.Helpers;
    using BusinessLayer.TreeProcessing;
    using BusinessLayer.TreeProcessing.ImportExport;

    /// <summary>
    /// Converts one package per Convert call and keeps no other state between calls, apart from the
    /// project file path that the file-copy and icon helpers read.
    /// </summary>
    public class AppVToDiffFileConverter
    {
        /// <summary>
        /// Set at the start of each three-argument Convert call and read by CreateFileAtMgpFolder,
        /// CreateEmptyFileAtMgpFolder and CreateIcoFilesFolder to place copied files and icons
        /// beside the project file. A later Convert on the same instance overwrites it.
        /// </summary>
        private string _mgpFilePath;

        public AppVToDiffFileConverter()
        {
        }

        /// <summary>
        /// Convenience overload that starts from an empty DiffFile; any exception from the worker
        /// overload propagates and no result is returned.
        /// </summary>
        public DiffFile Convert(string appVPackagePath, string mgpFilePath)
        {
            DiffFile diffFile = new DiffFile();
            Convert(appVPackagePath, mgpFilePath, diffFile);

            return diffFile;
        }

        /// <summary>
        /// Fills a caller-supplied DiffFile. If any import step throws, the library is still
        /// disposed, the exception reaches the caller and diffFile keeps whatever the earlier steps
        /// already wrote.
        /// </summary>
        public void Convert(string appVPackagePath, string mgpFilePath, DiffFile diffFile)
        {
            // All three argument checks throw a bare ArgumentException with no message or
            // parameter name, so callers cannot tell which check failed.
            if (String.IsNullOrEmpty(appVPackagePath))
            {
                throw new ArgumentException();
            }

            // The existence check goes through the long-path file info, so package paths longer
            // than the classic path limit are accepted.
            if (!new ZlpFileInfo(appVPackagePath).Exists)
            {
                throw new ArgumentException();
            }

            if (String.IsNullOrEmpty(mgpFilePath))
            {
                throw new ArgumentException();
            }

            // Stored before any import runs, because the file-system and shortcut steps build
            // their output paths from it.
            _mgpFilePath = mgpFilePath;
            LibV.SupplyLicense("YOUR-LIBV-LICENSE-KEY");
            try
            {
                // Only metadata is loaded, yet ImportFileSystem still reads each file's content
                // through its stream while copying, so the package must stay open until every
                // import step has finished.
                AppVPackage package = AppVPackage.Load(appVPackagePath, true, AppVLoadOptions.MetadataOnly, null);
                diffFile.AppVPacketFile = appVPackagePath;
                // InitDiffFile runs first and only sets package-wide flags; the steps after it
                // fill the collections.
                InitDiffFile(package, diffFile);
                ImportProducts(package, diffFile);
                // Must run before ImportShortcuts: shortcuts look up directories and icon files in
                // LocalDrives, and the icon file's copied source path exists only after this step.
                ImportFileSystem(package, diffFile);
                ImportRegistry(package, diffFile);
                // Runs before ImportApplication, whose helper also works with shortcuts in the
                // diff file.
                ImportShortcuts(package, diffFile);
                ImportApplication(package, diffFile);
                ImportServices(package, diffFile);
                ImportFta(package, diffFile);
                ImportUrlProtocols(package, diffFile);
                diffFile.AppVGenerator.Appv5PackageName = package.Properties.DisplayName;

                // Kept in global configuration after a successful import so other parts of the
                // program can read the loaded package.
                GeneralConfiguration.AppvPackage = package;
            }
            finally
            {
                // Runs on success and on failure, after the last import step, so nothing reads
                // from the package library once this has run.
                LibV.Dispose();
            }
        }

        /// <summary>
        /// Replaces the ProgId and FTA lists on the generator. ProgIds are mapped first because
        /// each extension is linked to one of the mapped objects by name.
        /// </summary>
        private void ImportFta(AppVPackage package, DiffFile diff)
        {
            IList<ProgrammaticIdentifier> progIDs = package.IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal.ProgIds;
            ReadOnlyCollection<FileExtension> fileExtensions = package.IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal.FileExtensions;

            // The mapped list is assigned before the loop, which searches it for every extension.
            diff.AppVGenerator.ProgIds = ProgIDMapper.ConnvertToListOfMgpProgID(progIDs);
            diff.AppVGenerator.Ftas = new List<FileTypeAssociation>();
            foreach (FileExtension fta in fileExtensions)
            {
                // An extension without a ProgId is only logged; it is still added below, with
                // ProgID and ProgIDName left null.
                if (fta.ProgId == null)
                {
                    Logger.Log(LogLevel.Warning, $"Packet contains FTA without ProgId. Fta's extension: {fta.Extension}");
                }

                var fileTypeAssociation = new FileTypeAssociation();
                fileTypeAssociation.Extension = fta.Extension;
                fileTypeAssociation.ContentType = fta.ContentType;
                fileTypeAssociation.PerceivedType = fta.PerceivedType;
                // Matches by exact, case-sensitive name and takes the first hit. For example, an
                // extension whose ProgId is named "App.Document" gets the mapped entry named
                // "App.Document"; if none has that name, ProgID stays null.
                fileTypeAssociation.ProgID = diff.AppVGenerator.ProgIds.FirstOrDefault(pid => fta.ProgId != null && pid.Name == fta.ProgId.Name);
                // Mirrors the linked object's name, so it is null both when the extension has no
                // ProgId and when no mapped entry matched.
                fileTypeAssociation.ProgIDName = fileTypeAssociation.ProgID?.Name;
                diff.AppVGenerator.Ftas.Add(fileTypeAssociation);
            }
        }

        /// <summary>
        /// Replaces the generator's URL protocol list with the mapped copy of the package's
        /// protocol handlers.
        /// </summary>
        private void ImportUrlProtocols(AppVPackage package, DiffFile diff)
        {
            ReadOnlyCollection<UrlProtocolExtension> protocols = package.IntegrationSubsystems.UrlProtocolHandlerSubsystem.Internal.UrlProtocols;
            diff.AppVGenerator.Urls = UrlProtocolsMapper.ConnvertToListOfMgpUrlProtocols(protocols);
        }

        /// <summary>
        /// Appends one ProductInfo per asset-intelligence entry to diff.Products without clearing
        /// it; missing major or minor versions become 0 and each product starts unselected.
        /// </summary>
        private void ImportProducts(AppVPackage package, DiffFile diff)
        {
            foreach (AssetIntelligenceInformation assetIntelligence in package.AssetIntelligence)
            {
                diff.Products.Add(new ProductInfo
                {
                    Name = assetIntelligence.ProductName,
                    DisplayVersion = assetIntelligence.ProductVersion,
                    Language = assetIntelligence.Language.ToString(),
                    ProductCode = assetIntelligence.SoftwareCode,
                    Publisher = assetIntelligence.Publisher,
                    Selected = false,
                    UpgradeCode = assetIntelligence.UpgradeCode,
                    VersionMajor = assetIntelligence.VersionMajor ?? 0,
                    VersionMinor = assetIntelligence.VersionMinor ?? 0
                });
            }

            // Selects index 0 of the whole list, so when the caller's DiffFile already held
            // products, the earliest existing one is the one selected. An empty list leaves
            // nothing selected.
            if (diff.Products.Count > 0)
            {
                diff.Products[0].Selected = true;
            }
        }

        /// <summary>
        /// Copies package-wide properties and derives the AllowAll* flags from the integration
        /// subsystems.
        /// </summary>
        private void InitDiffFile(AppVPackage package, DiffFile diff)
        {
            diff.Is64Bit = package.Properties.Is64BitPackage;
            diff.AppVGenerator.PackageDescription = package.Properties.Description;
            diff.AppVGenerator.AppVFormatVersion = AppVFormatVersionHelper.LibVToMgp(package.Properties.FormatVersion);
            diff.AppVGenerator.FullStreaming = package.VirtualEnvironment.Filesystem.EnableFullLoad;
            // The cast carries the numeric flag value over unchanged, so it depends on both enums
            // using the same values for the same systems.
            diff.AppVGenerator.OperatingSystemVersions = (OperatingSystemVersionEnum)package.Prerequisites.TargetOperatingSystems;
            // First pass only checks that object subsystems exist; the refinement below decides
            // the final value.
            diff.AppVGenerator.AllowAllNamed = package.IntegrationSubsystems != null && package.IntegrationSubsystems.ObjectsSubsystem != null &&
                                               package.IntegrationSubsystems.ObjectsSubsystem.Count() > 0;
            if (diff.AppVGenerator.AllowAllNamed)
            {
                // True only when no subsystem has a non-empty list lacking "*" and at least one
                // subsystem has a non-empty list. Example: lists ["*"] and [] give true; ["*"] and
                // ["SomeName"] give false; all empty lists give false.
                diff.AppVGenerator.AllowAllNamed = package.IntegrationSubsystems.ObjectsSubsystem.FirstOrDefault(subsystem =>
                                                                                                                     subsystem.NonIsolatedObjects.Count > 0 &&
                                                                                                                     !subsystem.NonIsolatedObjects.Contains("*")) == null
                                                   && package.IntegrationSubsystems.ObjectsSubsystem.FirstOrDefault(subsystem =>
                                                                                                                        subsystem.NonIsolatedObjects.Count > 0) !=
                                                   null;
            }

            // As with named objects, this only records that COM subsystems exist before the
            // refinement below.
            diff.AppVGenerator.AllowAllCOM = package.IntegrationSubsystems != null && package.IntegrationSubsystems.ComSubsystem != null &&
                                             package.IntegrationSubsystems.ComSubsystem.Count() > 0;
            if (diff.AppVGenerator.AllowAllCOM)
            {
                // Keeps subsystems that declare at least one class, ProgId, AppId, interface or
                // type library. The query is lazy, so Any and FirstOrDefault each run the filter
                // again over the subsystems.
                var declaringComSubsystems = package.IntegrationSubsystems.ComSubsystem.Where(comSubsystem =>
                                                                                                  comSubsystem.Classes.Count > 0 || comSubsystem.ProgIds.Count > 0 ||
                                                                                                  comSubsystem.AppIds.Count > 0 || comSubsystem.Interfaces.Count > 0 ||
                                                                                                  comSubsystem.TypeLibraries.Count > 0);
                if (!declaringComSubsystems.Any())
                {
                    diff.AppVGenerator.AllowAllCOM = false;
                }
                else
                {
                    // Stays true only if every declaring subsystem is in Manual mode, does not
                    // integrate in-process COM and does integrate out-of-process COM; one
                    // subsystem breaking any of these turns the flag off.
                    diff.AppVGenerator.AllowAllCOM = declaringComSubsystems.FirstOrDefault(comSubsystem =>
                                                                                              comSubsystem.Mode != ComSubsystem.ComSubsystemMode.Manual ||
                                                                                              comSubsystem.IntegrateInProcessCom ||
                                                                                              !comSubsystem.IntegrateOutOfProcessCom) == null;
                }
            }

            // Taken directly from the file system's VFS write mode setting.
            diff.AppVGenerator.AllowVA = package.VirtualEnvironment.Filesystem.EnableVfsWriteMode;

            // Each link of the chain is null-checked first, so a package without browser plugin
            // data yields false rather than throwing.
            diff.AppVGenerator.AllowBrowser = package.IntegrationSubsystems != null && package.IntegrationSubsystems.BrowserPluginSubsystem != null &&
                                              package.IntegrationSubsystems.BrowserPluginSubsystem.Internal != null &&
                                              package.IntegrationSubsystems.BrowserPluginSubsystem.Internal.BrowserPlugins != null;
            if (diff.AppVGenerator.AllowBrowser)
            {
                // Existence of the plugin list is not enough; it must also hold at least one
                // plugin.
                diff.AppVGenerator.AllowBrowser = package.IntegrationSubsystems.BrowserPluginSubsystem.Internal.BrowserPlugins.Count > 0;
            }
        }

        /// <summary>
        /// Starts LocalDrives afresh, maps each child of Root\Vfs into the drive tree, and then,
        /// unless the package root folder is named like a GUID, also maps the package root itself.
        /// </summary>
        private void ImportFileSystem(AppVPackage package, DiffFile diffFile)
        {
            diffFile.LocalDrives = new TLocalDrives();

            // Children of Root\Vfs are mapped one by one; the Vfs folder itself gets no node of
            // its own.
            foreach (VirtualizedDirectory dir in package.VirtualEnvironment.Filesystem.GetDirectoryFromFilesystem(@"Root\Vfs").Directories)
            {
                VirtualDirToDiffFileDirectory(dir, package, diffFile);
            }

            string newPath = package.VirtualEnvironment.Filesystem.RootPath;
            
            // The root folder is only imported when its last path segment does not parse as a
            // GUID; a GUID-named root leaves PrimaryVirtualAppDir unset and its fully local
            // contents unimported.
            if (!Guid.TryParse(new ZlpDirectoryInfo(newPath).Name, out Guid rootGuid))
            {
                diffFile.AppVGenerator.PrimaryVirtualAppDir = newPath;

                // When this root is fully local, the recursion in VirtualDirToDiffFileDirectory
                // skips its Root\Vfs child, whose folders were already mapped by the loop above.
                VirtualizedDirectory root = package.VirtualEnvironment.Filesystem.GetDirectoryFromFilesystem(@"Root");
                VirtualDirToDiffFileDirectory(root, package, diffFile);
            }
        }

        /// <summary>
        /// Turns a virtual directory into a local path. Mapped directories use their VFS mapping,
        /// while fully local ones replace the leading "Root" folder with the package root path.
        /// </summary>
        private string DecodeString(AppVPackage package, VirtualizedDirectory virtualDir)
        {
            string decodedString;
            // Mapped directories take their target path, with doubled backslashes collapsed to
            // one.
            if (virtualDir.VfsMode != VirtualFilesystemMode.FullyLocal)
            {
                decodedString = virtualDir.VfsMapsTo.Unencoded.Replace(@"\\", @"\");
            }
            else
            {
                // Only the leading folder, so Root\certs\TrustedRoot keeps its last name.
                decodedString = package.VirtualEnvironment.Filesystem.RootPath + virtualDir.Path.Substring("Root".Length);
            }

            // A path that still holds a "[{...}]" token has not been expanded yet and is handed to
            // the package parser.
            if (decodedString.Contains("[{") || decodedString.Contains("}]"))
            {
                // The first segment is the token standing for the drive or base folder, for
                // example "[{ProgramFilesX64}]" in "[{ProgramFilesX64}]\App".
                string packageDrive = decodedString.Split('\\').First();
                // Removes only "x64" or "X64" as written, so the example segment becomes
                // "[{ProgramFiles}]" before decoding; other casings are left as they are.
                string packageDriveNoX64 = packageDrive.Replace("x64", string.Empty).Replace("X64", string.Empty);
                string newPathForDecode = decodedString.Replace(packageDrive, packageDriveNoX64);
                // Replace acts on every occurrence of the first segment's text, not only the
                // leading one, and the parser then expands the tokens in VFS context.
                return package.Parser.DecodeString(newPathForDecode, ParseContext.VFS);
            }

            return decodedString;
        }

        /// <summary>
        /// Finds or creates the drive node for path and every folder node above path, and returns
        /// the node of path's parent folder; path itself gets no node here. For "C:\A\B" it returns
        /// the node for "C:\A", under drive "C:".
        /// </summary>
        private TDirectory BuildTree(DiffFile diffFile, string path, AppVPackage package)
        {
            //find drive
            string drivePath = ZlpPathHelper.GetPathRoot(path).Replace(@"\", string.Empty);
            // An empty root means the decoded path has no drive letter, so the package drive token
            // is expanded instead and used as the drive name.
            if (string.IsNullOrEmpty(drivePath))
            {
                drivePath = package.Parser.DecodeString(@"[{AppVPackageDrive}]").Replace(@"\", string.Empty);
            }

            // Drive lookup is an exact, case-sensitive match on the node's FullPath, so "C:" and
            // "c:" produce two drive nodes.
            TDirectory drive = diffFile.LocalDrives.Drives.Where(existingDrive => string.Equals(existingDrive.FullPath, drivePath)).FirstOrDefault();
            if (drive == null)
            {
                drive = new TDirectory(drivePath);
                diffFile.LocalDrives.Drives.Add(drive);
            }

            string currentPath = path;

            List<string> pathList = new List<string>();
            string rootPath = ZlpPathHelper.GetPathRoot(path);
            // Collects the parent of path and then each further ancestor, nearest first, stopping
            // at the directory whose parent has the same full name.
            for(var curDirInfo=new ZlpDirectoryInfo(currentPath).Parent; curDirInfo.FullName!=curDirInfo.Parent.FullName; curDirInfo=curDirInfo.Parent)
            {
                pathList.Add(curDirInfo.FullName);
            }

            TDirectory currentDir = drive;
            // Reversed so that nodes are resolved from the outermost folder inward and each new
            // node can be attached to the one just above it.
            foreach (string localDirPath in pathList.AsEnumerable().Reverse())
            {
                string dirPath;
                // A drive root with its trailing backslash, such as "C:\", is looked up under the
                // bare drive name "C:".
                if (localDirPath.Equals(drivePath+"\\", StringComparison.OrdinalIgnoreCase))
                {
                    dirPath = drivePath;
                }
                else
                {
                    dirPath = localDirPath;
                }
                // Folders already in the tree are reused, so repeated calls share the same
                // ancestor nodes.
                TDirectory tDirectory = diffFile.LocalDrives.FindDirectoryByPath(dirPath);
                if (tDirectory == null)
                {
                    // Folders created only as ancestors default to Mixed isolation; the folder a
                    // virtual directory maps to gets its own mode in
                    // VirtualDirToDiffFileDirectory.
                    tDirectory = new TDirectory(ZlpPathHelper.GetDirectoryNameOnlyFromFilePath(dirPath))
                                 {
                                     ParentDirectory = currentDir,
                                     AppvIsolationMode = AppVIsolationModeEnum.Mixed
                                 };
                    currentDir.AddDirectory(tDirectory);
                }

                currentDir = tDirectory;
            }

            // When path has no ancestors to collect, this is still the drive node.
            return currentDir;
        }

        /// <summary>
        /// Maps one virtual directory and, recursively, its children into the drive tree, copying
        /// the files of each mapped directory into the project's files folder.
        /// </summary>
        private void VirtualDirToDiffFileDirectory(VirtualizedDirectory virtualDir, AppVPackage package, DiffFile diffFile)
        {
            string path = DecodeString(package, virtualDir);
            // Backslashes are stripped so a drive path such as "C:\" can be compared with the bare
            // drive name "C:" below.
            string drivePath = ZlpPathHelper.GetPathRoot(path).Replace(@"\", string.Empty);
            TDirectory currentDir = BuildTree(diffFile, path, package);

            // True only when the mapped path is the drive itself; then the drive node receives the
            // isolation mode and the files directly.
            if (string.Equals(drivePath, path.Replace(@"\", string.Empty), StringComparison.OrdinalIgnoreCase))
            {
                //we are drive directory
                currentDir.AppvIsolationMode = (AppVIsolationModeEnum)virtualDir.VfsMode;
                ImportFiles(virtualDir, currentDir, package);
            }
            else
            {
                // Always adds a new node for this folder instead of looking it up by path.
                // ParentDirectory is set here, before ImportFiles reads the node's FullPath to
                // build the copy location.
                TDirectory localDir = new TDirectory(ZlpPathHelper.GetDirectoryNameOnlyFromFilePath(path))
                                      {
                                          ParentDirectory = currentDir
                                      };

                // Non-local modes are cast to the model's enum by numeric value; fully local
                // folders are stored as fully isolated.
                if (virtualDir.VfsMode != VirtualFilesystemMode.FullyLocal)
                {
                    localDir.AppvIsolationMode = (AppVIsolationModeEnum)virtualDir.VfsMode;
                }
                else
                {
                    localDir.AppvIsolationMode = AppVIsolationModeEnum.FullyIsolated;
                }

                ImportFiles(virtualDir, localDir, package);

                currentDir.AddDirectory(localDir);
            }

            // Children are visited only after this directory's node exists, so their BuildTree
            // call finds it by path instead of creating a Mixed placeholder.
            if (virtualDir.VfsMode != VirtualFilesystemMode.FullyLocal)
            {
                foreach (VirtualizedDirectory dir in virtualDir.Directories)
                {
                    VirtualDirToDiffFileDirectory(dir, package, diffFile);
                }
            }
            else
            {
                // Under a fully local directory the Root\Vfs child is skipped, case-insensitively,
                // because ImportFileSystem maps those folders separately.
                foreach (VirtualizedDirectory dir in virtualDir.Directories.Where(dir => !string.Equals(dir.Path, @"Root\Vfs", StringComparison.OrdinalIgnoreCase)))
                {
                    VirtualDirToDiffFileDirectory(dir, package, diffFile);
                }
            }
        }

        /// <summary>
        /// Copies each file of the virtual directory to disk and registers it on targetDirectory.
        /// </summary>
        private void ImportFiles(VirtualizedDirectory virtualDir, TDirectory targetDirectory, AppVPackage package)
        {
            foreach (VirtualizedFile file in virtualDir.Files)
            {
                string currentPath = ZlpPathHelper.Combine(targetDirectory.FullPath, file.Name);
                CreateFileAtMgpFolder(file, targetDirectory);
            }
        }

        private void CreateFileAtMgpFolder(VirtualizedFile virtualFile, TDirectory targetDirectory)
        {
            string mgpFileName = ZlpPathHelper.GetFileNameFromFilePath(_mgpFilePath);
            string innerFolderName = ZlpPathHelper.GetFileNameWithoutExtension(_mgpFilePath) + "_files";
            string mgpFilefolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(_mgpFilePath);
            // Colons are removed so a drive such as "C:" becomes an ordinary folder name inside
            // the files folder.
            string resultPath = ZlpPathHelper.Combine(mgpFilefolder + Path.DirectorySeparatorChar + innerFolderName,
                                                      targetDirectory.FullPath.Replace(":", string.Empty),
                                                      virtualFile.Name);
            // Throws InvalidDataException before anything is written when a file or folder name,
            // such as one containing "..", would resolve outside the files folder.
            EnsurePathInsideFolder(mgpFilefolder + Path.DirectorySeparatorChar + innerFolderName, resultPath);
            var resultDirInfo = new ZlpDirectoryInfo(ZlpPathHelper.GetDirectoryPathNameFromFilePath(resultPath));
            if (!resultDirInfo.Exists)
            {
                resultDirInfo.Create();
            }
            var fileInfo = new ZlpFileInfo(resultPath);
            // A copy left by an earlier conversion is removed first, so the new content replaces
            // it completely.
            if(fileInfo.Exists)
                fileInfo.Delete();
            // The handle comes from the long-path helper so that deep package paths can still be
            // written; other processes may read the file while it is open, not write it.
            using (Stream sourceStream = virtualFile.GetStream(FileAccess.Read))
            using (var resultStream = new FileStream(ZlpIOHelper.CreateFileHandle(resultPath,Native.CreationDisposition.CreateAlways,Native.FileAccess.GenericRead | Native.FileAccess.GenericWrite, Native.FileShare.Read),FileAccess.ReadWrite))
            {
                sourceStream.CopyTo(resultStream);
                resultStream.Flush();
                resultStream.Close();
                sourceStream.Close();
            }

            // The TFile refers to the copied file on disk, not to the path inside the package.
            TFile tfile = new TFile(resultPath, targetDirectory);
            targetDirectory.Files.Add(tfile);
        }

        /// <summary>
        /// Rebuilds the registry roots. USER becomes HKEY_CURRENT_USER,
        /// HKEY_CURRENT_USER\SOFTWARE\Classes and HKEY_USERS, and MACHINE becomes
        /// HKEY_LOCAL_MACHINE.
        /// </summary>
        private IEnumerable<TRegKey> ImportRegistry(AppVPackage package, DiffFile diffFile)
        {
            RegistryEntriesCollection<VirtualizedRegistryKey> rootKeys = package.VirtualEnvironment.Registry.RegistryRoot.Keys;

            if (diffFile.Registry == null)
            {
                diffFile.Registry = new TRegistry();
            }

            // The root list is replaced before the loop because InitCurrentUserBranch adds its key
            // straight into this list.
            diffFile.Registry.RootKeys = new List<TRegKey>();

            foreach (VirtualizedRegistryKey virtualKey in rootKeys)
            {
                TRegKey mgpKey = new TRegKey();
                AppVIsolationModeEnum isolationMode;
                // A root key that overrides the local registry is fully isolated; any other one is
                // merged with the local registry.
                if (virtualKey.OverrideLocal)
                {
                    isolationMode = AppVIsolationModeEnum.FullyIsolated;
                }
                else
                {
                    isolationMode = AppVIsolationModeEnum.Mixed;
                }

                mgpKey.AppvIsolationMode = isolationMode;

                // Root names are compared on their encoded form, ignoring case.
                if (virtualKey.Name.Encoded.Equals("USER", StringComparison.InvariantCultureIgnoreCase))
                {
                    InitCurrentUserBranch(diffFile, virtualKey, isolationMode);

                    InitCurrentUserClassesBranch(diffFile, virtualKey, isolationMode);

                    // The current-user subkeys were split off above; ProcessKey skips them when
                    // they sit directly under USER, so they do not appear a second time under
                    // HKEY_USERS.
                    mgpKey.Name = "HKEY_USERS";
                    ProcessKey(virtualKey, mgpKey);
                }
                else if (virtualKey.Name.Encoded.Equals("MACHINE", StringComparison.InvariantCultureIgnoreCase))
                {
                    mgpKey.Name = "HKEY_LOCAL_MACHINE";
                    ProcessKey(virtualKey, mgpKey);
                }
                else
                {
                    // An unknown root is logged, yet the unnamed key is still added to the roots
                    // below.
                    Logger.Log(LogLevel.Error, $"Unknown registry root: {virtualKey.Path}");
                }

                // For USER, the HKEY_CURRENT_USER key added by InitCurrentUserBranch comes before
                // HKEY_USERS in RootKeys.
                diffFile.Registry.RootKeys.Add(mgpKey);
            }

            return diffFile.Registry.RootKeys;
        }

        /// <summary>
        /// Copies the current-user classes subkey of USER, when present, into
        /// HKEY_CURRENT_USER\SOFTWARE\Classes with the root's isolation mode.
        /// </summary>
        private void InitCurrentUserClassesBranch(DiffFile diffFile, VirtualizedRegistryKey rootKey, AppVIsolationModeEnum isolationMode)
        {
            // The indexer yields null when USER has no such child, and then nothing is added.
            if (rootKey["[{AppVCurrentUserSID}]_CLASSES"] != null)
            {
                // Unlike the plain current-user branch, this goes through GetOrCreateKey by path.
                // It runs after InitCurrentUserBranch, so that branch's HKEY_CURRENT_USER root is
                // already in RootKeys when the path is resolved.
                TRegKey regkeyCUClasses = diffFile.Registry.GetOrCreateKey(@"HKEY_CURRENT_USER\SOFTWARE\Classes");
                regkeyCUClasses.AppvIsolationMode = isolationMode;
                ProcessKey(rootKey["[{AppVCurrentUserSID}]_CLASSES"], regkeyCUClasses);
            }
        }

        /// <summary>
        /// Turns the current-user SID subkey of USER, when present, into a separate
        /// HKEY_CURRENT_USER root with the USER root's isolation mode.
        /// </summary>
        private void InitCurrentUserBranch(DiffFile diffFile, VirtualizedRegistryKey rootKey, AppVIsolationModeEnum isolationMode)
        {
            if (rootKey["[{AppVCurrentUserSID}]"] != null)
            {
                TRegKey mgpSubKey = new TRegKey();
                mgpSubKey.AppvIsolationMode = isolationMode;
                mgpSubKey.Name = "HKEY_CURRENT_USER";

                ProcessKey(rootKey["[{AppVCurrentUserSID}]"], mgpSubKey);

                diffFile.Registry.RootKeys.Add(mgpSubKey);
            }
        }

        /// <summary>
        /// Copies a virtual key's values and then, depth first, its subkeys into subRootKey.
        /// </summary>
        private void ProcessKey(VirtualizedRegistryKey parentVirtualKey, TRegKey subRootKey)
        {
            // Values are added before subkeys, so a key's default and named values come first in
            // the model.
            ProcessKeyValues(parentVirtualKey, subRootKey);

            foreach (VirtualizedRegistryKey subVirtualKey in parentVirtualKey.Keys)
            {
                // Skips a child only when it is one of the two current-user subkeys and the parent
                // is USER; under any other parent, keys with those names are copied like any
                // other.
                if ((!subVirtualKey.Name.Encoded.Equals("[{AppVCurrentUserSID}]", StringComparison.InvariantCultureIgnoreCase) &&
                     !subVirtualKey.Name.Encoded.Equals("[{AppVCurrentUserSID}]_CLASSES", StringComparison.InvariantCultureIgnoreCase)) ||
                    !parentVirtualKey.Name.Encoded.Equals("USER", StringComparison.InvariantCultureIgnoreCase))
                {
                    TRegKey subKey = new TRegKey();
                    // Each subkey takes its isolation from its own override flag, not from its
                    // parent's.
                    subKey.AppvIsolationMode = subVirtualKey.OverrideLocal ? AppVIsolationModeEnum.FullyIsolated : AppVIsolationModeEnum.Mixed;
                    subKey.Name = subVirtualKey.Name.Unencoded;
                    subKey.ParentKey = subRootKey;

                    ProcessKey(subVirtualKey, subKey);

                    // The subkey is attached only after its whole subtree has been filled.
                    subRootKey.AddKey(subKey);
                }
            }
        }

        /// <summary>
        /// Adds the default value first, under the name "@", then every named value in the
        /// library's order.
        /// </summary>
        private void ProcessKeyValues(VirtualizedRegistryKey libVKey, TRegKey mgpKey)
        {
            if (libVKey.Default != null)
            {
                ProcessKeyValue(libVKey.Default, mgpKey, true);
            }

            foreach (VirtualizedRegistryValue value in libVKey.Values)
            {
                ProcessKeyValue(value, mgpKey, false);
            }
        }

        /// <summary>
        /// Builds one TRegValue and attaches it to mgpKey, setting its parent link first.
        /// </summary>
        private void ProcessKeyValue(VirtualizedRegistryValue libVRegValue, TRegKey mgpKey, bool isDefault)
        {
            TRegValue mgpValue = new TRegValue();

            if (isDefault)
            {
                mgpValue.Name = "@";
            }
            else
            {
                // A null unencoded name becomes the empty string.
                mgpValue.Name = libVRegValue.Name.Unencoded ?? string.Empty;
            }

            mgpValue.RegType = ConvertValueType(libVRegValue.ValueType);
            mgpValue.XmlValue = ConvertValueData(libVRegValue.ValueType, libVRegValue.Data);

            mgpValue.ParentKey = mgpKey;
            mgpKey.Values.Add(mgpValue);
        }

        /// <summary>
        /// Turns the value data into the text stored in the model, chosen by value kind.
        /// </summary>
        private string ConvertValueData(VirtualizedRegistryValueKind regType, object regData)
        {
            switch (regType)
            {
                case VirtualizedRegistryValueKind.REG_SZ:
                case VirtualizedRegistryValueKind.REG_DWORD:
                case VirtualizedRegistryValueKind.REG_DWORD_BIG_ENDIAN:
                case VirtualizedRegistryValueKind.REG_EXPAND_SZ:
                case VirtualizedRegistryValueKind.REG_QWORD:
                {
                    // Numbers are written as decimal text through ToString; a DWORD of 255 becomes
                    // "255".
                    return regData.ToString();
                }
                case VirtualizedRegistryValueKind.REG_NONE:
                case VirtualizedRegistryValueKind.REG_BINARY:
                case VirtualizedRegistryValueKind.REG_LINK:
                case VirtualizedRegistryValueKind.REG_RESOURCE_LIST:
                case VirtualizedRegistryValueKind.REG_FULL_RESOURCE_DESCRIPTOR:
                case VirtualizedRegistryValueKind.REG_RESOURCE_REQUIREMENTS_LIST:
                {
                    // Binary-like kinds whose data is not a byte array are stored as empty text.
                    if (!(regData is byte[]))
                    {
                        return string.Empty;
                    }

                    // Stored as Base64 text, the form the capture model and the builders read.
                    return System.Convert.ToBase64String((byte[]) regData);
                }
                case VirtualizedRegistryValueKind.REG_MULTI_SZ:
                {
                    if (regData is string[])
                    {
                        // Multi-string parts are joined with "[~]"; { "a", "b" } becomes "a[~]b",
                        // and an empty array becomes "".
                        return String.Join("[~]",(string[])regData);
                    }

                    // Parsed strings are joined using their unencoded form.
                    if (regData is ParseableString[])
                    {
                        var unencodedStrings =
                            (regData as ParseableString[]).Select(parseableString => parseableString.Unencoded).ToArray();
                        return String.Join("[~]", unencodedStrings);
                    }

                    // Any other data type for a multi-string is stored as empty text.
                    return string.Empty;
                }
                default:
                {
                    // Unlisted kinds are logged and still stored through ToString.
                    Logger.Log(LogLevel.Warning, $"ConvertValueData failed: {regType}, {regData}");
                    return regData.ToString();
                }
            }
        }

        /// <summary>
        /// Maps each value kind to the registry data type of the same name; anything else is logged
        /// and stored as REG_NONE.
        /// </summary>
        private RegistryDataType ConvertValueType(VirtualizedRegistryValueKind regType)
        {
            switch (regType)
            {
                case VirtualizedRegistryValueKind.REG_DWORD_BIG_ENDIAN:
                    return RegistryDataType.REG_DWORD_BIG_ENDIAN;
                case VirtualizedRegistryValueKind.REG_NONE:
                    return RegistryDataType.REG_NONE;
                case VirtualizedRegistryValueKind.REG_SZ:
                    return RegistryDataType.REG_SZ;
                case VirtualizedRegistryValueKind.REG_EXPAND_SZ:
                    return RegistryDataType.REG_EXPAND_SZ;
                case VirtualizedRegistryValueKind.REG_BINARY:
                    return RegistryDataType.REG_BINARY;
                case VirtualizedRegistryValueKind.REG_DWORD:
                    return RegistryDataType.REG_DWORD;
                case VirtualizedRegistryValueKind.REG_LINK:
                    return RegistryDataType.REG_LINK;
                case VirtualizedRegistryValueKind.REG_MULTI_SZ:
                    return RegistryDataType.REG_MULTI_SZ;
                case VirtualizedRegistryValueKind.REG_RESOURCE_LIST:
                    return RegistryDataType.REG_RESOURCE_LIST;
                case VirtualizedRegistryValueKind.REG_FULL_RESOURCE_DESCRIPTOR:
                    return RegistryDataType.REG_FULL_RESOURCE_DESCRIPTOR;
                case VirtualizedRegistryValueKind.REG_RESOURCE_REQUIREMENTS_LIST:
                    return RegistryDataType.REG_RESOURCE_REQUIREMENTS_LIST;
                case VirtualizedRegistryValueKind.REG_QWORD:
                    return RegistryDataType.REG_QWORD;
                default:
                    Logger.Log(LogLevel.Warning, $"Unknown registry value type: {regType}");
                    return RegistryDataType.REG_NONE;
            }
        }

        /// <summary>
        /// Builds a TShortcut for each package shortcut, hangs it on a TFile for the link (reused
        /// from the file tree or created empty), and extracts its icon into the project's icons
        /// folder when the icon file can be found in the tree.
        /// </summary>
        private void ImportShortcuts(AppVPackage package, DiffFile diffFile)
        {
            foreach (ShortcutExtension virtualShortcut in package.IntegrationSubsystems.ShortcutsSubsystem.Internal.Shortcuts)
            {
                TShortcut shortcut = new TShortcut();
                shortcut.IconPath = virtualShortcut.IconPath.Unencoded;
                shortcut.Target = virtualShortcut.LinkTarget.Unencoded;
                shortcut.WorkDir = virtualShortcut.WorkingDirectory.Unencoded;
                // Arguments are split on single spaces and empty pieces are dropped, so "/a  /b"
                // gives "/a" and "/b", and a quoted argument containing spaces is split into
                // separate pieces.
                string[] args = virtualShortcut.Arguments.Unencoded.Split(' ');

                if (shortcut.Arguments == null)
                {
                    shortcut.Arguments = new List<TShortcutArgument>();
                }

                foreach (string arg in args)
                {
                    if (!string.IsNullOrEmpty(arg))
                    {
                        TShortcutArgument argument = new TShortcutArgument();
                        argument.Value = arg;
                        shortcut.Arguments.Add(argument);
                    }
                }
                string linkFileDir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(virtualShortcut.LinkFile.Unencoded);
                TDirectory targetDirectory = diffFile.LocalDrives.FindDirectoryByPath(linkFileDir);
                // The link file is looked up in the tree built by ImportFileSystem; when absent,
                // an empty file is created for it.
                TFile shortcutFile = CreateShortcutEmptyFile(virtualShortcut, package, diffFile);

                // The icon is searched only among the files copied from the package; icons outside
                // it are logged as not found.
                string iconDirectory = ZlpPathHelper.GetDirectoryPathNameFromFilePath(virtualShortcut.IconPath.Unencoded);
                TDirectory iconsDir = diffFile.LocalDrives.FindDirectoryByPath(iconDirectory);
                if (iconsDir == null)
                {
                    string message = String.Format(Messages.GetText("AppVParsingFileNotFound"), virtualShortcut.IconPath.Unencoded);

                    Logger.Log(LogLevel.Error, message);
                }
                else
                {
                    // The icon file is matched by full path, ignoring case.
                    TFile iconfile = iconsDir.Files.Where(file => String.Equals(file.FullPath, virtualShortcut.IconPath.Unencoded, StringComparison.OrdinalIgnoreCase))
                                             .FirstOrDefault();

                    if (iconfile == null)
                    {
                        string message = String.Format(Messages.GetText("AppVParsingFileNotFound"), virtualShortcut.IconPath.Unencoded);

                        Logger.Log(LogLevel.Error, message);
                    }
                    else
                    {
                        // The icons folder is created only once a shortcut's icon file has been
                        // found in the tree.
                        string icoOutFolderName = CreateIcoFilesFolder();

                        int icons_count;
                        // Counting reads the copied file through SourcePathExpanded; any failure
                        // is logged and counted as zero icons, so the shortcut is still imported
                        // without an icon.
                        try
                        {
                            icons_count = IconExtractorHelper.GetIconsCountFromFile(iconfile.SourcePathExpanded);
                        }
                        catch (Exception Exc)
                        {
                            Logger.Log(LogLevel.Error, Exc, "Can't get icon from file");
                            icons_count = 0;
                        }


                        // A file with no icon resources is reported with the same not-found
                        // message as a missing file.
                        if (icons_count < 1)
                        {
                            string message = String.Format(Messages.GetText("AppVParsingFileNotFound"), iconfile.SourcePathExpanded);

                            Logger.Log(LogLevel.Error, message);
                        }
                        else
                        {
                            // just get the zeroth icon
                            int i = 0;
                            // The output name is the icon file's base name plus ".0.ico"; with
                            // project "D:\Proj\p.mgp" and icon "app.exe" it is
                            // "D:\Proj\p_icons\app.0.ico".
                            string iconFilePrevPath = ZlpPathHelper.Combine(icoOutFolderName, ZlpPathHelper.GetFileNameWithoutExtension(iconfile.SourcePathExpanded) + "." + i.ToString() + ".ico");
                            IconExtractorHelper.ExtractBestFitIconAndSaveToFile(0, iconfile.SourcePathExpanded, iconFilePrevPath);

                            // Stored relative to the project folder, for example
                            // "p_icons\app.0.ico".
                            shortcut.IconExtracted = ZlpPathHelper.GetFileNameFromFilePath(icoOutFolderName) + Path.DirectorySeparatorChar + ZlpPathHelper.GetFileNameFromFilePath(iconFilePrevPath);
                        }
                    }
                }

                // Every imported shortcut gets the normal window style and is marked as a parsed
                // shortcut file, whether or not its icon was extracted.
                shortcut.WindowStyle = ShortcutWindowStyle.Normal;
                shortcutFile.Type = FileType.Shortcut;
                shortcutFile.Shortcut = shortcut;
                shortcutFile.Parsed = 1;
            }
        }

        /// <summary>
        /// Returns "&lt;project folder&gt;\&lt;project name&gt;_icons", creating the folder when it
        /// does not exist yet.
        /// </summary>
        private string CreateIcoFilesFolder()
        {
            string projectFolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(_mgpFilePath);
            string projectName = ZlpPathHelper.GetFileNameWithoutExtension(_mgpFilePath);
            string iconsFolderPath = ZlpPathHelper.Combine(projectFolder, projectName + "_icons");
            ZlpDirectoryInfo iconsFolderInfo = new ZlpDirectoryInfo(iconsFolderPath);
            if (!iconsFolderInfo.Exists)
            {
                iconsFolderInfo.Create();
            }

            return iconsFolderPath;
        }

        //create an empty file; we need it to assign shortcut to it
        private TFile CreateShortcutEmptyFile(ShortcutExtension virtualShortcut, AppVPackage package, DiffFile diffFile)
        {
            // The link path is used as it stands, after unencoding, both to find the folder and to
            // match the file.
            string path = virtualShortcut.LinkFile.Unencoded;
            string directory = ZlpPathHelper.GetDirectoryPathNameFromFilePath(path);
            TDirectory targetDir = diffFile.LocalDrives.FindDirectoryByPath(directory);
            // When the link's folder is missing, BuildTree is given the link path itself, so it
            // creates the ancestors and returns the folder node the link belongs in.
            if (targetDir == null)
            {
                targetDir = BuildTree(diffFile, path, package);
            }

            // A link file already copied from the package is reused, matched by full path ignoring
            // case.
            TFile targetFile = targetDir.Files.Where(file => String.Equals(file.FullPath, path, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

            // Only when no such file exists is a zero-length placeholder written and registered on
            // the folder.
            if (targetFile == null)
            {
                targetFile = CreateEmptyFileAtMgpFolder(ZlpPathHelper.GetFileNameFromFilePath(virtualShortcut.LinkFile.Unencoded),
                                                        targetDir);
            }

            return targetFile;
        }

        /// <summary>
        /// Same location rules as CreateFileAtMgpFolder, but writes a zero-length file and returns
        /// the new TFile.
        /// </summary>
        private TFile CreateEmptyFileAtMgpFolder(string fileName, TDirectory targetDirectory)
        {
            string mgpFileName = ZlpPathHelper.GetFileNameFromFilePath(_mgpFilePath);
            string innerFolderName = ZlpPathHelper.GetFileNameWithoutExtension(_mgpFilePath) + "_files";
            string mgpFilefolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(_mgpFilePath);
            // Colons are dropped from the folder path here too, so the placeholder sits where a
            // copied file of that path would.
            string resultPath = ZlpPathHelper.Combine(mgpFilefolder + Path.DirectorySeparatorChar + innerFolderName,
                                                      targetDirectory.FullPath.Replace(":", string.Empty),
                                                      fileName);
            EnsurePathInsideFolder(mgpFilefolder + Path.DirectorySeparatorChar + innerFolderName, resultPath);

            var resultDirInfo = new ZlpDirectoryInfo(ZlpPathHelper.GetDirectoryPathNameFromFilePath(resultPath));
            if (!resultDirInfo.Exists)
            {
                resultDirInfo.Create();
            }
            var fileInfo = new ZlpFileInfo(resultPath);
            if(fileInfo.Exists)
                fileInfo.Delete();

            // CreateAlways truncates any existing file, so the result is always empty.
            using (var resultStream = new FileStream(ZlpIOHelper.CreateFileHandle(resultPath,Native.CreationDisposition.CreateAlways,Native.FileAccess.GenericRead | Native.FileAccess.GenericWrite, Native.FileShare.Read),FileAccess.ReadWrite))
            {
                resultStream.Flush();
                resultStream.Close();
            }

            TFile tfile = new TFile(resultPath, targetDirectory);
            targetDirectory.Files.Add(tfile);

            return tfile;
        }

        /// <summary>
        /// Throws InvalidDataException unless path, fully resolved, lies below folder.
        /// </summary>
        private static void EnsurePathInsideFolder(string folder, string path)
        {
            // The trailing separator is appended so that a sibling such as "...\app_files2" does
            // not pass as inside "...\app_files".
            string fullFolder = ZlpPathHelper.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string fullPath = ZlpPathHelper.GetFullPath(path);
            // The prefix test ignores case, matching how Windows compares paths.
            if (!fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"Package path resolves outside of {fullFolder}: {path}");
            }
        }

        /// <summary>
        /// Adds each packaged application as an included ApplicationModel, records where it is
        /// used, and then lets the helper attach shortcuts for it.
        /// </summary>
        private void ImportApplication(AppVPackage package, DiffFile diffFile)
        {
            foreach (VirtualApplication virtualApplication in package.IntegrationSubsystems.ApplicationsSubsystem.Internal.Applications)
            {
                ApplicationModel applicationModel = new ApplicationModel();
                applicationModel.Path = virtualApplication.Target.Unencoded;
                applicationModel.Name = virtualApplication.Name;
                applicationModel.Version = virtualApplication.Version;
                applicationModel.IsIncluded = true;
                // The usage flags are set before the model is added and before the helper reads
                // it.
                CheckApplicationUsage(applicationModel, package);
                diffFile.AppVGenerator.Applications.Add(applicationModel);

                ApplicationModelHelper.AddAppvApplicationShortcuts(applicationModel, diffFile);
            }
        }

        /// <summary>
        /// Sets the shortcut, FTA and URL protocol usage flags by comparing the application's path,
        /// ignoring case, with the application targets each of those refers to.
        /// </summary>
        private void CheckApplicationUsage(ApplicationModel application, AppVPackage package)
        {
            if (application == null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            if (package == null)
            {
                throw new ArgumentNullException(nameof(package));
            }

            // A flag is only assigned when its collection exists; otherwise it keeps whatever
            // value the model already had.
            if (package.IntegrationSubsystems.ShortcutsSubsystem.Internal.Shortcuts != null)
            {
                ShortcutExtension shortcut = package.IntegrationSubsystems.ShortcutsSubsystem.Internal.Shortcuts.FirstOrDefault(candidate => candidate.Application != null &&
                                                                                                                                            candidate.Application.Target !=
                                                                                                                                            null &&
                                                                                                                                            string.Equals(application.Path,
                                                                                                                                                          candidate
                                                                                                                                                              .Application
                                                                                                                                                              .Target.Unencoded,
                                                                                                                                                          StringComparison
                                                                                                                                                              .OrdinalIgnoreCase));
                application.IsUsedByShortcuts = shortcut != null;
            }

            // An extension counts as a use when any shell command of its ProgId launches this
            // application; extensions without a ProgId or without shell commands are skipped.
            if (package.IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal.FileExtensions != null)
            {
                FileExtension fta = package.IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal.FileExtensions.FirstOrDefault(fileExtension =>
                                                                                                                                       {
                                                                                                                                           if (fileExtension.ProgId == null ||
                                                                                                                                               fileExtension.ProgId.ShellCommands == null)
                                                                                                                                           {
                                                                                                                                               return false;
                                                                                                                                           }

                                                                                                                                           return fileExtension.ProgId.ShellCommands
                                                                                                                                                               .FirstOrDefault(shellCommand =>
                                                                                                                                                                                   shellCommand
                                                                                                                                                                                       .Application !=
                                                                                                                                                                                   null &&
                                                                                                                                                                                   shellCommand.Application
                                                                                                                                                                                               .Target !=
                                                                                                                                                                                   null &&
                                                                                                                                                                                   string.Equals(application.Path,
                                                                                                                                                                                       shellCommand
                                                                                                                                                                                           .Application
                                                                                                                                                                                           .Target.Unencoded,
                                                                                                                                                                                       StringComparison
                                                                                                                                                                                           .OrdinalIgnoreCase)) !=
                                                                                                                                                  null;
                                                                                                                                       });
                application.IsUsedByFta = fta != null;
            }

            // Protocols are checked the same way, through their own shell commands.
            if (package.IntegrationSubsystems.UrlProtocolHandlerSubsystem.Internal.UrlProtocols != null)
            {
                UrlProtocolExtension protocol = package.IntegrationSubsystems.UrlProtocolHandlerSubsystem.Internal.UrlProtocols.FirstOrDefault(candidate =>
                                                                                                                                                {
                                                                                                                                                    if (candidate.ShellCommands == null)
                                                                                                                                                    {
                                                                                                                                                        return false;
                                                                                                                                                    }

                                                                                                                                                    return candidate.ShellCommands
                                                                                                                                                                   .FirstOrDefault(shellCommand =>
                                                                                                                                                                                       shellCommand
                                                                                                                                                                                           .Application !=
                                                                                                                                                                                       null &&
                                                                                                                                                                                       shellCommand
                                                                                                                                                                                           .Application
                                                                                                                                                                                           .Target !=
                                                                                                                                                                                       null &&
                                                                                                                                                                                       string.Equals(application.Path,
                                                                                                                                                                                           shellCommand
                                                                                                                                                                                               .Application
                                                                                                                                                                                               .Target.Unencoded,
                                                                                                                                                                                           StringComparison
                                                                                                                                                                                               .OrdinalIgnoreCase)) !=
                                                                                                                                                          null;
                                                                                                                                                });
                application.IsUsedByProtocols = protocol != null;
            }
        }

        /// <summary>
        /// Appends one included Service per packaged Windows service to diffFile.Services, or does
        /// nothing when the package has no services data.
        /// </summary>
        private void ImportServices(AppVPackage package, DiffFile diffFile)
        {
            ServicesSubsystem serviceProvider = package.IntegrationSubsystems.ServicesSubsystem.Internal;
            if (serviceProvider == null)
            {
                return;
            }

            foreach (WindowsServiceExtension virtualService in serviceProvider.Services)
            {
                Service service = new Service();
                service.Name = virtualService.Name;
                service.Description = virtualService.Description;
                service.DisplayName = virtualService.DisplayName;
                service.StartName = virtualService.LogonAccount;
                // The startup type is cast by numeric value, so both enums must use the same
                // numbers for the same start modes.
                service.StartMode = (Service.StartModeType)virtualService.StartupType;
                service.Path = virtualService.ImagePath.Unencoded;
                service.Included = IncExcl.INCLUDED;
                diffFile.Services.Add(service);
            }
        }
    }
}
