/*
 * Holds the AppX packaging settings stored in the XML diff file and fills in the ones that are
 * missing. After deserialization, the owner must call Initilize with its DiffFile before
 * PostDeserialized. PostDeserialized then forces at least one architecture and uses
 * AppXPackageInitializeHelper to derive display name, package name, version, publisher and
 * description from the first product. Logo images live in the AppxApplication and
 * AppxPackageLogoSettings objects. SaveApplicationLogos copies them into the AppX\Assets folder
 * beside the diff file, and InitLogo supplies a default package logo when none is set.
 */
using BusinessLayer.Common;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.Utils.Interfaces;
using GalaSoft.MvvmLight.Messaging;
using VALVINEX.Common.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using ZetaLongPaths;

namespace BusinessLayer.DiffModel.AppX
{
    public class AppXPackageProperties : IPostDeserialize
    {


        private const string ExeExtension = ".exe";
        private const string EntryPoint = "Windows.FullTrustApplication";

        public const string AssetsFolderName = "Assets";

        public const string SelfSignedCertificateFileName = "auto-generated.pfx";

        /// <summary>
        /// Set only by Initilize. PostDeserialized passes it to InitPackageTabProperties, which
        /// throws ArgumentException while it is null.
        /// </summary>
        private DiffFile diffFile;

        /// <summary>
        /// Not serialized; PostDeserialized sets it to an "AppX" folder beside the diff file when
        /// it is blank.
        /// </summary>
        [XmlIgnore]
        public string AppvXPackageFolder { get; set; }

        /// <summary>
        /// A new instance starts with an empty application list and one Windows.Desktop target
        /// family, with minimum 10.0.14393.0 and max tested 10.0.17763.0.
        /// </summary>
        public AppXPackageProperties()
        {
            Applications = new List<AppxApplication>();



            Dependencies = new AppxDependencies();
            Dependencies.TargetDeviceFamily = new List<AppxTargetDeviceFamily>();
            Dependencies.TargetDeviceFamily.Add(new AppxTargetDeviceFamily(
                "Windows.Desktop",
                "10.0.14393.0",
                "10.0.17763.0"));

        }

        [XmlAttribute(nameof(AppXPackageProperties.BuildAppx))]
        public bool BuildAppx { get; set; }

        [XmlArray("Logos")]
        [XmlArrayItem("Scale")]
        public List<AppxPackageLogoSettings> Logos { get; set; }

        public AppInstallerProperties AppInstaller { get; set; }

        [XmlAttribute(nameof(AppXPackageProperties.GenerateAppInstaller))]
        public bool GenerateAppInstaller { get; set; }

        [XmlElement("Dependencies")]
        public AppxDependencies Dependencies { get; set; }

        /// <summary>
        /// This getter has side effects: it creates Logos when null and appends a Scale100 entry
        /// when none exists. Later reads return that same entry, so callers can set its path
        /// directly.
        /// </summary>
        public AppxPackageLogoSettings Scale100LogoSettings
        {
            get
            {
                if (Logos == null)
                {
                    Logos = new List<AppxPackageLogoSettings>();
                }

                var scale100PackageLogoProperties = Logos.FirstOrDefault(setting => setting.ScaleType == LogoScale.LogoScaleType.Scale100);
                if (scale100PackageLogoProperties == null)
                {
                    scale100PackageLogoProperties = new AppxPackageLogoSettings(LogoScale.LogoScaleType.Scale100);
                    Logos.Add(scale100PackageLogoProperties);
                }

                return scale100PackageLogoProperties;
            }
        }

        /// <summary>
        /// Depends on Initilize having run first; otherwise InitPackageTabProperties throws.
        /// </summary>
        public void PostDeserialized()
        {
            InitPackageTabProperties(diffFile);

            if (string.IsNullOrWhiteSpace(this.AppvXPackageFolder))
            {
                this.AppvXPackageFolder = Path.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation), "AppX");
            }
        }

        [XmlArray("appxApplicationList")]
        [XmlArrayItem("appxApplication")]
        public List<AppxApplication> Applications { get; set; }


        /// <summary>
        /// Uses &amp;= rather than &amp;&amp; so every application and every package logo is still
        /// copied after one fails; the result is true only if all copies succeeded. A missing
        /// PackageGuid is generated here as well.
        /// </summary>
        public bool SaveApplicationLogos()
        {
            bool result = true;

            Applications.ForEach(application =>
            {
                result &= application.SaveApplicationLogos();
            });

            foreach (var setting in Logos)
            {
                result &= setting.SaveApplicationLogos();
            }

            if (string.IsNullOrEmpty(PackageGuid))
            {
                PackageGuid = CreateGuid(13);
            }

            return result;
        }

        /// <summary>
        /// A GUID's 16 bytes give 24 Base64 characters ending in "==". Removing '/', '+' and '='
        /// leaves only letters and digits, and the first length characters are kept, e.g. 13 for
        /// PackageGuid.
        /// </summary>
        private static string CreateGuid(int length)
        {
            string guid = Regex.Replace(
                Convert.ToBase64String(Guid.NewGuid().ToByteArray()),
                "[/+=]", "");
            return guid.Substring(0, length);
        }

        [XmlAttribute(nameof(AppXPackageProperties.PackageGuid))]
        public string PackageGuid { get; set; }

        [XmlAttribute(nameof(AppXPackageProperties.AppDisplayName))]
        public string AppDisplayName { get; set; }

        [XmlAttribute(nameof(AppXPackageProperties.PublisherDisplayName))]
        public string PublisherDisplayName { get; set; }

        [XmlAttribute(nameof(AppXPackageProperties.AppDescription))]
        public string AppDescription { get; set; }

        [XmlAttribute(nameof(AppXPackageProperties.Version))]
        public string Version { get; set; }

        [XmlAttribute(nameof(AppXPackageProperties.AppName))]
        public string AppName { get; set; }

        [XmlAttribute(nameof(AppXPackageProperties.Publisher))]
        public string Publisher { get; set; }

        [XmlAttribute(nameof(AppXPackageProperties.BuildX86))]
        public bool BuildX86 { get; set; }

        [XmlAttribute(nameof(AppXPackageProperties.BuildX64))]
        public bool BuildX64 { get; set; }

        [XmlAttribute(nameof(AppXPackageProperties.BuildArm))]
        public bool BuildArm { get; set; }

        [XmlAttribute(nameof(AppXPackageProperties.BuildArm64))]
        public bool BuildArm64 { get; set; }

        [XmlAttribute(nameof(AppXPackageProperties.BuildNeutral))]
        public bool BuildNeutral { get; set; }

        [XmlAttribute(nameof(AppXPackageProperties.CreateBundle))]
        public bool CreateBundle { get; set; }

        /// <summary>
        /// Both passwords are XmlIgnore, so they live only in memory and are never written to the
        /// diff file.
        /// </summary>
        [XmlIgnore]
        public string CertificatePassword { get; set; }

        [XmlIgnore]
        public string SelfSignedCertificatePassword { get; set; }

        [XmlAttribute("CertificateFile")]
        public string CertificateFilePath { get; set; }

        [XmlAttribute(nameof(AppXPackageProperties.ToSign))]
        public bool ToSign { get; set; }

        [XmlAttribute(nameof(AppXPackageProperties.IsSignatureProvided))]
        public bool IsSignatureProvided { get; set; }

        [XmlAttribute(nameof(AppXPackageProperties.ApplicationRootFolder))]
        public string ApplicationRootFolder { get; set; }

        [XmlArray("capabilities")]
        [XmlArrayItem("capability")]
        public List<string> Capabilities { get; set; }

        /// <summary>
        /// Must be called before PostDeserialized so InitPackageTabProperties has a DiffFile to
        /// work on.
        /// </summary>
        internal void Initilize(DiffFile diffFile)
        {
            this.diffFile = diffFile;
        }

        /// <summary>
        /// Recomputed on each read from GeneralConfiguration.DiffFileLocation as &lt;diff file
        /// folder&gt;\AppX\Assets. AppxLogoFilesNameContainer builds the same folder path.
        /// </summary>
        public string AssetsFolder
        {
            get
            {
                return ZlpPathHelper.CombineDirectory(
                            ZlpPathHelper.GetDirectoryPathNameFromFilePath(
                                GeneralConfiguration.DiffFileLocation), "AppX", AssetsFolderName).OriginalPath;
            }
        }

        [XmlAttribute(nameof(AppXPackageProperties.ManualEditManifest))]
        public bool ManualEditManifest { get; set; }


        /// <summary>
        /// Static, and works on diffFile.AppXProperties rather than on this instance. Each property
        /// is filled only when empty, from the first product's values or from fixed fallbacks such
        /// as "App name" and "App publisher". Version is passed through FixVersion even when it is
        /// already set. Throws ArgumentException when diffFile or its AppXProperties is null.
        /// </summary>
        private static void InitPackageTabProperties(DiffFile diffFile)
        {
            if (diffFile == null || diffFile.AppXProperties == null)
            {
                throw new ArgumentException(nameof(InitPackageTabProperties));
            }

            var packageTabProperties = diffFile.AppXProperties;

            if (!packageTabProperties.BuildX86 &&
                !packageTabProperties.BuildX64 &&
                !packageTabProperties.BuildArm &&
                !packageTabProperties.BuildArm64 &&
                !packageTabProperties.BuildNeutral)
            {
                // Building any architecture is mandatory
                packageTabProperties.BuildNeutral = true;
            }

            if (string.IsNullOrEmpty(packageTabProperties.AppDisplayName))
            {
                packageTabProperties.AppDisplayName = diffFile.Products?.FirstOrDefault()?.Name?.Trim() ?? "App name";
            }

            if (string.IsNullOrEmpty(packageTabProperties.PublisherDisplayName))
            {
                packageTabProperties.PublisherDisplayName = diffFile.Products?.FirstOrDefault()?.Publisher?.Trim() ?? "App publisher";
            }

            // When AppName is empty, AppDisplayName is also overwritten with the first product's
            // name, and AppName is then derived from it through InitPackageName.
            if (string.IsNullOrEmpty(packageTabProperties.AppName))
            {
                packageTabProperties.AppDisplayName = diffFile.Products?.FirstOrDefault()?.Name?.Trim() ?? "App name";
                packageTabProperties.AppName = AppXPackageInitializeHelper.InitPackageName(packageTabProperties.AppDisplayName);
            }

            if (string.IsNullOrEmpty(packageTabProperties.Version))
            {
                string version = diffFile.Products?.FirstOrDefault()?.DisplayVersion ?? "1.0.0.0";
                packageTabProperties.Version = AppXPackageInitializeHelper.FixVersion(version);
            }
            else
            {
                packageTabProperties.Version = AppXPackageInitializeHelper.FixVersion(packageTabProperties.Version);
            }

            // Publisher gets the distinguished-name form, e.g. "App publisher" becomes "CN=App
            // publisher", while PublisherDisplayName keeps the plain text.
            if (string.IsNullOrEmpty(packageTabProperties.Publisher))
            {
                string inputName = diffFile.Products?.FirstOrDefault()?.Publisher?.Trim() ?? "App publisher";
                packageTabProperties.Publisher = AppXPackageInitializeHelper.InitPackagePublisher(inputName);
            }

            if (string.IsNullOrEmpty(packageTabProperties.AppDescription))
            {
                packageTabProperties.AppDescription = diffFile.Products?.FirstOrDefault()?.Name?.Trim() ?? "App name";
            }
        }


        /// <summary>
        /// Runs only when the package Scale100 logo has no path. The source is the first
        /// application's PackageLogo50x50 in Assets\&lt;application Id&gt;, or the template copy
        /// when there are no applications. Either way it is copied over
        /// Assets\&lt;PackageLogo50x50&gt;. A missing source only logs a warning, and the
        /// destination path is still recorded. Afterwards the package logos are saved, each
        /// application's logo is cleaned up, and an AppxPropertiesEvent naming LogoFilePath is sent
        /// through the MVVM Light messenger.
        /// </summary>
        public void InitLogo(DiffFile diffFile)
        {
            if (string.IsNullOrWhiteSpace(diffFile.AppXProperties.Scale100LogoSettings.LogoFilePath))
            {
                string sourceImageFilePath = string.Empty;
                string destImageFilePath = Path.Combine(diffFile.AppXProperties.AssetsFolder, TilesGenerator.PackageLogo50x50);

                if (diffFile.AppXProperties.Applications.Count > 0)
                {
                    sourceImageFilePath = Path.Combine(diffFile.AppXProperties.AssetsFolder, diffFile.AppXProperties.Applications[0].Id, TilesGenerator.PackageLogo50x50);
                }
                else
                {
                    // Creates the Assets folder so the copy has a destination. AssetsFolder
                    // depends only on GeneralConfiguration, so this instance and
                    // diffFile.AppXProperties resolve the same folder.
                    var asestFolder = new ZlpDirectoryInfo(AssetsFolder);
                    asestFolder.Create();

                    sourceImageFilePath = Path.Combine(GeneralConfiguration.TemplatesPath, TilesGenerator.PackageLogo50x50);
                }

                var fileInfo = new ZlpFileInfo(sourceImageFilePath);
                if (fileInfo.Exists)
                {
                    var sourceFileInfo = new ZlpFileInfo(sourceImageFilePath);
                    sourceFileInfo.CopyTo(destImageFilePath, true);
                }
                else
                {
                    Logger.Log(LogLevel.Warn, $"Can't copy default logo file. Source path: '{sourceImageFilePath}'.");
                }

                diffFile.AppXProperties.Scale100LogoSettings.SaveLogoFilePath(destImageFilePath);
                diffFile.AppXProperties.Scale100LogoSettings.SaveApplicationLogos();

                foreach (var application in diffFile.AppXProperties.Applications)
                {
                    application.CleanupLogo(diffFile);
                }

                Messenger.Default.Send(new Common.Events.AppxPropertiesEvent() { ChangedPropertyName = nameof(AppxPackageLogoSettings.LogoFilePath) });
            }
        }
    }
}
