using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Xml;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Lorvevo.LibV.IntegrationSubsystems;
using Lorvevo.LibV.PackageFiles;
using Helpers;

namespace Lorvevo.LibV
{
    /// <summary>
    ///     An object model that represents an Microsoft App-V Package (.appv or .appvp)
    /// </summary>
    /// <remarks>
    ///     Contains the following information
    ///     <dl>
    ///         <dt>General Information</dt>
    ///         <dd>General information on the App-V package, including any custom metadata</dd>
    ///         <dt>Prerequisites</dt>
    ///         <dd>Configurations for OS prerequisites and shared publishing group prerequisites</dd>
    ///         <dt>Virtual Registry</dt>
    ///         <dd>The virtual registry contents for the package</dd>
    ///         <dt>Virtual Filesystem</dt>
    ///         <dd>The virtual file system contents for the package</dd>
    ///         <dt>Integration Subsystems</dt>
    ///         <dd>Settings for virtual application shortcuts, file type associations, smb services, and COM servlets</dd>
    ///         <dt>Scripts</dt>
    ///         <dd>Internal and external scripts</dd>
    ///     </dl>
    /// </remarks>
    public sealed class AppVPackage : AppVPackageObjectBase, IDisposable
    {
        /// <summary>
        ///     Flag to test whether the object has been closed
        /// </summary>
        private bool _closed;

        /// <summary>
        ///     Disposed flag
        /// </summary>
        private bool _disposed;

        /// <summary>
        ///     XML namespaces defined
        /// </summary>
        private IDictionary<string, string> _definedXmlNamespaces;

        /// <summary>
        ///     XML document for each package
        /// </summary>
        private XmlDocument _document;

        /// <summary>
        ///     XML namespace manager
        /// </summary>
        private XmlNamespaceManager _manager;

        /// <summary>
        ///     The registered source control in Lib-V when the object was created
        /// </summary>
        private Guid _packageGuid;


        /// <summary>
        ///     Cannot instantiate outside of the library
        /// </summary>
        /// <exception cref="LicenseException"></exception>
        internal AppVPackage()
        {
            // make sure the license key manager has been initiated at this point
            try
            {
                // A license is loaded lazily on the first package construction. Any failure while
                // fetching it is reported as the single license exception.
                if (LicenseHolder.LicenseGate.GetLicense() == null)
                    LicenseHolder.LicenseGate.SetLicense(LibV.GetLicenseData());
            }
            catch
            {
                throw licenseException;
            }

            bool valid;

            valid = LicenseHolder.LicenseGate.IsValid();
            if (valid)
            {
                // if the license is deemed valid, initialize the base AppVPackage object
                SetPackageGuid(Guid.NewGuid());
                // The namespaces must exist before the part objects below are built, since they
                // may create XML through this document.
                InitializeXmlNamespaces();

                Sources = new AppVPackageFiles(this);
                Properties = new AppVPackageProperties(this);
                // default is 5.0 for new packages made by App-V Create Package
                Properties.FormatVersion = AppVFormatVersion.Version50;
                // Valid is reused here. A valid license below level 3 still builds the object, but
                // the check at the end then throws.
                valid = LicenseHolder.LicenseGate.GetLicenseLevel() >= 3;
                VirtualEnvironment = new VirtualEnvironment(this);
                Prerequisites = new AppVPackagePrerequisites(this);
                IntegrationSubsystems = new AppVPackageIntegrationSubsystems(this);
                AssetIntelligence = new List<AssetIntelligenceInformation>(1);
                History = new List<PackageHistoryEntry>(1);
                InternalScripts = new PackageScripts(this);
                ExternalScripts = new PackageScriptsCollection();
            }

            // This throws either for an invalid license or for a license level below 3.
            if (!valid)
                throw licenseException;
        }


        /// <summary>
        ///     Gets whether the package is currently being saved
        /// </summary>
        public bool IsSaving { get; internal set; }

        /// <summary>
        ///     Gets or sets the file sources for the App-V package, overwriting what was loaded in as the source
        /// </summary>
        public AppVPackageFiles Sources { get; internal set; }

        /// <summary>
        ///     Handles the environment variable parsing and will automatically parse when new objects are created within the
        ///     package.
        /// </summary>
        public VariableParser Parser { get; internal set; }

        /// <summary>
        ///     App-V package properties in the package
        /// </summary>
        public AppVPackageProperties Properties { get; internal set; }

        /// <summary>
        ///     Package prerequisites for running the App-V package
        /// </summary>
        public AppVPackagePrerequisites Prerequisites { get; internal set; }

        /// <summary>
        ///     Virtual environment where settings are kept for virtual environment options that can be turned on or off at
        ///     runtime in the App-V package
        /// </summary>
        public AppVPackageIntegrationSubsystems IntegrationSubsystems { get; internal set; }

        /// <summary>
        ///     Gets additional asset intelligence metadata for the package
        /// </summary>
        /// <remarks>
        ///     Asset intelligence is generation from the manufacturer of the App-V package, and the data is not guaranteed to
        ///     be
        ///     populated or be reliable
        /// </remarks>
        public IList<AssetIntelligenceInformation> AssetIntelligence { get; internal set; }

        /// <summary>
        ///     Gets additional history metadata for the package
        /// </summary>
        public IList<PackageHistoryEntry> History { get; internal set; }

        /// <summary>
        ///     Gets any internal scripts that can be executed in the package
        /// </summary>
        public PackageScripts InternalScripts { get; internal set; }

        /// <summary>
        ///     Gets any external scripts that can be executed to interface/manage the application
        /// </summary>
        public PackageScriptsCollection ExternalScripts { get; internal set; }


        /// <summary>
        ///     Loads the App-V application from the path specified
        /// </summary>
        /// <param name="appvFilePath"></param>
        /// <param name="autoDetectConfigurationFiles"></param>
        /// <param name="loadOptions"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public static AppVPackage Load(string appvFilePath, bool autoDetectConfigurationFiles = true,
            AppVLoadOptions loadOptions = AppVLoadOptions.Defaults,
            AppVPackageLoadProgressCallback progressCallback = null)
        {
            if (!File.Exists(appvFilePath))
                throw new ArgumentException(string.Format("App-V file {0} does not exist", appvFilePath), "appvFilePath");

            List<string> configurationFilePaths = new List<string>(2);
            string folderPath = Path.GetDirectoryName(appvFilePath);

            if (autoDetectConfigurationFiles && !string.IsNullOrEmpty(folderPath))
            {
                // Only *.xml files in the same folder as the .appv file are considered as
                // configuration candidates.
                string[] files = Directory.GetFiles(folderPath, "*.xml");
                foreach (string filePath in files)
                {
                    // attempt to test if the file is an actual configuration file first by doing a quick read of the XML to see if it is a configuration file
                    bool isConfigurationFile = false;
                    try
                    {
                        using (XmlTextReader reader = new XmlTextReader(filePath))
                        {
                            // No external DTDs or entities are fetched while probing candidate
                            // files.
                            reader.XmlResolver = null;
                            while (reader.Read())
                            {
                                if (reader.NodeType == XmlNodeType.Element)
                                {
                                    switch (reader.LocalName)
                                    {
                                        case "DeploymentConfiguration":
                                            isConfigurationFile = true;
                                            break;
                                        case "UserConfiguration":
                                            isConfigurationFile = true;
                                            break;
                                    }
                                    // Only the root element is examined. The loop stops at the
                                    // first element whether or not its name matches.
                                    break;
                                }
                            }
                            reader.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        InternalLogStore.Record(ex);

                        // if the file cannot be decoded, then obviously it is not a valid XML file, terminate the autodetect stage
                        if (!EnumFlagHelper.IsSet<AppVLoadOptions>(loadOptions, AppVLoadOptions.LenientDecode))
                            throw new DecodingException(string.Format("Cannot decode XML file '{0}'", filePath), ex);
                    }

                    if (isConfigurationFile)
                        configurationFilePaths.Add(filePath);
                }
            }


            // attempt to autodetect MSI wrapper
            {
                string msiFilePath = null;
                if (!string.IsNullOrEmpty(folderPath))
                {
                    // The MSI wrapper is auto-detected only when it has the same base name as the
                    // .appv file. For example, "Tool.appv" pairs with "Tool.msi".
                    string msiFileName = Path.GetFileNameWithoutExtension(appvFilePath) + ".msi";
                    msiFilePath = Path.Combine(folderPath, msiFileName);
                    // do not throw any exceptions here, let API throw exceptions as needed
                    if (!File.Exists(msiFilePath))
                        msiFilePath = null;
                }


                // When no configuration files are found, null is passed rather than an empty
                // array.
                return Load(appvFilePath, configurationFilePaths.Count > 0 ? configurationFilePaths.ToArray() : null, msiFilePath,
                    loadOptions, progressCallback);
            }
        }

        /// <summary>
        ///     Loads the App-V package from the files specified
        /// </summary>
        /// <param name="appvFilePath"></param>
        /// <param name="configurationFilePaths"></param>
        /// <param name="msiFilePath"></param>
        /// <param name="loadOptions"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public static AppVPackage Load(string appvFilePath,
            [SuppressMessage("Microsoft.Design", "CA1806:DoNotIgnoreMethodResults",
                 MessageId = "System.IO.File.Exists(System.String)")] string[] configurationFilePaths = null,
            [SuppressMessage("Microsoft.Design", "CA1806:DoNotIgnoreMethodResults",
                 MessageId = "System.IO.File.Exists(System.String)")] string msiFilePath = null,
            AppVLoadOptions loadOptions = AppVLoadOptions.Defaults, AppVPackageLoadProgressCallback progressCallback = null)
        {
            if (!File.Exists(appvFilePath))
                throw new ArgumentException(string.Format("App-V file {0} does not exist", appvFilePath), "appvFilePath");

            if (configurationFilePaths != null)
            {
                foreach (string path in configurationFilePaths)
                {
                    if (!File.Exists(path))
                        throw new ArgumentException(
                            string.Format("Dynamic deployment or user configuration file {0} does not exist", path),
                            "configurationFilePaths");
                }
            }

            if (msiFilePath != null && !File.Exists(msiFilePath))
                throw new ArgumentException(string.Format("Package MSI wrapper file {0} does not exist", msiFilePath), "msiFilePath");

            // All files are opened read-only with FileShare.Read, so other readers are not blocked
            // while the package is loaded.
            FileStream fileStreamAppV = new FileStream(appvFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            {
                List<FileStream> configFileStreams = null;
                List<string> configFileIds = null;

                if (configurationFilePaths != null)
                {
                    configFileStreams = new List<FileStream>(configurationFilePaths.Length);
                    configFileIds = new List<string>(configurationFilePaths.Length);
                    foreach (string configurationFilePath in configurationFilePaths)
                    {
                        configFileStreams.Add(new FileStream(configurationFilePath, FileMode.Open, FileAccess.Read, FileShare.Read));
                        // A configuration id is its file name without extension. It is matched
                        // against the keys that the loaded package reports.
                        configFileIds.Add(Path.GetFileNameWithoutExtension(configurationFilePath));
                    }
                }

                AppVPackage package;
                try
                {
                    package = LoadFromStreams(fileStreamAppV, configFileStreams != null ? configFileStreams.ToArray() : null, configFileIds != null ? configFileIds.ToArray() : null,
                        loadOptions, progressCallback);
                }
                catch
                {
                    // The configuration files were opened here, so a failed or refused load
                    // closes them here too.
                    if (configFileStreams != null)
                        configFileStreams.ForEach(configFileStream => configFileStream.Close());
                    throw;
                }
                // The license is checked again after the package content has been read. On failure
                // the package is closed before the exception is thrown.
                if (!LicenseHolder.LicenseGate.VerifyKey())
                {
                    package.Close();
                    throw package.licenseException;
                }
                package.Sources.PackageFile.OriginalPath = appvFilePath;
                package.Sources.PackageFile.FileName = Path.GetFileName(appvFilePath);

                if (configFileIds != null)
                {
                    // Each loaded configuration is matched back to its source path by id. Ids that
                    // do not match any key get no path.
                    foreach (string key in package.Sources.dynamicConfigurations.Keys)
                    {
                        for (int i = 0; i < configFileIds.Count; i++)
                        {
                            if (configFileIds[i].Equals(key))
                            {
                                package.Sources.dynamicConfigurations[key].OriginalPath = configurationFilePaths[i];
                                package.Sources.dynamicConfigurations[key].FileName = Path.GetFileName(configurationFilePaths[i]);
                            }
                        }
                    }
                }

                if (msiFilePath != null)
                    LoadMsiWrapper(package, msiFilePath, loadOptions, progressCallback);

                if (!LicenseHolder.LicenseGate.VerifySignature())
                {
                    package.Close();
                    throw package.licenseException;
                }
                return package;
            }
        }

        /// <summary>
        ///     Loads the App-V package from streams
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="configurationFilePaths"></param>
        /// <param name="id"></param>
        /// <param name="loadOptions"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        internal static AppVPackage LoadFromStreams(Stream stream, IEnumerable<Stream> configurationFilePaths = null, IEnumerable<string> id = null,
            AppVLoadOptions loadOptions = AppVLoadOptions.Defaults, AppVPackageLoadProgressCallback progressCallback = null)
        {
            AppVPackage package = AppVFile.LoadPackage(stream, loadOptions, progressCallback);
            if (!LicenseHolder.LicenseGate.IsValid())
            {
                package.Close();
                throw package.licenseException;
            }

            if (configurationFilePaths != null)
            {
                List<Stream> configurationStreams = new List<Stream>(2);
                List<string> configurationIds = new List<string>(2);

                foreach (Stream configurationStream in configurationFilePaths)
                {
                    configurationStreams.Add(configurationStream);
                }
                // Streams and ids are paired by position, so both sequences must have the same
                // order and length.
                foreach (string configurationId in id)
                {
                    configurationIds.Add(configurationId);
                }

                try
                {
                    for (int i = 0; i < configurationStreams.Count; i++)
                    {
                        AppVPackageLoader.ConfigurationLoadResult loadResult = package.LoadConfigurationStream(configurationStreams[i], configurationIds[i], loadOptions, progressCallback);
                        // Each configuration stream is closed right after it is loaded; when a
                        // load throws or aborts, the catch below closes the rest and the package.
                        configurationStreams[i].Close();

                        // An Ignored result is not an error. Only Failed aborts the load, and only
                        // when LenientDecode is not set.
                        if (loadResult != AppVPackageLoader.ConfigurationLoadResult.Ignored)
                        {
                            if (loadResult == AppVPackageLoader.ConfigurationLoadResult.Failed)
                            {
                                if (!EnumFlagHelper.IsSet<AppVLoadOptions>(loadOptions, AppVLoadOptions.LenientDecode))
                                    throw new DecodingException(string.Format("Dynamic configuration file loading failed"));
                            }
                        }
                    }
                }
                catch
                {
                    // The package owns the .appv stream, so closing it releases the file.
                    foreach (Stream configurationStream in configurationStreams)
                        configurationStream.Close();
                    package.Close();
                    throw;
                }
            }

            return package;
        }

        /// <summary>
        ///     Loads a dynamic configuration file into the package
        /// </summary>
        /// <param name="pathToDynamicConfigurationFile"></param>
        /// <param name="loadOptions"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public bool LoadDynamicConfigurationFileToPackage(string pathToDynamicConfigurationFile,
            AppVLoadOptions loadOptions = AppVLoadOptions.Defaults, AppVPackageLoadProgressCallback progressCallback = null)
        {
            if (!File.Exists(pathToDynamicConfigurationFile))
                throw new ArgumentException(string.Format("Dynamic configuration file {0} does not exist", pathToDynamicConfigurationFile),
                    "pathToDynamicConfigurationFile");
            // A null name from Path is turned into an empty string so that the id can still be
            // used as a key.
            string id = Path.GetFileNameWithoutExtension(pathToDynamicConfigurationFile) ?? string.Empty;

            AppVPackageLoader.ConfigurationLoadResult loadResult;
            using (FileStream fileStreamConfigurationFile = new FileStream(pathToDynamicConfigurationFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                loadResult = LoadConfigurationStream(fileStreamConfigurationFile, id, loadOptions, progressCallback);
            }

            // Only a configuration that loaded successfully gets a path and name. An Ignored
            // result still returns true.
            if (loadResult == AppVPackageLoader.ConfigurationLoadResult.Success)
            {
                Sources[id].OriginalPath = pathToDynamicConfigurationFile;
                Sources[id].FileName = Path.GetFileName(pathToDynamicConfigurationFile);
            }

            return loadResult != AppVPackageLoader.ConfigurationLoadResult.Failed;
        }

        /// <summary>
        ///     Loads a dynamic configuration from a stream into the package
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="id"></param>
        /// <param name="loadOptions"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        private AppVPackageLoader.ConfigurationLoadResult LoadConfigurationStream(Stream stream, string id, AppVLoadOptions loadOptions = AppVLoadOptions.Defaults,
            AppVPackageLoadProgressCallback progressCallback = null)
        {
            return AppVPackageLoader.LoadDynamicConfiguration(this, id, stream, loadOptions, progressCallback);
        }


        /// <summary>
        ///     Loads an AppV WrapperMsi package from the package.
        /// </summary>
        /// <param name="packageToLoadWrapperMsiInto">The package into which the WrapperMsi is to be loaded.</param>
        /// <param name="pathToMsi">The folowed path to the WrapperMsi to be loaded into the package.</param>
        /// <param name="loadOptions">The given AppVLoadOptions to be loaded from the file.</param>
        /// <param name="progressCallback">The given Progress Callback function.</param>
        /// <returns>True if successful load, false otherwise.</returns>
        internal static bool LoadMsiWrapper(AppVPackage packageToLoadWrapperMsiInto, string pathToMsi, AppVLoadOptions loadOptions = AppVLoadOptions.Defaults,
            AppVPackageLoadProgressCallback progressCallback = null)
        {
            return AppVPackageLoader.LoadWrapperMsi(packageToLoadWrapperMsiInto, pathToMsi, loadOptions, progressCallback);
        }


        /// <summary>
        ///     Saves the entire App-V package for all elements within the object. If existing APPV/MSI files are present,
        ///     optionally they will be stripped out.
        /// </summary>
        /// <param name="packageDirectoryPath"></param>
        /// <param name="saveOptions"></param>
        /// <param name="allowFileOverwrite"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public bool Save(string packageDirectoryPath, AppVSaveOptions saveOptions = AppVSaveOptions.Defaults,
            bool allowFileOverwrite = false, AppVPackageSaveProgressCallback progressCallback = null)
        {
            if (string.IsNullOrEmpty(packageDirectoryPath))
                throw new ArgumentException("Package directory path cannot be empty", "packageDirectoryPath");

            if (string.IsNullOrEmpty(Sources.PackageFile.FileName))
                throw new InvalidOperationException(".APPV file name cannot be empty");
            if (!LicenseHolder.LicenseGate.VerifyKey())
                throw licenseException;

            bool result = false;
            Exception saveException = null;
            bool fileAlreadyExists = false;

            DynamicConfigurationFile[] configurationFiles = new DynamicConfigurationFile[Sources.DynamicConfigurations.Count];
            // The target directory is normalised to end in a backslash, because the paths below
            // are built by plain concatenation.
            if (!packageDirectoryPath.EndsWith(@"\"))
                packageDirectoryPath += @"\";
            // make sure original path is properly formatted based on the specified directory path
            if (configurationFiles.Length > 0)
            {
                for (int i = 0; i < configurationFiles.Length; i++)
                {
                    DynamicConfigurationFile dynamicConfigurationFile = Sources.DynamicConfigurations[i];
                    if (string.IsNullOrEmpty(dynamicConfigurationFile.FileName))
                        dynamicConfigurationFile.FileName = dynamicConfigurationFile.Name + ".xml";
                    // The current file name and path are stashed in the attached data before they
                    // are rewritten, so that a failed save can restore them.
                    dynamicConfigurationFile.SetAttachedData(new TextBundle
                    {
                        SecondText = dynamicConfigurationFile.OriginalPath,
                        FirstText = dynamicConfigurationFile.FileName
                    });
                    // The output path is always the target directory plus the file name. For
                    // example, "C:\out\" and "Cfg.xml" give "C:\out\Cfg.xml".
                    dynamicConfigurationFile.OriginalPath = packageDirectoryPath + dynamicConfigurationFile.FileName;
                    configurationFiles[i] = dynamicConfigurationFile;

                    // Without overwrite, one existing target stops the loop. Entries after it keep
                    // their old paths and get no attached data, so the restore step skips them.
                    if (!allowFileOverwrite && File.Exists(dynamicConfigurationFile.OriginalPath))
                    {
                        fileAlreadyExists = true;
                        break;
                    }
                }
            }

            // SAVE WRAPPER MSI
            WrapperMsiFile packageMsi = Sources.PackageMsi;
            if (!fileAlreadyExists && packageMsi != null)
            {
                // The MSI name, path and both product names are stashed so that they can be rolled
                // back if the save does not succeed.
                packageMsi.SetAttachedData(new TextBundle
                {
                    SecondText = packageMsi.OriginalPath,
                    FirstText = packageMsi.FileName,
                    ThirdText = packageMsi.defaultProductName,
                    FourthText = packageMsi.ProductName
                });
                // The MSI file is always named after the .appv file. For example, "Tool.appv"
                // gives "Tool.msi".
                packageMsi.FileName = Path.GetFileNameWithoutExtension(Sources.PackageFile.FileName) + ".msi";
                packageMsi.OriginalPath = packageDirectoryPath + packageMsi.FileName;
                if (!allowFileOverwrite && File.Exists(packageMsi.OriginalPath))
                    fileAlreadyExists = true;
            }

            if (!fileAlreadyExists)
            {
                string packageAppVNameWithFormat = string.Empty;
                string packageAppVName = string.Empty;
                try
                {
                    // These are the names before the rewrite below. The old file name is taken
                    // from the original path, and the new one is taken from the file name. Both
                    // are passed to the MSI wrapper save.
                    packageAppVNameWithFormat = Path.GetFileNameWithoutExtension(Sources.PackageFile.OriginalPath ?? string.Empty);
                    packageAppVName = Path.GetFileNameWithoutExtension(Sources.PackageFile.FileName ?? string.Empty);
                }
                catch (Exception ex)
                {
                    InternalLogStore.Record(ex);
                }

                // SAVE APPV PACKAGE
                Sources.PackageFile.SetAttachedData(new TextBundle
                {
                    SecondText = Sources.PackageFile.OriginalPath,
                    FirstText = Sources.PackageFile.FileName
                });
                Sources.PackageFile.OriginalPath = packageDirectoryPath + Sources.PackageFile.FileName;
                // This second existence check covers the .appv file itself. If it fails, result
                // stays false and everything is rolled back.
                if (allowFileOverwrite || !File.Exists(Sources.PackageFile.OriginalPath))
                {
                    IsSaving = true;
                    try
                    {
                        result = SaveToFiles(packageAppVNameWithFormat, packageAppVName, configurationFiles, packageMsi, saveOptions, progressCallback);
                    }
                    catch (Exception exception)
                    {
                        InternalLogStore.Record(exception);
                        saveException = exception;
                    }
                }
            }

            // On any failure, including a thrown exception, every path and name that was rewritten
            // is restored from the attached data.
            if (!result)
            {
                // restore the original paths
                if (Sources.PackageFile.GetAttachedData() != null)
                    Sources.PackageFile.OriginalPath = ((TextBundle)Sources.PackageFile.GetAttachedData()).SecondText;

                if (Sources.PackageMsi.GetAttachedData() != null)
                {
                    Sources.PackageMsi.OriginalPath = ((TextBundle)Sources.PackageMsi.GetAttachedData()).SecondText;
                    Sources.PackageMsi.FileName = ((TextBundle)Sources.PackageMsi.GetAttachedData()).FirstText;
                    Sources.PackageMsi.ProductName = ((TextBundle)Sources.PackageMsi.GetAttachedData()).FourthText;
                    Sources.PackageMsi.defaultProductName = ((TextBundle)Sources.PackageMsi.GetAttachedData()).ThirdText;
                }

                if (configurationFiles.Length > 0)
                {
                    foreach (DynamicConfigurationFile dynamicConfigurationFile in Sources.DynamicConfigurations)
                    {
                        if (dynamicConfigurationFile.GetAttachedData() != null)
                        {
                            dynamicConfigurationFile.FileName = ((TextBundle)dynamicConfigurationFile.GetAttachedData()).FirstText;
                            dynamicConfigurationFile.OriginalPath = ((TextBundle)dynamicConfigurationFile.GetAttachedData()).SecondText;
                        }
                    }
                }
            }

            // Attached data is cleared on success and on failure alike, so that the stash does not
            // leak into a later save.
            Sources.PackageFile.SetAttachedData(null);
            Sources.PackageMsi.SetAttachedData(null);
            if (configurationFiles.Length > 0)
            {
                foreach (DynamicConfigurationFile dynamicConfigurationFile in Sources.DynamicConfigurations)
                {
                    dynamicConfigurationFile.SetAttachedData(null);
                }
            }

            // IsSaving is reset before any exception is rethrown, so a failed save never leaves
            // the flag set.
            IsSaving = false;

            // The exception from SaveToFiles is rethrown only after the rollback and clean-up have
            // run.
            if (saveException != null)
                throw saveException;

            return result;
        }


        /// <summary>
        ///     Saves the package given the streams specified as well as all of the elements within the object
        /// </summary>
        /// <param name="packageAppVNameWithFormat"></param>
        /// <param name="packageAppVName"></param>
        /// <param name="configurationFiles"></param>
        /// <param name="packageMsi"></param>
        /// <param name="saveOptions"></param>
        /// <param name="progressCallback"></param>
        internal bool SaveToFiles(string packageAppVNameWithFormat, string packageAppVName, IEnumerable<DynamicConfigurationFile> configurationFiles = null,
            WrapperMsiFile packageMsi = null, AppVSaveOptions saveOptions = AppVSaveOptions.Defaults, AppVPackageSaveProgressCallback progressCallback = null)
        {
            FileStream packageAppVStream = null;

            bool success = false;
            Exception ex = null;

            if (!LicenseHolder.LicenseGate.IsValid())
                throw licenseException;
            try
            {
                if (!EnumFlagHelper.IsSet<AppVSaveOptions>(saveOptions, AppVSaveOptions.SkipAppvFile))
                {
                    // FileMode.Create truncates any existing .appv file at the target path. On
                    // failure that file is deleted further down.
                    packageAppVStream = new FileStream(Sources.PackageFile.OriginalPath, FileMode.Create, FileAccess.ReadWrite);
                }

                if (configurationFiles != null && !EnumFlagHelper.IsSet<AppVSaveOptions>(saveOptions, AppVSaveOptions.SkipConfigurationFiles))
                {
                    foreach (DynamicConfigurationFile configurationFile in configurationFiles)
                        configurationFile.SetContentStream(new FileStream(configurationFile.OriginalPath, FileMode.Create, FileAccess.ReadWrite));
                }

                success = SavePackageContents(packageAppVNameWithFormat, packageAppVName, packageAppVStream, configurationFiles, packageMsi, saveOptions, progressCallback);
            }

            catch (Exception exception)
            {
                InternalLogStore.Record(exception);
                ex = exception;
            }

            if (success)
            {
                if (configurationFiles != null)
                {
                    foreach (DynamicConfigurationFile configurationFile in configurationFiles)
                    {
                        if (configurationFile.GetContentStream() != null)
                            configurationFile.GetContentStream().Close();
                    }
                }
                return true;
            }
            // On failure the partly written .appv file is closed and deleted. Errors during
            // clean-up are only logged, so that the first error is the one rethrown.
            if (packageAppVStream != null)
            {
                try
                {
                    packageAppVStream.Close();
                    File.Delete(Sources.PackageFile.OriginalPath);
                }
                catch (Exception exception)
                {
                    InternalLogStore.Record(exception);
                }
            }

            if (packageMsi != null)
            {
                try
                {
                    // On failure the MSI at the target path is deleted. Errors are only logged.
                    File.Delete(Sources.PackageMsi.OriginalPath);
                }
                catch (Exception exception)
                {
                    InternalLogStore.Record(exception);
                }
            }

            if (configurationFiles != null)
            {
                foreach (DynamicConfigurationFile configurationFile in configurationFiles)
                {
                    if (configurationFile.GetContentStream() != null)
                        configurationFile.GetContentStream().Close();
                }
            }

            // The exception from the save is rethrown after clean-up. A plain false result returns
            // false.
            if (ex != null)
                throw ex;
            return false;
        }

        /// <summary>
        ///     Saves th package to the saves job, appv file, configuration files, and the wrapper msi
        /// </summary>
        /// <param name="packageAppVNameWithFormat"></param>
        /// <param name="packageAppVName"></param>
        /// <param name="packageStream"></param>
        /// <param name="configurationFiles"></param>
        /// <param name="packageMsi"></param>
        /// <param name="saveOptions"></param>
        /// <param name="progressCallback"></param>
        internal bool SavePackageContents(string packageAppVNameWithFormat, string packageAppVName, Stream packageStream,
            IEnumerable<DynamicConfigurationFile> configurationFiles, WrapperMsiFile packageMsi = null,
            AppVSaveOptions saveOptions = AppVSaveOptions.Defaults, AppVPackageSaveProgressCallback progressCallback = null)
        {
            if (!EnumFlagHelper.IsSet<AppVSaveOptions>(saveOptions, AppVSaveOptions.SkipAppvFile))
            {
                AppVFile tempFile = null;
                // The package is written into a new AppVFile. That file replaces the loaded one
                // only after the MSI wrapper has been saved and the virtual files have been bound
                // to its parts.
                bool save = AppVFile.SavePackage(this, packageStream, true, out tempFile
                    , saveOptions, progressCallback);

                if (!save)
                    return false;
                // The MSI wrapper is built after the .appv file has been written, and any failure
                // aborts the rest of the save.
                if (packageMsi != null && !EnumFlagHelper.IsSet<AppVSaveOptions>(saveOptions, AppVSaveOptions.SkipWrapperMsi) &&
                    !PackageSaveExtensions.SaveWrapperMsi(this, packageAppVNameWithFormat, packageAppVName, packageMsi, saveOptions, progressCallback))
                {
                    return false;
                }
                if (!AttachStoredParts(VirtualEnvironment.Filesystem.Root, tempFile))
                {
                    return false;
                }

                // The old package file is released before being replaced. The new file takes over
                // the target path and name, so later reads come from the saved output.
                Sources.PackageFile.Release(true);
                tempFile.OriginalPath = Sources.PackageFile.OriginalPath;
                tempFile.FileName = Sources.PackageFile.FileName;
                Sources.PackageFile = tempFile;
            }

            // Configuration files are written last. The first one that fails aborts the save and
            // leaves any later ones unwritten.
            if (!EnumFlagHelper.IsSet<AppVSaveOptions>(saveOptions, AppVSaveOptions.SkipConfigurationFiles) && configurationFiles != null)
            {
                foreach (DynamicConfigurationFile configurationFile in configurationFiles)
                {
                    if (PackageSaveExtensions.SaveDynamicConfiguration(this, configurationFile, saveOptions, progressCallback) == PackageSaveExtensions.SaveResult.Failed)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        ///     Binds the files of the virtual file system to the parts of the saved package
        /// </summary>
        /// <param name="virtualizedDirectory"></param>
        /// <param name="appvFile"></param>
        /// <returns></returns>
        private bool AttachStoredParts(VirtualizedDirectory virtualizedDirectory, AppVFile appvFile)
        {
            VirtualizedDirectory directory = virtualizedDirectory;
            int itemIndex = 0;
            bool traversed = false;

            // Three parallel stacks replace recursion. For each level entered they hold the parent
            // directory, the index of the child being visited and the parent's traversed flag, so
            // that a deep tree cannot overflow the call stack.
            Stack<VirtualizedDirectory> stackDirectories = new Stack<VirtualizedDirectory>();
            Stack<int> stackIndex = new Stack<int>();
            Stack<bool> stackTraversed = new Stack<bool>();
            do
            {
                // first process current folder, this prevents recursion on the root nodes
                if (!traversed && directory.Files.Count > 0)
                {
                    foreach (VirtualizedFile f in directory.Files)
                    {
                        // Each file must carry the id of its stored part as attached data. A file
                        // without one, or whose id has no part in the new file, stops the walk and
                        // fails the save.
                        if (f.GetAttachedData() == null)
                            return false;

                        string fileID = f.GetAttachedData() as string;
                        var part = appvFile.GetStoredPart(fileID);

                        if (part == null)
                            return false;

                        f.SetStoredPart(part);
                        // Clearing the attached data makes the stored part the only link left to
                        // the saved content.
                        f.SetAttachedData(null);
                    }
                }

                // if it has subdirectories, then recursively traverse, otherwise, traverse up
                if (itemIndex < directory.Directories.Count)
                {
                    // The parent is pushed with traversed set to true so that, on return, its
                    // files are skipped and only its remaining subdirectories are visited.
                    stackTraversed.Push(true);
                    stackDirectories.Push(directory);
                    stackIndex.Push(itemIndex);
                    directory = directory.Directories[itemIndex];
                    itemIndex = 0;
                    traversed = false;
                }
                else if (stackDirectories.Count > 0)
                {
                    traversed = stackTraversed.Pop();
                    directory = stackDirectories.Pop();
                    // On return the next sibling is visited. For example, with a parent index of 2
                    // the walk continues at child 3.
                    itemIndex = stackIndex.Pop() + 1;
                }
            } while (stackDirectories.Count > 0 || itemIndex < directory.Directories.Count);

            return true;
        }

        /// <summary>
        ///     Creates a new App-V package
        /// </summary>
        /// <param name="packageName">The user-visible name of the package</param>
        /// <param name="primaryVirtualApplicationDirectoryPath">
        ///     Points to the top-level folder for the virtual file system (e.g. c:\src\pckg1.contents or
        ///     /mnt/media/pckg1.contents)
        /// </param>
        /// <param name="create64BitPackage"></param>
        /// <param name="formatVersion"></param>
        /// <param name="packageId">
        ///     Optionally specify the package ID for the entire package; defaults to a new GUID if not
        ///     supplied
        /// </param>
        /// <returns></returns>
        public static AppVPackage Create(string packageName, string primaryVirtualApplicationDirectoryPath, bool create64BitPackage = false,
            AppVFormatVersion formatVersion = AppVFormatVersion.Version51, Guid? packageId = null)
        {
            // The object initialiser sets members on the Properties and Prerequisites objects that
            // the constructor created; it does not replace them.
            AppVPackage package = new AppVPackage
            {
                Properties =
                {
                    DisplayName = packageName,
                    Description = string.Empty,
                    Is64BitPackage = create64BitPackage,
                    PackageId = packageId ?? Guid.NewGuid(),
                    // default package ID to a new GUID
                    VersionId = Guid.Empty,
                    // default version ID
                    PackageVersion = 0,
                    FormatVersion = formatVersion
                },
                Prerequisites =
                {
                    MinimumSupportedOsVersion = "6.1",
                    MaximumTestedOsVersion = "6.1",
                }
            };
            package.Sources.PackageFile = new AppVFile(null, false)
            {
                FileName = packageName + ".appv"
            };

            package.Sources.PackageMsi.MsiPackageCode = Guid.NewGuid();
            package.Sources.PackageMsi.MsiProductCode = Guid.NewGuid();
            package.Sources.PackageMsi.MsiUpgradeCode = package.Properties.PackageId;
            package.Sources.PackageMsi.ProductName = packageName;
            package.Sources.PackageMsi.ProductVersion = "1.0";

            package.Parser = VariableParser.CreateParser(package);

            if (!LicenseHolder.LicenseGate.VerifySignature())
                throw package.licenseException;
            // set up virtual file system based on the base directroy
            package.VirtualEnvironment.Filesystem = VirtualFilesystem.Create(package, primaryVirtualApplicationDirectoryPath);

            // setup registry
            package.VirtualEnvironment.Registry = VirtualRegistry.Create(package);

            package.Parser.Refresh(null);

            return package;
        }

        /// <summary>
        ///     Updates the Format Version, which also updates the parser.
        /// </summary>
        /// <param name="newFormatVersion"></param>
        public void ChangeFormatVersion(AppVFormatVersion newFormatVersion)
        {
            Properties.FormatVersion = newFormatVersion;
            Properties.isModified = true;
            // A new parser is made because parsing depends on the format version.
            Parser = VariableParser.CreateParser(this);
        }

        #region INITIALIZATION

        /// <summary>
        ///     Get the defined XML namespaces in the App-V .Manifest definition
        /// </summary>
        /// <returns></returns>
        internal IDictionary<string, string> GetNamespaceMap()
        {
            return _definedXmlNamespaces;
        }

        /// <summary>
        ///     Set the defined XML namespaces in the App-V .Manifest definition
        /// </summary>
        internal void SetNamespaceMap(IDictionary<string, string> value)
        {
            _definedXmlNamespaces = value;
        }

        /// <summary>
        ///     Get the XML document that, until saved, represents the App-V Manifest definition
        /// </summary>
        /// <returns></returns>
        internal XmlDocument GetDocument()
        {
            return _document;
        }

        /// <summary>
        ///     Set the XML document that, until saved, represents the App-V Manifest definition
        /// </summary>
        internal void SetDocument(XmlDocument value)
        {
            _document = value;
        }

        /// <summary>
        ///     Get the namespace manager that contains the current _definedXmlNamespaces to map from their default namespace
        ///     declaration to an alias, if necessary based on the version of the file version of the documen t
        /// </summary>
        /// <returns></returns>
        internal new XmlNamespaceManager GetAttachedData()
        {
            return _manager;
        }

        /// <summary>
        ///     Set the namespace manager to point to _definedXmlNamespaces in this object
        /// </summary>
        internal void SetNamespaceManager(XmlNamespaceManager value)
        {
            _manager = value;
        }


        /// <summary>
        ///     Creates a new element prefix to the default namespace of the specified node, or throws an exception if the specified
        ///     node is null with the namespace supplied
        /// </summary>
        /// <param name="elementName"></param>
        /// <param name="node"></param>
        /// <param name="namespaceName"></param>
        /// <param name="prefix"></param>
        internal XmlElement AppendElement(string elementName, XmlNode node = null, string namespaceName = null, string prefix = "appv")
        {
            // A given parent node overrides namespaceName, so the new element always takes its
            // parent's namespace.
            if (node != null)
                namespaceName = node.NamespaceURI;

            XmlElement createdElement = GetDocument().CreateElement(prefix, elementName, namespaceName);

            if (node != null)
                node.AppendChild(createdElement);

            return createdElement;
        }

        internal XmlElement CreateElementNode(string elementName, XmlNode node = null, string namespaceName = null, string prefix = "appv")
        {
            return AppendElement(elementName, node, namespaceName, prefix);
        }

        internal IDictionary<string, string> GetNamespaces()
        {
            return GetNamespaceMap();
        }

        /// <summary>
        ///     Creates an attribute in the element
        /// </summary>
        /// <param name="attributeName"></param>
        /// <param name="element"></param>
        internal XmlAttribute AppendAttribute(string attributeName, XmlElement element)
        {
            // The attribute is created with no namespace.
            XmlAttribute attribute = GetDocument().CreateAttribute(attributeName, null);
            element.Attributes.Append(attribute);

            return attribute;
        }

        /// <summary>
        ///     Registers the XML namespaces of the App-V manifest and prepares the document and namespace manager
        /// </summary>
        private void InitializeXmlNamespaces()
        {
            Dictionary<string, string> namespaces = new Dictionary<string, string>
            {
                { "appv", "http://schemas.microsoft.com/appv/2010/manifest" },
                { "appx", "http://schemas.microsoft.com/appx/2010/manifest" },
                { "appvsp2", "http://schemas.microsoft.com/appv/2013/manifest" },
                { "appv1.1", "http://schemas.microsoft.com/appv/2013/manifest" },
                { "appv1.2", "http://schemas.microsoft.com/appv/2014/manifest" },
                { "", "http://schemas.microsoft.com/appv/2013/manifest" }
            };
            SetNamespaceMap(namespaces);
            SetDocument(new XmlDocument());
            SetNamespaceManager(new XmlNamespaceManager(GetDocument().NameTable));
            // Every prefix in the map is registered with the manager, so XPath queries can use any
            // of them. "" (the writers' default), appvsp2 and appv1.1 map to the same 2013 URI.
            foreach (string prefix in GetNamespaceMap().Keys)
                GetAttachedData().AddNamespace(prefix, GetNamespaceMap()[prefix]);
        }

        /// <summary>
        ///     Gets the Environment Variable GUID that matches the host application
        /// </summary>
        internal Guid GetPackageGuid()
        {
            return _packageGuid;
        }

        /// <summary>
        ///     Sets the Environment Variable GUID that matches the host application
        /// </summary>
        private void SetPackageGuid(Guid value)
        {
            _packageGuid = value;
        }
        #endregion

        #region DEINITIALIZATION

        /// <summary>
        ///     License exception reference
        /// </summary>
        internal readonly LicenseException licenseException = new LicenseException(
            "License key for Lib-V cannot be found or validated, please check that proper license key has been supplied to the " +
            "Lib-V before usage. If the problem persists, please contact Lorvevo support at support@vendor.example for further assistance.");


        /// <summary>
        ///     Closes the package, making the object unsuable
        /// </summary>
        public void Close()
        {
            // Close runs at most once. A package with no file loaded is neither released nor
            // disposed.
            if (_closed)
                return;
            if (Sources.PackageFile == null)
                return;

            Sources.PackageFile.Release(true);
            Sources.PackageFile = null;

            // The flag is set before Dispose, because Dispose calls Close again, and this return
            // stops that call from recursing.
            _closed = true;
            Dispose();
        }

        #endregion

        #region Virtual Environment

        /// <summary>
        ///     The virtual environment for all of the files that will be situated in the package's virtual environment
        /// </summary>
        public VirtualEnvironment VirtualEnvironment { get; internal set; }

        #endregion

        #region IDisposable Members

        /// <summary>
        ///     Releases unused resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     Releases unused resources
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // Managed members are touched only on an explicit Dispose, never from the
                // finalizer.
                if (disposing)
                {
                    Close();
                    VirtualEnvironment.Dispose();
                    // unregister this App-V package object from the domain-level LibV instance
                    LibV.ClearPendingFiles(this);
                }
                _disposed = true;
            }
        }

        /// <summary>
        ///     Release unused resources and memory
        /// </summary>
        ~AppVPackage()
        {
            Dispose(false);
        }

        #endregion
    }
}
