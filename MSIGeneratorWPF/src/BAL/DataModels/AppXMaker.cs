/*
 * Builds UWP packages (APPX or MSIX) from a diff model, one package per target architecture, and
 * optionally bundles, signs and wraps them in an app installer. BuildUwpPackages validates the
 * model, empties the Output folder and runs MgpToAppXConverter through file system, registry,
 * manifest, package, signing and bundle steps. Heavy steps run on worker tasks, and the shared
 * CancellationTokenSource is checked between them. Converter progress and final status go to the
 * UI through the MVVM Light Messenger, and the finally block always clears the running flag and
 * detaches the progress handler.
 */
using AppXBuilder;
using BusinessLayer.Common;
using BusinessLayer.Common.AppX;
using BusinessLayer.Common.AppX.Manifest;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.DiffModel;
using GalaSoft.MvvmLight.Messaging;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;
using VALVINEX.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using ZetaLongPaths;
using Manifest = BusinessLayer.Common.AppX.Manifest;

namespace MSIGeneratorWPF.BAL.DataModels
{
    /// <summary>
    /// Contains UWP package building logic.
    /// </summary>
    public class AppXMaker
    {
        /// <summary>
        /// Name of the subfolder under Output that holds the per-architecture manifests handed to
        /// the callback for editing.
        /// </summary>
        public const string ManifestsForEditFolderName = "Manifest";
        /// <summary>
        /// Subfolder appended to the caller's result path; everything the build produces goes under
        /// it.
        /// </summary>
        public const string OutputFolderName = "Output";

        /// <summary>
        /// File name the manifest takes when copied into the PackageRoot folder before each package
        /// is built.
        /// </summary>
        private const string AppXManifestFileName = "AppxManifest.xml";

        /// <summary>
        /// Maps the chosen format to the extension of a single-architecture package; also used to
        /// rename MSIX files to the APPX extension for signing on older OS builds.
        /// </summary>
        private static readonly Dictionary<UwpPackageFormatEnum, string> formatExtensions = new Dictionary<UwpPackageFormatEnum, string>
                                                                                             {
                                                                                                 { UwpPackageFormatEnum.APPX, "appx" },
                                                                                                 { UwpPackageFormatEnum.MSIX, "msix" },
                                                                                             };

        /// <summary>
        /// Maps the chosen format to the bundle extension used for both the bundle file and the app
        /// installer's bundle path.
        /// </summary>
        private static readonly Dictionary<UwpPackageFormatEnum, string> bundleExtensions = new Dictionary<UwpPackageFormatEnum, string>
                                                                                            {
                                                                                                { UwpPackageFormatEnum.APPX, "appxbundle" },
                                                                                                { UwpPackageFormatEnum.MSIX, "msixbundle" },
                                                                                            };


        /// <summary>
        /// Initializes a new instance of the <see cref="AppXMaker" /> class.
        /// </summary>
        public AppXMaker()
        {
        }

        /// <summary>
        /// Recreated at the start of every build, so a caller cancelling through it affects only
        /// the build currently running; also cancelled internally when the manifest callback
        /// returns false.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource { get; private set; }

        /// <summary>
        /// Builds UWP packages
        /// </summary>
        public async Task BuildUwpPackages(DiffFile diffModel, string resultPath, CreatePackageContext context, Func<string, List<string>, bool> callbackAction, List<AppxArchitectureEnum> targetArchitectures)
        {
            // BuildAppx true selects APPX, otherwise MSIX; the choice fixes both the package and
            // bundle extensions.
            var format = diffModel.AppXProperties.BuildAppx ? UwpPackageFormatEnum.APPX : UwpPackageFormatEnum.MSIX;
            // The parameter is rebound, so every later path is relative to the Output subfolder,
            // e.g. "C:\out" becomes "C:\out\Output".
            resultPath = ZlpPathHelper.Combine(resultPath, OutputFolderName);
            CancellationTokenSource = new CancellationTokenSource();
            // The converter receives the same token source, so it shares cancellation with this
            // method.
            var mgpToAppXConverter = new MgpToAppXConverter(diffModel, resultPath, CancellationTokenSource);

            try
            {
                try
                {
                    mgpToAppXConverter.ValidatePackageProperties();

                    #region Validation

                    // A model that fails validation ends the build silently here; the finally
                    // block still resets the running flag.
                    if (!AppxModelValidationHelper.ValidateModel(diffModel))
                    {
                        return;
                    }

                    if (!ZlpIOHelper.DirectoryExists(resultPath))
                    {
                        Logger.Log(LogLevel.INFO, "Output directory was created");
                        ZlpIOHelper.CreateDirectory(resultPath);
                    }
                    else
                    {
                        Logger.Log(LogLevel.INFO, "Deleting Output directory start");
                        // Walks the tree iteratively with a stack and gathers files from every
                        // level first, so all files are deleted before any directory; the Output
                        // folder itself is kept.
                        ZlpDirectoryInfo rootDir = new ZlpDirectoryInfo(resultPath);
                        List<ZlpFileInfo> files = new List<ZlpFileInfo>();
                        Stack<ZlpDirectoryInfo> directoriesToProceed = new Stack<ZlpDirectoryInfo>();
                        directoriesToProceed.Push(rootDir);
                        while (directoriesToProceed.Any())
                        {
                            var dir = directoriesToProceed.Pop();
                            files.AddRange(dir.GetFiles());
                            dir.GetDirectories().ToList().ForEach(subdir => directoriesToProceed.Push(subdir));
                        }

                        foreach (var file in files)
                        {
                            try
                            {
                                // The first file that cannot be deleted stops the whole build
                                // after logging and reporting its path.
                                file.Delete();
                            }
                            catch (Exception exception)
                            {
                                string message = string.Format(Messages.GetText("UWP_Build_FileDeleteError"), file.OriginalPath);
                                Logger.Log(LogLevel.ERROR, exception, message);
                                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.ERROR, message));
                                return;
                            }
                        }

                        // Only top-level subfolders are listed; Delete(true) removes each one with
                        // its contents, which are already empty of files.
                        foreach (var directory in rootDir.GetDirectories())
                        {
                            try
                            {
                                directory.Delete(true);
                            }
                            catch (Exception exception)
                            {
                                string message = string.Format(Messages.GetText("UWP_Build_DirectoryDeleteError"), directory.OriginalPath);
                                Logger.Log(LogLevel.ERROR, exception, message);
                                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.ERROR, message));
                                return;
                            }
                        }

                        Logger.Log(LogLevel.INFO, "Deleting Output directory completed");
                    }

                    // Subscribed only after cleanup succeeds; the finally block unsubscribes on
                    // every exit.
                    mgpToAppXConverter.ConversionProgressChanged += MgpToAppXConverterOnConversionProgressChanged;
                    // File system and registry conversion run off the calling thread, with a
                    // cancellation check between them so registry conversion is skipped once
                    // cancelled.
                    await Task.Run(() =>
                                   {
                                       Logger.Log(LogLevel.INFO, "Building FileSystem start");
                                       mgpToAppXConverter.ValidatePackagePropertiesAndBuildFileSystem();
                                       Logger.Log(LogLevel.INFO, "Building FileSystem finished");
                                       CancellationTokenSource.Token.ThrowIfCancellationRequested();
                                       Logger.Log(LogLevel.INFO, "Registry converting start");
                                       mgpToAppXConverter.ConvertRegistry();
                                       Logger.Log(LogLevel.INFO, "Registry converting finished");
                                   });

                    #endregion

                    CancellationTokenSource.Token.ThrowIfCancellationRequested();

                    Logger.Log(LogLevel.INFO, "Creating Manifest folder start");
                    string manifestFolder = ZlpPathHelper.Combine(resultPath, ManifestsForEditFolderName);
                    // Clearing and then recreating leaves an empty Manifest folder, so stale
                    // manifests from a previous run cannot reach the callback.
                    ZlpIOHelper.DeleteDirectoryContents(manifestFolder, true);
                    ZlpIOHelper.CreateDirectory(manifestFolder);
                    Logger.Log(LogLevel.INFO, "Creating Manifest folder completed");

                    // Used verbatim as the suffix of every package and bundle file name.
                    string guid13Digits = diffModel.AppXProperties.PackageGuid;
                    
                    var packageArchitectures = targetArchitectures.Select((architecture) =>
                                               {
                                                   var item = new PackageArchitectureInfo { Architecture = architecture };
                                                   item.ManifestFileName = ZlpPathHelper.Combine(manifestFolder, "Manifest_" + architecture + ".xml");
                                                   item.PackageFilePath = ZlpPathHelper.Combine(resultPath, diffModel.AppXProperties.AppName + "_" + diffModel.AppXProperties.Version + "_" + architecture + "_" + guid13Digits + "." + formatExtensions[format]);
                                                   return item;
                                               }).ToList();

                    Logger.Log(LogLevel.INFO, "Generating manifest files start");
                    // Manifests are generated one at a time, each on its own task, with
                    // cancellation checked before each.
                    foreach (var appxArchitecture in packageArchitectures)
                    {
                        CancellationTokenSource.Token.ThrowIfCancellationRequested();
                        await Task.Run(() => mgpToAppXConverter.GenerateManifestFile(appxArchitecture.Architecture, appxArchitecture.ManifestFileName));
                    }
                    Logger.Log(LogLevel.INFO, "Generating manifest files completed");

                    CancellationTokenSource.Token.ThrowIfCancellationRequested();

                    var manifestFileNames = packageArchitectures.Select((item) =>  item.ManifestFileName).ToList();
                    // With no callback, the edit step and the bundle identity check are both
                    // skipped.
                    if (callbackAction != null)
                    {
                        // The callback gets the manifest folder and paths and may edit them;
                        // returning false cancels, and the check at the next
                        // ThrowIfCancellationRequested ends the build as a cancellation.
                        if (!callbackAction(manifestFolder, manifestFileNames))
                        {
                            CancellationTokenSource.Cancel();
                        }
                        else if (diffModel.AppXProperties.CreateBundle)
                        {
                            // For a bundle, every manifest that has an Identity element must carry
                            // the same Name, Publisher and Version as the first such manifest; the
                            // first one only records the reference values.
                            bool isFirstIdentity = true;
                            string firstIdentityName = null;
                            string firstIdentityPublisher = null;
                            string firstIdentityVersion = null;

                            foreach (var manifestFileName in manifestFileNames)
                            {
                                var xml = new System.Xml.XmlDocument();
                                // Loading with no resolver stops the XML document from fetching
                                // external DTDs or entities while reading the manifest.
                                xml.XmlResolver = null;
                                xml.Load(manifestFileName);

                                // Only direct children of the root are searched, matched by exact
                                // qualified name; manifests without one are skipped entirely.
                                var identityNode = xml.DocumentElement.ChildNodes.OfType<System.Xml.XmlNode>().FirstOrDefault(child => child.Name == "Identity");
                                if (identityNode != null)
                                {
                                    if (isFirstIdentity)
                                    {
                                        firstIdentityName = identityNode.Attributes?.OfType<System.Xml.XmlAttribute>().FirstOrDefault(attribute => attribute.Name == "Name")?.Value;
                                        firstIdentityPublisher = identityNode.Attributes?.OfType<System.Xml.XmlAttribute>().FirstOrDefault(attribute => attribute.Name == "Publisher")?.Value;
                                        firstIdentityVersion = identityNode.Attributes?.OfType<System.Xml.XmlAttribute>().FirstOrDefault(attribute => attribute.Name == "Version")?.Value;

                                        isFirstIdentity = false;
                                        continue;
                                    }

                                    // string.Equals treats two missing attributes as equal, so
                                    // null matches null.
                                    if (string.Equals(firstIdentityName, identityNode.Attributes?.OfType<System.Xml.XmlAttribute>().FirstOrDefault(attribute => attribute.Name == "Name")?.Value) &&
                                        string.Equals(firstIdentityPublisher, identityNode.Attributes?.OfType<System.Xml.XmlAttribute>().FirstOrDefault(attribute => attribute.Name == "Publisher")?.Value) &&
                                        string.Equals(firstIdentityVersion, identityNode.Attributes?.OfType<System.Xml.XmlAttribute>().FirstOrDefault(attribute => attribute.Name == "Version")?.Value))
                                    {
                                        continue;
                                    }

                                    // A mismatch is caught by the general handler below and
                                    // reported to the UI as an error.
                                    throw new InvalidOperationException(Messages.GetText("ManifestValidation_IdentityMessage"));
                                }
                            }
                        }
                    }

                    CancellationTokenSource.Token.ThrowIfCancellationRequested();

                    foreach (var appxArchitecture in packageArchitectures)
                    {
                        // Every architecture copies its manifest to the same PackageRoot path,
                        // overwriting the previous one, so the packages must be built in this
                        // order, one after another.
                        var packageRootManifestPath = ZlpPathHelper.Combine(ZlpPathHelper.Combine(resultPath, "PackageRoot"), AppXManifestFileName);
                        ZlpIOHelper.CopyFile(appxArchitecture.ManifestFileName, packageRootManifestPath, true);

                        await Task.Run(() =>
                                       {
                                           CancellationTokenSource.Token.ThrowIfCancellationRequested();
                                           mgpToAppXConverter.BuildPackage(appxArchitecture.PackageFilePath);

                                           CancellationTokenSource.Token.ThrowIfCancellationRequested();

                                           if (diffModel.AppXProperties.ToSign)
                                           {
                                               // MSIX packages on OS builds below 17701 are renamed
                                               // to the .appx extension, signed, then renamed back
                                               // to their MSIX path.
                                               if (format == UwpPackageFormatEnum.MSIX && Environment.OSVersion.Version.Build < 17701)
                                               {
                                                   Logger.Log(LogLevel.INFO, "Signing package with rename start");

                                                   var filePath = appxArchitecture.PackageFilePath;
                                                   ZlpFileInfo packageFile = new ZlpFileInfo(filePath);
                                                   filePath = ZlpPathHelper.ChangeExtension(filePath, formatExtensions[UwpPackageFormatEnum.APPX]);

                                                   Logger.Log(LogLevel.INFO, "Renaming start start");
                                                   packageFile.MoveTo(filePath);
                                                   Logger.Log(LogLevel.INFO, "Renaming start finished");

                                                   mgpToAppXConverter.SignPackage(filePath);

                                                   Logger.Log(LogLevel.INFO, "Renaming back start");
                                                   ZlpFileInfo signedFile = new ZlpFileInfo(filePath);
                                                   signedFile.MoveTo(appxArchitecture.PackageFilePath);
                                                   Logger.Log(LogLevel.INFO, "Renaming back start");

                                                   Logger.Log(LogLevel.INFO, "Signing package with rename finished");

                                                   // Leaves only the task lambda, skipping the normal
                                                   // signing path below; the loop continues with the
                                                   // next architecture.
                                                   return;
                                               }

                                               Logger.Log(LogLevel.INFO, "Signing package start");
                                               mgpToAppXConverter.SignPackage(appxArchitecture.PackageFilePath);
                                               Logger.Log(LogLevel.INFO, "Signing package finished");
                                           }
                                       });

                        CancellationTokenSource.Token.ThrowIfCancellationRequested();
                    }

                    // The bundle is created from all per-architecture packages, which are then
                    // deleted, so only the bundle remains.
                    if (diffModel.AppXProperties.CreateBundle)
                    {
                        await Task.Run(() =>
                                       {
                                           var packageFilePaths = packageArchitectures.Select((architecture) => architecture.PackageFilePath).ToList();
                                           var bundleFilePath = ZlpPathHelper.Combine(resultPath,
                                                                                      diffModel.AppXProperties.AppName + "_" + diffModel.AppXProperties.Version + "_" + guid13Digits + "." + bundleExtensions[format]);
                                           mgpToAppXConverter.CreateBundle(packageFilePaths, bundleFilePath);

                                           CancellationTokenSource.Token.ThrowIfCancellationRequested();

                                           foreach (var appxArchitecture in packageArchitectures)
                                           {
                                               ZlpIOHelper.DeleteFile(appxArchitecture.PackageFilePath);
                                           }

                                           CancellationTokenSource.Token.ThrowIfCancellationRequested();

                                           // The bundle is signed here, under the same ToSign
                                           // setting as the per-architecture packages above.
                                           if (diffModel.AppXProperties.ToSign)
                                           {
                                               mgpToAppXConverter.SignPackage(bundleFilePath);
                                           }
                                       });
                    }

                    // Catches a cancellation requested after the last token check, so no app
                    // installer or success message follows it.
                    if (CancellationTokenSource.IsCancellationRequested)
                    {
                        return;
                    }

                    if (diffModel.AppXProperties.GenerateAppInstaller)
                    {
                        // Rebuilds the same path the bundle step used, so the app installer refers
                        // to that bundle file name.
                        var bundleFilePath = ZlpPathHelper.Combine(resultPath,
                                                                   diffModel.AppXProperties.AppName + "_" + diffModel.AppXProperties.Version + "_" + guid13Digits + "." + bundleExtensions[format]);
                        mgpToAppXConverter.CreateAppInstaller(bundleFilePath, packageArchitectures);
                    }

                    // The success message is sent only for a build that was not cancelled.
                    if (!CancellationTokenSource.IsCancellationRequested)
                    {
                        SoundPlayer complete = new SoundPlayer();
                        complete.Play();

                        Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.INFO, Messages.GetText("OperationSuccessfully")));
                    }
                }
                catch (OperationCanceledException)
                {
                    Logger.Log(LogLevel.NOTE, "Operation was canceled by user");
                }
                catch (Exception ex)
                {
                    context.CreatePackageIsRunning = false;
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.ERROR, ex.Message));
                    Logger.Log(LogLevel.ERROR, ex, ex.Message);
                    return;
                }
            }
            finally
            {
                // Runs after every exit, including the early returns during validation and
                // cleanup.
                if (CancellationTokenSource.IsCancellationRequested)
                {
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.INFO, Messages.GetText("CANCELLATION_Done")));
                }

                // Static flag, so it is reset for every diff model, not just this one.
                DiffFile.IsChanged = false;
                context.CreatePackageIsRunning = false;
                mgpToAppXConverter.ConversionProgressChanged -= MgpToAppXConverterOnConversionProgressChanged;
            }
        }

        /// <summary>
        /// Forwards converter progress to the UI log: Error steps appear as warnings, Success and
        /// every other type as information.
        /// </summary>
        private void MgpToAppXConverterOnConversionProgressChanged(object sender, BusinessLayer.Common.BaseConverter.ConversionProgressEventArgs conversionProgressEventArgs)
        {
            switch (conversionProgressEventArgs.MessageType)
            {
                case BusinessLayer.Common.BaseConverter.ProgressMessageType.Success:
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.INFO, conversionProgressEventArgs.ConversionStep));
                    break;
                case BusinessLayer.Common.BaseConverter.ProgressMessageType.Error:
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.WARNING, conversionProgressEventArgs.ConversionStep));
                    break;
                default:
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.INFO, conversionProgressEventArgs.ConversionStep));
                    break;
            }
        }
    }
}
