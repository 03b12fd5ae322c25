/*
 * Builds .appinstaller XML files that point at a built bundle or at each built package. Build
 * picks the mode. With bundling on it calls Create once for the bundle path. Otherwise it calls
 * Create once per architecture entry from the constructor's list. Create fills an AppInstaller
 * object from the DiffFile's AppX properties and serializes it with a namespace chosen by whether
 * update settings are present. It writes the file next to the package and reports the result
 * through the progress callback. A failure in any Create call is logged and reported as a failed
 * progress message instead of being thrown to the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

using BusinessLayer.Common;
using BaseConverter = BusinessLayer.Common.BaseConverter;
using BusinessLayer.DiffModel;

using BusinessLayer.Common.AppX.AppInstallerSupport;

using VALVINEX.Common.Logging;

using ZetaLongPaths;

namespace AppXBuilder.UwpClient
{
    public class AppInstallerWriter
    {
        private const string namespaceVersion1 = "http://schemas.microsoft.com/appx/appinstaller/2017";
        private const string namespaceVersion2 = "http://schemas.microsoft.com/appx/appinstaller/2017/2";
        private const string extension = ".appinstaller";

        private string bundleFileName;
        /// <summary>
        /// Holds one entry per built package. The list is used only when no bundle is created, and
        /// each entry gives a package path and an architecture.
        /// </summary>
        private System.Collections.Generic.List<BusinessLayer.Common.AppX.PackageArchitectureInfo> packageArhitecturesInfos;
        /// <summary>
        /// Receives the success message for each written file and the failure message from Build.
        /// It is invoked without a null check.
        /// </summary>
        private Action<BaseConverter.ConversionProgressEventArgs> onConversionProgressChanged;

        public AppInstallerWriter(
            string bundleFileName,
            System.Collections.Generic.List<BusinessLayer.Common.AppX.PackageArchitectureInfo> packageArhitecturesInfos,
            Action<BaseConverter.ConversionProgressEventArgs> onConversionProgressChanged)
        {
            this.bundleFileName = bundleFileName;
            this.packageArhitecturesInfos = packageArhitecturesInfos;
            this.onConversionProgressChanged = onConversionProgressChanged;
        }

        /// <summary>
        /// Writes either one installer for the bundle or one per package. The try wraps the whole
        /// loop, so an exception on one package stops the remaining ones and becomes a single
        /// FAILED progress message. Nothing propagates to the caller.
        /// </summary>
        public void Build(DiffFile diffFile)
        {
            try
            {
                if (diffFile.AppXProperties.CreateBundle)
                {
                    Logger.Log(LogLevel.Information, $"Generating app installer for bundle '{bundleFileName}'");
                    // Bundle mode passes an empty architecture. Create then names the file
                    // AppName_bundle.appinstaller and never uses the architecture.
                    this.Create(diffFile, this.bundleFileName, string.Empty, true);
                }
                else
                {
                    foreach (var packageArhitecturesInfo in this.packageArhitecturesInfos)
                    {
                        Logger.Log(LogLevel.Information, $"Generating app installer for package '{packageArhitecturesInfo}'");
                        // The architecture text becomes part of the file name: AppName 'MyApp'
                        // with x64 gives 'MyApp_x64.appinstaller'. Two entries with the same
                        // architecture in the same folder map to the same path, and the later one
                        // replaces the earlier.
                        this.Create(diffFile, packageArhitecturesInfo.PackageFilePath, packageArhitecturesInfo.Architecture.ToString(), false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, "Generating app installer failed.", ex);
                this.onConversionProgressChanged(new BaseConverter.ConversionProgressEventArgs($"Generating the appinstaller file failed.", BaseConverter.ProgressMessageType.FAILED));
            }
        }

        /// <summary>
        /// Maps the DiffFile settings onto the serializable AppInstaller model and writes it beside
        /// packagePath. MainPackage wins over OptionalPackage when both are set. With neither set,
        /// no package element is written.
        /// </summary>
        private void Create(DiffFile diffFile, string packagePath, string architecture, bool isBundle)
        {
            var appInstaller = new AppInstaller()
            {
                Version = diffFile.AppXProperties.AppInstaller.Version,
            };

            // Only the file name of the package is kept. It is appended to DownloadUrl, so the
            // package is expected to sit directly under that URL.
            var packagePathOnAzure = ZlpPathHelper.GetFileNameFromFilePath(packagePath);

            string fileName;
            if (isBundle)
            {
                fileName = diffFile.AppXProperties.AppName + "_bundle" + extension;
            }
            else
            {
                fileName = diffFile.AppXProperties.AppName + "_" + architecture + extension;
            }

            // The output goes into the same folder as the package or bundle.
            var outputAppInstaller = ZlpPathHelper.Combine(Path.GetDirectoryName(packagePath), fileName);

            // This is plain concatenation with no separator added, so PublishUrl must already end
            // with its path separator for the file name to land in the right place.
            appInstaller.Uri = diffFile.AppXProperties.AppInstaller.PublishUrl + fileName;
            if (diffFile.AppXProperties.AppInstaller.MainPackage)
            {
                if (isBundle)
                {
                    appInstaller.MainBundle = new AppInstallerMainBundle();
                    appInstaller.MainBundle.Name = diffFile.AppXProperties.AppName;
                    appInstaller.MainBundle.Publisher = diffFile.AppXProperties.Publisher;
                    appInstaller.MainBundle.Version = diffFile.AppXProperties.Version;
                    appInstaller.MainBundle.Uri = diffFile.AppXProperties.AppInstaller.DownloadUrl + packagePathOnAzure;
                }
                else
                {
                    appInstaller.MainPackage = new AppInstallerMainPackage();
                    appInstaller.MainPackage.Name = diffFile.AppXProperties.AppName;
                    appInstaller.MainPackage.Publisher = diffFile.AppXProperties.Publisher;
                    appInstaller.MainPackage.Version = diffFile.AppXProperties.Version;
                    // Only the non-bundle paths set ProcessorArchitecture. Bundle entries carry no
                    // architecture.
                    appInstaller.MainPackage.ProcessorArchitecture = architecture;
                    appInstaller.MainPackage.Uri = diffFile.AppXProperties.AppInstaller.DownloadUrl + packagePathOnAzure;
                }
            }
            else if (diffFile.AppXProperties.AppInstaller.OptionalPackage)
            {
                // The optional-package element gets a single-element array holding either a Bundle
                // or a Package entry, never both.
                appInstaller.OptionalPackages = new AppInstallerOptionalPackages();
                if (isBundle)
                {
                    appInstaller.OptionalPackages.Bundle = new[] 
                    {
                        new AppInstallerOptionalPackagesBundle()
                        {
                            Name = diffFile.AppXProperties.AppName,
                            Publisher = diffFile.AppXProperties.Publisher,
                            Version = diffFile.AppXProperties.Version,
                            Uri = diffFile.AppXProperties.AppInstaller.DownloadUrl + packagePathOnAzure,
                        },
                    };
                }
                else
                {
                    appInstaller.OptionalPackages.Package = new[]
                    {
                        new AppInstallerOptionalPackagesPackage()
                        {
                            Name = diffFile.AppXProperties.AppName,
                            Publisher = diffFile.AppXProperties.Publisher,
                            Version = diffFile.AppXProperties.Version,
                            ProcessorArchitecture = architecture,
                            Uri = diffFile.AppXProperties.AppInstaller.DownloadUrl + packagePathOnAzure,
                        },
                    };
                }
            }

            // This flag also selects the XML namespace further down, not just whether
            // UpdateSettings is emitted.
            bool checkUpdateSettings = diffFile.AppXProperties.AppInstaller.CheckAppLaunchUpdateSettings;
            if (checkUpdateSettings)
            {
                appInstaller.UpdateSettings = new AppInstallerUpdateSettings();
                appInstaller.UpdateSettings.OnLaunch = new AppInstallerUpdateSettingsOnLaunch();
                if (diffFile.AppXProperties.AppInstaller.InTheBackgroundUpdateSettings)
                {
                    var frequency = diffFile.AppXProperties.AppInstaller.Freaquency;
                    // Replaces the empty OnLaunch created just above, so with background updates
                    // on, HoursBetweenUpdateChecks comes from Freaquency. Without that option,
                    // OnLaunch stays an element with no attributes.
                    appInstaller.UpdateSettings.OnLaunch = new AppInstallerUpdateSettingsOnLaunch()
                    {
                        HoursBetweenUpdateChecks = frequency,
                    };
                }
            }

            // Any earlier file at this path is removed before writing. The CreateAlways handle
            // below would also truncate it.
            if (ZlpIOHelper.FileExists(outputAppInstaller))
            {
                ZlpIOHelper.DeleteFile(outputAppInstaller);
            }

            var xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.OmitXmlDeclaration = true;
            xmlWriterSettings.Indent = true;
            xmlWriterSettings.IndentChars = "\t";
            // This later assignment overrides the true set above, so the XML declaration is
            // written with UTF-8 encoding.
            xmlWriterSettings.OmitXmlDeclaration = false;
            xmlWriterSettings.CloseOutput = true;
            xmlWriterSettings.Encoding = Encoding.UTF8;
            xmlWriterSettings.NamespaceHandling = NamespaceHandling.OmitDuplicates;

            // Files that carry UpdateSettings use the 2017/2 namespace. All others use the 2017
            // namespace.
            string nameSpace = checkUpdateSettings ? namespaceVersion2 : namespaceVersion1;
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, nameSpace);

            // The overrides replace the model type's own XmlType and XmlRoot attributes, so the
            // root and its types are written in the namespace chosen here.
            var xmlAttributeOverrides = new XmlAttributeOverrides();
            var xmlAttributes = new XmlAttributes();

            xmlAttributes.XmlType = new XmlTypeAttribute()
            {
                AnonymousType = true,
                Namespace = nameSpace,
            };

            xmlAttributes.XmlRoot = new XmlRootAttribute()
            {
                Namespace = nameSpace,
                IsNullable = false,
            };

            // appInstaller.GetType() is AppInstaller here, the same type given to the serializer,
            // so the override applies to the root element.
            xmlAttributeOverrides.Add(appInstaller.GetType(), xmlAttributes);

            XmlSerializer xmlSerializer = new XmlSerializer(typeof(AppInstaller), xmlAttributeOverrides);

            // A native handle from ZetaLongPaths allows output paths beyond the usual length
            // limit. The two using blocks dispose the handle and the stream together, and
            // CloseOutput lets the writer close the stream as well.
            using (var destinationStreamHandle = ZlpIOHelper.CreateFileHandle(outputAppInstaller, ZetaLongPaths.Native.CreationDisposition.CreateAlways, ZetaLongPaths.Native.FileAccess.GenericRead | ZetaLongPaths.Native.FileAccess.GenericWrite, 0))
            using (var destinationStream = new FileStream(destinationStreamHandle, FileAccess.Write))
            {
                XmlWriter writer = XmlWriter.Create(destinationStream, xmlWriterSettings);
                xmlSerializer.Serialize(writer, appInstaller, namespaces);
            }

            // This message is reported only after serialization returns, so a throw above skips it
            // and reaches Build's catch.
            onConversionProgressChanged(new BaseConverter.ConversionProgressEventArgs($"{outputAppInstaller} was created!", BaseConverter.ProgressMessageType.INFORMATION));
        }
    }
}
