using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Lorvevo.LibV.Data;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class ApplicationsSubsystem : PackageIntegrationSubsystemsBase
    {
        /// <summary>
        /// Applications subsystem cannot be disabled or enabled.
        /// </summary>
        /// <value><c>true</c> in all cases.</value>
        /// <exception cref="System.InvalidOperationException">Applications can only be enabled or disabled individually.</exception>
        public new bool Enabled
        {
            // The new modifier hides the base Enabled rather than overriding it. Code that reaches
            // this object through a PackageIntegrationSubsystemsBase reference still uses the base
            // property.
            get { return true; }
            set { throw new InvalidOperationException("Applications can only be enabled or disabled individually."); }
        }

        internal IList<VirtualApplication> applications;

        /// <summary>
        /// Returns a collection of <see cref="VirtualApplication" /> objects representing all applications contained in the
        /// package.
        /// </summary>
        /// <remarks>
        /// With configuration files, the property returns set of virtual applications applicable to a given user.
        /// Please use <see cref="Add(VirtualApplication)" /> and <see cref="Remove(VirtualApplication)" /> methods to add or remove
        /// virtual applications from subsystems.
        /// </remarks>
        public ReadOnlyCollection<VirtualApplication> Applications
        {
            get { return new ReadOnlyCollection<VirtualApplication>(applications); }
        }

        /// <summary>
        /// Adds virtual application to the package.
        /// </summary>
        /// <remarks>
        /// If user-specific configuration data exists in the package, the virtual application is added to all
        /// user-specific configurations too. Please use dynamic configurations to allow disabling applications per-user.
        /// Add(VirtualApplication) method of user-specific configurations will throw an exception.
        /// </remarks>
        public void Add(VirtualApplication virtualApplication)
        {
            // Only the internal subsystem (empty Configuration) may add. Configuration subsystems
            // receive clones through the loop below.
            if (!String.IsNullOrEmpty(Configuration))
                throw new InvalidOperationException("Cannot add virtual applications directly to configuration -specific subsystem. Use internal Applications subsystem instead.");

            if (virtualApplication == null)
                throw new ArgumentNullException("virtualApplication");

            // Adding an application that is already present is a no-op, so the configuration
            // subsystems are not given a second clone.
            if (this.applications.Contains(virtualApplication))
                return;

            this.applications.Add(virtualApplication);

            // Each dynamic configuration gets its own clone, named for that configuration. The
            // indexer returns null for an unknown name, so every dynamic configuration must
            // already have an Applications subsystem.
            foreach (var appVDynamicConfigurationFile in GetPackage().Sources.DynamicConfigurations)
            {
                var subsystem = GetPackage().IntegrationSubsystems.ApplicationsSubsystem[appVDynamicConfigurationFile.Name];
                subsystem.applications.Add(virtualApplication.Clone(appVDynamicConfigurationFile.Name));
            }
        }

        /// <summary>
        /// Removes virtual application from the package.
        /// </summary>
        /// <remarks>
        /// If user-specific configuration data exists in the package, the virtual application is removed from all
        /// user-specific configurations too. Please use dynamic configurations to allow disabling applications per-user.
        /// Remove(VirtualApplication) method of user-specific configurations will throw an exception.
        /// </remarks>
        public void Remove(VirtualApplication virtualApplication)
        {
            // The message mentions "add", but this is the Remove path; the same internal-only rule
            // applies.
            if (!string.IsNullOrEmpty(Configuration))
                throw new InvalidOperationException("Cannot add virtual applications directly to configuration -specific subsystem. Use internal Applications subsystem instead.");

            if (virtualApplication == null)
                throw new ArgumentNullException("virtualApplication");

            if (!this.applications.Contains(virtualApplication))
                return;

            this.applications.Remove(virtualApplication);

            foreach (var appVDynamicConfigurationFile in GetPackage().Sources.DynamicConfigurations)
            {
                VirtualApplication targetApplication = null;
                foreach (var applicationCopy in GetPackage().IntegrationSubsystems.ApplicationsSubsystem[appVDynamicConfigurationFile.Name].applications)
                {
                    // The configuration copies are clones, so they are matched by encoded Id,
                    // ignoring case, rather than by reference equality.
                    if (string.Equals(applicationCopy.Id.Encoded, virtualApplication.Id.Encoded, StringComparison.InvariantCultureIgnoreCase))
                    {
                        targetApplication = applicationCopy;
                        break;
                    }
                    
                }

                if (targetApplication != null)
                    GetPackage().IntegrationSubsystems.ApplicationsSubsystem[appVDynamicConfigurationFile.Name].applications.Remove(targetApplication);
            }

            // These snapshots are taken before any removal, so the loops below do not iterate
            // lists that the Remove calls might change.
            var shortcuts = new List<ShortcutExtension>(virtualApplication.Shortcuts);
            var apppaths = new List<ApplicationPathExtension>(virtualApplication.AppPaths);
            var filetypes = new List<FileExtension>(virtualApplication.FileExtensions);
            var scripts = new List<PackageScript>(virtualApplication.Scripts);

            if (shortcuts.Count > 0)
            {
                foreach (var shortcutExtension in shortcuts)
                {
                    GetPackage().IntegrationSubsystems.ShortcutsSubsystem.Internal.Remove(shortcutExtension);
                }
            }

            if (apppaths.Count > 0)
            {
                foreach (var applicationPathExtension in apppaths)
                {
                    GetPackage().IntegrationSubsystems.AppPathSubsystem.Internal.Remove(applicationPathExtension);
                }
            }

            if (filetypes.Count > 0)
            {
                foreach (var fileExtension in filetypes)
                {
                    GetPackage().IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal.Remove(fileExtension);
                }
            }

            if (scripts.Count > 0)
            {
                foreach (var script in scripts)
                {
                    // A script is removed from the internal script set and from every dynamic
                    // configuration's external script set.
                    if (GetPackage().InternalScripts.Scripts.Contains(script))
                        GetPackage().InternalScripts.Scripts.Remove(script);

                    foreach (var appVDynamicConfigurationFile in GetPackage().Sources.DynamicConfigurations)
                    {
                        if (GetPackage().ExternalScripts[appVDynamicConfigurationFile.Name].Scripts.Contains(script))
                            GetPackage().ExternalScripts[appVDynamicConfigurationFile.Name].Scripts.Remove(script);
                    }

                }
            }
        }

        internal ApplicationsSubsystem(AppVPackage package, string configuration) : base(package, configuration)
        {
            // Unlike Services and Fonts, the list is created for configuration subsystems too,
            // because each configuration holds its own clones.
            applications = new List<VirtualApplication>(10);
        }

        /// <summary>
        /// Copies applications from internal subsystem to dynamic configuration -specific subsystem.
        /// </summary>
        /// <remarks>
        /// This method is useful to disable certain applications per user. Use internal Applications subsystem
        /// to add or remove applications; then use this method to transfer the setting to individual configurations.
        /// Once you are done adding and removing applications; set <see cref="VirtualApplication.Enabled" /> property of targeted
        /// applications to <c>false</c> for individual configurations.
        /// </remarks>
        /// <param name="replaceAll">if set to <c>true</c> removes all application setting prior to copying. Otherwise preserves
        /// individual setting of already defined applications.</param>
        /// <exception cref="System.InvalidOperationException">Cannot copy applications from internal subsystem to internal subsystem</exception>
        public void CopyApplicationsFromInternal(bool replaceAll = true)
        {
            // This only makes sense on a configuration subsystem. The internal subsystem is the
            // source.
            if (String.IsNullOrEmpty(Configuration))
                throw new InvalidOperationException("Cannot copy applications from internal subsystem to internal subsystem");

            // When replaceAll is true the lookup below ends up empty, so every copied application
            // keeps Enabled = true.
            if (replaceAll)
                this.applications.Clear();

            var existingApplications = new SortedDictionary<string, VirtualApplication>();
            foreach (var virtualApplication in Applications)
            {
                // The first entry for each Id wins. Later duplicates are not indexed, and are not
                // replaced below.
                if (!existingApplications.ContainsKey(virtualApplication.Id.Encoded))
                    existingApplications.Add(virtualApplication.Id.Encoded, virtualApplication);
            }

            foreach (var virtualApplication in GetPackage().IntegrationSubsystems.ApplicationsSubsystem.Internal.Applications)
            {
                // Clones default to enabled. An existing entry with the same Id hands its Enabled
                // value over and is replaced. For example, if app A was disabled here and
                // replaceAll is false, the fresh clone of A stays disabled.
                var cloned = virtualApplication.Clone(ConfigurationName);
                cloned.Enabled = true;
                if (existingApplications.ContainsKey(cloned.Id.Encoded))
                {
                    applications.Remove(existingApplications[cloned.Id.Encoded]);
                    cloned.Enabled = existingApplications[cloned.Id.Encoded].Enabled;
                }

                applications.Add(cloned);
            }
        }
    }
}
