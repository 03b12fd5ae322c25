/*
 * Fills an App-V package from a captured diff model and can empty the package's sections again
 * before it is refilled. Each Clear method removes one section: the file system, the registry
 * roots, shortcuts and applications, COM, environment variables, software clients, services,
 * product info or fonts. The matching Init methods read the same areas from diffFile and add them.
 * Captured paths become virtual ones through the prefix keys in the package parser's
 * ActiveMappings. Each mapped key, with its brackets and braces removed, names a folder under the
 * VFS root. Some Init methods depend on earlier ones: InitVirtualFilesystem must run before
 * InitApplications, which looks up each application's file in the VFS. InitApplications must run
 * before InitShortcuts and InitAppPaths, which look up the applications already added. Progress
 * and warnings go to an optional callback.
 */
namespace AppV5Builder
{
using System;
    using System.Collections.Generic;
    using System.IO;
using Lorvevo.LibV;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.IntegrationSubsystems;
using VALVINEX.Common.Logging;
using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;
using ZetaLongPaths;
    using BusinessLayer;
    using BusinessLayer.Common.Messaging;
    using BusinessLayer.Configurations;
    using BusinessLayer.Enums.AppV;
    using BusinessLayer.TreeProcessing.ImportExport;
    using System.Linq;
    using System.Text;
    using BusinessLayer.Common;
    using BaseConverter = BusinessLayer.Common.BaseConverter;
    using DiffModel = BusinessLayer.DiffModel;

    partial class DiffFileLibVPackageBuilder : ILibVPackageBuilder
    {
        /// <summary>
        /// The captured model that every Init method reads from; the builder never changes it.
        /// </summary>
        private readonly DiffModel.DiffFile diffFile;
        /// <summary>
        /// May be null; both Report methods check it and then send nothing.
        /// </summary>
        private readonly Action<BaseConverter.ConversionProgressEventArgs> progressCallbackAction;
        /// <summary>
        /// The characters trimmed from both ends of a mapping key to get its VFS folder name, so
        /// "[{Fonts}]" becomes "Fonts"; braces or brackets inside the key are kept.
        /// </summary>
        private readonly char[] libVKeysTrimTemplate = { '[', '{', '}', ']' };

        /// <summary>
        /// The diff file is not checked here, so a null one fails at the first Init call that reads
        /// it.
        /// </summary>
        public DiffFileLibVPackageBuilder(DiffModel.DiffFile diffFile, Action<BaseConverter.ConversionProgressEventArgs> progressCallbackAction)
        {
            this.diffFile = diffFile;
            this.progressCallbackAction = progressCallbackAction;
        }

        /// <summary>
        /// Empties everything under the VFS root, then every other top-level folder and every file
        /// under Root, but keeps the VFS folder itself, so the tree is ready for
        /// InitVirtualFilesystem to refill.
        /// </summary>
        public void ClearFileSystem(AppVPackage package)
        {
            if (package == null)
            {
                throw new ArgumentNullException("package");
            }

            VirtualizedDirectory rootDirectory = package.VirtualEnvironment.Filesystem.GetDirectoryFromFilesystem("Root");
            VirtualizedDirectory vfsDirectory = package.VirtualEnvironment.Filesystem.GetDirectoryFromFilesystem(VirtualizedFolders.RootVfs);
            // ToList copies each collection before the loop, so deleting entries does not change
            // the collection being walked.
            vfsDirectory.Directories.ToList().ForEach(directoryToDelete => vfsDirectory.DeleteDirectory(directoryToDelete.Name));
            vfsDirectory.Files.ToList().ForEach(fileToDelete => vfsDirectory.DeleteFile(fileToDelete.Name));

            // The VFS folder is a child of Root, and it was emptied above; deleting it here would
            // take away the parent that CreateDirectoryInPacket needs later.
            rootDirectory.Directories.ToList().ForEach(directoryToDelete => {
                if (directoryToDelete != vfsDirectory)
                {
                    rootDirectory.DeleteDirectory(directoryToDelete.Name);
                }
            });
            rootDirectory.Files.ToList().ForEach(fileToDelete => rootDirectory.DeleteFile(fileToDelete.Name));
        }

        /// <summary>
        /// Builds the package tree in three passes. The PVAD folder's contents go straight under
        /// Root. Every other included folder below each drive goes under the VFS through its
        /// mapping. Finally, files lying directly in a drive root are added. It returns Root, and
        /// it throws if Root is missing or if a PVAD is set but cannot be found in the capture.
        /// </summary>
        public VirtualizedDirectory InitVirtualFilesystem(AppVPackage package)
        {
            ReportInfoProgress(Messages.GetText("Appv_Build_Progress_Processing_Filesystem"));

            var rootDirectory = package.VirtualEnvironment.Filesystem.GetDirectoryFromFilesystem("Root");
            if (rootDirectory == null)
            {
                string message = string.Format(Messages.GetText("AppVGenerationDirectoryParsingError"), "Root");
                Logger.Log(LogLevel.Error, message);
                throw new InvalidOperationException(message);
            }

            TDirectory targetedDirectory = null;
            if (!string.IsNullOrEmpty(diffFile.AppVGenerator.PrimaryVirtualAppDir))
            {
                // A PVAD path that is set but not found in the captured drives stops the whole
                // build, rather than being silently dropped.
                targetedDirectory = diffFile.LocalDrives.FindDirectoryByPath(diffFile.AppVGenerator.PrimaryVirtualAppDir);
                if (targetedDirectory == null)
                {
                    string message = string.Format(Messages.GetText("AppVGenerationDirectoryParsingError"), diffFile.AppVGenerator.PrimaryVirtualAppDir);
                    Logger.Log(LogLevel.Error, message);
                    throw new InvalidOperationException(message);
                }

                AddToPacketPVADDirectory(package, targetedDirectory);
            }

            // Only the drives' subfolders are walked here, and each recursive call skips the PVAD
            // folder, so its contents are not copied a second time under the VFS.
            foreach (var dir in diffFile.LocalDrives.Drives.SelectMany(dr => dr.SubDirectories))
            {
                this.InitVfsFilesAndDirectories(dir, package, targetedDirectory);
            }

            // Files in a drive's root folder are handled on their own. The separator is added to
            // the drive path so that it forms the full folder path a mapping key can match; drives
            // with no matching key give null and their files are skipped.
            foreach (var dir in diffFile.LocalDrives.Drives.Where(dir => dir.Files.Count > 0))
            {
                var dirInMasterImage = this.CreateDirectoryInPacket(package, dir.FullPath + Path.DirectorySeparatorChar);

                if (dirInMasterImage != null)
                {
                    foreach (var file in dir.Files.Where(file => file.IsIncluded))
                    {
                        this.InitFile(file, dirInMasterImage, package);
                    }
                }
            }
            
            return rootDirectory;
        }

        /// <summary>
        /// The PVAD folder's own files are placed directly in Root, not in a subfolder named after
        /// it, and its subfolders are mirrored below Root by AddPvadDirectory. An excluded PVAD
        /// adds nothing.
        /// </summary>
        private void AddToPacketPVADDirectory(AppVPackage package, TDirectory pvadDirectory)
        {
            if (!pvadDirectory.IsIncluded)
            {
                return;
            }

            var currentVirtualFileSystem = package.VirtualEnvironment.Filesystem.GetDirectoryFromFilesystem("Root");
            if (currentVirtualFileSystem == null)
            {
                string message = string.Format(Messages.GetText("AppVGenerationDirectoryParsingError"), "Root");
                Logger.Log(LogLevel.Error, message);
                throw new InvalidOperationException(message);
            }

            this.IterateAndInitFilesInDirectory(pvadDirectory, currentVirtualFileSystem, package);
            foreach (var dir in pvadDirectory.SubDirectories)
            {
                this.AddPvadDirectory(dir, package, currentVirtualFileSystem);
            }
        }

        /// <summary>
        /// Mirrors one folder under the PVAD by its last path segment and recurses, so C:\App\bin\x
        /// becomes Root\bin\x for a PVAD of C:\App. An excluded folder prunes its whole subtree.
        /// </summary>
        private void AddPvadDirectory(TDirectory targetDirectory, AppVPackage package, VirtualizedDirectory currentVirtualDirectory)
        {
            if (!targetDirectory.IsIncluded)
            {
                return;
            }

            // A full path ending in a backslash gives an empty last segment, and that throws below
            // instead of creating a folder with no name.
            string lastDirectoryName = targetDirectory.FullPath.Split('\\').Last();
            if (string.IsNullOrEmpty(lastDirectoryName))
            {
                string message = string.Format(Messages.GetText("AppVGenerationDirectoryParsingError"), targetDirectory.FullPath);
                Logger.Log(LogLevel.Error, message);
                throw new InvalidOperationException(message);
            }

            var currentVirtualSubDir = new VirtualizedDirectory(lastDirectoryName, package);
            currentVirtualDirectory.Add(currentVirtualSubDir);
            this.IterateAndInitFilesInDirectory(targetDirectory, currentVirtualSubDir, package);
            foreach (var dir in targetDirectory.SubDirectories)
            {
                this.AddPvadDirectory(dir, package, currentVirtualSubDir);
            }
        }
        
        /// <summary>
        /// Depth first: a folder is created (through its mapping) before its subfolders are
        /// visited, which CreateDirectoryInPacket relies on, because it only looks up parents and
        /// never creates them.
        /// </summary>
        private void InitVfsFilesAndDirectories(TDirectory directory, AppVPackage package, TDirectory pvadDirectory)
        {
            if (!directory.IsIncluded)
            {
                return;
            }

            // The PVAD folder and its whole subtree are left out of the VFS, since
            // AddToPacketPVADDirectory has already placed them under Root.
            if (pvadDirectory != null && pvadDirectory.Equals(directory))
            {
                return;
            }
            
            var dirInMasterImage = this.CreateDirectoryInPacket(package, directory.FullPath);
            // No mapping matched this path, so neither the folder nor anything below it is added.
            if (dirInMasterImage == null)
            {
                return;
            }

            // Merge leaves the VFS mode as the new directory has it; any other mode is copied over
            // by the cast.
            if (directory.AppvIsolationMode != AppVIsolationModeEnum.Merge)
            {                
                // The two enums number the same modes alike: Default/None, MergeLocal/Merge, OverrideLocal/Override.
                dirInMasterImage.VfsMode = (VirtualFilesystemMode)directory.AppvIsolationMode;
            }

            this.IterateAndInitFilesInDirectory(directory, dirInMasterImage, package);
            foreach (var dir in directory.SubDirectories)
            {
                this.InitVfsFilesAndDirectories(dir, package, pvadDirectory);
            }
        }

        /// <summary>
        /// Returns the VFS folder for a captured path, making the mapping folder and the last
        /// segment when missing. For example, "[{Fonts}]\a\b" gives the key "[{Fonts}]", the folder
        /// VFS\Fonts, the segments a and b, the parent VFS\Fonts\a, and the new or existing folder
        /// b. It returns null when no mapping key prefixes the path, and throws when the parent
        /// folder is missing.
        /// </summary>
        private VirtualizedDirectory CreateDirectoryInPacket(AppVPackage package, string fullPath)
        {
            string encodedPath = package.Parser.EncodeString(fullPath);
            // The first key in the dictionary's order that prefixes the path wins, ignoring case;
            // when several keys could match, their order decides which one is used.
            string key = package.Parser.ActiveMappings.Keys.FirstOrDefault(k => encodedPath.StartsWith(k, StringComparison.OrdinalIgnoreCase));
            if (key == null)
            {
                return null;
            }

            // The matched key is removed from the encoded path, leaving the part below the mapped
            // folder.
            string relativePath = !string.IsNullOrEmpty(key) 
                ? encodedPath.Replace(key, string.Empty) 
                : encodedPath;
            string trimed = key.Trim(this.libVKeysTrimTemplate);

            // The mapping folder is created on first use, as a direct child of the VFS root.
            VirtualizedDirectory directory = package.VirtualEnvironment.Filesystem.GetDirectoryFromFilesystem(VirtualizedFolders.RootVfs + "\\" + trimed);
            if (directory == null)
            {
                directory = new VirtualizedDirectory(trimed, package);
                var vfsDirectory = package.VirtualEnvironment.Filesystem.GetDirectoryFromFilesystem(VirtualizedFolders.RootVfs);
                if (vfsDirectory == null)
                {
                    string message = string.Format(Messages.GetText("AppVGenerationDirectoryParsingError"), VirtualizedFolders.RootVfs);
                    Logger.Log(LogLevel.Error, message);
                    throw new InvalidOperationException(message);
                }

                vfsDirectory.Add(directory);
            }

            // An empty remainder means the path is the mapped folder itself, and that folder is
            // returned as it is.
            if (!string.IsNullOrEmpty(relativePath))
            {
                List<string> subfolders = relativePath.Split('\\').Where(path => !string.IsNullOrEmpty(path)).ToList();
                // A remainder made only of separators leaves no segments and is treated as a parse
                // error.
                if (subfolders.Count == 0)
                {
                    string message = string.Format(Messages.GetText("AppVGenerationDirectoryParsingError"), fullPath);
                    Logger.Log(LogLevel.Error, message);
                    throw new InvalidOperationException(message);
                }

                var directoryToBeCreated = subfolders.Last();
                string pathToBeLocated = string.Empty;
                // Joins every segment but the last, each with a leading backslash, to form the
                // parent path; for a, b, c this gives "\a\b".
                subfolders.Where((path, index) => index != (subfolders.Count - 1)).ToList().ForEach(path => pathToBeLocated = pathToBeLocated + "\\" + path);

                string virtualPath = VirtualizedFolders.RootVfs  + "\\" + trimed + pathToBeLocated;
                var virtFileSystemLocation = package.VirtualEnvironment.Filesystem.GetDirectoryFromFilesystem(virtualPath);
                if (virtFileSystemLocation == null)
                {
                    string message = string.Format(Messages.GetText("AppVGenerationDirectoryParsingError"), virtualPath);
                    Logger.Log(LogLevel.Error, message);
                    throw new InvalidOperationException(message);
                }

                // An existing folder is returned as it is, so walking the same path twice does not
                // add a duplicate.
                directory = virtFileSystemLocation.GetDirectory(directoryToBeCreated);
                if (directory != null)
                {
                    return directory;
                }

                directory = new VirtualizedDirectory(directoryToBeCreated, package);
                virtFileSystemLocation.Add(directory);
            }

            return directory;
        }

        /// <summary>
        /// Adds only the included files directly in this folder; subfolders are handled by the
        /// callers' own recursion.
        /// </summary>
        private void IterateAndInitFilesInDirectory(TDirectory directory, VirtualizedDirectory currentDir, AppVPackage package)
        {
            foreach (var file in directory.Files.Where(f => f.IsIncluded))
            {
                this.InitFile(file, currentDir, package);
            }
        }

        /// <summary>
        /// Copies one captured file into a virtual folder. A name already present is skipped with a
        /// warning, so the first file added under a name wins. A missing source file, or a
        /// SystemException such as an I/O or access error while copying, is logged and leaves the
        /// file out; the build goes on.
        /// </summary>
        private void InitFile(TFile file, VirtualizedDirectory currentDir, AppVPackage package)
        {
            if (currentDir.ContainsFile(file.Name))
            {
                Logger.Log(LogLevel.Warn, string.Format("File '{0}' already exists in this directory.", file.FullPath));
                return;
            }

            // SourcePathExpanded is where the captured bytes are read from, which can differ from
            // the FullPath that is logged.
            var fileInfo = new ZlpFileInfo(file.SourcePathExpanded);
            if (!fileInfo.Exists)
            {
                Logger.Log(LogLevel.Warn, string.Format("File '{0}' does not exist.", file.FullPath));
                return;
            }

            try
            {
                var virtualFile = this.GetFile(file, package);
                currentDir.Add(virtualFile);
            }
            catch (SystemException ex)
            {
                Logger.Log(LogLevel.Warn, ex, string.Format("File '{0}' could not be opened.", file.FullPath));
            }
        }

        private VirtualizedFile GetFile(TFile tFile, AppVPackage package)
        {
            return this.GetFile(tFile.Name, tFile.SourcePathExpanded, package);
        }

        /// <summary>
        /// Creates a package file named name and streams the bytes of expandedPath into it in 1 MiB
        /// chunks. The source is opened through a long-path handle with read sharing, so paths too
        /// long for FileStream alone still work. Callers catch the SystemException this can raise.
        /// </summary>
        private VirtualizedFile GetFile(string name, string expandedPath, AppVPackage package)
        {                
            VirtualizedFile virtualizedFile = new VirtualizedFile(name, package);
            using (Stream outputStream = virtualizedFile.GetStream(FileAccess.ReadWrite))
            {
                using (FileStream source = new FileStream(ZlpIOHelper.CreateFileHandle(expandedPath, ZetaLongPaths.Native.CreationDisposition.OpenAlways, ZetaLongPaths.Native.FileAccess.GenericRead, ZetaLongPaths.Native.FileShare.Read), FileAccess.Read))
                {
                    byte[] buffer = new byte[1048576];

                    do
                    {
                        // An empty source does one read of 0 bytes and writes nothing; the loop
                        // ends once Position reaches Length.
                        int read = source.Read(buffer, 0, buffer.Length);
                        outputStream.Write(buffer, 0, read);
                    }
                    while (source.Position < source.Length);

                    source.Close();
                }

                outputStream.Close();
            }

            return virtualizedFile;
        }

        /// <summary>
        /// Turns a real path into a path in the package. It starts at root, switches to Root when
        /// the path lies below the PVAD, and then appends the path as given by EncodeString with
        /// brackets removed. GetVirtualApplication and InitShortcuts use the result to find an
        /// application's file in the tree that InitVirtualFilesystem built.
        /// </summary>
        private string BuildPath(string root, string originalPath, AppVPackage package)
        {
            var result = root;

            // GetFullPath normalizes both sides, and the PVAD is matched as whole folders with a
            // separator after it, so C:\App Tools\t.exe is not under a PVAD of C:\App. Only that
            // leading part is cut off.
            originalPath = Path.GetFullPath(originalPath);
            if (!string.IsNullOrEmpty(diffFile.AppVGenerator.PrimaryVirtualAppDir))
            {
                var pvad = Path.GetFullPath(diffFile.AppVGenerator.PrimaryVirtualAppDir).TrimEnd('\\');
                if (originalPath.StartsWith(pvad + "\\", StringComparison.InvariantCultureIgnoreCase))
                {
                    // The PVAD part and any leading or trailing backslashes are cut away, so
                    // C:\App\bin\t.exe becomes "bin\t.exe", placed under Root.
                    originalPath = originalPath.Substring(pvad.Length).Trim(new []{'\\'});
                    result = VirtualizedFolders.Root;
                }
            }

            var processedPath = this.EncodeString(package, originalPath, removeBrackets: true);
            result = ZlpPathHelper.Combine(result, processedPath);
            return result;
        }

        /// <summary>
        /// Encodes a path and swaps its first matching mapping key for the folder name (brackets
        /// trimmed) or, with removeBrackets false, for the key as it is; the rest of the path is
        /// then joined on. With no matching key, the encoded path is returned unchanged.
        /// </summary>
        private string EncodeString(AppVPackage package, string pathPart, bool removeBrackets = true)
        {
            string encodedPath = package.Parser.EncodeString(pathPart);
            string map = package.Parser.ActiveMappings.Keys.FirstOrDefault(k => encodedPath.StartsWith(k, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(map))
            {
                return encodedPath;
            }

            // Replace removes every occurrence of the key in the path, not only the leading one
            // found above.
            string relativePath = encodedPath.Replace(map, string.Empty);
            string result;
            if (removeBrackets)
            {
                result = map.Trim(this.libVKeysTrimTemplate);
            }
            else
            {
                result = map;
            }

            return ZlpPathHelper.Combine(result, relativePath);
        }

        /// <summary>
        /// Both lists are copied first because Remove changes the collections being walked.
        /// Shortcuts go before applications, since shortcuts point to an application.
        /// </summary>
        public void ClearShortcutsAndApplications(AppVPackage package)
        {
            foreach (var shortcut in package.IntegrationSubsystems.ShortcutsSubsystem.Internal.Shortcuts.ToList())
            {
                package.IntegrationSubsystems.ShortcutsSubsystem.Internal.Remove(shortcut);
            }
                
            foreach (var app in package.IntegrationSubsystems.ApplicationsSubsystem.Internal.Applications.ToList())
            {
                package.IntegrationSubsystems.ApplicationsSubsystem.Internal.Remove(app);
            }
        }

        /// <summary>
        /// Empties the current-user key, its _CLASSES companion and MACHINE, but keeps those keys
        /// themselves so ProcessKey can refill them.
        /// </summary>
        public void ClearRegistrySystem(AppVPackage package)
        {
            // RemoveKeysandValuesFromKey returns on null, so a root that the indexer yields as
            // null is just skipped.
            this.RemoveKeysandValuesFromKey(package.VirtualEnvironment.Registry.RegistryRoot["USER"]["[{AppVCurrentUserSID}]"]);
            this.RemoveKeysandValuesFromKey(package.VirtualEnvironment.Registry.RegistryRoot["USER"]["[{AppVCurrentUserSID}]_CLASSES"]);
            this.RemoveKeysandValuesFromKey(package.VirtualEnvironment.Registry.RegistryRoot["MACHINE"]);
        }

        /// <summary>
        /// Adds a VirtualApplication for each included captured application. Each one's VFS file is
        /// looked up while it is built, so the file tree must already be in place. It returns the
        /// package's whole applications collection, including anything that was already there.
        /// </summary>
        public ApplicationsSubsystem InitApplications(AppVPackage package)
        {
            ReportInfoProgress(Messages.GetText("Appv_Build_Progress_Processing_Applications"));
            foreach (var app in diffFile.AppVGenerator.Applications.Where(app => app.IsIncluded))
            {
                var virtApp = this.GetVirtualApplication(package, app);
                package.IntegrationSubsystems.ApplicationsSubsystem.Internal.Add(virtApp);                
            }

            return package.IntegrationSubsystems.ApplicationsSubsystem.Internal;
        }

        /// <summary>
        /// Builds shortcuts for each included application that has already been added to the
        /// package, matched by path ignoring case. Only checked shortcuts with a name are used.
        /// Each shortcut is added both to the package and to the returned list. A shortcut is
        /// dropped without being added when its application file, the file's folder or its icon
        /// cannot be found or copied.
        /// </summary>
        public IEnumerable<ShortcutExtension> InitShortcuts(AppVPackage package, string mgpFileFolderPath)
        {
            List<ShortcutExtension> shortcutExtensions = new List<ShortcutExtension>();
            foreach (var appModel in diffFile.AppVGenerator.Applications.Where(item => item.IsIncluded))
            {
                // Created anew for each application, so icon reuse never crosses from one
                // application to another.
                var addedIconNames = new List<string>();
                var application = package.IntegrationSubsystems.ApplicationsSubsystem.Internal.Applications.FirstOrDefault(app => string.Equals(app.Id.Unencoded, appModel.Path, StringComparison.OrdinalIgnoreCase));
                if (application == null || appModel.Shortcuts == null)
                {
                    continue;
                }

                foreach (var shortcut in appModel.Shortcuts.Where(item => item.IsChecked && !string.IsNullOrEmpty(item.Name)))
                {
                    var appvShortcut = new ShortcutExtension(package);
                    appvShortcut.Application = application;
                    appvShortcut.LinkTarget.Encoded = this.EncodeString(package, application.Id.Encoded, false);
                    appvShortcut.Description = string.Empty;

                    // The link file is the shortcut folder plus the name and ".lnk", for example
                    // Desktop plus "App" gives Desktop\App.lnk, before encoding.
                    string linkFile = ZlpPathHelper.Combine(shortcut.Directory, shortcut.Name + ".lnk");
                    appvShortcut.LinkFile.Encoded = this.EncodeString(package, package.Parser.EncodeString(linkFile), false);
                    appvShortcut.Arguments.Encoded = shortcut.Arguments ?? string.Empty;

                    // An explicit icon path is always written to the shortcut; a missing or
                    // excluded captured icon file only raises a warning and does not drop the
                    // shortcut.
                    if (!string.IsNullOrEmpty(shortcut.IconPath))
                    {
                        TFile diffFileIcon = diffFile.LocalDrives.FindFileByPath(shortcut.IconPath);

                        if (diffFileIcon == null)
                        {
                            string message = string.Format(Messages.GetText("Appv_Build_Progress_Shortcut_Icon_Absence"), shortcut.IconPath);
                            Logger.Log(LogLevel.Warn, message);
                            ReportWarnProgress(message);
                        }
                        else if (!diffFileIcon.IsIncluded)
                        {
                            var message = string.Format(Messages.GetText("Appv_Build_Progress_Shortcut_Icon_Excluded"), shortcut.IconPath);
                            Logger.Log(LogLevel.Warn, message);
                            ReportWarnProgress(message);
                        }

                        appvShortcut.IconPath.Encoded = this.EncodeString(package, package.Parser.EncodeString(shortcut.IconPath), false);
                    }
                    else
                    {
                        // Without an icon path, the icon is looked for as an extracted file next
                        // to the diff file, at the relative path IconPathExtacted.
                        var iconPath = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation), shortcut.IconPathExtacted);

                        // A missing extracted icon only raises a warning; the shortcut is still
                        // added without an icon path.
                        if (!ZlpIOHelper.FileExists(iconPath))
                        {
                            string message = string.Format(Messages.GetText("Appv_Build_Progress_Shortcut_Icon_Absence"), shortcut.IconPath);
                            Logger.Log(LogLevel.Warn, message);
                            ReportWarnProgress(message);
                        }
                        else
                        {
                            // The extracted icon is copied into the folder that holds the
                            // application's target file in the virtual tree, so that folder has to
                            // exist there first.
                            VirtualizedFile targetFile = package.VirtualEnvironment.Filesystem.GetFileFromFilesystem(this.BuildPath(VirtualizedFolders.RootVfs, application.Target.Unencoded, package));
                            if (targetFile == null)
                            {
                                Logger.Log(LogLevel.Warn, string.Format("Application file not found in virtual file sysytem '{0}'.", application.Id.Encoded));
                                continue;
                            }

                            var targetDirectory = targetFile.Parent;
                            if (targetDirectory == null)
                            {
                                Logger.Log(LogLevel.Warn, string.Format("Application directory not found in virtual file sysytem '{0}'.", application.Id.Encoded));
                                continue;
                            }

                            string iconFileName = ZlpPathHelper.GetFileNameFromFilePath(iconPath);
                            // addedIconNames holds the icon names this method added for the current
                            // application. A name already in it is reused by later shortcuts of
                            // the same application instead of being copied again.
                            bool addIcon = true;
                            if (targetDirectory.ContainsFile(iconFileName))
                            {
                                if (targetDirectory.GetFile(iconFileName) == null)
                                {
                                    Logger.Log(LogLevel.Warn, string.Format("File not found in virtual file sysytem '{0}'.", iconFileName));
                                    continue;
                                }

                                if (addedIconNames.Contains(iconFileName))
                                {
                                    appvShortcut.IconPath.Encoded = this.EncodeString(package, ZlpPathHelper.Combine(targetDirectory.VfsMapsTo.Encoded, iconFileName), false);
                                    addIcon = false;
                                }
                                else
                                {
                                    // A clashing name gets a counter inserted before the
                                    // extension, and the counter adds to the name already changed:
                                    // app.ico becomes app0.ico, then app01.ico, then app012.ico,
                                    // until a free name is found.
                                    int counter = 0;
                                    while (targetDirectory.ContainsFile(iconFileName))
                                    {
                                        string fileName = ZlpPathHelper.GetFileNameWithoutExtension(iconFileName);
                                        string extension = ZlpPathHelper.GetExtension(iconFileName);
                                        iconFileName = $"{fileName}{counter++}{extension}";
                                    }
                                }
                            }

                            if (addIcon)
                            {
                                try
                                {
                                    VirtualizedFile iconFile = this.GetFile(iconFileName, iconPath, package);
                                    // The copied icon is placed in the PackageFile feature block,
                                    // the same one GetVirtualApplication uses for application
                                    // files.
                                    iconFile.SetFileToFeatureBlock(FeatureBlockType.PackageFile);
                                    targetDirectory.Add(iconFile);
                                    appvShortcut.IconPath.Encoded = this.EncodeString(package, ZlpPathHelper.Combine(targetDirectory.VfsMapsTo.Encoded, iconFileName), false);
                                    addedIconNames.Add(iconFileName);
                                }
                                catch (SystemException ex)
                                {
                                    Logger.Log(LogLevel.Warn, ex, string.Format("File '{0}' could not be opened.", iconPath));
                                    continue;
                                }
                            }
                        }
                    }

                    // StartIn is encoded in the same two steps as the link file and icon paths.
                    appvShortcut.WorkingDirectory.Encoded = this.EncodeString(package, package.Parser.EncodeString(shortcut.StartIn), false);
                    shortcutExtensions.Add(appvShortcut);
                    package.IntegrationSubsystems.ShortcutsSubsystem.Internal.Add(appvShortcut);
                }
            }

            return shortcutExtensions;
        }

        /// <summary>
        /// Adds a file extension for each included captured file type association, linking it to
        /// the progId with the same name (ignoring case), or to none when no name matches. Progress
        /// is reported before the null check, so a null progIds list still sends the message and
        /// then returns null. Otherwise it returns every file extension now in the package.
        /// </summary>
        public List<FileExtension> InitFta(IEnumerable<ProgrammaticIdentifier> progIds, AppVPackage package)
        {
            ReportInfoProgress(Messages.GetText("Appv_Build_Progress_Processing_FTAs"));
            if (progIds == null)
            {
                return null;
            }

            foreach (var mgpFileTypeAssociation in diffFile.AppVGenerator.Ftas)
            {
                if (!mgpFileTypeAssociation.IsIncluded)
                {
                    continue;
                }

                FileExtension appvFileExtension = new FileExtension(package);
                appvFileExtension.Extension = mgpFileTypeAssociation.Extension;

                if (mgpFileTypeAssociation.ProgID != null)
                {
                    appvFileExtension.ProgId = progIds.FirstOrDefault(pid => pid.Name.Equals(mgpFileTypeAssociation.ProgID.Name, StringComparison.InvariantCultureIgnoreCase));
                }

                appvFileExtension.ContentType = mgpFileTypeAssociation.ContentType;
                appvFileExtension.PerceivedType = mgpFileTypeAssociation.PerceivedType;

                package.IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal.Add(appvFileExtension);
            }

            return package.IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal.FileExtensions.ToList();
        }

        /// <summary>
        /// ClearUrls runs before the null check, so a null urls list returns null after that call.
        /// Otherwise each given protocol is added as it is, and the method returns the package's
        /// full protocol list.
        /// </summary>
        public List<UrlProtocolExtension> InitUrlProtocols(IEnumerable<UrlProtocolExtension> urls, AppVPackage package)
        {
            ReportInfoProgress(Messages.GetText("Appv_Build_Progress_Processing_UrlProtocols"));
            this.ClearUrls(package);
            if (urls == null)
            {
                return null;
            }

            foreach (var url in urls)
            {
                package.IntegrationSubsystems.UrlProtocolHandlerSubsystem.Internal.Add(url);
            }

            return package.IntegrationSubsystems.UrlProtocolHandlerSubsystem.Internal.UrlProtocols.ToList();
        }

        /// <summary>
        /// Unlike InitFta, progIds must not be null here, because ToList throws on null. Only
        /// capabilities with a native or Wow64 configuration, and not already in the package, are
        /// added. The returned list is the helper's full result, including the ones that were
        /// filtered out.
        /// </summary>
        public List<ApplicationCapabilitiesExtension> InitAppCapabilities(IEnumerable<ProgrammaticIdentifier> progIds, AppVPackage package)
        {
            ReportInfoProgress(Messages.GetText("Appv_Build_Progress_Processing_Application_capabilities"));
            this.ClearAppCapabilities(package);
            var helper = new MgpToLibVApplicationCapabilitiesHelper(this.diffFile, progIds.ToList(), package);
            var applicationCapabilities = helper.GetApplicationCapabilitiesExtension();

            if (applicationCapabilities == null || applicationCapabilities.Count == 0)
            {
                return applicationCapabilities;
            }

            foreach (var appCapability in applicationCapabilities.Where(app => app.Configuration != null || app.ConfigurationWow64 != null))
            {
                if (!package.IntegrationSubsystems.ApplicationCapabilitiesSubsystem.Internal.ApplicationCapabilities.Contains(appCapability))
                {
                    // After Add, the registration and the two configurations are copied onto the
                    // object that Add returns.
                    var capability = package.IntegrationSubsystems.ApplicationCapabilitiesSubsystem.Internal.Add(appCapability);

                    capability.ApplicationRegistration.ProgId = appCapability.ApplicationRegistration.ProgId;
                    capability.ApplicationRegistration.RegistryPath = appCapability.ApplicationRegistration.RegistryPath;
                    capability.Configuration = appCapability.Configuration;
                    capability.ConfigurationWow64 = appCapability.ConfigurationWow64;
                }
            }

            return applicationCapabilities;
        }

        private void ClearAppCapabilities(AppVPackage package)
        {
            foreach (var appCapability in package.IntegrationSubsystems.ApplicationCapabilitiesSubsystem.Internal.ApplicationCapabilities.ToList())
            {
                package.IntegrationSubsystems.ApplicationCapabilitiesSubsystem.Internal.Remove(appCapability);
            }
        }

        /// <summary>
        /// Copies each captured root into the matching package root: HKEY_USERS to USER,
        /// HKEY_LOCAL_MACHINE to MACHINE, and HKEY_CURRENT_USER to the current-user key below USER.
        /// The root names are compared with case. Other roots are only logged. The result is always
        /// an empty sequence; the keys are added to the package directly.
        /// </summary>
        public IEnumerable<VirtualizedRegistryKey> InitRegistry(AppVPackage package)
        {
            ReportInfoProgress(Messages.GetText("Appv_Build_Progress_Processing_Registry"));
            foreach (var rootKey in diffFile.Registry.RootKeys)
            {
                if (rootKey.FullPath.Equals(GeneralConstants.HKEY_USERS))
                {
                    this.ProcessKey(package, package.VirtualEnvironment.Registry.RegistryRoot["USER"], rootKey);
                }
                else if (rootKey.FullPath.Equals(GeneralConstants.HKEY_LOCAL_MACHINE))
                {
                    this.ProcessKey(package, package.VirtualEnvironment.Registry.RegistryRoot["MACHINE"], rootKey);
                }
                else if (rootKey.FullPath.Equals(GeneralConstants.HKEY_CURRENT_USER))
                {
                    this.ProcessKey(package, package.VirtualEnvironment.Registry.RegistryRoot["USER"]["[{AppVCurrentUserSID}]"], rootKey);
                }
                else
                {
                    Logger.Log(LogLevel.Debug, string.Format("Unknown registry root: {0}", rootKey.FullPath));
                }
            }

            return Enumerable.Empty<VirtualizedRegistryKey>();
        }

        /// <summary>
        /// The three flags only switch settings on; when one is false, whatever the package already
        /// has is left unchanged.
        /// </summary>
        public void InitAdvancedOptions(AppVPackage package)
        {
            package.Prerequisites.TargetOperatingSystems = (OperatingSystemVersions)diffFile.AppVGenerator.OperatingSystemVersions;
            if (diffFile.AppVGenerator.AllowAllNamed)
            {
                foreach (var objSubsystem in package.IntegrationSubsystems.ObjectsSubsystem)
                {
                    objSubsystem.NonIsolatedObjects.Add("*");
                }
            }

            // COM is fully integrated, but only out-of-process servers; in-process integration is
            // switched off.
            if (diffFile.AppVGenerator.AllowAllCOM)
            {
                foreach (var com in package.IntegrationSubsystems.ComSubsystem)
                {
                    com.Mode = ComSubsystem.ComSubsystemMode.IntegrateAll;
                    com.IntegrateInProcessCom = false;
                    com.IntegrateOutOfProcessCom = true;
                }
            }

            if (diffFile.AppVGenerator.AllowVA)
            {
                package.VirtualEnvironment.Filesystem.EnableVfsWriteMode = true;
            }
        }

        /// <summary>
        /// Adds included services whose logon account is LocalSystem, ignoring case; any other
        /// account gets a warning and is left out. Every added service is marked as a 32-bit
        /// process. Nothing happens when the captured list is empty or the package has no services
        /// subsystem.
        /// </summary>
        public void InitServices(AppVPackage package)
        {
            ReportInfoProgress(Messages.GetText("Appv_Build_Progress_Processing_Services"));
            if (diffFile.AppVGenerator.Services.Count == 0)
            {
                return;
            }

            var libVServices = package.IntegrationSubsystems.ServicesSubsystem.Internal;
            if (libVServices != null)
            {
                foreach (var service in diffFile.AppVGenerator.Services.Where(s => s.Included == IncExcl.Include))
                {
                    if (!service.StartName.Equals("LocalSystem", StringComparison.InvariantCultureIgnoreCase))
                    {
                        ReportWarnProgress($"Service {service.Name} won't be included in the package because its logon acount is different from 'LocalSystem'");
                        continue;
                    }

                    // StartupType is a direct cast, so it relies on the two enums numbering their
                    // startup modes the same way.
                    var appVServiceFile = new WindowsServiceExtension(package)
                    {
                        Name = service.Name,
                        Description = service.Description,
                        DisplayName = service.DisplayName,
                        LogonAccount = service.StartName,
                        ServiceType = ServiceType.Process32Bit,
                        StartupType = (ServiceStartupType)service.StartMode
                    };
                    appVServiceFile.ImagePath.Unencoded = service.Path;
                    libVServices.Add(appVServiceFile);
                }
            }
        }

        public void InitStreaming(AppVPackage package)
        {
            package.VirtualEnvironment.Filesystem.EnableFullLoad = diffFile.AppVGenerator.FullStreaming;
        }

        /// <summary>
        /// Reads COM registration from HKLM\SOFTWARE\Classes, and a missing step on that path ends
        /// the method without adding anything. Type libraries and interfaces come first, then
        /// CLSIDs. CLSIDs under Wow6432Node are always Win32, while the main CLSIDs are Win64 only
        /// for a 64-bit capture.
        /// </summary>
        public void InitCOM(IEnumerable<ProgrammaticIdentifier> progIds, AppVPackage package)
        {
            ReportInfoProgress(Messages.GetText("Appv_Build_Progress_Processing_COM_objects"));
            var helper = new MgpToLivVComHelper();
            var hklm = diffFile.Registry.RootKeys.Find(t => t.FullPath.Equals(GeneralConstants.HKEY_LOCAL_MACHINE));
            if (hklm == null)
            {
                return;
            }

            var software = hklm.SubKeys.FirstOrDefault(t => t.Name.Equals("SOFTWARE", StringComparison.OrdinalIgnoreCase));
            if (software == null)
            {
                return;
            }

            var classes = software.SubKeys.FirstOrDefault(t => t.Name.Equals("Classes", StringComparison.OrdinalIgnoreCase));
            if (classes == null)
            {
                return;
            }

            // Classes\TypeLib
            helper.InitComTypeLibs(classes.SubKeys.FirstOrDefault(t => t.Name.Equals("TypeLib", StringComparison.OrdinalIgnoreCase)), package);

            // Classes\Interface
            helper.InitComInterfaces(classes.SubKeys.FirstOrDefault(t => t.Name.Equals("Interface", StringComparison.OrdinalIgnoreCase)), package);
                        
            // Classes\Wow6432Node
            var wow = classes.SubKeys.FirstOrDefault(t => t.Name.Equals("Wow6432Node", StringComparison.OrdinalIgnoreCase));
            if (wow != null)
            {
                helper.InitComTypeLibs(wow.SubKeys.FirstOrDefault(t => t.Name.Equals("TypeLib", StringComparison.OrdinalIgnoreCase)), package);
                helper.InitComInterfaces(wow.SubKeys.FirstOrDefault(t => t.Name.Equals("Interface", StringComparison.OrdinalIgnoreCase)), package);
                helper.InitClsIds(wow.SubKeys.FirstOrDefault(t => t.Name.Equals("CLSID", StringComparison.OrdinalIgnoreCase)), package, ComPlatform.Win32, progIds);
            }

            // Classes\CLSID
            helper.InitClsIds(classes.SubKeys.FirstOrDefault(t => t.Name.Equals("CLSID", StringComparison.OrdinalIgnoreCase)), package, diffFile.Is64Bit ? ComPlatform.Win64 : ComPlatform.Win32, progIds);            
        }

        public void InitBrowserPlugin(AppVPackage package)
        {
            ReportInfoProgress(Messages.GetText("Appv_Build_Progress_Processing_Bbrowser_plugins"));
            if (!diffFile.AppVGenerator.AllowBrowser)
            {
                return;
            }

            // Searches every descendant of HKLM and uses the first key named Browser Helper
            // Objects, ignoring case, wherever it lies.
            var rootKey = diffFile.Registry.RootKeys.Find(t => t.FullPath.Equals(GeneralConstants.HKEY_LOCAL_MACHINE));
            var browserPluginKey = TRegKey.Descendants(rootKey).FirstOrDefault(t => t.Name.Equals("Browser Helper Objects", StringComparison.OrdinalIgnoreCase));
            if (browserPluginKey != null)
            {
                MgpToLibVBrowserHelper.InitBHO(browserPluginKey, package);
            }
        }

        /// <summary>
        /// Reads App Paths from HKLM first and then HKCU; both add into the same package subsystem.
        /// </summary>
        public void InitAppPaths(AppVPackage package)
        {
            TRegKey rootKey;
            string machineKeyPath = GeneralConstants.HKEY_LOCAL_MACHINE + "\\" + @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";
            if (diffFile.Registry.TryGetKey(machineKeyPath, out rootKey))
            {
                if (rootKey != null)
                {
                    this.AppPaths(rootKey, package);
                }
            }

            TRegKey rootUserKey;
            string userKeyPath = GeneralConstants.HKEY_CURRENT_USER + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";
            if (diffFile.Registry.TryGetKey(userKeyPath, out rootUserKey))
            {
                if (rootUserKey != null)
                {
                    this.AppPaths(rootUserKey, package);
                }
            }
        }

        /// <summary>
        /// Machine variables are added first, then user ones, into the same collection; a name
        /// present in both therefore appears twice.
        /// </summary>
        public void InitEnvironmentVariables(AppVPackage package)
        {
            ReportInfoProgress(Messages.GetText("Appv_Build_Progress_Processing_Environment_variables"));
            TRegKey envKey;
            string machineKeyPath = GeneralConstants.HKEY_LOCAL_MACHINE + "\\" + @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
            if (diffFile.Registry.TryGetKey(machineKeyPath, out envKey))
            {
                if (envKey != null)
                {
                    this.EnvironmentVariables(envKey, package);
                }
            }

            TRegKey userKey;
            string userKeyPath = GeneralConstants.HKEY_CURRENT_USER + @"\Environment";
            if (diffFile.Registry.TryGetKey(userKeyPath, out userKey))
            {
                if (userKey != null)
                {
                    this.EnvironmentVariables(userKey, package);
                }
            }
        }

        /// <summary>
        /// The same rootKey variable is reused for each lookup; TryGetKey sets it again every time,
        /// so one category's key never carries over to the next.
        /// </summary>
        public void InitSoftwareClients(AppVPackage package)
        {
            ReportInfoProgress(Messages.GetText("Appv_Build_Progress_Processing_Software_clients"));
            TRegKey rootKey;
            string browsersKeyPath = GeneralConstants.HKEY_LOCAL_MACHINE + "\\" + @"SOFTWARE\Clients\StartMenuInternet";
            if (diffFile.Registry.TryGetKey(browsersKeyPath, out rootKey))
            {
                if (rootKey != null)
                {
                    SoftwareClientsHelper.ParseSoftwareClientsBrowsers(rootKey, package);
                }
            }

            string emailKeyPath = GeneralConstants.HKEY_LOCAL_MACHINE + "\\" + @"SOFTWARE\Clients\Mail";
            if (diffFile.Registry.TryGetKey(emailKeyPath, out rootKey))
            {
                if (rootKey != null)
                {
                    SoftwareClientsHelper.ParseSoftwareClientsEmail(rootKey, package);
                }
            }

            string imKeyPath = GeneralConstants.HKEY_LOCAL_MACHINE + "\\" + @"SOFTWARE\Clients\IM";
            if (diffFile.Registry.TryGetKey(imKeyPath, out rootKey))
            {
                if (rootKey != null)
                {
                    SoftwareClientsHelper.ParseSoftwareClientsInstantMessaging(rootKey, package);
                }
            }

            string jvmKeyPath = GeneralConstants.HKEY_LOCAL_MACHINE + "\\" + @"SOFTWARE\Clients\JavaVM";
            if (diffFile.Registry.TryGetKey(jvmKeyPath, out rootKey))
            {
                if (rootKey != null)
                {
                    SoftwareClientsHelper.ParseSoftwareClientsJavaVm(rootKey, package);
                }
            }

            string mediaKeyPath = GeneralConstants.HKEY_LOCAL_MACHINE + "\\" + @"SOFTWARE\Clients\Media";
            if (diffFile.Registry.TryGetKey(mediaKeyPath, out rootKey))
            {
                if (rootKey != null)
                {
                    SoftwareClientsHelper.ParseSoftwareClientsMediaPlayer(rootKey, package);
                }
            }
        }

        /// <summary>
        /// Values marked Deleted are recorded by name as deleted variables; every other value
        /// becomes a variable whose text is its unencoded value. A missing key or one with no
        /// values adds nothing.
        /// </summary>
        private void EnvironmentVariables(TRegKey regKey, AppVPackage package)
        {
            if (regKey == null || !regKey.Values.Any())
            {
                return;
            }

            var libVEnvVars = package.IntegrationSubsystems.EnvironmentVariableSubsystem.Internal;
            foreach (var value in regKey.Values)
            {
                if (value.State == BusinessLayer.State.Deleted)
                {
                    libVEnvVars.DeletedVariables.Add(value.Name);
                    continue;
                }

                var newVariable = new VirtualEnvironmentVariable(package);
                newVariable.Name = value.Name;
                newVariable.Value.Unencoded = value.Text;
                libVEnvVars.Variables.Add(newVariable);
            }
        }

        /// <summary>
        /// Turns each subkey into an App Path entry named after the subkey. The default value "@"
        /// is the application path and Path is the PATH prefix. useURL and SaveURL go through
        /// GetRegistryBoolValue. An entry the subsystem already contains is not added again.
        /// </summary>
        private void AppPaths(TRegKey rootKey, AppVPackage package)
        {
            if (rootKey == null || rootKey.SubKeys.Count == 0)
            {
                return;
            }

            var libVAppPath = package.IntegrationSubsystems.AppPathSubsystem.Internal;
            foreach (var key in rootKey.SubKeys)
            {
                var appPath = new ApplicationPathExtension(package)
                {
                    Name = key.Name,
                    ApplicationPath = { Unencoded = MgpToLivVComHelper.Value(key, "@") },
                    PATHEnvironmentVariablePrefix = { Unencoded = MgpToLivVComHelper.Value(key, "Path") },
                    CanAcceptUrl = GetRegistryBoolValue(MgpToLivVComHelper.Value(key, "useURL")),
                    SaveUrl = GetRegistryBoolValue(MgpToLivVComHelper.Value(key, "SaveURL")),
                };

                // Links the entry to an application already in the package whose encoded id
                // matches the encoded application path, ignoring case; with no match, Application
                // stays null.
                appPath.Application = package.IntegrationSubsystems.ApplicationsSubsystem.Internal.Applications.FirstOrDefault(t => t.Id.Encoded.Equals(appPath.ApplicationPath.Encoded, StringComparison.OrdinalIgnoreCase));

                if (!package.IntegrationSubsystems.AppPathSubsystem.Internal.AppPaths.Contains(appPath))
                {
                    libVAppPath.Add(appPath);
                }
            }
        }

        /// <summary>
        /// Gives true only for text that parses to 1. Any other integer, such as "0" or "2", gives
        /// false; text that is not an integer, such as "" or "yes", or null gives null, which
        /// leaves the setting unset.
        /// </summary>
        private static bool? GetRegistryBoolValue(string value)
        {
            int intValue;
            if (int.TryParse(value, out intValue))
            {
                return intValue == 1;
            }

            return null;
        }

        /// <summary>
        /// Depth first: values are added before subkeys, and only included subkeys are visited, so
        /// an excluded key drops its whole subtree.
        /// </summary>
        private void ProcessKey(AppVPackage package, VirtualizedRegistryKey parentVirtualKey, TRegKey subRootKey)
        {
            this.ProcessKeyValues(package, parentVirtualKey, subRootKey);
            foreach (var key in subRootKey.SubKeys.Where(k => k.IsIncluded))
            {
                // The HKEY_CURRENT_USER_Classes key is moved under the package's current-user
                // _CLASSES root instead of being nested where it was captured.
                if (key.FullPath.Equals(GeneralConstants.HKEY_CURRENT_USER_Classes, StringComparison.InvariantCultureIgnoreCase))
                {
                    this.ProcessKey(package, package.VirtualEnvironment.Registry.RegistryRoot["USER"]["[{AppVCurrentUserSID}]_CLASSES"], key);
                    continue;
                }

                var encodedKeyName = package.Parser.EncodeString(key.Name, ParseContext.FileAdded);
                // A key is set to override local when its isolation mode is anything other than
                // Merge.
                var virtualKey = new VirtualizedRegistryKey(encodedKeyName, package) { OverrideLocal = key.AppvIsolationMode != AppVIsolationModeEnum.Merge };
                if (!parentVirtualKey.Keys.Any(k => k.Name.Unencoded == virtualKey.Name.Unencoded))
                {
                    parentVirtualKey.Add(virtualKey);
                }
                else
                {
                    // A key with the same unencoded name already exists, so that key is reused and
                    // its OverrideLocal setting is kept; the one just built is dropped.
                    virtualKey = parentVirtualKey.GetKey(virtualKey.Name);
                }

                this.ProcessKey(package, virtualKey, key);           
            }
        }

        /// <summary>
        /// Adds only included values. "@" stands for the default value and becomes the empty name.
        /// A value whose name already exists is kept, and the new one is skipped.
        /// </summary>
        private void ProcessKeyValues(AppVPackage package, VirtualizedRegistryKey parentVirtualKey, TRegKey rootKey)
        {
            foreach (var value in rootKey.Values.Where(v => v.IsIncluded))
            {
                var name = string.Equals(value.Name, "@") ? string.Empty : value.Name;
                if (!parentVirtualKey.Values.Any(k => k.Name.Unencoded == name))
                {
                    var valueKind = ConvertValueType(value.RegType);
                    object valueData = this.ConvertValueData(value.RegType, value.Text);
                    var virtualValue = new VirtualizedRegistryValue(name, valueKind, valueData, package);
                    parentVirtualKey.Add(virtualValue);
                }
            }
        }

        /// <summary>
        /// The application's id and target are its encoded path. If BuildPath finds the file in the
        /// package, the file is put in the PackageFile feature block and the application is marked
        /// as stored in the package with VFS origin; otherwise it is marked Local and not stored.
        /// </summary>
        private VirtualApplication GetVirtualApplication(AppVPackage package, DiffModel.AppV.ApplicationModel application)
        {
            string path = application.Path;
            string encodedPath = package.Parser.EncodeString(path);
            string name = application.Name;
            VirtualApplication virtualApp = new VirtualApplication(package, encodedPath, name, application.Version);

            virtualApp.Target.Encoded = encodedPath;
            string fullVfsPath = this.BuildPath(VirtualizedFolders.RootVfs, path, package);
            var file = package.VirtualEnvironment.Filesystem.GetFileFromFilesystem(fullVfsPath);
            if (file != null)
            {
                file.SetFileToFeatureBlock(FeatureBlockType.PackageFile);
                virtualApp.IsStoredInPackage = true;
                virtualApp.Origin = VirtualApplicationOrigin.VFS;
            }
            else
            {
                virtualApp.IsStoredInPackage = false;
                virtualApp.Origin = VirtualApplicationOrigin.Local;
            }

            return virtualApp;
        }

        /// <summary>
        /// Turns the captured text into the object that VirtualizedRegistryValue expects for each
        /// type; ConvertValueType gives the matching kind.
        /// </summary>
        private object ConvertValueData(RegistryDataType regType, string regData)
        {
            switch (regType)
            {
                case RegistryDataType.REG_SZ:
                case RegistryDataType.REG_EXPAND_SZ:
                {
                    return regData;
                }

                case RegistryDataType.REG_DWORD:
                case RegistryDataType.REG_DWORD_BIG_ENDIAN:
                {
                    // Text is read as a decimal number, so "10" gives 10; text that is not a
                    // number throws FormatException, and a negative number throws
                    // OverflowException. Big-endian DWORDs take the same path.
                    return Convert.ToUInt32(regData);
                }

                case RegistryDataType.REG_QWORD:
                {
                    return Convert.ToUInt64(regData);
                }

                case RegistryDataType.REG_BINARY:
                case RegistryDataType.REG_NONE:
                case RegistryDataType.REG_LINK:
                case RegistryDataType.REG_RESOURCE_LIST:
                case RegistryDataType.REG_FULL_RESOURCE_DESCRIPTOR:
                case RegistryDataType.REG_RESOURCE_REQUIREMENTS_LIST:
                {
                    // The capture model keeps binary data as Base64 text, so "AQI=" gives the
                    // bytes 01 02. Text that is not valid Base64 throws.
                    return Convert.FromBase64String(regData);
                }

                case RegistryDataType.REG_MULTI_SZ:
                {
                    // "[~]" separates the strings, so "a[~]b" gives a and b; empty parts are kept,
                    // so "a[~]" gives a and an empty string.
                    return regData.Split(new[] { "[~]" }, StringSplitOptions.None);
                }

                default:
                {
                    // An unknown type is logged and its text returned unchanged, to pair with the
                    // REG_NONE kind that ConvertValueType returns for it.
                    Logger.Log(LogLevel.Warn, string.Format("ConvertValueData failed: {0}, {1}", regType, regData));
                    return regData;
                }
            }
        }

        /// <summary>
        /// Maps each captured registry type to the LibV kind with the same name; an unknown type is
        /// logged and becomes REG_NONE.
        /// </summary>
        private VirtualizedRegistryValueKind ConvertValueType(RegistryDataType regType)
        {
            switch (regType)
            {
                case RegistryDataType.REG_NONE:
                {
                    return VirtualizedRegistryValueKind.REG_NONE;
                }

                case RegistryDataType.REG_SZ:
                {
                    return VirtualizedRegistryValueKind.REG_SZ;
                }

                case RegistryDataType.REG_EXPAND_SZ:
                {
                    return VirtualizedRegistryValueKind.REG_EXPAND_SZ;
                }

                case RegistryDataType.REG_BINARY:
                {
                    return VirtualizedRegistryValueKind.REG_BINARY;
                }

                case RegistryDataType.REG_DWORD:
                {
                    return VirtualizedRegistryValueKind.REG_DWORD;
                }

                case RegistryDataType.REG_DWORD_BIG_ENDIAN:
                {
                    return VirtualizedRegistryValueKind.REG_DWORD_BIG_ENDIAN;
                }

                case RegistryDataType.REG_LINK:
                {
                    return VirtualizedRegistryValueKind.REG_LINK;
                }

                case RegistryDataType.REG_MULTI_SZ:
                {
                    return VirtualizedRegistryValueKind.REG_MULTI_SZ;
                }

                case RegistryDataType.REG_RESOURCE_LIST:
                {
                    return VirtualizedRegistryValueKind.REG_RESOURCE_LIST;
                }

                case RegistryDataType.REG_FULL_RESOURCE_DESCRIPTOR:
                {
                    return VirtualizedRegistryValueKind.REG_FULL_RESOURCE_DESCRIPTOR;
                }

                case RegistryDataType.REG_RESOURCE_REQUIREMENTS_LIST:
                {
                    return VirtualizedRegistryValueKind.REG_RESOURCE_REQUIREMENTS_LIST;
                }

                case RegistryDataType.REG_QWORD:
                {
                    return VirtualizedRegistryValueKind.REG_QWORD;
                }

                default:
                {
                    Logger.Log(LogLevel.Warn, string.Format("Unknown registry value type: {0}", regType));
                    return VirtualizedRegistryValueKind.REG_NONE;
                }
            }
        }

        /// <summary>
        /// Removes all subkeys and values but keeps the key itself; the lists are copied first so
        /// removal does not change the collections being walked. Null is allowed and does nothing.
        /// </summary>
        private void RemoveKeysandValuesFromKey(VirtualizedRegistryKey rootKey)
        {
            if (rootKey == null)
            {
                return;
            }

            rootKey.Keys.ToList().ForEach(rootKey.RemoveKey);
            rootKey.Values.ToList().ForEach(rootKey.RemoveValue);
        }

        /// <summary>
        /// Removes classes, type libraries, progIds, AppIds and interfaces in that order, each from
        /// a copied list.
        /// </summary>
        public void ClearComSubsystem(AppVPackage package)
        {
            package.IntegrationSubsystems.ComSubsystem.Internal.Classes.ToList().ForEach(cls => package.IntegrationSubsystems.ComSubsystem.Internal.Remove(cls));
            package.IntegrationSubsystems.ComSubsystem.Internal.TypeLibraries.ToList().ForEach(typeLib => package.IntegrationSubsystems.ComSubsystem.Internal.Remove(typeLib));
            package.IntegrationSubsystems.ComSubsystem.Internal.ProgIds.ToList().ForEach(progID => package.IntegrationSubsystems.ComSubsystem.Internal.Remove(progID, false));
            package.IntegrationSubsystems.ComSubsystem.Internal.AppIds.ToList().ForEach(appId => package.IntegrationSubsystems.ComSubsystem.Internal.Remove(appId, false));
            package.IntegrationSubsystems.ComSubsystem.Internal.Interfaces.ToList().ForEach(intf => package.IntegrationSubsystems.ComSubsystem.Internal.Remove(intf));
        }

        /// <summary>
        /// Both lists are copied before removing, as removing from the list being walked would
        /// change it.
        /// </summary>
        public void ClearEnvironmentVariables(AppVPackage package)
        {
            var envVars = package.IntegrationSubsystems.EnvironmentVariableSubsystem.Internal;
            envVars.Variables.ToList().ForEach(v => envVars.Variables.Remove(v));
            envVars.DeletedVariables.ToList().ForEach(v => envVars.DeletedVariables.Remove(v));
        }

        public void ClearSoftwareClients(AppVPackage package)
        {
            package.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.Browsers.ToList().ForEach(o => package.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.Remove(o));
            package.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.EmailClients.ToList().ForEach(o => package.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.Remove(o));
            package.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.InstantMessengers.ToList().ForEach(o => package.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.Remove(o));
            package.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.JavaVMs.ToList().ForEach(o => package.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.Remove(o));
            package.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.MediaPlayers.ToList().ForEach(o => package.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.Remove(o));
        }

        /// <summary>
        /// The null-conditional call makes this do nothing when the package has no asset
        /// intelligence collection.
        /// </summary>
        public void ClearProductsInfo(AppVPackage package)
        {
            package.AssetIntelligence?.Clear();
        }

        public void ClearServices(AppVPackage package)
        {
            // Returns at once when the services subsystem holds nothing.
            if (!package.IntegrationSubsystems.ServicesSubsystem.Any())
            {
                return;
            }

            package.IntegrationSubsystems.ServicesSubsystem.Internal.Services.ToList().ForEach(s => package.IntegrationSubsystems.ServicesSubsystem.Internal.Remove(s));
        }

        /// <summary>
        /// Adds one asset intelligence entry for each captured product without clearing first, so
        /// entries from an earlier call stay unless ClearProductsInfo ran before this.
        /// </summary>
        public void InitProductsInfo(AppVPackage package)
        {
            foreach (DiffModel.ProductInfo productInfo in this.diffFile.Products)
            {
                AssetIntelligenceInformation assetIntelligence = new AssetIntelligenceInformation(package);
                assetIntelligence.ProductName = productInfo.Name;
                assetIntelligence.ProductVersion = productInfo.DisplayVersion;                
                uint language;
                // Language is set only when the captured text parses as an unsigned integer, for
                // example "1033"; otherwise it keeps its default.
                if (uint.TryParse(productInfo.Language, out language))
                {
                    assetIntelligence.Language = language;
                }

                assetIntelligence.SoftwareCode = productInfo.ProductCode;
                assetIntelligence.Publisher = productInfo.Publisher;
                assetIntelligence.UpgradeCode = productInfo.UpgradeCode;
                assetIntelligence.VersionMajor = productInfo.VersionMajor;
                assetIntelligence.VersionMinor = productInfo.VersionMinor;
                package.AssetIntelligence.Add(assetIntelligence); 
            }
        }
        
        /// <summary>
        /// Sends an Info message through the optional callback; with no callback it sends nothing.
        /// </summary>
        private void ReportInfoProgress(string message)
        {
            if (this.progressCallbackAction != null)
            {
                BaseConverter.ConversionProgressEventArgs eventArgs = new BaseConverter.ConversionProgressEventArgs(message, BaseConverter.ProgressMessageType.Info);                
                this.progressCallbackAction(eventArgs);
            }
        }

        /// <summary>
        /// The same as ReportInfoProgress but marked Warn, used for items that are skipped or only
        /// partly added.
        /// </summary>
        private void ReportWarnProgress(string message)
        {
            if (this.progressCallbackAction != null)
            {
                BaseConverter.ConversionProgressEventArgs eventArgs = new BaseConverter.ConversionProgressEventArgs(message, BaseConverter.ProgressMessageType.Warn);                
                this.progressCallbackAction(eventArgs);
            }
        }

        /// <summary>
        /// Adds only the progIds that the file type association subsystem does not already contain,
        /// so running it twice does not duplicate them.
        /// </summary>
        public void InitProgIds(AppVPackage package, IEnumerable<ProgrammaticIdentifier> progIdList)
        {
            foreach (var progIdItem in progIdList)
            {
                if (!package.IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal.ProgIds.Contains(progIdItem))
                {
                    package.IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal.Add(progIdItem);
                }
            }
        }

        /// <summary>
        /// Adds a font for each file in the captured Fonts folder whose name matches, ignoring
        /// case, the data of some value under the Fonts registry key; a value holding "x.ttf" picks
        /// the file x.ttf. Files are matched whether or not they are marked included. It does
        /// nothing when the folder or the key is missing.
        /// </summary>
        public void InitFonts(AppVPackage package)
        {
            // The mapping key is decoded to a real folder path so it can be looked up among the
            // captured drives.
            string fontDirMappingValue = package.Parser.DecodeString("[{Fonts}]", ParseContext.FileAdded);
            TDirectory fontsDirectory = diffFile.LocalDrives.FindDirectoryByPath(fontDirMappingValue);
            if (fontsDirectory == null)
            {
                return;
            }

            const string fontRegistryPath = GeneralConstants.HKEY_LOCAL_MACHINE + @"\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";
            TRegKey fontRegistryKey;
            if (!diffFile.Registry.TryGetKey(fontRegistryPath, out fontRegistryKey))
            {
                return;
            }

            foreach (var fontFile in fontsDirectory.Files)
            {
                if (fontRegistryKey.Values.FirstOrDefault(registryValue => string.Equals(registryValue.Text, fontFile.Name, StringComparison.OrdinalIgnoreCase)) != null)
                {
                    VirtualFontExtension appvFont = new VirtualFontExtension(package);
                    // The font path is the file's captured full path, given as unencoded text.
                    appvFont.FontPath.Unencoded = fontFile.FullPath;
                    package.IntegrationSubsystems.FontsSubsystem.Internal.Fonts.Add(appvFont);                    
                }
            }
        }

        /// <summary>
        /// Empties the fonts list, so InitFonts can refill it without keeping earlier entries.
        /// </summary>
        public void CleanFonts(AppVPackage package)
        {
            package.IntegrationSubsystems.FontsSubsystem.Internal.Fonts.Clear();
        }
    }
}
