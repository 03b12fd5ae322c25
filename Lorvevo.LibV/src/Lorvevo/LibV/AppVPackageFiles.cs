/*
 * Holds the files that belong to a package: the main package file, the wrapper MSI and a set of
 * named dynamic configuration files. Configurations live in one sorted dictionary keyed by name.
 * Adding a configuration creates its file and registers its subsystems; removing one unregisters
 * them before dropping the entry. Together these keep registration in step with dictionary
 * membership.
 */
namespace Lorvevo.LibV
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    using Lorvevo.LibV.PackageFiles;

    public sealed class AppVPackageFiles : AppVPackageObjectBase
    {
        /// <summary>
        /// Keyed by configuration name with SortedDictionary's default string ordering, so every
        /// enumeration comes back sorted by name.
        /// </summary>
        internal readonly IDictionary<string, DynamicConfigurationFile> dynamicConfigurations;

        internal IDictionary<string, DynamicConfigurationFile> LoadedConfigurations { get { return dynamicConfigurations; } }

        private AppVFile _appvFile;
        public AppVFile PackageFile { get { return _appvFile; } internal set { _appvFile = value; } }

        /// <summary>
        /// Each call copies the current values into a new list, so the returned collection is a
        /// snapshot that later adds or removes do not change.
        /// </summary>
        public ReadOnlyCollection<DynamicConfigurationFile> DynamicConfigurations { get { return new List<DynamicConfigurationFile>(this.dynamicConfigurations.Values).AsReadOnly(); } }
        public bool HasLoadedConfiguration(string configurationName) { return this.dynamicConfigurations.ContainsKey(configurationName); }
        /// <summary>
        /// Throws KeyNotFoundException for a name that is not loaded; HasLoadedConfiguration can
        /// check first.
        /// </summary>
        public DynamicConfigurationFile this[string configurationName] { get { return this.dynamicConfigurations[configurationName]; } }

        private WrapperMsiFile _msiFile;
        public WrapperMsiFile PackageMsi { get { return _msiFile; } internal set { _msiFile = value; } }

        internal AppVPackageFiles(AppVPackage package)
        {
            this.SetPackage(package);
            this.dynamicConfigurations = new SortedDictionary<string, DynamicConfigurationFile>();
            // The wrapper MSI object exists from construction, built with an empty string
            // argument, while PackageFile stays null until set from inside the library.
            this.PackageMsi = new WrapperMsiFile(package, String.Empty);
        }

        /// <summary>
        /// Null, empty or already used names throw ArgumentException. The file name is the
        /// configuration name plus ".xml", so "UserConfig" gives "UserConfig.xml". Subsystems are
        /// registered only after the entry is in the dictionary.
        /// </summary>
        public void AddNewConfiguration(string configurationName, DynamicConfigurationFileType configurationFileType)
        {
            if (String.IsNullOrEmpty(configurationName)) throw new ArgumentException("Configuration name cannot be empty or null", "configurationName");
            if (this.dynamicConfigurations.ContainsKey(configurationName)) throw new ArgumentException("Configuration by the specified name already exists in the package", "configurationName");

            var configFile = new DynamicConfigurationFile(this.GetPackage(), configurationFileType, String.Empty, configurationName);
            configFile.FileName = configurationName + ".xml";

            this.dynamicConfigurations.Add(configurationName, configFile);
            configFile.RegisterSubsystems();
        }

        /// <summary>
        /// An unknown name is a silent no-op, but a null or empty name still throws. Subsystems are
        /// unregistered while the entry is still in the dictionary, before it is removed.
        /// </summary>
        public void RemoveConfiguration(string configurationName)
        {
            if (String.IsNullOrEmpty(configurationName)) throw new ArgumentException("Configuration name cannot be empty or null", "configurationName");
            if (!this.dynamicConfigurations.ContainsKey(configurationName)) return;

            DynamicConfigurationFile configFile = this.dynamicConfigurations[configurationName];
            configFile.UnregisterSubsystems();
            this.dynamicConfigurations.Remove(configurationName);
        }
    }
}
