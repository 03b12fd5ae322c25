/*
 * Turns a captured project into a ThinApp project folder on disk and, for a native build, runs the
 * packaging tools on it. SetInputData must run first: it stores the options, the project data and
 * the worker, and builds the folder-macro map that BuildFolders walks. BuildFolders, BuildFiles,
 * BuildRegistrty and BuildIniFile then create the macro folders with their "##Attributes.ini"
 * isolation files, copy the captured files, write one registry text file per top-level key and
 * fill Package.ini. GeneratePackage then runs the builder executable, vftool and tlink into a bin
 * folder. Errors caught in the build steps become warnings through OnUpdateStatus, and long loops
 * stop early when the worker reports a cancellation.
 */
#region Using Directives

using VALVINEX.Common.Logging;
using VALVINEX.Common.ThinAppBuilder.Configurations;
using VALVINEX.Common.ThinAppBuilder.Core;
using VALVINEX.Common.ThinAppBuilder.Exceptions;
using VALVINEX.Common.ThinAppBuilder.Helpers;
using VALVINEX.Common.ThinAppBuilder.Helpers.Constants;
using VALVINEX.Common.ThinAppBuilder.Project;
using VALVINEX.Common.ThinAppBuilder.Registry;

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;

using ZetaLongPaths;

#endregion

namespace VALVINEX.Common.ThinAppBuilder.Common
{
    /// <summary>
    /// Base builder holding the shared build state. Its derived types may override the four virtual
    /// Build methods.
    /// </summary>
    public abstract class CommonThinAppBuilder : IThinAppBuilder
    {
        #region Const / Fields / Properties / Indexers

        /// <summary>
        /// Name of the per-folder file that WriteAttributesIni writes the folder's isolation mode
        /// into.
        /// </summary>
        private const string DirectoryAttributeIniFileName = "##Attributes.ini";

        /// <summary>
        /// Empty until the first Warning reaches OnUpdateStatus. From then on, a later Finish
        /// status that carries an exception is turned into a Warning.
        /// </summary>
        private string finishMsg;

        /// <summary>
        /// Null until BuildIniFile opens Package.ini. WriteAttributesForEntryPoints writes through
        /// it, so it only works during or after BuildIniFile.
        /// </summary>
        protected InFile package;

        protected ThinAppBuilderOptions thinAppBuildOptions;

        protected ThinAppProjectData thinAppProject;

        /// <summary>
        /// Polled through CancellationPending in the folder, file, registry and package steps, so
        /// it must not be null once building starts.
        /// </summary>
        protected BackgroundWorker worker;

        #endregion

        #region Delegates / Events

        /// <summary>
        /// Raised by OnUpdateStatus with the status, an optional exception and an optional tool
        /// output line.
        /// </summary>
        public event SetProcessStatusDelegate statusEvent;

        #endregion

        #region Public Methods

        /// <summary>
        ///     Set Input Params for Builder
        /// </summary>
        /// <param name="project"></param>
        /// <param name="thinAppBuildOptions"></param>
        /// <param name="worker">Parent thread for updating the progress on a progress bar</param>
        public void SetInputData(
            ThinAppProjectData project,
            ThinAppBuilderOptions thinAppBuildOptions,
            BackgroundWorker worker)
        {
            // The options supply the project output path and the tool paths that every later step
            // combines paths with.
            this.thinAppBuildOptions = thinAppBuildOptions;

            thinAppProject = project;

            // the folder-macro map of the capture's bitness and the current user's profile folders
            RelativePathRepository.CreateDictionary(project.ThinAppParams.Is64Bit, Environment.UserName);

            // Clears any warning left from an earlier run with this instance, so that run cannot
            // turn this run's Finish into a Warning.
            this.finishMsg = string.Empty;

            this.worker = worker;
        }

        /// <summary>
        /// Creates the project root and then every folder in the macro map, each with its isolation
        /// attribute file.
        /// </summary>
        public virtual void BuildFolders()
        {
            try
            {
                if (!Directory.Exists(thinAppBuildOptions.ThinAppProjectPath))
                {
                    Directory.CreateDirectory(thinAppBuildOptions.ThinAppProjectPath);
                }

                // Items run in parallel. A "return" inside the lambda ends only the current item,
                // so a cancellation skips work per item but does not stop the loop. Each item
                // writes the attribute file of its own folder only. An exception thrown outside
                // the inner try blocks reaches the outer catch as an AggregateException and is
                // reported as one warning.
                Parallel.ForEach(
                    RelativePathRepository.DicFolders.Values,
                    dirItem =>
                    {
                        var resultDir = Path.Combine(thinAppBuildOptions.ThinAppProjectPath, dirItem.Value);

                        // A failed creation is swallowed here. The Directory.Exists check below
                        // then skips the attribute file for a folder that does not exist.
                        try
                        {
                            ZlpIOHelper.CreateDirectory(resultDir);
                        }
                        catch
                        {
                            // for duplicanted path. TEMP folder multiple names
                        }

                        if (worker.CancellationPending)
                        {
                            return;
                        }

                        // Some entries also carry a second, duplicate path, which is created the
                        // same way and gets no attribute file.
                        if (!string.IsNullOrWhiteSpace(dirItem.DublicatePath))
                        {
                            try
                            {
                                ZlpIOHelper.CreateDirectory(
                                    Path.Combine(thinAppBuildOptions.ThinAppProjectPath, dirItem.DublicatePath));
                            }
                            catch
                            {
                                // for short path with "duplicate suffix"
                            }
                        }

                        if (Directory.Exists(resultDir))
                        {
                            // Only the macro folders themselves end with "%", for example
                            // "%ProgramFilesDir%". Subfolders pass their root macro, and an entry
                            // with no root macro ("%Local AppData%Low") an empty root, so the mode
                            // methods treat them as non-root.
                            var isRootDir = dirItem.Value.EndsWith("%");
                            // Gives the root macro for each kind of entry. For "%ProgramFilesDir%"
                            // the root is the entry itself. For "%ProgramFilesDir%\Common Files"
                            // the root is "%ProgramFilesDir%", the part before the first
                            // backslash.
                            this.WriteAttributesIni(isRootDir ? dirItem.Value : dirItem.Value.Contains("\\") ? dirItem.Value.Split('\\').First() : string.Empty, resultDir, dirItem.Value);
                        }
                    });
            }
            catch (Exception ex)
            {
                OnUpdateStatus(
                    BuildStatus.Warning,
                    new CommonThinAppExeption("BuildThinAppErrorWithFolders", ex));
            }
        }

        /// <summary>
        ///     Write File:["##Attributes.ini"] to the folders that will be analyzed by the builder
        ///     File contains information about the width of the isolation of directories
        /// </summary>
        /// <param name="rootDir"></param>
        /// <param name="thinAppPath"></param>
        /// <param name="sourcePath"></param>
        private void WriteAttributesIni(string rootDir, string thinAppPath, string sourcePath)
        {
            var isolationMode = string.Empty;
            switch (thinAppProject.ThinAppParams.DirectoryIsolation)
            {
                case IsolationMode.Merged:
                    isolationMode = this.GetMergedDirectoryIsolationMode(rootDir, sourcePath);
                    break;
                case IsolationMode.WriteCopy:
                    isolationMode = this.GetWriteCopyIsolationMode(rootDir, sourcePath);
                    break;
                // A global Full mode only logs a warning. The mode stays empty, so no attribute
                // file is written.
                case IsolationMode.Full:
                    Logger.Log(LogLevel.Warning, "Global Directory Isolation can't be Full");
                    break;
            }

            // An empty mode also covers any enum value the switch does not handle.
            if (string.IsNullOrEmpty(isolationMode))
            {
                return;
            }

            // Creates one InFile per folder, each with its own path, so the parallel callers never
            // share a file.
            var attributesIni = new InFile(Path.Combine(thinAppPath, DirectoryAttributeIniFileName));
            attributesIni.Write("Isolation", "DirectoryIsolationMode", isolationMode);
        }

        private string GetMergedDirectoryIsolationMode(string rootDir, string dirPath)
        {
            // The folder is a root when its path equals its root macro, ignoring case. An entry
            // with an empty root is never a root.
            var isRootDir = string.Equals(rootDir, dirPath, StringComparison.InvariantCultureIgnoreCase);

            // Isolation for spool folder - folder for prints by the system
            if (dirPath.Equals(@"%SystemSystem%\spool",
                    StringComparison.InvariantCultureIgnoreCase)
                || dirPath.Equals(@"%SystemSystem(x64)%\spool",
                    StringComparison.InvariantCultureIgnoreCase))
            {
                // Both spool folders stay Merged even when their root is in the forced WriteCopy
                // list, because this test runs first.
                return IsolationMode.Merged.ToString();
            }

            // Isolation for directories that SHOULD NOT be Merged
            if (ThinAppBuilderConfig.IsolationModeConfig.ForcedWriteCopyDirectories.FirstOrDefault(item =>
                    item.Equals(isRootDir ? dirPath : rootDir, StringComparison.InvariantCultureIgnoreCase)) != null)
            {
                // For a root, the folder itself is looked up in the list; for a subfolder, its
                // root macro is. So if "%AppData%" were listed, both "%AppData%" and
                // "%AppData%\Vendor" would get WriteCopy.
                return IsolationMode.WriteCopy.ToString();
            }

            // Isolation for root directories
            if (isRootDir)
            {
                // Roots not forced to WriteCopy keep the global Merged mode.
                return IsolationMode.Merged.ToString();
            }

            // Every other subfolder is fully isolated.
            return IsolationMode.Full.ToString();
        }

        private string GetWriteCopyIsolationMode(string rootDir, string dirPath)
        {
            // Same root test as the Merged variant: an exact, case-insensitive match of the path
            // with its root macro.
            var isRootDir = string.Equals(rootDir, dirPath, StringComparison.InvariantCultureIgnoreCase);

            // Isolation for directories that SHOULD be Merged
            if (ThinAppBuilderConfig.IsolationModeConfig.ForcedMergedDirectories.FirstOrDefault(item =>
                    item.Equals(dirPath, StringComparison.InvariantCultureIgnoreCase)) != null)
            {
                // Unlike the Merged variant, this matches the exact folder path only, so listing a
                // root does not change its subfolders.
                return IsolationMode.Merged.ToString();
            }

            // Isolation for root directories
            if (isRootDir)
            {
                return IsolationMode.WriteCopy.ToString();
            }

            // Subfolders that are not forced to Merged get Full isolation.
            return IsolationMode.Full.ToString();
        }

        /// <summary>
        /// Checks the lists in a fixed order: forced WriteCopy first, then forced Merged, then the
        /// default list. A path found in more than one list takes the first match.
        /// </summary>
        private string GetDirectoryIsolationMode(string dirPath)
        {

            // Isolation for directories that SHOULD be WriteCopy
            if (ThinAppBuilderConfig.IsolationModeConfig.ForcedWriteCopyDirectories.FirstOrDefault(item
                    => item.Equals(dirPath, StringComparison.InvariantCultureIgnoreCase)) != null)
            {
                return IsolationMode.WriteCopy.ToString();
            }

            // Isolation for directories that SHOULD be Merged
            if (ThinAppBuilderConfig.IsolationModeConfig.ForcedMergedDirectories.FirstOrDefault(item =>
                    item.Equals(dirPath, StringComparison.InvariantCultureIgnoreCase)) != null)
            {
                return IsolationMode.Merged.ToString();
            }

            // Isolation for directories that are not in the default isolation list
            if (ThinAppBuilderConfig.IsolationModeConfig.DefaultIsolationModeDirectories.FirstOrDefault(item =>
                    item.Equals(dirPath, StringComparison.InvariantCultureIgnoreCase)) == null)
            {
                // A path in none of the lists is fully isolated.
                return IsolationMode.Full.ToString();
            }

            // default isolation - not need to write to atr-file
            return string.Empty;
        }

        /// <summary>
        /// Any exception escaping the file walk, such as a failed folder creation, ends the whole
        /// walk and is reported as a single warning. Per-file copy errors are reported inside
        /// CopyFiles and do not stop the walk.
        /// </summary>
        public virtual void BuildFiles()
        {
            try
            {
                this.WriteFilesystem(this.thinAppProject.Filesystem);
            }
            catch (Exception ex)
            {
                this.OnUpdateStatus(
                    BuildStatus.Warning,
                    new CommonThinAppExeption("BuildThinAppErrorCopyFolders", ex));
            }
        }

        /// <summary>
        /// Writes one text file per top-level key into the project root, named after the key's
        /// Item. For example, a key item "HKEY_CURRENT_USER" becomes "HKEY_CURRENT_USER.txt". An
        /// exception skips the remaining keys and is reported as a warning.
        /// </summary>
        public virtual void BuildRegistrty()
        {
            try
            {
                foreach (var projectDataRegistry in this.thinAppProject.Registry.SubKeys)
                {
                    var writer = new StreamWriter(
                        $"{this.thinAppBuildOptions.ThinAppProjectPath}\\{projectDataRegistry.Item}.txt");
                    this.StoreRegistryItem(projectDataRegistry.Item, projectDataRegistry, writer);
                    writer.Close();
                }
            }
            catch (Exception ex)
            {
                this.OnUpdateStatus(
                    BuildStatus.Warning,
                    new CommonThinAppExeption("BuildThinAppErrorConvertReg", ex));
            }
        }

        public virtual void BuildIniFile()
        {
            // Uses the template Package.ini from the application folder, when one exists, to
            // replace the project's file before the keys are written.
            var iniFile = Path.Combine(this.thinAppBuildOptions.ThinAppProjectPath, "Package.ini");

            // Update file default Package.ini
            var defaultIni = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Package.ini");
            if (File.Exists(defaultIni))
            {
                File.Copy(defaultIni, iniFile, true);
            }

            // With neither a template nor an existing project file there is nothing to edit. The
            // method returns and package keeps its previous value.
            if (!File.Exists(iniFile))
            {
                return;
            }

            this.package = new InFile(iniFile);

            // Base Information
            this.package.Write("Compression", "CompressionType", Enum.GetName(typeof(CompressionState), this.thinAppProject.ThinAppParams.CompressionType));
            // The global mode uses the same section and key as the per-folder attribute files.
            this.package.Write("Isolation", "DirectoryIsolationMode", this.thinAppProject.ThinAppParams.DirectoryIsolation.ToString());

           
            // MSI keys are written only when MSI options exist. The product code is a new GUID on
            // every build, in braces and upper case, such as "{0A1B...}". The upgrade code comes
            // from the options, so it stays the same across builds.
            if (this.thinAppProject.MsiBuildOptions != null)
            {
                this.package.Write("BuildOptions", "MSIFilename", this.thinAppProject.MsiBuildOptions.MsiFilename);

                if (!string.IsNullOrWhiteSpace(this.thinAppProject.MsiBuildOptions.MsiManufacturer))
                {
                    this.package.Write(
                        "BuildOptions",
                        "MSIManufacturer",
                        this.thinAppProject.MsiBuildOptions.MsiManufacturer);
                }

                if (!string.IsNullOrWhiteSpace(this.thinAppProject.MsiBuildOptions.MsiProductVersion))
                {
                    this.package.Write(
                        "BuildOptions",
                        "MSIProductVersion",
                        this.thinAppProject.MsiBuildOptions.MsiProductVersion);
                }

                this.package.Write("BuildOptions", "MSIDefaultInstallAllUsers", "1");
                this.package.Write("BuildOptions", "MSIRequireElevatedPrivileges", "1");

                // The install folder is the inventory name, two spaces and a fixed suffix.
                this.package.Write(
                    "BuildOptions",
                    "MSIInstallDirectory",
                    $"{this.thinAppProject.ThinAppParams.InventoryName}  (VMware ThinApp)");

                this.package.Write("BuildOptions", "MSIProductCode", Guid.NewGuid().ToString("B").ToUpper());
                this.package.Write("BuildOptions", "MSIUpgradeCode", this.thinAppProject.MsiBuildOptions.MsiUpgradeCode);
                this.package.Write("BuildOptions", "MSIStreaming", "0");
                this.package.Write("BuildOptions", "MSICompressionType", "Fast");
                this.package.Write("BuildOptions", "MSIIs64Bit", "0");
            }

            if (!string.IsNullOrWhiteSpace(this.thinAppProject.ThinAppParams.SandboxPath))
            {
                this.package.Write("BuildOptions", "SandboxPath", this.thinAppProject.ThinAppParams.SandboxPath);
            }

            this.package.Write("BuildOptions", "SandboxName", this.thinAppProject.ThinAppParams.SandboxName);
            this.package.Write("BuildOptions", "InventoryName", this.thinAppProject.ThinAppParams.InventoryName);

            // Inventory icon from the selected entry point
            var shortcutItem = this.thinAppProject.EntryPointListItems.FirstOrDefault(x => x.IsSelected);
            // The icon comes from the first selected entry point and is written as a
            // macro-relative path.
            if (shortcutItem != null && !string.IsNullOrEmpty(shortcutItem.EntryPointSource))
            {
                this.package.Write(
                    "BuildOptions",
                    "InventoryIcon",
                    PathExtentendHelper.PathToRelativePath(shortcutItem.EntryPointSource));
            }

            // Replace Entry points source path to relative path
            this.thinAppProject.EntryPointListItems.ForEach(it =>
                {
                    // Rewrites every entry point source in place to its relative form. The
                    // sections written below read the converted sources, so this step must come
                    // before them.
                    it.EntryPointSource = PathExtentendHelper.PathToRelativePath(it.EntryPointSource);
                });

            if (this.thinAppProject.ThinAppParams.IsWow64)
            {
                this.package.Write("BuildOptions", "Wow64", "0");
            }

            if (this.thinAppProject.ThinAppParams.IsAltArchitectureShortcut)
            {
                this.package.Write("BuildOptions", "AltArchitectureShortcut", "1");
            }

            //Load DotNet From System
            if (thinAppProject.ThinAppParams.IsLoadDotNetFromSystem)
            {
                package.Write("BuildOptions", "LoadDotNetFromSystem", "Win7");
            }
            
            // Architecture Processor for applications
            package.Write(
                "BuildOptions",
                "CaptureProcessorArchitecture",
                this.thinAppProject.ThinAppParams.CaptureProcessorArchitecture.ToString(
                                        CultureInfo.InvariantCulture
                                    ));

            // Uses one of two layouts. With a dat file, a section named by DatFileName holds the
            // read-only data, and every entry point gets its own section pointing to it. Without
            // one, the first entry marked as primary data container holds the data, and every
            // other entry points to that entry. If there is no selected entry in the first case,
            // or no container in the second, no entry point sections are written.
            if (this.thinAppProject.IsUseDatFile)
            {
                var mainEntryPoint = this.thinAppProject.EntryPointListItems.FirstOrDefault(x => x.IsSelected);

                if (mainEntryPoint != null)
                {
                    var source = mainEntryPoint.EntryPointSource;

                    this.package.Write(this.thinAppProject.DatFileName, "Source", source);
                    this.package.Write(this.thinAppProject.DatFileName, "ReadOnlyData", "Package.ro.tvr");
                    // Marks the dat section as a container only. Its Source is the first selected
                    // entry's source.
                    this.package.Write(this.thinAppProject.DatFileName, "MetaDataContainerOnly", "1");

                    // Every entry, including the selected one, gets its own section whose Shortcut
                    // is the dat section name.
                    this.thinAppProject.EntryPointListItems.ForEach(
                        item =>
                            {
                                this.WriteAttributesForEntryPoints(item, this.thinAppProject.DatFileName);
                                   
                            });
                }
            }
            else
            {
                var entryPointContainer = this.thinAppProject.EntryPointListItems.FirstOrDefault(
                    x => x.IsPrimaryDataContainer);

                if (entryPointContainer != null)
                {
                    // Section names come from EntryPointSelectorName, so they depend on the unique
                    // names that GetExeFileDescription assigns.
                    this.package.Write(entryPointContainer.EntryPointSelectorName, "Source", entryPointContainer.EntryPointSource);
                    this.package.Write(entryPointContainer.EntryPointSelectorName, "ReadOnlyData", "Package.ro.tvr");

                    // Only a shortcut container gets a working folder, a quoted command line and
                    // Shortcuts. For example, source "%ProgramFilesDir%\App\a.exe" with arguments
                    // "-x" gives "\"%ProgramFilesDir%\App\a.exe\" -x".
                    if (entryPointContainer.IsShortcut)
                    {
                        if (!string.IsNullOrEmpty(entryPointContainer.EntryPointWorkingDirectory))
                        {
                            package.Write(
                                entryPointContainer.EntryPointSelectorName,
                                "WorkingDirectory",
                                PathExtentendHelper.PathToRelativePath(entryPointContainer.EntryPointWorkingDirectory));
                        }

                        package.Write(
                            entryPointContainer.EntryPointSelectorName,
                            "CommandLine",
                            $"\"{entryPointContainer.EntryPointSource}\" {entryPointContainer.ShortcutCommandLineArgs}");

                        this.package.Write(
                            entryPointContainer.EntryPointSelectorName,
                            "Shortcuts",
                            entryPointContainer.EntryPointName);
                    }

                    this.thinAppProject.EntryPointListItems.ForEach(
                        item =>
                            {
                                // A reference comparison skips the container, whose section was
                                // already written above.
                                if (item != entryPointContainer)
                                {
                                    if (!item.IsSelected)
                                    {
                                        // Unselected entries are still written, but marked
                                        // Disabled.
                                        this.package.Write(item.EntryPointSelectorName, "Disabled", "1");
                                    }

                                    this.package.Write(item.EntryPointSelectorName, "Source", item.EntryPointSource);
                                    // Points the entry to the container by the container's
                                    // EntryPointName, not by its section name.
                                    this.package.Write(item.EntryPointSelectorName, "Shortcut", entryPointContainer.EntryPointName);

                                    if (!string.IsNullOrEmpty(item.EntryPointWorkingDirectory))
                                    {
                                        this.package.Write(
                                            item.EntryPointSelectorName,
                                            "WorkingDirectory",
                                            PathExtentendHelper.PathToRelativePath(item.EntryPointWorkingDirectory));
                                    }

                                    if (!string.IsNullOrEmpty(item.ShortcutCommandLineArgs))
                                    {
                                        // A command line is written only when arguments exist. It
                                        // quotes the source and appends the arguments, as for the
                                        // container.
                                        this.package.Write(
                                            item.EntryPointSelectorName,
                                            "CommandLine",
                                            $"\"{item.EntryPointSource}\" {item.ShortcutCommandLineArgs}");
                                    }

                                    if (!string.IsNullOrWhiteSpace(item.EntryPointFileTypes))
                                    {
                                        package.Write(item.EntryPointSelectorName, "FileTypes", item.EntryPointFileTypes);
                                    }

                                    if (!string.IsNullOrWhiteSpace(item.EntryPointProtocols))
                                    {
                                        package.Write(item.EntryPointSelectorName, "Protocols", item.EntryPointProtocols);
                                    }

                                    // Shortcut entries also get a Shortcuts key with the
                                    // container's name.
                                    if (item.IsShortcut)
                                    {
                                        this.package.Write(
                                            item.EntryPointSelectorName,
                                            "Shortcuts",
                                            entryPointContainer.EntryPointName);
                                    }

                                }

                            });
                }
            }
        }

        /// <summary>
        /// Writes one entry's section in the dat layout: Disabled when unselected, Source, and
        /// optional WorkingDirectory, CommandLine, FileTypes and Protocols. Shortcut names the
        /// given section, here the dat file name.
        /// </summary>
        private void WriteAttributesForEntryPoints(EntryPointItem item, string selectedShortcut)
        {
            if (!item.IsSelected)
            {
                this.package.Write(item.EntryPointSelectorName, "Disabled", "1");
            }

            this.package.Write(item.EntryPointSelectorName, "Source", item.EntryPointSource);

            if (!string.IsNullOrEmpty(item.EntryPointWorkingDirectory))
            {
                this.package.Write(
                    item.EntryPointSelectorName,
                    "WorkingDirectory",
                    PathExtentendHelper.PathToRelativePath(item.EntryPointWorkingDirectory));
            }

            if (!string.IsNullOrEmpty(item.ShortcutCommandLineArgs))
            {
                this.package.Write(
                    item.EntryPointSelectorName,
                    "CommandLine",
                    $"\"{item.EntryPointSource}\" {item.ShortcutCommandLineArgs}");
            }

            if (!string.IsNullOrWhiteSpace(item.EntryPointFileTypes))
            {
                this.package.Write(item.EntryPointSelectorName, "FileTypes", item.EntryPointFileTypes);
            }

            if (!string.IsNullOrWhiteSpace(item.EntryPointProtocols))
            {
                this.package.Write(item.EntryPointSelectorName, "Protocols", item.EntryPointProtocols);
            }

            this.package.Write(item.EntryPointSelectorName, "Shortcut", selectedShortcut);
        }

        /// <summary>
        ///     Call event for UpdateStatus
        /// </summary>
        /// <param name="status"></param>
        /// <param name="exeption"></param>
        /// <param name="message"></param>
        public void OnUpdateStatus(BuildStatus status, CommonThinAppExeption exeption = null, string message = null)
        {
            // Any warning is remembered so the final status can reflect it.
            if (status == BuildStatus.Warning)
            {
                this.finishMsg = "BuildThinAppFinishMsg";
            }

            if (status == BuildStatus.Finish)
            {
                // After a warning, a Finish that carries an exception gets the
                // "BuildThinAppFinishMsg" translation id and is sent as a Warning. A Finish
                // without an exception is sent unchanged.
                if (!string.IsNullOrEmpty(this.finishMsg) && exeption != null)
                {
                    exeption.UpdateTranslationId(finishMsg);
                    status = BuildStatus.Warning;
                }
            }

            // Subscribers run on the calling thread. For tool output that is the thread raising
            // the process event, and in BuildFolders it can be a parallel worker.
            this.statusEvent?.Invoke(status, exeption, message);
            // Every call is logged at warning level, including Building output lines. The logged
            // text is empty when no exception is given.
            Logger.Log(LogLevel.Warning, exeption == null ? string.Empty : exeption.Message);
        }

        public void GeneratePackage()
        {
            // A cancelled build returns before build.bat is copied or any tool runs.
            if (worker.CancellationPending)
            {
                return;
            }

            var buildBat = Path.Combine(thinAppBuildOptions.ThinAppProjectPath, "build.bat");

            // Update file build.bat
            var defaultBuildBat = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "build.bat");
            // The template build.bat replaces the project's copy when it exists. Without a native
            // build this copy is the only effect.
            if (File.Exists(defaultBuildBat))
            {
                File.Copy(defaultBuildBat, buildBat, true);
            }

            if (thinAppBuildOptions.IsNativeBuild)
            {
                // Reports the packing step as progress through the event before any tool runs.
                this.OnUpdateStatus(BuildStatus.Success, new CommonThinAppExeption("BuildThinAppPack"));

                var binPath = Path.Combine(thinAppBuildOptions.ThinAppProjectPath, "bin");

                // Clear the bin folder
                var packDir = new DirectoryInfo(binPath);

                if (packDir.Exists)
                {
                    // Deletes bin recursively and recreates it empty, so no output from an earlier
                    // build remains.
                    packDir.Delete(true);
                }

                packDir.Create();

                // vftool and tlink are expected in the same folder as the builder executable.
                var filesDir = Path.GetDirectoryName(thinAppBuildOptions.ThinAppBuilderExePath);

                var vftool = Path.Combine(filesDir, "vftool.exe");
                var tlink = Path.Combine(filesDir, "tlink.exe");

                // These missing-tool exceptions are not caught here and reach the caller of
                // GeneratePackage.
                if (!File.Exists(thinAppBuildOptions.ThinAppBuilderExePath))
                {
                    throw new ExecutableThinAppException(
                        "VregToolError",
                        ZlpPathHelper.GetDirectoryPathNameFromFilePath(thinAppBuildOptions.ThinAppBuilderExePath));
                }

                if (!File.Exists(vftool))
                {
                    throw new ExecutableThinAppException(
                        "vftoolError",
                        ZlpPathHelper.GetDirectoryPathNameFromFilePath(thinAppBuildOptions.ThinAppBuilderExePath));
                }

                if (!File.Exists(tlink))
                {
                    throw new ExecutableThinAppException(
                        "tlinkError",
                        ZlpPathHelper.GetDirectoryPathNameFromFilePath(thinAppBuildOptions.ThinAppBuilderExePath));
                }

                // The builder executable and vftool both get this same command: import the project
                // folder into "bin\Package.ro.tvr".
                var importDirCommand = $"\"{binPath}\\Package.ro.tvr\" ImportDir \"{thinAppBuildOptions.ThinAppProjectPath}\"";

                ExecuteProcess(thinAppBuildOptions.ThinAppBuilderExePath, importDirCommand);
                ExecuteProcess(vftool, importDirCommand);
                // tlink reads the project's Package.ini and writes its output into bin. Because
                // ExecuteProcess throws on any error output, a failing tool stops the tools after
                // it.
                ExecuteProcess(
                    tlink,
                    $"\"{thinAppBuildOptions.ThinAppProjectPath}\\Package.ini\" -OutDir \"{binPath}\"");

                foreach (var item in packDir.GetFiles())
                {
                    // Removes the intermediate files, leaving only the final outputs. The
                    // extension comparison is case-sensitive, so ".TVR" files are kept.
                    if (item.Extension.Equals(".tvr") || item.Extension.Equals(".thfd"))
                    {
                        item.Delete();
                    }
                }
            }
        }

        public void GetExeFileDescription()
        {
            this.thinAppProject.EntryPointListItems.ForEach(
                r =>
                    {
                        var name = r.EntryPointName;
                        // Gives each entry point a unique section name derived from its
                        // EntryPointName. The Select is lazy and is read again on each call, so
                        // names assigned earlier in this loop count as taken. The item's own
                        // current name is in the set as well.
                        r.EntryPointSelectorName = UniqueNameHelper.GetUniqueIdentifier(
                            this.thinAppProject.EntryPointListItems.Select(t => t.EntryPointSelectorName),
                            name);
                    });
        }

        #endregion

        #region Methods

        private void WriteFilesystem(ProjectDataFilesystem fs)
        {
            foreach (var file in fs.Files)
            {
                var duplicatePath = string.Empty;

                // Gets the target path under the project and, for some paths, a second duplicate
                // target through the ref argument.
                var relativePathWithDublicate = PathExtentendHelper.PathToRelativePathWithDublicate(file.Path, ref duplicatePath);

                CopyFiles(relativePathWithDublicate, file.Path);

                if (!string.IsNullOrWhiteSpace(duplicatePath))
                {
                    // The same captured file is copied a second time to the duplicate target.
                    CopyFiles(duplicatePath, file.Path);
                }

                if (worker.CancellationPending)
                {
                    // Each recursion level checks cancellation on its own, so a cancellation
                    // unwinds one level at a time.
                    return;
                }
            }

            foreach (var folder in fs.Folders)
            {
                var relativePath = PathExtentendHelper.PathToRelativePath(folder.Path);
                var msiFilesPath = $@"{thinAppBuildOptions.ThinAppProjectPath}\{relativePath}";
                // The folder is created before the recursive call copies its files, so the copy
                // targets inside it exist.
                ZlpIOHelper.CreateDirectory(msiFilesPath);

                if (worker.CancellationPending)
                {
                    return;
                }

                if (Directory.Exists(msiFilesPath))
                {
                    var rootDir = string.Empty;

                    // wrirte attribute for directive
                    var relativeDir = relativePath.Split(new[] { '\\' });

                    // Check the Macro part of the folder
                    if (relativeDir.Count() == 1)
                    {
                        // Here a single-segment path counts as its own root even without a
                        // trailing "%". BuildFolders would give such a path an empty root instead.
                        rootDir = relativePath;
                    }
                    else
                    {
                        // For "%ProgramFilesDir%\App\bin" the root is "%ProgramFilesDir%", so the
                        // folder is judged as a subfolder of that macro.
                        rootDir = relativeDir.First();
                    }

                    WriteAttributesIni(rootDir, msiFilesPath, relativePath);
                }

                // Recurses depth-first: the folder's files first, then its subfolders.
                WriteFilesystem(folder);
            }
        }

        private void CopyFiles(string targetPath, string sourcePath)
        {
            // The captured source lives under "<MsiGeneratorProjectName>_files", with the drive
            // colon removed (as the project's copy writes it). For example, "C:\App\a.dll" becomes "C\App\a.dll".
            var resultCopyPath = ZlpPathHelper.Combine(thinAppBuildOptions.ThinAppProjectPath, targetPath);

            // Combines the source path from the project path, the "_files" folder and the captured
            // path with its colons removed.
            var sourceCopyPath = ZlpPathHelper.Combine(thinAppBuildOptions.MsiGeneratorProjectPath,
                                      $"{thinAppBuildOptions.MsiGeneratorProjectName}_files",
                                      sourcePath.Replace(":", string.Empty));

            // try to copy for duplicate folders
            try
            {
                // The first attempt does not overwrite. If it fails, for example because a
                // duplicate target already exists or the path is too long, the long-path copy
                // retries with overwrite on.
                File.Copy(sourceCopyPath, resultCopyPath);
            }
            catch
            {
                try
                {
                    ZlpIOHelper.CopyFile(sourceCopyPath, resultCopyPath, true);
                }
                catch (Exception ex)
                {
                    // Only a failure of both attempts is reported. The walk then goes on with the
                    // next file.
                    OnUpdateStatus(BuildStatus.Warning, new CommonThinAppExeption("ThinAppLongPathError", ex));
                }
            }
        }

        /// <summary>
        /// Making files with the registry for the builder (format .txt)
        /// </summary>
        private void StoreRegistryItem(string KeyPath, ProjectDataRegistry reg, StreamWriter writer)
        {
            if (reg.Values.Any())
            {
                writer.WriteLine();
                // The header uses the full path of the first value. Appending "\" to both sides
                // matches whole key names only: a listed "HKCU\Software\A" matches
                // "HKCU\Software\A" and "HKCU\Software\A\B", but not "HKCU\Software\AB". Keys
                // without values write no header.
                var regPath = reg.Values.FirstOrDefault().FullPath;

                // Isolation for key: WriteCopy for a listed key and the keys below it (whole names only)
                writer.WriteLine(
                    $@"isolation_{(RegistryWriteCopyRepository.RegistryWriteCopyCollection.Any(t => (regPath + "\\").StartsWith(t + "\\", StringComparison.CurrentCultureIgnoreCase)) ? "WriteCopy" : "Full")} {regPath}");
            }

            foreach (RegValue item in reg.Values)
            {
                // Each value becomes two lines, its name and then its value.
                writer.WriteLine(item.Name);
                writer.WriteLine(item.Value);
            }

            foreach (ProjectDataRegistry item in reg.SubKeys)
            {
                if (this.worker.CancellationPending)
                {
                    return;
                }

                // Subkeys are written depth-first into the same writer, so one hive ends up in one
                // file. A cancellation ends the recursion at the current level.
                this.StoreRegistryItem(KeyPath + "\\" + item.Item, item, writer);
            }
        }

        /// <summary>
        /// Runs a tool hidden, streams its output lines as Building status messages, and treats any
        /// error output as failure.
        /// </summary>
        private void ExecuteProcess(string exePath, string arguments)
        {
            var processStartInfo = new ProcessStartInfo(exePath)
                                       {
                                           Arguments = arguments,
                                           CreateNoWindow = true,
                                           UseShellExecute = false,
                                           RedirectStandardInput = true,
                                           RedirectStandardError = true,
                                           RedirectStandardOutput = true
                                       };
            var proc = new Process { StartInfo = processStartInfo };
            string errorMessage = null;
            try
            {
                // binds the OutputDataReceived event
                proc.OutputDataReceived += (sender, args) =>
                {
                    // Blank output lines are not forwarded.
                    if (!string.IsNullOrWhiteSpace(args.Data))
                    {
                        this.OnUpdateStatus(BuildStatus.Building, null, args.Data);
                    }

                    // An output line starting with "Press" ends the process, so a tool
                    // waiting for a key press does not hold the build open.
                    if (args.Data != null && args.Data.StartsWith("Press"))
                    {
                        // Both exceptions are ignored, covering a process that has already exited
                        // or cannot be ended.
                        try { proc.Kill(); } catch (InvalidOperationException) { } catch (Win32Exception) { }
                    }
                };

                // binds the ErrorDataReceived event
                proc.ErrorDataReceived += (sender, args) =>
                {
                    if (!string.IsNullOrWhiteSpace(args.Data))
                    {
                        // Keeps only the first non-blank error line. Later lines do not replace
                        // it.
                        errorMessage = errorMessage ?? args.Data;
                    }

                    if (args.Data != null && args.Data.StartsWith("Press"))
                    {
                        try { proc.Kill(); } catch (InvalidOperationException) { } catch (Win32Exception) { }
                    }
                };

                proc.Start();

                // Asynchronous reading of the output
                proc.BeginErrorReadLine();
                // Both readers must start after Start and before WaitForExit, or the event
                // handlers would receive nothing.
                proc.BeginOutputReadLine();

                // This overload without a timeout also waits for the redirected streams to finish,
                // so errorMessage is complete when it is checked.
                proc.WaitForExit();

                if (errorMessage != null)
                {
                    // Failure is judged only by error output; the exit code is not read.
                    throw new Exception(errorMessage);
                }
            }
            finally
            {
                // Disposal runs whether the tool succeeds, fails to start or reports an error.
                proc?.Dispose();
            }
        }

        #endregion
    }
}
