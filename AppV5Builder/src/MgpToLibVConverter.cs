/*
 * Builds an App-V package from a diff file and writes it to a destination directory. BuildPackage
 * either creates a fresh package or reuses a preloaded one after clearing it, then lets the
 * package builder fill each subsystem in a fixed order. Convert then adds the user and deployment
 * configurations, sets the output file names and saves. A fresh package replaces any earlier files
 * of the same name, while a reused one is saved under a numbered name if the base .appv file
 * already exists. The package field is shared state that only BuildPackage sets, so Convert must
 * run it first.
 */
using BusinessLayer;
using BusinessLayer.Common.BaseConverter;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using Lorvevo.LibV;
using Lorvevo.LibV.IntegrationSubsystems;
using Lorvevo.LibV.PackageFiles;
using VALVINEX.Common.Logging;
using System;
using System.IO;
using System.Linq;
using System.ComponentModel;
using ZetaLongPaths;

namespace AppV5Builder
{
    public class MgpToLibVConverter : BasicPackageConverver
    {
        /// <summary>
        /// Null until BuildPackage runs; returned through ConvertPackage's out parameter after
        /// saving.
        /// </summary>
        private AppVPackage package;
        private readonly string packageName;
        private readonly DiffFile diff;
        private readonly ILibVPackageBuilder libVPackageBuilder;

        public MgpToLibVConverter(DiffFile diffFileModel, string destinationPackagePath)
        {
            LibV.SupplyLicense("LIBV-LICENSE-KEY-PLACEHOLDER");
            diff = diffFileModel;
            DestinationPackagePath = destinationPackagePath;
            packageName = diff.AppVGenerator.Appv5PackageName;
            // The builder receives the progress handler, so its steps report through the same
            // channel as this converter.
            libVPackageBuilder = new DiffFileLibVPackageBuilder(diff, OnConversionProgressChanged);
        }

        /// <summary>
        /// Hands back the same package instance that Convert built and saved.
        /// </summary>
        public ConversionResults ConvertPackage(out AppVPackage resultPackage)
        {
            var result = ConvertPackage();
            resultPackage = this.package;
            return result;
        }

        public override ConversionResults ConvertPackage()
        {
            return Convert();
        }

        /// <summary>
        /// Adds "Name_UserConfig" and "Name_DeploymentConfig" only when no configuration with that
        /// name exists (ignoring case), so a reused package does not get duplicates. For
        /// packageName "Foo" it returns "Foo_UserConfig" and outputs "Foo_DeploymentConfig".
        /// </summary>
        private string AddConfigs(out string deploymentConfigName)
        {
            var userConfigName = $"{packageName}_UserConfig";
            if (package.Sources.DynamicConfigurations.FirstOrDefault(dc => userConfigName.Equals(dc.Name, StringComparison.OrdinalIgnoreCase)) == null)
            {
                package.Sources.AddNewConfiguration(userConfigName, DynamicConfigurationFileType.UserConfiguration);
            }

            var deploymentConfigurationName = $"{packageName}_DeploymentConfig";
            if (package.Sources.DynamicConfigurations.FirstOrDefault(dc => deploymentConfigurationName.Equals(dc.Name, StringComparison.OrdinalIgnoreCase)) == null)
            {
                package.Sources.AddNewConfiguration(deploymentConfigurationName, DynamicConfigurationFileType.DeploymentConfiguration);
            }
            deploymentConfigName = deploymentConfigurationName;
            return userConfigName;
        }

        public AppVPackage BuildPackage()
        {
            try
            {
                OnConversionProgressChanged(Messages.GetText("Appv_Build_Progress_Initializing_Package"));

                // Without a primary virtual directory a random one is created, such as c:\
                // followed by a new GUID.
                var virtualDir = string.IsNullOrEmpty(diff.AppVGenerator.PrimaryVirtualAppDir)
                    ? $"c:\\{Guid.NewGuid()}"
                    : diff.AppVGenerator.PrimaryVirtualAppDir;

                if (GeneralConfiguration.AppvPackage == null)
                {
                    package = AppVPackage.Create(packageName, virtualDir, diff.Is64Bit,
                        AppVFormatVersionHelper.MgpToLibV(diff.AppVGenerator.AppVFormatVersion), null);
                }
                else
                {
                    package = (AppVPackage)GeneralConfiguration.AppvPackage;
                    package.ChangeFormatVersion(AppVFormatVersionHelper.MgpToLibV(diff.AppVGenerator.AppVFormatVersion));
                    // A reused package keeps its properties and configurations, but these
                    // subsystems are emptied so the later Init calls rebuild them from the current
                    // diff instead of adding to old content.
                    libVPackageBuilder.ClearRegistrySystem(package);
                    libVPackageBuilder.ClearFileSystem(package);
                    libVPackageBuilder.ClearShortcutsAndApplications(package);
                    libVPackageBuilder.ClearServices(package);
                    libVPackageBuilder.ClearComSubsystem(package);
                    libVPackageBuilder.ClearEnvironmentVariables(package);
                    libVPackageBuilder.ClearSoftwareClients(package);
                    libVPackageBuilder.ClearProductsInfo(package);
                    libVPackageBuilder.ClearFta(package);
                    libVPackageBuilder.CleanFonts(package);
                }

                package.Properties.Description = diff.AppVGenerator.PackageDescription;
                package.Properties.Is64BitPackage = diff.Is64Bit;

                // The Init calls run in a fixed order after the package has been created or
                // cleared.
                libVPackageBuilder.InitVirtualFilesystem(package);
                libVPackageBuilder.InitApplications(package);
                libVPackageBuilder.InitShortcuts(package, DestinationPackagePath);
                libVPackageBuilder.InitRegistry(package);
                libVPackageBuilder.InitServices(package);
                libVPackageBuilder.InitAdvancedOptions(package);
                libVPackageBuilder.InitStreaming(package);

                // ProgIds are converted once and the same list is passed to the COM, association,
                // capabilities and ProgId steps.
                var progIds = ProgIDMapper.ConnvertToListOfAppVProgID(diff.AppVGenerator.ProgIds, package).ToList();

                libVPackageBuilder.InitCOM(progIds, this.package);
                libVPackageBuilder.InitBrowserPlugin(package);
                libVPackageBuilder.InitFta(progIds, package);
                libVPackageBuilder.InitAppCapabilities(progIds, package);
                var urlProtocols = UrlProtocolsMapper.ConnvertToListOfAppVUrlProtocols(diff.AppVGenerator.Urls, package).ToList();
                libVPackageBuilder.InitUrlProtocols(urlProtocols, package);
                libVPackageBuilder.InitAppPaths(package);
                libVPackageBuilder.InitEnvironmentVariables(package);
                libVPackageBuilder.InitSoftwareClients(package);
                libVPackageBuilder.InitProductsInfo(package);
                libVPackageBuilder.InitProgIds(package, progIds);
                libVPackageBuilder.InitFonts(package);
                return package;
            }
            catch (Exception ex)
            {
                // The library is disposed before rethrowing, so this converter cannot be used
                // again after a failed build. The reason (a licence refusal too) is reported first.
                Logger.Log(LogLevel.ERROR, ex, ex.Message);
                OnConversionProgressChanged(ex.Message, ProgressMessageType.Error);
                LibV.Dispose();
                throw new Exception(Messages.GetText("FailedToBuildAppVPackage"));
            }
        }

        /// <summary>
        /// Runs BuildPackage first because the steps below use the package it assigns.
        /// </summary>
        private ConversionResults Convert()
        {
            BuildPackage();
            var deploymentConfigName = string.Empty;
            var userConfigName = AddConfigs(out deploymentConfigName);
            package.Properties.DisplayName = packageName;
            package.Sources.PackageFile.FileName = $"{packageName}.appv";
            package.Sources[userConfigName].FileName = $"{package.Sources[userConfigName].Name}.xml";
            package.Sources[deploymentConfigName].FileName = $"{package.Sources[deploymentConfigName].Name}.xml";

            Console.Write("Enter directory to create package files to: ");

            // With no destination the package and library are closed here and the conversion
            // stops.
            if (string.IsNullOrEmpty(DestinationPackagePath))
            {
                package.Close();
                LibV.Dispose();
                throw new InvalidOperationException("Destination package path is empty.");
            }

            try
            {
                OnConversionProgressChanged(Messages.GetText("Appv_Build_Progress_Saving_package"));
                var di = new ZlpDirectoryInfo(DestinationPackagePath);
                if (!di.Exists)
                {
                    di.Create();
                }
                // A fresh package replaces the four output files of the same name before saving,
                // and is closed afterwards.
                if (GeneralConfiguration.AppvPackage == null)
                {
                    DeleteFileIfExists(Path.Combine(DestinationPackagePath, $"{packageName}.appv"));
                    DeleteFileIfExists(Path.Combine(DestinationPackagePath, $"{packageName}.msi"));
                    DeleteFileIfExists(Path.Combine(DestinationPackagePath, $"{packageName}_DeploymentConfig.xml"));
                    DeleteFileIfExists(Path.Combine(DestinationPackagePath, $"{packageName}_UserConfig.xml"));
                    package.Save(this.DestinationPackagePath, AppVSaveOptions.None, false, new AppVPackageSaveProgressCallback(ProgressCallback));
                    package.Close();
                }
                else
                {
                    // A reused package is not deleted first; if Foo.appv already exists it is
                    // saved under the next free numbered name.
                    IncrementPackageVersion();
                    package.Save(this.DestinationPackagePath, AppVSaveOptions.None, true, new AppVPackageSaveProgressCallback(ProgressCallback));
                }

            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.ERROR, ex, ex.Message);
                // The bare rethrow keeps the original exception and stack trace, unlike the
                // wrapped exception thrown by BuildPackage.
                throw;
            }
            finally
            {
                // The library is disposed on every path, success or failure, so this converter
                // cannot save again.
                LibV.Dispose();
            }

            return ConversionResults.Succeded;
        }

        /// <summary>
        /// Changes only the package file name; an existing Foo.appv is left untouched and the new
        /// package is written beside it.
        /// </summary>
        private void IncrementPackageVersion()
        {
            if (package == null)
            {
                throw new InvalidEnumArgumentException("AppVPackage package is null");
            }

            if (File.Exists(Path.Combine(DestinationPackagePath, $"{packageName}.appv")))
            {
                package.Sources.PackageFile.FileName = GetIncrementalFileName(Path.Combine(DestinationPackagePath, $"{packageName}.appv"), packageName);
            }
        }

        /// <summary>
        /// Tries Name_1.appv, Name_2.appv and so on in the directory of originalPath and returns
        /// the first name with no file; with Foo.appv and Foo_1.appv present it returns
        /// "Foo_2.appv". It returns a bare file name, not a path. If every name up to _999 exists,
        /// the loop ends and "Foo_999.appv" is returned anyway.
        /// </summary>
        private static string GetIncrementalFileName(string originalPath, string packageName)
        {
            if (string.IsNullOrEmpty(originalPath) || string.IsNullOrEmpty(packageName))
            {
                throw new InvalidEnumArgumentException();
            }

            var fileInfo = new ZlpFileInfo(originalPath);
            var newNameWOExtension = packageName;
            var newName = "";

            for (var i = 1; i < 1000; i++)
            {
                newName = $"{newNameWOExtension}_{i}{".appv"}";
                if (!new ZlpFileInfo(fileInfo.DirectoryName + "\\" + newName).Exists)
                {
                    break;
                }
            }
            return newName;
        }

        /// <summary>
        /// A missing file is not an error; the file is deleted only when it exists.
        /// </summary>
        private void DeleteFileIfExists(string filePath)
        {
            var fi = new ZlpFileInfo(filePath);

            if (fi.Exists)
            {
                fi.Delete();
            }
        }

        private void ProgressCallback(AppVPackageSavePhase savePhase, int progress)
        {
        }
    }
}
