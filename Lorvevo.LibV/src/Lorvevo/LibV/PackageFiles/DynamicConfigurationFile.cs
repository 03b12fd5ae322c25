/*
 * Represents one dynamic configuration file of a package and the per-configuration state tied to
 * it. The constructor records the file type, original path and configuration name, and builds a
 * settings object whose contents depend on the type. RegisterSubsystems then creates, under the
 * configuration name, a per-configuration instance of each integration subsystem it lists, plus a
 * script set in the package. UnregisterSubsystems removes those same entries. The raw file content
 * is kept as a stream handed in through SetContentStream.
 */
using System.Collections.Generic;
using Lorvevo.LibV.Data;
using System.IO;
using Lorvevo.LibV.IntegrationSubsystems;
using Helpers;

namespace Lorvevo.LibV.PackageFiles
{
    /// <summary>
    /// Holds settings read from a dynamic configuration file; which parts exist depends on the file
    /// type given to the constructor.
    /// </summary>
    public class DynamicConfigurationSettings : AppVPackageObjectBase
    {
        /// <summary>
        /// Stops Child Proccess when virtual process is stopped.
        /// </summary>
        /// <value>The child processes to stop.</value>
        public IList<ParseableString> TerminateChildProcesses
        {
            get
            {
                // Null unless the settings were built for a user configuration, so callers
                // handling other types must check for null.
                return _terminateChildProcesses;
            }
            private set
            {
                _terminateChildProcesses = value;
            }
        }

        /// <summary>
        /// Gets or sets the app V5 package coexistence settings.
        /// </summary>
        /// <value>The app V5 package coexistence settings.</value>
        public PackageCoexistenceSettings CoExistenceSettings
        {
            get
            {
                // Starts null; nothing here creates a default object, so it holds a value only
                // after outside code assigns one.
                return _coexistenceSettings;
            }
            set
            {
                _coexistenceSettings = value;
            }
        }

        /// <summary>
        /// Gets or sets the package source root allowed.
        /// </summary>
        /// <value>Boolean determining whether the package source root is allowed.</value>
        public bool IsPackageSourceRootAllowed
        {
            get
            {
                // False until assigned.
                return _isPackageSourceRootAllowed;
            }
            set
            {
                _isPackageSourceRootAllowed = value;
            }
        }

        #region Private Fields

        private IList<ParseableString> _terminateChildProcesses;
        private PackageCoexistenceSettings _coexistenceSettings;
        private bool _isPackageSourceRootAllowed;

        #endregion

        internal DynamicConfigurationSettings(AppVPackage container, DynamicConfigurationFileType type)
        {
            // Only user configurations get a child-process list, so for other types
            // TerminateChildProcesses stays null.
            if (type == DynamicConfigurationFileType.UserConfiguration)
            {
                this.TerminateChildProcesses = new List<ParseableString>(1);
            }
            this.SetPackage(container);
        }
    }

    /// <summary>
    /// Ties a configuration name to its file's type, original path, file name, settings and raw
    /// content. It also registers and unregisters the per-configuration subsystems under that name.
    /// </summary>
    public class DynamicConfigurationFile : AppVPackageObjectBase
    {

        /// <summary>
        /// Gets the type of the configuration.
        /// </summary>
        /// <value>The type of the configuration.</value>
        public DynamicConfigurationFileType ConfigurationType
        {
            get
            {
                return _configurationType;
            }
            internal set
            {
                _configurationType = value;
            }
        }

        /// <summary>
        /// Gets the settings of the configuration.
        /// </summary>
        /// <value>The settings.</value>
        public DynamicConfigurationSettings Settings
        {
            get
            {
                return _settings;
            }
            internal set
            {
                _settings = value;
            }
        }

        /// <summary>
        /// Gets the original path of the file.
        /// </summary>
        /// <value>The original path.</value>
        public string OriginalPath
        {
            get
            {
                return _originalPath;
            }
            internal set
            {
                _originalPath = value;
            }
        }

        /// <summary>
        /// Gets the name of the file.
        /// </summary>
        /// <value>The name of the file.</value>
        public string FileName
        {
            get
            {
                // Publicly settable, unlike the other path and name properties; the constructor
                // leaves it null.
                return _fileName;
            }
            set
            {
                _fileName = value;
            }
        }

        /// <summary>
        /// Gets the name of the configuration.
        /// </summary>
        /// <value>The name of the configuration.</value>
        public string Name
        {
            get
            {
                // Key under which RegisterSubsystems and UnregisterSubsystems file every entry.
                // Changing it between the two calls makes unregistration look up a different key
                // than the one registered.
                return _name;
            }
            internal set
            {
                _name = value;
            }
        }

        #region Private Fields

        private DynamicConfigurationFileType _configurationType;
        private DynamicConfigurationSettings _settings;
        private string _originalPath;

        private string _fileName;
        private string _name;

        #endregion

        #region Internal Methods

        /// <summary>
        /// Held by reference only: this class neither opens, rewinds nor disposes the stream, so
        /// whoever supplied it keeps that duty.
        /// </summary>
        private Stream _content;

        internal Stream GetContentStream()
        {
            return _content;
        }

        internal void SetContentStream(Stream content)
        {
            _content = content;
        }

        internal DynamicConfigurationFile(AppVPackage container, DynamicConfigurationFileType type, string originalPath, string configurationName)
        {
            this.SetPackage(container);
            this.ConfigurationType = type;
            this.OriginalPath = originalPath;
            this.Name = configurationName;
            // Settings are built from the same type, so a user configuration gets a
            // TerminateChildProcesses list.
            this.Settings = new DynamicConfigurationSettings(container, type);
        }

        internal void RegisterSubsystems()
        {
            // Each package-level subsystem keeps a map of per-configuration instances keyed by
            // Name; each line here adds one new instance, bound to this configuration name, to one
            // of those maps.
            GetPackage().IntegrationSubsystems.GetClassRegistrationSubsystem().InternalSubsystems.Add(Name, new ClassRegistrationSubsystem(GetPackage(), Name));

            GetPackage().IntegrationSubsystems.AppPathSubsystem.InternalSubsystems.Add(Name, new AppPathSubsystem(GetPackage(), Name));
            // Application capabilities exist only for user configurations. UnregisterSubsystems
            // tests the same condition, so ConfigurationType must not change between the two
            // calls.
            if (ConfigurationType == DynamicConfigurationFileType.UserConfiguration)
            {
                GetPackage().IntegrationSubsystems.ApplicationCapabilitiesSubsystem.InternalSubsystems.Add(Name, new ApplicationCapabilitiesSubsystem(GetPackage(), Name));
            }
            GetPackage().IntegrationSubsystems.ApplicationsSubsystem.InternalSubsystems.Add(Name, new ApplicationsSubsystem(GetPackage(), Name));
            GetPackage().IntegrationSubsystems.ComSubsystem.InternalSubsystems.Add(Name, new ComSubsystem(GetPackage(), Name));
            GetPackage().IntegrationSubsystems.EnvironmentVariableSubsystem.InternalSubsystems.Add(Name, new EnvironmentVariableSubsystem(GetPackage(), Name));
            GetPackage().IntegrationSubsystems.FontsSubsystem.InternalSubsystems.Add(Name, new FontsSubsystem(GetPackage(), Name));
            GetPackage().IntegrationSubsystems.FileTypeAssociationsSubsystem.InternalSubsystems.Add(Name, new FileTypeAssociationsSubsystem(GetPackage(), Name));
            GetPackage().IntegrationSubsystems.ObjectsSubsystem.InternalSubsystems.Add(Name, new ObjectsSubsystem(GetPackage(), Name));
            GetPackage().IntegrationSubsystems.ServicesSubsystem.InternalSubsystems.Add(Name, new ServicesSubsystem(GetPackage(), Name));
            GetPackage().IntegrationSubsystems.ShortcutsSubsystem.InternalSubsystems.Add(Name, new ShortcutsSubsystem(GetPackage(), Name));
            GetPackage().IntegrationSubsystems.SoftwareClientsSubsystem.InternalSubsystems.Add(Name, new SoftwareClientsSubsystem(GetPackage(), Name));
            GetPackage().IntegrationSubsystems.UrlProtocolHandlerSubsystem.InternalSubsystems.Add(Name, new UrlProtocolHandlerSubsystem(GetPackage(), Name));
            GetPackage().IntegrationSubsystems.FilesystemSubsystem.InternalSubsystems.Add(Name, new VirtualFilesystemSubsystem(GetPackage(), Name));
            // The registry subsystem is created with this file's ConfigurationType.
            GetPackage().IntegrationSubsystems.RegistrySubsystem.InternalSubsystems.Add(Name, new VirtualRegistrySubsystem(GetPackage(), Name, ConfigurationType));
            GetPackage().IntegrationSubsystems.ShellSubsystem.InternalSubsystems.Add(Name, new ShellSubsystem(GetPackage(), Name));
            GetPackage().IntegrationSubsystems.ShellExtensionsSubsystem.InternalSubsystems.Add(Name, new ShellExtensionsSubsystem(GetPackage(), Name));
            // Besides the subsystems, each configuration also gets its own PackageScripts entry in
            // the package's user scripts, under the same Name.
            GetPackage().ExternalScripts.UserScripts.Add(Name, new PackageScripts(GetPackage()));
        }

        internal void UnregisterSubsystems()
        {
            // Mirrors RegisterSubsystems entry for entry, removing each Name key it added,
            // including the script entry at the end.
            GetPackage().IntegrationSubsystems.GetClassRegistrationSubsystem().InternalSubsystems.Remove(Name);

            GetPackage().IntegrationSubsystems.AppPathSubsystem.InternalSubsystems.Remove(Name);
            if (ConfigurationType == DynamicConfigurationFileType.UserConfiguration)
            {
                GetPackage().IntegrationSubsystems.ApplicationCapabilitiesSubsystem.InternalSubsystems.Remove(Name);
            }
            GetPackage().IntegrationSubsystems.ApplicationsSubsystem.InternalSubsystems.Remove(Name);
            GetPackage().IntegrationSubsystems.ComSubsystem.InternalSubsystems.Remove(Name);
            GetPackage().IntegrationSubsystems.EnvironmentVariableSubsystem.InternalSubsystems.Remove(Name);
            GetPackage().IntegrationSubsystems.FontsSubsystem.InternalSubsystems.Remove(Name);
            GetPackage().IntegrationSubsystems.FileTypeAssociationsSubsystem.InternalSubsystems.Remove(Name);
            GetPackage().IntegrationSubsystems.ObjectsSubsystem.InternalSubsystems.Remove(Name);
            GetPackage().IntegrationSubsystems.ServicesSubsystem.InternalSubsystems.Remove(Name);
            GetPackage().IntegrationSubsystems.ShortcutsSubsystem.InternalSubsystems.Remove(Name);
            GetPackage().IntegrationSubsystems.SoftwareClientsSubsystem.InternalSubsystems.Remove(Name);
            GetPackage().IntegrationSubsystems.UrlProtocolHandlerSubsystem.InternalSubsystems.Remove(Name);
            GetPackage().IntegrationSubsystems.FilesystemSubsystem.InternalSubsystems.Remove(Name);
            GetPackage().IntegrationSubsystems.RegistrySubsystem.InternalSubsystems.Remove(Name);
            GetPackage().IntegrationSubsystems.ShellSubsystem.InternalSubsystems.Remove(Name);
            GetPackage().IntegrationSubsystems.ShellExtensionsSubsystem.InternalSubsystems.Remove(Name);
            GetPackage().ExternalScripts.UserScripts.Remove(Name);
        }

        #endregion
    }
}
