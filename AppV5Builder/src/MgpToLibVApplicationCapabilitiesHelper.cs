/*
 * Reads the captured registry of a diff file and turns each application listed under a
 * RegisteredApplications key into an App-V application capabilities extension.
 * GetApplicationCapabilitiesExtension drives the flow: it collects name-to-path pairs from the
 * native and Wow6432Node RegisteredApplications keys, then for each path sets a ProgId name and
 * builds a configuration from that path under both hives. In that configuration the values of the
 * FileAssociations, MimeAssociations and URLAssociations subkeys are mapped to ProgIds from the
 * supplied list. Each ProgId matched that way is also added to the package's file type association
 * subsystem. The registry, ProgId list, package and architecture are fixed at construction and
 * shared by all methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BusinessLayer;
using BusinessLayer.DiffModel;
using BusinessLayer.TreeProcessing.ImportExport;
using Lorvevo.LibV;
using Lorvevo.LibV.IntegrationSubsystems;
using VALVINEX.Common.Logging;

namespace AppV5Builder
{
    internal class MgpToLibVApplicationCapabilitiesHelper
    {
        /// <summary>
        /// Captured registry of the diff file; every lookup here goes through it with full
        /// hive-prefixed paths.
        /// </summary>
        private readonly TRegistry regestry;
        /// <summary>
        /// ProgIds an association value must name (case-insensitively) to be kept; values naming
        /// anything else are dropped.
        /// </summary>
        private readonly List<ProgrammaticIdentifier> progIds;
        private readonly AppVPackage package;
        /// <summary>
        /// Only a bit-independent diff gets a separate Wow64 configuration on its extensions.
        /// </summary>
        private readonly MachineArchitecture architecture;

        /// <summary>
        /// Takes the registry and architecture from the diff file, so the helper reflects that
        /// diff's state at construction.
        /// </summary>
        public MgpToLibVApplicationCapabilitiesHelper(DiffFile diffFile, List<ProgrammaticIdentifier> progIds, AppVPackage package)
        {
            regestry = diffFile.Registry;
            this.progIds = progIds;
            this.package = package;
            architecture = diffFile.Architecture;
        }
        /// <summary>
        /// Native view: the machine-wide list is read first, then the per-user list.
        /// </summary>
        public Dictionary<string, string> GetRegisteredApplications()
        {
            return GetRegisteredApplications("HKEY_LOCAL_MACHINE\\SOFTWARE\\RegisteredApplications",
                "HKEY_CURRENT_USER\\SOFTWARE\\RegisteredApplications");
        }

        /// <summary>
        /// Same lookup as the native view, but under the Wow6432Node roots.
        /// </summary>
        public Dictionary<string, string> GetRegisteredWowApplications()
        {
            return GetRegisteredApplications("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\RegisteredApplications",
                "HKEY_CURRENT_USER\\SOFTWARE\\Wow6432Node\\RegisteredApplications");
        }

        /// <summary>
        /// Returns application name to capabilities path, where the path is relative to a hive (it
        /// is later prefixed with HKEY_LOCAL_MACHINE or HKEY_CURRENT_USER). A missing key, or one
        /// with no values, contributes nothing, so the result may be empty.
        /// </summary>
        public Dictionary<string, string> GetRegisteredApplications(string machineRoot, string userRoot)
        {
            var registeredApps = new Dictionary<string, string>();
            TRegKey registeredAppHklm, registeredAppHkcu;

            if (regestry.TryGetKey(machineRoot, out registeredAppHklm) &&
                registeredAppHklm.Values != null)
            {
                foreach (var pair in registeredAppHklm.Values)
                {
                    registeredApps.Add(pair.Name, pair.Text);
                }
            }
            // The user root is read second so that its values win: a name present under both roots
            // ends up with the user path.
            if (regestry.TryGetKey(userRoot, out registeredAppHkcu) &&
                registeredAppHkcu.Values != null)
            {
                foreach (var pair in registeredAppHkcu.Values)
                {
                    if (!registeredApps.ContainsKey(pair.Name))
                    {
                        registeredApps.Add(pair.Name, pair.Text);
                    }
                    registeredApps[pair.Name] = pair.Text;
                }
            }
            return registeredApps;
        }

        /// <summary>
        /// One extension is produced per registered application with a non-empty path; its
        /// Configuration stays null when that path yields no associations.
        /// </summary>
        public List<ApplicationCapabilitiesExtension> GetApplicationCapabilitiesExtension()
        {
            var extensionList = new List<ApplicationCapabilitiesExtension>();
            var registeredApps = GetRegisteredApplications();
            var registeredWowApps = GetRegisteredWowApplications();

            foreach (var app in registeredApps.Where(p => !string.IsNullOrEmpty(p.Value)))
            {
                var capabilitiesExtention =
                    new ApplicationCapabilitiesExtension(package);
                capabilitiesExtention.ApplicationRegistration.RegistryPath = app.Value;
                InitExtensionName(app.Value, capabilitiesExtention);
                capabilitiesExtention.Configuration = GetApplicationCapabilities(app.Value);
                // A Wow64 configuration is added only for bit-independent diffs and only when the
                // same application name is also registered under Wow6432Node.
                if (registeredWowApps!=null && architecture== MachineArchitecture.BitIndependent && registeredWowApps.ContainsKey(app.Key))
                {
                    // Switches to the Wow6432Node form of the path when that key exists under
                    // either hive; otherwise the registered path is used unchanged.
                    var registeredWowApp = CheckWowRegisteredApps(registeredWowApps[app.Key]);
                var appCap = GetApplicationCapabilities(registeredWowApp);
                    capabilitiesExtention.ConfigurationWow64 = appCap;
                }
                extensionList.Add(capabilitiesExtention);
            }

            return extensionList;
        }

        /// <summary>
        /// Example: "SOFTWARE\App\Capabilities" is returned as
        /// "SOFTWARE\Wow6432Node\App\Capabilities" if HKEY_LOCAL_MACHINE or HKEY_CURRENT_USER holds
        /// that key.
        /// </summary>
        private string CheckWowRegisteredApps(string registeredApp)
        {
            var modifiedRegisteredApp = registeredApp;
            var modifiedRegisteredAppWow = GetWow64Path(modifiedRegisteredApp);
            TRegKey appWow64Key;
            if (regestry.TryGetKey("HKEY_LOCAL_MACHINE\\" + modifiedRegisteredAppWow, out appWow64Key) ||
                regestry.TryGetKey("HKEY_CURRENT_USER\\" + modifiedRegisteredAppWow, out appWow64Key))
            {
                modifiedRegisteredApp = modifiedRegisteredAppWow;
            }
            return modifiedRegisteredApp;
        }
        
        /// <summary>
        /// Keys are tried in order user, machine, user Wow6432Node, machine Wow6432Node, and the
        /// first key found is the only one read. If that key has no ApplicationName value, no
        /// ProgId is set, even if a later key has one.
        /// </summary>
        private void InitExtensionName(string registeredApp, ApplicationCapabilitiesExtension appCapExt)
        {
            var modifiedRegisteredAppHklm = "HKEY_LOCAL_MACHINE\\" + registeredApp;
            var modifiedRegisteredAppHkcu = "HKEY_CURRENT_USER\\" + registeredApp;
            var modifiedWow6432RegisteredAppHklm = GetWow64Path(modifiedRegisteredAppHklm);
            var modifiedWow6432RegisteredAppHkcu = GetWow64Path(modifiedRegisteredAppHkcu);
            TRegKey currentAppRegKey = null;
            if (regestry.TryGetKey(modifiedRegisteredAppHkcu, out currentAppRegKey) || //User environemnt
                regestry.TryGetKey(modifiedRegisteredAppHklm, out currentAppRegKey) ||
                regestry.TryGetKey(modifiedWow6432RegisteredAppHkcu, out currentAppRegKey) || //User on Wow6432
                regestry.TryGetKey(modifiedWow6432RegisteredAppHklm, out currentAppRegKey)
                )
            {
                TRegValue appNameValue;
                if (currentAppRegKey.TryGetValue("ApplicationName", out appNameValue))
                {
                    appCapExt.ApplicationRegistration.ProgId = new ProgrammaticIdentifier(package);
                    appCapExt.ApplicationRegistration.ProgId.Name = appNameValue.Text;
                }
            }
        }

        /// <summary>
        /// Paths already containing the Wow6432Node segment are returned as is so the segment is
        /// not inserted twice. Every occurrence of "SOFTWARE" is replaced, case-insensitively, e.g.
        /// "HKEY_LOCAL_MACHINE\SOFTWARE\App\Capabilities" becomes
        /// "HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\App\Capabilities".
        /// </summary>
        private string GetWow64Path(string originalPath)
        {
            if (originalPath.IndexOf("SOFTWARE\\Wow6432Node", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return originalPath;
            }
            return Regex.Replace(originalPath, "SOFTWARE", "SOFTWARE\\Wow6432Node", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// HKEY_LOCAL_MACHINE is processed before HKEY_CURRENT_USER, so user values overwrite the
        /// name, the description and any association with the same extension, MIME type or scheme.
        /// The shared dictionaries keep one ProgId per key before they are copied into the
        /// configuration's lists.
        /// </summary>
        public ApplicationCapabilitiesConfiguration GetApplicationCapabilities(string registeredApp)
        {
            var appCap = new ApplicationCapabilitiesConfiguration(package);
            var fileAssociations = new Dictionary<string, ProgrammaticIdentifier>();
            var mimeAssociations = new Dictionary<string, ProgrammaticIdentifier>();
            var urlAssociations = new Dictionary<string, ProgrammaticIdentifier>();

            var prefixRootCapabilitiesPath = "HKEY_LOCAL_MACHINE\\" + registeredApp;
            var prefixRootCapabilitiesPathHkcu = "HKEY_CURRENT_USER\\" + registeredApp;

            ProcessCapabilitiesForTheRoot(prefixRootCapabilitiesPath, appCap, fileAssociations, mimeAssociations,
                urlAssociations);
            ProcessCapabilitiesForTheRoot(prefixRootCapabilitiesPathHkcu, appCap, fileAssociations,
                mimeAssociations, urlAssociations);

            foreach (var fileAssociation in fileAssociations)
            {
                appCap.FileAssociations.Add(new FileAssociationMapping(package)
                {
                    Extension = fileAssociation.Key, ProgId = fileAssociation.Value
                });
            }
            foreach (var mimeAssociation in mimeAssociations)
            {
                appCap.MimeAssociations.Add(new MimeAssociationMapping(package)
                {
                    Type = mimeAssociation.Key, ProgId = mimeAssociation.Value
                });
            }
            foreach (var urlAssociation in urlAssociations)
            {
                appCap.UrlAssociations.Add(new UrlAssociationMapping(package)
                {
                    Scheme = urlAssociation.Key, ProgId = urlAssociation.Value
                });
            }
            // A configuration with a name or description but no association is discarded: for
            // example, a Capabilities key holding only ApplicationName returns null.
            return fileAssociations.Count == 0 && mimeAssociations.Count == 0 && urlAssociations.Count == 0 ? null : appCap;
        }

        /// <summary>
        /// A hive without the capabilities key is skipped silently, leaving the shared dictionaries
        /// and appCap as they were.
        /// </summary>
        private void ProcessCapabilitiesForTheRoot(string key,
            ApplicationCapabilitiesConfiguration appCap, Dictionary<string, ProgrammaticIdentifier> ftas,
            Dictionary<string, ProgrammaticIdentifier> mimes, Dictionary<string, ProgrammaticIdentifier> urls)
        {
            TRegKey capabilities;
            if (!regestry.TryGetKey(key, out capabilities))
                return;
            InitAppCapabilities(appCap, capabilities);
            GetAssociations("FileAssociations", capabilities, ftas);
            GetAssociations("MimeAssociations", capabilities, mimes);
            GetAssociations("URLAssociations", capabilities, urls);
        }

        private void InitAppCapabilities(ApplicationCapabilitiesConfiguration appCap, TRegKey capabilities)
        {
            TRegValue appName;
            if (capabilities.TryGetValue("ApplicationName", out appName))
            {
                appCap.ApplicationName = appName.Text;
            }

            TRegValue appDesc;
            if (capabilities.TryGetValue("ApplicationDescription", out appDesc))
            {
                appCap.ApplicationDescription.Unencoded = appDesc.Text;
            }
        }

        /// <summary>
        /// Each value's name is the association key (extension, MIME type or scheme) and its text
        /// is a ProgId name. Only the first ProgId in the list with a matching name is used, and a
        /// later value or hive with the same key replaces the earlier mapping.
        /// </summary>
        private void GetAssociations(string associationKeyName, TRegKey capabilities,
            Dictionary<string, ProgrammaticIdentifier> associations)
        {
            TRegKey key;
            if (!capabilities.TryGetSubKey(associationKeyName, out key))
                return;
            foreach (var fta in key.Values)
            {
                var progId = progIds.FirstOrDefault(pid => pid.Name.Equals(fta.Text, StringComparison.InvariantCultureIgnoreCase));
                if (progId == null)
                    continue;
                package.IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal.Add(progId);
                if (!associations.ContainsKey(fta.Name))
                {
                    associations.Add(fta.Name, progId);
                }
                else
                {
                    associations[fta.Name] = progId;
                }
                
            }
        }
    }
}
