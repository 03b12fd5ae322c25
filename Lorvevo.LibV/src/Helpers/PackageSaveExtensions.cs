/*
 * Serializes an in-memory package model into its XML parts and a wrapper installer: dynamic
 * deployment and user configuration files, package history, stream map, filesystem metadata and
 * the Appx manifest. Each entry method loads an embedded XML template, finds the expected nodes
 * through a namespace manager, lets private Encode helpers fill them from the package and its
 * integration subsystems, then truncates the target stream and writes the document. The Encode
 * helpers return false mostly when a template node is missing or an element cannot be built, and
 * the Save methods turn that into exceptions. Failures inside are rethrown wrapped in domain
 * exceptions, many after being logged. Progress goes to an optional callback through
 * ReportProgress, which never lets a callback failure escape.
 */
namespace Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Xml;
    using System.Text;
    using Lorvevo.LibV;
    using Lorvevo.LibV.Data;
    using Lorvevo.LibV.Exceptions;
    using Lorvevo.LibV.PackageFiles;

    internal static partial class PackageSaveExtensions
    {
        /// <summary>
        /// Forwards a progress value and phase to the caller's callback, and does nothing when no
        /// callback was given. Any exception the callback throws is recorded in the internal log
        /// and swallowed, so a faulty progress handler cannot abort a save. The callback receives
        /// the phase first and the value second, the reverse of this method's parameter order.
        /// </summary>
        static internal void ReportProgress(Lorvevo.LibV.AppVPackageSaveProgressCallback callback, int progress, Lorvevo.LibV.AppVPackageSavePhase phase)
        {
            if (callback == null) return;
            try
            {
                callback.Invoke(phase, progress);
            }
            catch (System.Exception exception)
            {
                InternalLogStore.Record(exception);
            }
        }

        /// <summary>
        /// Appends one element per virtual application of this configuration file's applications
        /// subsystem into the section's Applications node. Returns false when the template lacks
        /// that node or any application yields no element, which the Save methods turn into an
        /// exception. Any other failure is logged and rethrown as a
        /// DynamicConfigurationEncodingException with the original as inner exception.
        /// </summary>
        private static bool EncodeVirtualApplications(Lorvevo.LibV.AppVPackage package, XmlNode configurationNode, XmlNamespaceManager namespaceManager, Lorvevo.LibV.PackageFiles.DynamicConfigurationContext context, Lorvevo.LibV.PackageFiles.DynamicConfigurationFile configurationFile)
        {
            try
            {
                var applicationsNode = configurationNode.SelectSingleNode("appv:Applications", namespaceManager);
                if (applicationsNode == null) return false;

                // The subsystem collections are indexed by the configuration file's Name, so each
                // dynamic file encodes its own set of applications rather than the Internal set
                // the manifest uses.
                foreach (var application in package.IntegrationSubsystems.ApplicationsSubsystem[configurationFile.Name].Applications)
                {
                    var applicationNode = application.BuildPackageNode("appv");
                    if (applicationNode == null) return false;

                    // Nodes are built with the "appv" prefix and then moved into the empty-prefix
                    // namespace, which the Save methods map to this file's own schema URI, so the
                    // same element builder serves both deployment and user configuration files.
                    XmlConfigHelpers.InsertChild(applicationsNode, XmlConfigHelpers.ChangeNamespace(applicationNode, string.Empty, namespaceManager.LookupNamespace(string.Empty)), null, true);
                }
            }
            catch (System.Exception exception)
            {
                InternalLogStore.Record(exception);

                throw new Lorvevo.LibV.Exceptions.DynamicConfigurationEncodingException(
                    @"Could not encode App-V virtual applications to the configuration file!", exception);
            }

            return true;
        }

        /// <summary>
        /// Runs the per-subsystem XML writers against the section's Subsystems node, picking
        /// writers by context as listed in the comments below. Each writer gets the package, the
        /// subsystem instance stored under this configuration file's name and the applications
        /// subsystem of the same file. Any exception from a writer is logged and rethrown as a
        /// DynamicConfigurationEncodingException; the method never returns false, so the caller's
        /// false check cannot fire for it.
        /// </summary>
        private static bool EncodeExtensions(Lorvevo.LibV.AppVPackage package, XmlNode configurationNode, XmlNamespaceManager namespaceManager, Lorvevo.LibV.PackageFiles.DynamicConfigurationContext context, Lorvevo.LibV.PackageFiles.DynamicConfigurationFile configurationFile)
        {
            // App path is encoded only into a user config file.
            // URLProtocolHandler is encoded only into a user config file.
            // ApplicationCapabilities subsystem is encoded only into a machine config file.
            // SoftwareClients is encoded only into a user config file.
            // FTAs is encoded only into a user config file.
            // Fonts is encoded only into a user config file.
            // eVars is encoded only into a user config file.
            // Shortcuts is encoded only into a user config file.
            // Registry is encoded into a user config or a machine config depending
            // on are the registry entries applicable for the machine or a user profile.
            // Services is encoded only into a user config file.
            try
            {
                // Looked up once and shared, so every writer below edits the same Subsystems
                // element in the order the calls appear.
                var subsystemsNode = configurationNode.SelectSingleNode("appv:Subsystems", namespaceManager);
                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User)
                    AppPathExtensionWriter.WriteExtensionsSection(subsystemsNode, namespaceManager, package, package.IntegrationSubsystems.AppPathSubsystem[configurationFile.Name], package.IntegrationSubsystems.ApplicationsSubsystem[configurationFile.Name]);

                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User)
                    UrlProtocolXmlWriter.WriteOrRemoveUrlProtocols(subsystemsNode, namespaceManager, package, package.IntegrationSubsystems.UrlProtocolHandlerSubsystem[configurationFile.Name], package.IntegrationSubsystems.ApplicationsSubsystem[configurationFile.Name]);

                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.Machine)
                    ApplicationCapabilitiesWriter.WriteCapabilitiesSection(subsystemsNode, namespaceManager, package, package.IntegrationSubsystems.ApplicationCapabilitiesSubsystem[configurationFile.Name], package.IntegrationSubsystems.ApplicationsSubsystem[configurationFile.Name]);

                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User)
                    SoftwareClientXml.SaveSoftwareClients(subsystemsNode, namespaceManager, package, package.IntegrationSubsystems.SoftwareClientsSubsystem[configurationFile.Name], package.IntegrationSubsystems.ApplicationsSubsystem[configurationFile.Name]);

                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User)
                    EnvironmentVariablesXmlHandler.UpdateEnvironmentVariables(subsystemsNode, namespaceManager, package, package.IntegrationSubsystems.EnvironmentVariableSubsystem[configurationFile.Name], package.IntegrationSubsystems.ApplicationsSubsystem[configurationFile.Name]);

                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User)
                    ShortcutSectionWriter.WriteShortcutsSection(subsystemsNode, namespaceManager, package, package.IntegrationSubsystems.ShortcutsSubsystem[configurationFile.Name], package.IntegrationSubsystems.ApplicationsSubsystem[configurationFile.Name]);

                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User)
                    AssociationWriter.WriteSubsystemExtensions(subsystemsNode, namespaceManager, package, package.IntegrationSubsystems.FileTypeAssociationsSubsystem[configurationFile.Name], package.IntegrationSubsystems.ApplicationsSubsystem[configurationFile.Name]);

                // Registry is the only writer here that runs in both contexts. Its last two
                // arguments are true and false for the user section and false and true for the
                // machine section, because each branch compares context against the opposite
                // value.
                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User)
                    RegistryXmlSerializer.WriteRegistry(subsystemsNode, namespaceManager, package, package.IntegrationSubsystems.RegistrySubsystem[configurationFile.Name], package.IntegrationSubsystems.ApplicationsSubsystem[configurationFile.Name], true, context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.Machine);
                else
                    RegistryXmlSerializer.WriteRegistry(subsystemsNode, namespaceManager, package, package.IntegrationSubsystems.RegistrySubsystem[configurationFile.Name], package.IntegrationSubsystems.ApplicationsSubsystem[configurationFile.Name], context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User, true);

                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User)
                    FontsXmlWriter.RemoveEmptyFonts(subsystemsNode, namespaceManager, package, package.IntegrationSubsystems.FontsSubsystem[configurationFile.Name], package.IntegrationSubsystems.ApplicationsSubsystem[configurationFile.Name]);

                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User)
                    ServicesManifestWriter.RemoveEmptyServices(subsystemsNode, namespaceManager, package, package.IntegrationSubsystems.ServicesSubsystem[configurationFile.Name], package.IntegrationSubsystems.ApplicationsSubsystem[configurationFile.Name]);
            }
            catch (System.Exception exception)
            {
                InternalLogStore.Record(exception);

                throw new Lorvevo.LibV.Exceptions.DynamicConfigurationEncodingException(
                    @"Could not encode App-V extensions configuration to the configuration file!", exception);
            }

            return true;
        }

        /// <summary>
        /// Writes this configuration file's external scripts into the section's UserScripts or
        /// MachineScripts node, chosen by context. Scripts are split by ExecutionContext: User
        /// scripts go only into the user section and AllUsers scripts only into the machine
        /// section, while scripts with any other context are written nowhere. With no scripts at
        /// all the method returns true before touching the document; errors are logged and rethrown
        /// wrapped.
        /// </summary>
        private static bool EncodeScripts(Lorvevo.LibV.AppVPackage package, XmlNode configurationNode, XmlNamespaceManager namespaceManager, Lorvevo.LibV.PackageFiles.DynamicConfigurationContext context, Lorvevo.LibV.PackageFiles.DynamicConfigurationFile configurationFile)
        {
            if (package.ExternalScripts[configurationFile.Name].Scripts.Count == 0) return true;
            var scriptsNode = context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User ? configurationNode.SelectSingleNode("appv:UserScripts", namespaceManager) : configurationNode.SelectSingleNode("appv:MachineScripts", namespaceManager);

            try
            {
                // Both lists are sized to the full script count, the most either can hold.
                // Example: scripts with contexts User, AllUsers, User give two user scripts and
                // one machine script; the user-section call writes two nodes and the
                // machine-section call one.
                var userScripts = new List<PackageScript>(package.ExternalScripts[configurationFile.Name].Scripts.Count);
                var machineScripts = new List<PackageScript>(package.ExternalScripts[configurationFile.Name].Scripts.Count);

                foreach (var script in package.ExternalScripts[configurationFile.Name].Scripts)
                {
                    if (script.ExecutionContext == PackageScriptContext.User) userScripts.Add(script);
                    if (script.ExecutionContext == PackageScriptContext.AllUsers) machineScripts.Add(script);
                }

                // The context test keeps one list out of each section, so calling this once per
                // section writes each script exactly once overall.
                if (userScripts.Count > 0 && context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User)
                {
                    foreach (var userScript in userScripts)
                    {
                        var userScriptNode = userScript.ToXmlNode("appv");
                        XmlConfigHelpers.InsertChild(scriptsNode, XmlConfigHelpers.ChangeNamespace(userScriptNode, string.Empty, namespaceManager.LookupNamespace(string.Empty)), null, true);
                    }
                }
                if (machineScripts.Count > 0 && context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.Machine)
                {
                    foreach (var machineScript in machineScripts)
                    {
                        var machineScriptNode = machineScript.ToXmlNode("appv");
                        XmlConfigHelpers.InsertChild(scriptsNode, XmlConfigHelpers.ChangeNamespace(machineScriptNode, string.Empty, namespaceManager.LookupNamespace(string.Empty)), null, true);
                    }
                }
            }
            catch (System.Exception exception)
            {
                InternalLogStore.Record(exception);

                throw new Lorvevo.LibV.Exceptions.DynamicConfigurationEncodingException(
                    @"Could not encode App-V package scripts to the configuration file!", exception);
            }

            return true;
        }

        /// <summary>
        /// Lets each integration subsystem stored under this configuration file's name encode its
        /// own dynamic settings into the section's Subsystems node, choosing subsystems by context
        /// as listed below. Both Save methods call this before EncodeExtensions, so the extension
        /// writers run against a Subsystems node already filled here. Failures are logged and
        /// rethrown as an AppxManifestEncodingException, and the method never returns false.
        /// </summary>
        private static bool EncodeSubsystems(Lorvevo.LibV.AppVPackage package, XmlNode configurationNode, XmlNamespaceManager namespaceManager, Lorvevo.LibV.PackageFiles.DynamicConfigurationContext context, Lorvevo.LibV.PackageFiles.DynamicConfigurationFile configurationFile)
        {
            // App path is encoded only into a user config file.
            // URLProtocolHandler is encoded only into a user config file.
            // ApplicationCapabilities subsystem is encoded only into a machine config file.
            // SoftwareClients is encoded only into a user config file.
            // FTAs is encoded only into a user config file.
            // eVars is encoded only into a user config file.
            // Shortcuts is encoded only into a user config file.
            // COM is encoded only into a user config file.
            // Registry is encoded into a user config or a machine config depending
            // on are the registry entries applicable for the machine or a user profile.
            // Services is encoded only into a user config file.
            try
            {
                var subsystemsNode = configurationNode.SelectSingleNode("appv:Subsystems", namespaceManager);

                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User)
                    package.IntegrationSubsystems.AppPathSubsystem[configurationFile.Name].EncodeDynamicConfiguration(subsystemsNode, namespaceManager);

                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User)
                    package.IntegrationSubsystems.ShortcutsSubsystem[configurationFile.Name].EncodeDynamicConfiguration(subsystemsNode, namespaceManager);

                // The COM subsystem is also handed itself as a third argument, unlike the other
                // subsystems.
                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User)
                    package.IntegrationSubsystems.ComSubsystem[configurationFile.Name].EncodeDynamicConfiguration(subsystemsNode, namespaceManager, package.IntegrationSubsystems.ComSubsystem[configurationFile.Name]);

                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User)
                    package.IntegrationSubsystems.EnvironmentVariableSubsystem[configurationFile.Name].EncodeDynamicConfiguration(subsystemsNode, namespaceManager);

                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User)
                    package.IntegrationSubsystems.FileTypeAssociationsSubsystem[configurationFile.Name].EncodeDynamicConfiguration(subsystemsNode, namespaceManager);

                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User)
                    package.IntegrationSubsystems.SoftwareClientsSubsystem[configurationFile.Name].EncodeDynamicConfiguration(subsystemsNode, namespaceManager);

                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.Machine)
                    package.IntegrationSubsystems.ApplicationCapabilitiesSubsystem[configurationFile.Name].EncodeDynamicConfiguration(subsystemsNode, namespaceManager);

                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User)
                    package.IntegrationSubsystems.ObjectsSubsystem[configurationFile.Name].EncodeDynamicConfiguration(subsystemsNode, namespaceManager);

                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User)
                    package.IntegrationSubsystems.UrlProtocolHandlerSubsystem[configurationFile.Name].EncodeDynamicConfiguration(subsystemsNode, namespaceManager);

                // Filesystem is user-only; the registry call that follows has no context test and
                // is passed the context itself, so it runs in both sections.
                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User)
                    package.IntegrationSubsystems.FilesystemSubsystem[configurationFile.Name].EncodeDynamicConfiguration(subsystemsNode, namespaceManager);

                package.IntegrationSubsystems.RegistrySubsystem[configurationFile.Name].EncodeDynamicConfiguration(subsystemsNode, namespaceManager, context);

                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User)
                    package.IntegrationSubsystems.ServicesSubsystem[configurationFile.Name].EncodeDynamicConfiguration(subsystemsNode, namespaceManager);

                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User)
                    package.IntegrationSubsystems.FontsSubsystem[configurationFile.Name].EncodeDynamicConfiguration(subsystemsNode, namespaceManager);

                if (context == Lorvevo.LibV.PackageFiles.DynamicConfigurationContext.User)
                    package.IntegrationSubsystems.ShellSubsystem[configurationFile.Name].EncodeDynamicConfiguration(subsystemsNode, namespaceManager);
            }
            catch (System.Exception exception)
            {
                InternalLogStore.Record(exception);

                throw new Lorvevo.LibV.Exceptions.AppxManifestEncodingException(
                    @"Could not encode App-V extensions configuration to the manifest!", exception);
            }

            return true;
        }

        /// <summary>
        /// Adds one Application element with a Path attribute into the section's
        /// TerminateChildProcesses node for each entry of the file's TerminateChildProcesses
        /// setting. Both Save methods call it only for the machine section of a deployment file.
        /// The node lookup comes before the empty-list check, so a template without the node
        /// returns false even when there is nothing to write; errors are logged and rethrown as
        /// AppxManifestEncodingException.
        /// </summary>
        private static bool EncodeTerminateChildProcesses(Lorvevo.LibV.AppVPackage package, DynamicConfigurationFile configurationFile, XmlNode configurationNode, XmlNamespaceManager namespaceManager)
        {
            try
            {
                var terminateNode = configurationNode.SelectSingleNode("appv:TerminateChildProcesses", namespaceManager);
                if (terminateNode == null) return false;

                if (configurationFile.Settings.TerminateChildProcesses.Count == 0)
                {
                    return true;
                }

                foreach (ParseableString processPath in configurationFile.Settings.TerminateChildProcesses)
                {
                    // The element is created in the URI mapped to the empty prefix so it belongs
                    // to the deployment schema; the Encoded form of each ParseableString becomes
                    // the Path value.
                    var applicationNode = package.AppendElement(@"Application", null, namespaceManager.LookupNamespace(string.Empty), string.Empty);
                    XmlConfigHelpers.SetAttribute(applicationNode, @"Path", processPath.Encoded, null);

                    XmlConfigHelpers.InsertChild(terminateNode, XmlConfigHelpers.ChangeNamespace(applicationNode, string.Empty, namespaceManager.LookupNamespace(string.Empty)), null, true);
                }
            }
            catch (System.Exception exception)
            {
                InternalLogStore.Record(exception);

                throw new Lorvevo.LibV.Exceptions.AppxManifestEncodingException(
                    @"Could not encode App-V TerminateChildProcesses information to the configuration file!", exception);
            }

            return true;
        }

        /// <summary>
        /// Adds a ManagingAuthority element when the file carries co-existence settings, and leaves
        /// the section untouched otherwise. The element records the takeover flag as "true" or
        /// "false" and the older package's id, formatted by ToString, as PackageName. It is
        /// inserted directly under the section node passed in, which both Save methods give as the
        /// user configuration node.
        /// </summary>
        private static bool EncodeManagingAuthority(Lorvevo.LibV.AppVPackage package, DynamicConfigurationFile configurationFile, XmlNode configurationNode, XmlNamespaceManager namespaceManager)
        {
            // Storing managing authority into dynamic config. files
            if (configurationFile.Settings.CoExistenceSettings == null)
                return true;

            try
            {
                var authorityNode = package.AppendElement("ManagingAuthority", null, namespaceManager.LookupNamespace(string.Empty), string.Empty);
                XmlConfigHelpers.SetAttribute(authorityNode, "TakeoverExtensionPointsFrom46", configurationFile.Settings.CoExistenceSettings.AppV5PackageAssumesExtensionPointsFrom46 ? "true" : "false", null);
                XmlConfigHelpers.SetAttribute(authorityNode, "PackageName", configurationFile.Settings.CoExistenceSettings.AppV46PackageId.ToString(), null);
                XmlConfigHelpers.InsertChild(configurationNode, XmlConfigHelpers.ChangeNamespace(authorityNode, string.Empty, namespaceManager.LookupNamespace(string.Empty)), null, true);
            }
            catch (System.Exception exception)
            {
                InternalLogStore.Record(exception);
                throw new Lorvevo.LibV.Exceptions.AppxManifestEncodingException(
                    @"Could not encode App-V managing authority settings to the configuration file!", exception);
            }

            return true;
        }


        /// <summary>
        /// Rebuilds a deployment configuration file from its embedded template: stamps PackageId
        /// and DisplayName on the root, fills the UserConfiguration section and then the
        /// MachineConfiguration section, and overwrites the file's content stream. Progress goes
        /// 10, 20, 99, then 100 from the finally block, so 100 is reported even when encoding
        /// fails. Every exception, including those the helpers already wrapped, is logged again and
        /// rethrown as one DynamicConfigurationEncodingException; on success the result is always
        /// Success.
        /// </summary>
        internal static PackageSaveExtensions.SaveResult SaveDynamicDeploymentConfiguration(this AppVPackage package, DynamicConfigurationFile configurationFile, AppVSaveOptions options, AppVPackageSaveProgressCallback callback = null)
        {
            // Starts at 10 because SaveDynamicConfiguration has already reported 0 and 9 for
            // validation.
            ReportProgress(callback, 10, AppVPackageSavePhase.DynamicDeploymentConfigSavingStart);

            var document = new XmlDocument();
            var namespaceManager = new XmlNamespaceManager(document.NameTable);
            const string configurationNamespace = "http://schemas.microsoft.com/appv/2010/deploymentconfiguration";
            // Both the empty prefix and "appv" map to the same schema URI. XPath queries do not
            // apply a default namespace, so lookups use the "appv:" prefix, while helpers ask for
            // the empty prefix's URI when they create or re-home elements.
            namespaceManager.AddNamespace(string.Empty, configurationNamespace);
            namespaceManager.AddNamespace("appv", configurationNamespace);

            try
            {

                // The template supplies the whole skeleton; a section it lacks is skipped below,
                // while a missing root element aborts the save.
                document.LoadXml(ResourceStrings.GetMessageSix());

                var deploymentNode = document.SelectSingleNode("/appv:DeploymentConfiguration", namespaceManager);

                // The outer catch wraps this exception once more, keeping it as the inner
                // exception.
                if (deploymentNode == null) throw new Lorvevo.LibV.Exceptions.DynamicConfigurationEncodingException("Dynamic deployment entries could not be encoded to the configuration file");

                // PackageId is written with its default ToString format here, whereas the manifest
                // lowercases it.
                XmlConfigHelpers.SetAttribute(deploymentNode, "PackageId", package.Properties.PackageId.ToString(), null);
                XmlConfigHelpers.SetAttribute(deploymentNode, "DisplayName", package.Properties.DisplayName, null);

                ReportProgress(callback, 20, AppVPackageSavePhase.SubsystemsEncodingStart);

                var sectionNode = deploymentNode.SelectSingleNode("appv:UserConfiguration", namespaceManager);

                if (sectionNode != null)
                {
                    // Order within the user section: subsystems first, then extension writers,
                    // virtual applications, scripts and managing authority. Any false return
                    // aborts with its own exception, which the outer catch wraps again.
                    if (!EncodeSubsystems(package, sectionNode, namespaceManager, DynamicConfigurationContext.User, configurationFile))
                        throw new Lorvevo.LibV.Exceptions.DynamicConfigurationEncodingException("App-V user subsystem configurations could not be encoded to the configuration file");

                    if (!EncodeExtensions(package, sectionNode, namespaceManager, DynamicConfigurationContext.User, configurationFile))
                        throw new Lorvevo.LibV.Exceptions.DynamicConfigurationEncodingException("App-V user application extensions could not be encoded to the configuration file");

                    if (!EncodeVirtualApplications(package, sectionNode, namespaceManager, DynamicConfigurationContext.User, configurationFile))
                        throw new Lorvevo.LibV.Exceptions.DynamicConfigurationEncodingException("App-V virtual applications could not be encoded to the configuration file");

                    if (!EncodeScripts(package, sectionNode, namespaceManager, DynamicConfigurationContext.User, configurationFile))
                        throw new Lorvevo.LibV.Exceptions.DynamicConfigurationEncodingException("App-V package scripts could not be encoded to the manifest");
                    
                    if (!EncodeManagingAuthority(package, configurationFile, sectionNode, namespaceManager))
                        throw new Lorvevo.LibV.Exceptions.DynamicConfigurationEncodingException("App-V managing authority could not be encoded from manifest");
                }

                // The same variable is reused for the machine section. Virtual applications and
                // managing authority are not written here, while terminate-child-process entries
                // and the source URL opt-out are written only here.
                sectionNode = deploymentNode.SelectSingleNode("appv:MachineConfiguration", namespaceManager);

                if (sectionNode != null)
                {
                    if (!EncodeSubsystems(package, sectionNode, namespaceManager, DynamicConfigurationContext.Machine, configurationFile))
                        throw new Lorvevo.LibV.Exceptions.DynamicConfigurationEncodingException("App-V user subsystem configurations could not be encoded to the configuration file");

                    if (!EncodeExtensions(package, sectionNode, namespaceManager, DynamicConfigurationContext.Machine, configurationFile))
                        throw new Lorvevo.LibV.Exceptions.DynamicConfigurationEncodingException("App-V machine application extensions could not be encoded to the configuration file");

                    if (!EncodeScripts(package, sectionNode, namespaceManager, DynamicConfigurationContext.Machine, configurationFile))
                        throw new Lorvevo.LibV.Exceptions.DynamicConfigurationEncodingException("App-V package scripts could not be encoded to the manifest");

                    if (!EncodeTerminateChildProcesses(package, configurationFile, sectionNode, namespaceManager))
                        throw new Lorvevo.LibV.Exceptions.DynamicConfigurationEncodingException("App-V terminate child process information could not be encoded to the manifest");


                    // Enabled becomes "true" when IsPackageSourceRootAllowed holds and "false"
                    // otherwise.
                    var optOutNode = sectionNode.SelectSingleNode("appv:ProductSourceURLOptOut", namespaceManager);
                    XmlConfigHelpers.SetAttribute(optOutNode, "Enabled", configurationFile.Settings.IsPackageSourceRootAllowed ? "true" : "false", null);
                }

                // Truncating before saving ensures a shorter document leaves no trailing bytes
                // from the previous content.
                configurationFile.GetContentStream().SetLength(0);
                document.Save(configurationFile.GetContentStream());
                // 99 marks the end of encoding; the final 100 always comes from the finally block.
                ReportProgress(callback, 99, AppVPackageSavePhase.SubsystemsEncodingEnd);
            }
            catch (System.Exception exception)
            {
                InternalLogStore.Record(exception);
                throw new Lorvevo.LibV.Exceptions.DynamicConfigurationEncodingException(
                    @"Dynamic deployment configuration file encoding failed!", exception);
            }
            finally
            {
                ReportProgress(callback, 100, AppVPackageSavePhase.DynamicDeploymentConfigSavingEnd);
            }

            return PackageSaveExtensions.SaveResult.Success;
        }

        /// <summary>
        /// Rebuilds a user configuration file in the same way as the deployment variant, but with
        /// the user configuration schema, its own template and a single root section. The root node
        /// itself serves as the section, so subsystems, extension writers, virtual applications,
        /// scripts and managing authority all land under it, always in user context. Progress and
        /// error handling mirror the deployment variant: 10, 20, 99, then 100 from finally, with
        /// every failure logged and wrapped.
        /// </summary>
        internal static PackageSaveExtensions.SaveResult SaveDynamicUserConfiguration(this AppVPackage package, DynamicConfigurationFile configurationFile, AppVSaveOptions options, AppVPackageSaveProgressCallback callback = null)
        {
            ReportProgress(callback, 10, AppVPackageSavePhase.DynamicUserConfigSavingStart);

            var document = new XmlDocument();
            var namespaceManager = new XmlNamespaceManager(document.NameTable);
            const string configurationNamespace = "http://schemas.microsoft.com/appv/2010/userconfiguration";
            // As in the deployment variant, the empty prefix and "appv" point at one URI so
            // created elements and XPath lookups agree.
            namespaceManager.AddNamespace(string.Empty, configurationNamespace);
            namespaceManager.AddNamespace("appv", configurationNamespace);

            try
            {
                document.LoadXml(ResourceStrings.GetMessageTen());

                var userNode = document.SelectSingleNode("/appv:UserConfiguration", namespaceManager);

                if (userNode == null) throw new Lorvevo.LibV.Exceptions.DynamicConfigurationEncodingException("Dynamic user entries could not be encoded to the configuration file");

                XmlConfigHelpers.SetAttribute(userNode, "PackageId", package.Properties.PackageId.ToString(), null);
                XmlConfigHelpers.SetAttribute(userNode, "DisplayName", package.Properties.DisplayName, null);

                ReportProgress(callback, 20, AppVPackageSavePhase.SubsystemsEncodingStart);

                // Same order as the deployment file's user section; terminate-child-process
                // entries and the source URL opt-out have no place in this file.
                if (!EncodeSubsystems(package, userNode, namespaceManager, DynamicConfigurationContext.User, configurationFile))
                    throw new Lorvevo.LibV.Exceptions.DynamicConfigurationEncodingException("App-V user subsystem settings could not be encoded to the configuration file");

                if (!EncodeExtensions(package, userNode, namespaceManager, DynamicConfigurationContext.User, configurationFile))
                    throw new Lorvevo.LibV.Exceptions.DynamicConfigurationEncodingException("App-V user application extensions could not be encoded to the configuration file");

                if (!EncodeVirtualApplications(package, userNode, namespaceManager, DynamicConfigurationContext.User, configurationFile))
                    throw new Lorvevo.LibV.Exceptions.DynamicConfigurationEncodingException("App-V virtual applications could not be encoded to the configuration file");

                if (!EncodeScripts(package, userNode, namespaceManager, DynamicConfigurationContext.User, configurationFile))
                    throw new Lorvevo.LibV.Exceptions.DynamicConfigurationEncodingException("App-V package scripts could not be encoded to the manifest");

                if (!EncodeManagingAuthority(package, configurationFile, userNode, namespaceManager))
                    throw new Lorvevo.LibV.Exceptions.DynamicConfigurationEncodingException("App-V managing authority could not be encoded from manifest");

                // Truncate, then save, on the stream that SaveDynamicConfiguration rewound before
                // dispatching here.
                configurationFile.GetContentStream().SetLength(0);
                document.Save(configurationFile.GetContentStream());

                ReportProgress(callback, 99, AppVPackageSavePhase.SubsystemsEncodingEnd);
            }
            catch (System.Exception exception)
            {
                InternalLogStore.Record(exception);
                throw new Lorvevo.LibV.Exceptions.DynamicConfigurationEncodingException(
                    @"Dynamic user configuration file encoding failed!", exception);
            }
            finally
            {
                ReportProgress(callback, 100, AppVPackageSavePhase.DynamicUserConfigSavingEnd);
            }

            return PackageSaveExtensions.SaveResult.Success;
        }

        /// <summary>
        /// Entry point for saving any dynamic configuration file: checks that the file has a
        /// content stream, rewinds it, and dispatches by ConfigurationType. Machine files go to the
        /// deployment writer and every other type is saved as a user configuration. Progress runs 0
        /// and 9 here, then 10 to 100 inside the chosen writer, whose result is returned unchanged.
        /// </summary>
        internal static PackageSaveExtensions.SaveResult SaveDynamicConfiguration(this AppVPackage package, DynamicConfigurationFile configurationFile, AppVSaveOptions options, AppVPackageSaveProgressCallback callback = null)
        {
            ReportProgress(callback, 0, AppVPackageSavePhase.DynamicConfigValidationStart);

            // A missing stream throws before anything is written; only the validation start has
            // been reported at that point.
            if (configurationFile.GetContentStream() == null)
                throw new Lorvevo.LibV.Exceptions.DynamicConfigurationEncodingException(
                    @"Cannot write out dynamic configuration file");

            ReportProgress(callback, 9, AppVPackageSavePhase.DynamicConfigValidationEnd);

            configurationFile.GetContentStream().Seek(0, SeekOrigin.Begin);

            // The Failed default is always replaced, since both branches assign the writer's
            // result.
            PackageSaveExtensions.SaveResult result = PackageSaveExtensions.SaveResult.Failed;

            if (configurationFile.ConfigurationType == DynamicConfigurationFileType.Machine)
            {
                result = package.SaveDynamicDeploymentConfiguration(configurationFile, options, callback);
            }
            else
            {
                result = package.SaveDynamicUserConfiguration(configurationFile, options, callback);
            }

            return result;
        }

        /// <summary>
        /// Writes a wrapper installer for the package: lays down an embedded installer template
        /// chosen by format version, opens it for editing, stamps the package identity, decides the
        /// product name, sets the product version and commits. Unlike the XML savers it reports
        /// failure by returning false after logging the exception. The editor is closed and
        /// progress 100 reported in finally on every path.
        /// </summary>
        internal static bool SaveWrapperMsi(this AppVPackage package, string previousPackageName, string packageName, WrapperMsiFile wrapperMsi, AppVSaveOptions options, AppVPackageSaveProgressCallback callback = null)
        {

            ReportProgress(callback, 0, AppVPackageSavePhase.WrapperMsiSavingStart);

            var msiEditor = new MsiPackageEditor();

            try
            {
                // FileMode.Create overwrites any file at OriginalPath, so the installer is rebuilt
                // from a template on each save. Version50Sp2 and Version50Sp2Hf4 share one
                // template, Version1607 picks one of two by Is64BitPackage, and any version not
                // listed gets the same bytes as Version51.
                switch (package.Properties.FormatVersion)
                {
                    case AppVFormatVersion.Version50:
                        using (var fs = File.Open(wrapperMsi.OriginalPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                        {
                            fs.Write(ResourceStrings2.ResourceBytes3, 0, ResourceStrings2.ResourceBytes3.Length);
                            fs.Close();
                        }
                        break;

                    case AppVFormatVersion.Version50Sp2:
                    case AppVFormatVersion.Version50Sp2Hf4:
                        using (var fs = File.Open(wrapperMsi.OriginalPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                        {
                            fs.Write(ResourceStrings2.ResourceBytes4, 0, ResourceStrings2.ResourceBytes4.Length);
                            fs.Close();
                        }
                        break;

                    case AppVFormatVersion.Version50Sp3:
                        using (var fs = File.Open(wrapperMsi.OriginalPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                        {
                            fs.Write(ResourceStrings2.ResourceBytes5, 0, ResourceStrings2.ResourceBytes5.Length);
                            fs.Close();
                        }
                        break;

                    case AppVFormatVersion.Version51:
                        using (var fs = File.Open(wrapperMsi.OriginalPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                        {
                            fs.Write(ResourceStrings2.ResourceBytes6, 0, ResourceStrings2.ResourceBytes6.Length);
                            fs.Close();
                        }
                        break;

                    case AppVFormatVersion.Version1607:
                        using (var fs = File.Open(wrapperMsi.OriginalPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                        {
                            if (package.Properties.Is64BitPackage)
                            {
                                fs.Write(ResourceStrings2.ResourceBytes1, 0, ResourceStrings2.ResourceBytes1.Length);
                                fs.Close();
                            }
                            else
                            {
                                fs.Write(ResourceStrings2.ResourceBytes2, 0, ResourceStrings2.ResourceBytes2.Length);
                                fs.Close();
                            }
                        }
                        break;

                    default:
                        using (var fs = File.Open(wrapperMsi.OriginalPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                        {
                            fs.Write(ResourceStrings2.ResourceBytes6, 0, ResourceStrings2.ResourceBytes6.Length);
                            fs.Close();
                        }
                        break;
                }


                // Read/write mode is needed for the stamping and property writes that follow; a
                // failure here throws, which the catch turns into a false return.
                if (!msiEditor.Open(wrapperMsi.OriginalPath, true))
                {
                    throw new MsiDecodingException(string.Format("Could not access MSI file '{0}' in read/write mode.", wrapperMsi.OriginalPath));
                }

                if (!msiEditor.StampPackageIdentity(package, wrapperMsi, false))
                {
                    throw new MsiDecodingException(string.Format("Could not make modifications into MSI file '{0}'.", wrapperMsi.OriginalPath));
                }

                // Product name rules. An empty name becomes packageName, or DisplayName when
                // packageName is empty; the MsiPackageNameUsesAppVDisplayName option swaps that
                // preference. A non-empty name is renamed only when DoNotRenameMsiPackageName is
                // absent and the name still matches its previous default, as checked below.
                if (string.IsNullOrEmpty(wrapperMsi.ProductName))
                {
                    // Product name is not defined as an Default Package property in a configuration file.
                    if (!EnumFlagHelper.HasFlag<AppVSaveOptions>(options, AppVSaveOptions.MsiPackageNameUsesAppVDisplayName))
                        wrapperMsi.ProductName = !string.IsNullOrEmpty(packageName) ? packageName : package.Properties.DisplayName;
                    else
                        wrapperMsi.ProductName = !string.IsNullOrEmpty(package.Properties.DisplayName) ? package.Properties.DisplayName : packageName;
                }
                else
                {
                    // Do not rename package if the caller has asked to keep the MSI package name.
                    if (!EnumFlagHelper.HasFlag<AppVSaveOptions>(options, AppVSaveOptions.DoNotRenameMsiPackageName))
                    {

                        // Check that the default product name is equal to the previous package name
                        // and the MSI product name is also equal to it => then the MSI package name is renamed
                        // to be presented correctly in Add/Remove Programs.
                        var namesMatch = string.Compare(wrapperMsi.defaultProductName, previousPackageName, StringComparison.CurrentCultureIgnoreCase) == 0;
                        // Both comparisons ignore case under the current culture. Example:
                        // previousPackageName "Foo", defaultProductName "foo" and ProductName
                        // "FOO" all match, so the name becomes packageName, or DisplayName with
                        // the display-name option. Had ProductName been changed to "Custom", the
                        // second check would fail and the name would stay.
                        if (namesMatch)
                        {
                            namesMatch = string.Compare(wrapperMsi.ProductName, wrapperMsi.defaultProductName, StringComparison.CurrentCultureIgnoreCase) == 0;
                        }


                        if (namesMatch)
                        {
                            if (!EnumFlagHelper.HasFlag<AppVSaveOptions>(options, AppVSaveOptions.MsiPackageNameUsesAppVDisplayName))
                                wrapperMsi.ProductName = packageName;
                            else
                                wrapperMsi.ProductName = package.Properties.DisplayName;
                        }
                    }
                }

                // The current product name is kept for comparison with a new package name when saving.
                wrapperMsi.defaultProductName = wrapperMsi.ProductName;

                // The package version gets ".0" appended, so a version that formats as 7 becomes
                // "7.0".
                wrapperMsi.ProductVersion = string.Format("{0}.0", package.Properties.PackageVersion);

                // WriteProperties runs after ProductName, defaultProductName and ProductVersion
                // are settled, so it sees their final values.
                if (!msiEditor.WriteProperties(package, wrapperMsi))
                {
                    throw new MsiDecodingException(string.Format("Could not make modifications into MSI file '{0}'.", wrapperMsi.OriginalPath));
                }

                msiEditor.Commit2();

            }
            catch (System.Exception exception)
            {
                InternalLogStore.Record(exception);
                return false;
            }
            finally
            {
                // Close2 runs on every path, after Commit2 on success and after the logged
                // exception on failure.
                msiEditor.Close2();
                ReportProgress(callback, 100, AppVPackageSavePhase.WrapperMsiSavingEnd);
            }

            return true;
        }

        /// <summary>
        /// Records this save in the package history and writes the whole history to the history
        /// file. A new entry captured from the package is inserted at the front, linked to the
        /// previous newest entry when there is one; with MakeAsNewPackage all older entries are
        /// then dropped. The remaining entries are serialized in list order, newest first, under
        /// the template's PackageHistory root. The in-memory History list is changed before the
        /// file is written, and failures are rethrown as EncodingException without logging.
        /// </summary>
        internal static bool SavePackageHistory(this AppVPackage package, VirtualizedFile historyFile, AppVSaveOptions options)
        {
            var document = new XmlDocument();
            var namespaceManager = new XmlNamespaceManager(document.NameTable);
            const string historyNamespace = "http://schemas.microsoft.com/appv/2010/PackageHistory";
            namespaceManager.AddNamespace(string.Empty, historyNamespace);
            namespaceManager.AddNamespace("appv", historyNamespace);


            try
            {
                document.LoadXml(ResourceStrings.GetMessageEight());
                var historyNode = document.SelectSingleNode("/appv:PackageHistory", namespaceManager);
                // A template without the expected root returns false instead of throwing.
                if (historyNode == null) return false;

                var makeAsNew = EnumFlagHelper.HasFlag<AppVSaveOptions>(options, AppVSaveOptions.MakeAsNewPackage);
                // isUpdate is true only when earlier entries exist and the save is not marked as
                // new. Example: 3 entries without the flag give an update entry and 4 entries in
                // total; 3 entries with the flag give a non-update entry, then indices 3 down to 1
                // are removed, leaving 1.
                var isUpdate = package.History.Count > 0 && !makeAsNew;

                package.History.Insert(0, PackageHistoryEntry.Capture(package, isUpdate, package.History.Count > 0 ? package.History[0] : null));

                if (makeAsNew && package.History.Count > 1)
                {
                    // Removal runs from the end so indices still to be visited are not shifted by
                    // earlier removals.
                    for (var index = package.History.Count - 1; index >= 1; --index)
                    {
                        package.History.RemoveAt(index);
                    }
                }

                foreach (var entry in package.History)
                {
                    var entryNode = entry.ToXmlNode(document, historyNamespace);
                    historyNode.AppendChild(entryNode);
                }

                // Opened read/write and truncated so the new document fully replaces the old
                // content.
                using (var stream = historyFile.OpenStream(FileAccess.ReadWrite))
                {
                    stream.SetLength(0);
                    document.Save(stream);
                    stream.Close();
                }
            }
            catch (System.Exception exception)
            {
                throw new EncodingException("History entries encoding failed!", exception);
            }

            return true;
        }

        /// <summary>
        /// Builds the stream map that assigns package files to feature blocks. It walks the virtual
        /// directory tree depth first without recursion, placing each file under a publishing or
        /// primary FeatureBlock element, either whole or as runs of block indices. Block elements
        /// are created on first use and appended in that order. Failures are rethrown as
        /// StreamMapEncodingException.
        /// </summary>
        internal static bool SaveStreamMap(this AppVPackage package, VirtualizedFile streamMapFile)
        {
            var document = new XmlDocument();
            var namespaceManager = new XmlNamespaceManager(document.NameTable);
            const string streamMapNamespace = "http://schemas.microsoft.com/appv/2010/streammap";
            namespaceManager.AddNamespace(string.Empty, streamMapNamespace);
            namespaceManager.AddNamespace("appv", streamMapNamespace);

            try
            {
                document.LoadXml(ResourceStrings.GetMessageNine());
                var streamMapNode = document.SelectSingleNode("/appv:StreamMap", namespaceManager);
                if (streamMapNode == null) return false;

                XmlNode publishingBlock = null;
                XmlNode primaryBlock = null;

                // With full load enabled the primary block exists from the start and carries
                // LoadAll="true", so it precedes any publishing block and is written even if no
                // file is primary.
                if (package.VirtualEnvironment.Filesystem.EnableFullLoad)
                {
                    primaryBlock = document.CreateElement("FeatureBlock", streamMapNamespace);
                    XmlConfigHelpers.SetAttribute(primaryBlock, "Id", "PrimaryFeatureBlock", null);
                    streamMapNode.AppendChild(primaryBlock);
                    XmlConfigHelpers.SetAttribute(primaryBlock, "LoadAll", "true", null);
                }

                var root = package.VirtualEnvironment.Filesystem.Root;
                var current = root;

                // Explicit stacks replace recursion: directoryStack holds the parents, indexStack
                // the child index each parent resumes at, and skipFilesStack whether the parent's
                // files were already handled. childIndex is the next subdirectory of current to
                // visit.
                var childIndex = 0;
                bool skipFiles = false;

                var directoryStack = new System.Collections.Generic.Stack<VirtualizedDirectory>();
                var indexStack = new System.Collections.Generic.Stack<int>();
                var skipFilesStack = new System.Collections.Generic.Stack<bool>();

                do
                {
                    // Files lying directly in the root directory are never written, because
                    // skipFiles is forced on whenever the walk is at the root.
                    if (ReferenceEquals(current, root))
                        skipFiles = true;

                    // skipFiles is false only on the first visit to a directory; on returning from
                    // a child it is restored as true from the stack, so each directory's files are
                    // emitted once.
                    if (!skipFiles)
                        if (current.Files.Count > 0)
                            foreach (var file in current.Files)
                            {
                                var featureBlocks = file.FeatureBlocks;
                                // Files with no feature blocks are left out of the map entirely.
                                if (featureBlocks.Length == 0)
                                    continue;

                                XmlNode fileNode = null;
                                var filePath = file.Path;

                                // A single feature block puts the whole file under that block as a
                                // File element with no Blocks children; stream-faulted files are
                                // left out.
                                if (featureBlocks.Length == 1)
                                {
                                    if (featureBlocks[0] == FeatureBlockType.StreamFaulted) continue;

                                    switch (featureBlocks[0])
                                    {
                                        case FeatureBlockType.StreamFaulted:
                                            break;
                                        case FeatureBlockType.Publishing:
                                            if (publishingBlock == null)
                                            {
                                                publishingBlock = document.CreateElement("FeatureBlock", streamMapNamespace);
                                                XmlConfigHelpers.SetAttribute(publishingBlock, "Id", "PublishingFeatureBlock", null);
                                                streamMapNode.AppendChild(publishingBlock);
                                            }

                                            fileNode = document.CreateElement("File", streamMapNamespace);
                                            XmlConfigHelpers.SetAttribute(fileNode, "Name", filePath, null);
                                            publishingBlock.AppendChild(fileNode);
                                            break;

                                        case FeatureBlockType.Primary:
                                            if (primaryBlock == null)
                                            {
                                                primaryBlock = document.CreateElement("FeatureBlock", streamMapNamespace);
                                                XmlConfigHelpers.SetAttribute(primaryBlock, "Id", "PrimaryFeatureBlock", null);
                                                streamMapNode.AppendChild(primaryBlock);
                                            }

                                            fileNode = document.CreateElement("File", streamMapNamespace);
                                            XmlConfigHelpers.SetAttribute(fileNode, "Name", filePath, null);
                                            primaryBlock.AppendChild(fileNode);
                                            break;
                                    }
                                }
                                else
                                    for (var blockIndex = 0; blockIndex < file.BlockMap.Count; ++blockIndex)
                                    {
                                        // With several feature blocks, BlockMap is scanned as runs
                                        // of consecutive entries of the same type. Example:
                                        // Primary, Primary, Publishing, Primary gives Blocks Index
                                        // 0 Count 2 and Index 3 Count 1 under the primary File
                                        // element, and Index 2 Count 1 under the publishing one.
                                        // Stream-faulted entries are skipped one at a time.
                                        var block = file.BlockMap[blockIndex];

                                        XmlNode blocksNode = null;
                                        XmlNode blockParent = null;

                                        var blockType = block.FeatureBlock;

                                        switch (blockType)
                                        {
                                            case FeatureBlockType.StreamFaulted:
                                                continue;

                                            case FeatureBlockType.Publishing:
                                                if (publishingBlock == null)
                                                {
                                                    publishingBlock = document.CreateElement("FeatureBlock", streamMapNamespace);
                                                    XmlConfigHelpers.SetAttribute(publishingBlock, "Id", "PublishingFeatureBlock", null);
                                                    streamMapNode.AppendChild(publishingBlock);
                                                }

                                                blockParent = publishingBlock;
                                                break;

                                            case FeatureBlockType.Primary:
                                                if (primaryBlock == null)
                                                {
                                                    primaryBlock = document.CreateElement("FeatureBlock", streamMapNamespace);
                                                    XmlConfigHelpers.SetAttribute(primaryBlock, "Id", "PrimaryFeatureBlock", null);
                                                    streamMapNode.AppendChild(primaryBlock);
                                                }

                                                blockParent = primaryBlock;
                                                break;
                                        }

                                        // The File element is looked up by name first, so all runs
                                        // of one file within the same block share one File
                                        // element; the path enters the predicate through
                                        // ByteEncoding.ToXPathLiteral.
                                        fileNode = blockParent.SelectSingleNode(
                                            string.Format("appv:File[@Name={0}]", ByteEncoding.ToXPathLiteral(filePath)),
                                            namespaceManager);
                                        if (fileNode == null)
                                        {
                                            fileNode = document.CreateElement("File", streamMapNamespace);
                                            XmlConfigHelpers.SetAttribute(fileNode, "Name", filePath, null);
                                            blockParent.AppendChild(fileNode);
                                        }

                                        blocksNode = document.CreateElement("Blocks", streamMapNamespace);

                                        var count = 0;

                                        // Counts the run starting at blockIndex, including it, so
                                        // count is at least 1.
                                        for (var nextIndex = blockIndex; nextIndex < file.BlockMap.Count; ++nextIndex)
                                        {
                                            if (file.BlockMap[nextIndex].FeatureBlock != block.FeatureBlock)
                                                break;

                                            ++count;
                                        }

                                        XmlConfigHelpers.SetAttribute(blocksNode, "Index", blockIndex.ToString(CultureInfo.InvariantCulture), null);
                                        XmlConfigHelpers.SetAttribute(blocksNode, "Count", count.ToString(CultureInfo.InvariantCulture), null);

                                        // Adding count - 1 plus the loop's own increment lands on
                                        // the first entry of the next run; with count 2 at index 0
                                        // the next pass starts at 2.
                                        blockIndex += count - 1;

                                        fileNode.AppendChild(blocksNode);
                                    }
                            }

                    // Descend into the next subdirectory if one remains, saving where to resume;
                    // otherwise climb back to the parent and move to its next child.
                    if (childIndex < current.Directories.Count)
                    {
                        skipFilesStack.Push(true);
                        directoryStack.Push(current);
                        indexStack.Push(childIndex);

                        current = current.Directories[childIndex];
                        childIndex = 0;

                        skipFiles = false;
                    }
                    else if (directoryStack.Count > 0)
                    {
                        skipFiles = skipFilesStack.Pop();
                        current = directoryStack.Pop();
                        // Only the root has an empty stack, so the loop ends once the walk is back
                        // at the root and the root has no unvisited children.
                        childIndex = indexStack.Pop() + 1;
                    }
                }
                while (directoryStack.Count > 0 || childIndex < current.Directories.Count);

                // Truncated and rewritten so the new stream map fully replaces the old one.
                using (var stream = streamMapFile.OpenStream(FileAccess.ReadWrite))
                {
                    stream.SetLength(0);
                    document.Save(stream);
                    stream.Close();
                }
            }
            catch (System.Exception exception)
            {
                throw new StreamMapEncodingException(@"Streammap encoding failed!", exception);
            }

            return true;
        }

        /// <summary>
        /// For each executable collected by EncodeFilesystem, writes an Executable element with its
        /// path and one Entry per static dependency, carrying the dependency's path and, when set,
        /// its ordinal in invariant-culture digits. A dependency whose file reference is null
        /// throws FilesystemMetadataEncodingException naming the executable. Returns false only
        /// when the template lacks the StaticDependencies node.
        /// </summary>
        private static bool EncodeStaticDependencies(AppVPackage package, XmlDocument document, XmlNamespaceManager namespaceManager, System.Collections.Generic.IList<VirtualizedFile> executables)
        {
            var ns = namespaceManager.LookupNamespace(string.Empty);

            var dependenciesNode = document.SelectSingleNode("/appv:Metadata/appv:StaticDependencies", namespaceManager);
            if (dependenciesNode == null) return false;

            // Checked after the node lookup, so even an empty list needs the template section to
            // succeed.
            if (executables.Count == 0) return true;

            foreach (var executable in executables)
            {
                var executableNode = document.CreateElement("Executable", ns);
                XmlConfigHelpers.SetAttribute(executableNode, "Long", executable.Path, null);

                foreach (var dependency in executable.StaticDependencies)
                {
                    if (dependency.DependendFile == null)
                        throw new FilesystemMetadataEncodingException(
                            string.Format("Reference to non-existent static dependency for virtual file {0}", executable.Path));

                    var entryNode = document.CreateElement("Entry", ns);
                    XmlConfigHelpers.SetAttribute(entryNode, "Long", dependency.DependendFile.Path, null);
                    if (dependency.Ordinal != null) XmlConfigHelpers.SetAttribute(entryNode, "Ordinal", dependency.Ordinal.Value.ToString(CultureInfo.InvariantCulture), null);
                    executableNode.AppendChild(entryNode);
                }

                dependenciesNode.AppendChild(executableNode);
            }

            return true;
        }

        /// <summary>
        /// Writes one Entry per opaque directory under OpaqueDirectories, with the long path and,
        /// only when it differs ignoring case, the short path. Returns false when the template
        /// lacks the node and true otherwise, including for an empty list.
        /// </summary>
        private static bool EncodeOpaqueDirectories(AppVPackage package, XmlDocument document, XmlNamespaceManager namespaceManager, System.Collections.Generic.IList<VirtualizedDirectory> directories)
        {
            var ns = namespaceManager.LookupNamespace(string.Empty);

            var opaqueNode = document.SelectSingleNode("/appv:Metadata/appv:OpaqueDirectories", namespaceManager);
            if (opaqueNode == null) return false;

            if (directories.Count == 0) return true;

            foreach (var directory in directories)
            {
                var entryNode = document.CreateElement("Entry", ns);
                XmlConfigHelpers.SetAttribute(entryNode, "Long", directory.Path, null);
                if (!string.Equals(directory.ShortPath, directory.Path, StringComparison.InvariantCultureIgnoreCase))
                    XmlConfigHelpers.SetAttribute(entryNode, "Short", directory.ShortPath, null);
                opaqueNode.AppendChild(entryNode);
            }

            return true;
        }

        /// <summary>
        /// Same shape as the opaque list, for the directories EncodeFilesystem found empty.
        /// Example: path Root\Data with short path Root\DATA gets no Short attribute, since the two
        /// match ignoring case.
        /// </summary>
        private static bool EncodeEmptyDirectories(AppVPackage package, XmlDocument document, XmlNamespaceManager namespaceManager, System.Collections.Generic.IList<VirtualizedDirectory> directories)
        {
            var ns = namespaceManager.LookupNamespace(string.Empty);

            var emptyNode = document.SelectSingleNode("/appv:Metadata/appv:EmptyDirectories", namespaceManager);
            if (emptyNode == null) return false;

            if (directories.Count == 0) return true;

            foreach (var directory in directories)
            {
                var entryNode = document.CreateElement("Entry", ns);
                XmlConfigHelpers.SetAttribute(entryNode, "Long", directory.Path, null);
                if (!string.Equals(directory.ShortPath, directory.Path, StringComparison.InvariantCultureIgnoreCase))
                    XmlConfigHelpers.SetAttribute(entryNode, "Short", directory.ShortPath, null);
                emptyNode.AppendChild(entryNode);
            }

            return true;
        }

        /// <summary>
        /// Mirrors the virtual directory tree as nested Entry elements under the template's
        /// Filesystem node, adding short names where needed, and collects empty directories, opaque
        /// directories and files with static dependencies along the way. The walk is depth first
        /// with explicit stacks; a child's Entry is created before descending, and Entry elements
        /// left without children are pruned. The three collected lists are written by their own
        /// encoders after the tree, and a false result from any of them becomes a
        /// FilesystemMetadataEncodingException. Short names are assigned on the model itself as a
        /// side effect.
        /// </summary>
        private static bool EncodeFilesystem(AppVPackage package, XmlDocument document, XmlNamespaceManager namespaceManager)
        {
            var ns = namespaceManager.LookupNamespace(string.Empty);

            var filesystemNode = document.SelectSingleNode("/appv:Metadata/appv:Filesystem", namespaceManager);
            if (filesystemNode == null) return false;

            // Root is the filesystem's RootPath as stored; a Short attribute follows only when a
            // short form exists or can be derived.
            XmlConfigHelpers.SetAttribute(filesystemNode, "Root", package.VirtualEnvironment.Filesystem.RootPath, null);


            if (!string.IsNullOrEmpty(package.VirtualEnvironment.Filesystem.RootPathShort))
            {
                XmlConfigHelpers.SetAttribute(filesystemNode, "Short", package.VirtualEnvironment.Filesystem.RootPathShort, null);
            }
            else
            {
                // Without a stored short root, one is derived part by part: the first part, such
                // as a drive, is kept as is and every later part that is not already short is
                // replaced by a generated name. Example: C:\Program Files\Tool keeps C:, generates
                // a name for "Program Files" and keeps Tool if it counts as short. If every later
                // part is already short, rootShortPath stays null and no Short attribute is
                // written.
                var rootParts = package.VirtualEnvironment.Filesystem.RootPath.Split('\\');
                string rootShortPath = null;

                if (rootParts.Length > 1)
                {
                    for (var partIndex = 1; partIndex < rootParts.Length; ++partIndex)
                    {
                        if (!FileHelper.IsShortFileName(rootParts[partIndex]))
                        {
                            var shortParts = new System.Collections.Generic.List<string>(rootParts.Length);
                            shortParts.Add(rootParts[0]);

                            for (var shortIndex = 1; shortIndex < rootParts.Length; ++shortIndex)
                            {
                                if (FileHelper.IsShortFileName(rootParts[shortIndex]))
                                    shortParts.Add(rootParts[shortIndex]);
                                else
                                    shortParts.Add(FileHelper.GenerateShortName(rootParts[shortIndex], null));
                            }

                            rootShortPath = string.Join("\\", shortParts.ToArray());
                            break;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(rootShortPath))
                    XmlConfigHelpers.SetAttribute(filesystemNode, "Short", rootShortPath, null);
            }

            var emptyDirectories = new System.Collections.Generic.List<VirtualizedDirectory>(10);
            var opaqueDirectories = new System.Collections.Generic.List<VirtualizedDirectory>(10);
            var filesWithDependencies = new System.Collections.Generic.List<VirtualizedFile>(10);

            // The walk starts from the directory named Root, whose name becomes the outer Entry's
            // Long attribute; every other Entry carries only its own name, so full paths are
            // implied by nesting.
            var rootDirectory = package.VirtualEnvironment.Filesystem.GetDirectoryFromFilesystem("Root");
            var rootEntry = document.CreateElement("Entry", ns);
            XmlConfigHelpers.SetAttribute(rootEntry, "Long", rootDirectory.Name, null);
            filesystemNode.AppendChild(rootEntry);

            XmlNode currentNode = rootEntry;
            var currentDirectory = rootDirectory;

            var childIndex = 0;
            // returning is false on first arrival at a directory and true when coming back from a
            // child, choosing between full processing and the pruning check; nodeStack keeps
            // parent Entry elements in step with directoryStack.
            var returning = false;
            var directoryStack = new Stack<VirtualizedDirectory>();
            var indexStack = new Stack<int>();
            var returningStack = new Stack<bool>();
            var nodeStack = new Stack<XmlNode>();

            do
            {
                if (returning == false)
                {
                    // A directory without a short name gets one assigned unless its name is
                    // already short, or it has a VFS mode and sits directly under a Root\VFS
                    // parent whose mode is None. A stored short name is written only when it
                    // differs from the name, ignoring case, and the name is not itself short.
                    if (string.IsNullOrEmpty(currentDirectory.ShortName))
                    {
                        if ((currentDirectory.VfsMode == VirtualFilesystemMode.None) || (currentDirectory.Parent == null) || !(currentDirectory.Parent.VfsMode == VirtualFilesystemMode.None) ||
                            !currentDirectory.Parent.Path.Equals(@"Root\VFS"))
                        {
                            if (!FileHelper.IsShortFileName(currentDirectory.Name))
                            {
                                currentDirectory.AssignShortName();
                                XmlConfigHelpers.SetAttribute(currentNode, "Short", currentDirectory.ShortName, null);
                            }
                        }
                    }
                    else if (!string.Equals(currentDirectory.ShortName, currentDirectory.Name, StringComparison.InvariantCultureIgnoreCase))
                        if (!FileHelper.IsShortFileName(currentDirectory.Name))
                            XmlConfigHelpers.SetAttribute(currentNode, "Short", currentDirectory.ShortName, null);

                    if (currentDirectory.Files.Count > 0)
                        foreach (var file in currentDirectory.Files)
                        {
                            var fileEntry = document.CreateElement("Entry", ns);
                            XmlConfigHelpers.SetAttribute(fileEntry, "Long", file.Name, null);

                            // Files follow the same idea without the VFS exception: a missing
                            // short name is assigned for long names, and a stored one is written
                            // whenever it differs from the name ignoring case.
                            if (string.IsNullOrEmpty(file.ShortName))
                            {
                                if (!FileHelper.IsShortFileName(file.Name))
                                {
                                    file.AssignShortName();
                                    XmlConfigHelpers.SetAttribute(fileEntry, "Short", file.ShortName, null);
                                }
                            }
                            else if (!string.Equals(file.ShortName, file.Name, StringComparison.InvariantCultureIgnoreCase))
                                XmlConfigHelpers.SetAttribute(fileEntry, "Short", file.ShortName, null);

                            currentNode.AppendChild(fileEntry);

                            // Kept for EncodeStaticDependencies, which needs the complete list
                            // after the walk.
                            if (file.StaticDependencies.Count > 0)
                                filesWithDependencies.Add(file);
                        }

                    // A directory with no files and no subdirectories is recorded as empty and its
                    // Entry removed at once, so it appears only in the EmptyDirectories list.
                    if (currentDirectory.Directories.Count == 0 && currentDirectory.Files.Count == 0)
                    {
                        emptyDirectories.Add(currentDirectory);

                        if (currentNode.ParentNode != null)
                            currentNode.ParentNode.RemoveChild(currentNode);
                    }

                    // Opaque directories are those in Override mode that are not empty, plus
                    // directories with mode None directly under the root other than the one named
                    // VFS; an empty Override directory stays out because it already went to the
                    // empty list just above.
                    if (currentDirectory.VfsMode == VirtualFilesystemMode.Override)
                    {
                        if (emptyDirectories.Contains(currentDirectory) == false)
                            opaqueDirectories.Add(currentDirectory);
                    }

                    if (currentDirectory.VfsMode == VirtualFilesystemMode.None && rootDirectory.Equals(currentDirectory.Parent))
                        if (currentDirectory.Name.Equals("VFS") == false)
                            opaqueDirectories.Add(currentDirectory);
                }
                else
                {
                    // On return from a child, once all children are visited, an Entry left with no
                    // child nodes is pruned; Short is an attribute and does not count. Example: a
                    // directory whose only subdirectory was empty loses its Entry here, but it is
                    // not added to the empty list.
                    if (currentNode.ChildNodes.Count == 0 && childIndex >= currentDirectory.Directories.Count)
                    {
                        if (currentNode.ParentNode != null)
                            currentNode.ParentNode.RemoveChild(currentNode);
                    }
                }

                // The child's Entry is appended to the current one before descending, so pruning a
                // child simply detaches it from its parent.
                if (childIndex < currentDirectory.Directories.Count)
                {
                    returningStack.Push(true);
                    nodeStack.Push(currentNode);
                    directoryStack.Push(currentDirectory);
                    indexStack.Push(childIndex);

                    currentDirectory = currentDirectory.Directories[childIndex];
                    var childNode = document.CreateElement("Entry", ns);
                    XmlConfigHelpers.SetAttribute(childNode, "Long", currentDirectory.Name, null);
                    currentNode.AppendChild(childNode);
                    currentNode = childNode;
                    childIndex = 0;
                    returning = false;
                }
                else if (directoryStack.Count > 0)
                {
                    returning = returningStack.Pop();
                    currentNode = nodeStack.Pop();
                    currentDirectory = directoryStack.Pop();
                    childIndex = indexStack.Pop() + 1;
                }
            }
            while (directoryStack.Count > 0 || childIndex < currentDirectory.Directories.Count);

            // The loop ends back at the root without running its pruning branch there, so a root
            // Entry without children is removed here instead.
            if (rootEntry.HasChildNodes == false)
                filesystemNode.RemoveChild(rootEntry);


            // The lists are encoded only after the walk, when they are complete; a false result
            // means the matching template section is missing.
            if (!EncodeEmptyDirectories(package, document, namespaceManager, emptyDirectories))
                throw new FilesystemMetadataEncodingException(
                    @"Filesystem entries could not be encoded to the filesystem metadata");

            if (!EncodeOpaqueDirectories(package, document, namespaceManager, opaqueDirectories))
                throw new FilesystemMetadataEncodingException(
                    @"Filesystem VFS data could not be encoded to the filesystem metadata");

            if (!EncodeStaticDependencies(package, document, namespaceManager, filesWithDependencies))
                throw new FilesystemMetadataEncodingException(
                    @"Executable files static dependencies could not be encoded to the filesystem metadata");

            return true;
        }

        /// <summary>
        /// Loads the filesystem metadata template, fills it through EncodeFilesystem and replaces
        /// the metadata file's content with the result. Any failure, including the encoding
        /// exceptions thrown inside, is rethrown as FilesystemMetadataDecodingException with the
        /// original as inner exception.
        /// </summary>
        internal static bool SaveFilesystemMetadata(this AppVPackage package, VirtualizedFile metadataFile, PackageSaver saver)
        {
            var document = new XmlDocument();
            var namespaceManager = new XmlNamespaceManager(document.NameTable);
            const string metadataNamespace = "http://schemas.microsoft.com/appv/2010/FilesystemMetadata";
            namespaceManager.AddNamespace(string.Empty, metadataNamespace);
            namespaceManager.AddNamespace("appv", metadataNamespace);

            try
            {
                document.LoadXml(ResourceStrings.GetMessageSeven());

                if (!EncodeFilesystem(package, document, namespaceManager))
                    throw new FilesystemMetadataEncodingException(
                        @"Filesystem entries could not be encoded to the filesystem metadata");

                using (var stream = metadataFile.OpenStream(FileAccess.ReadWrite))
                {
                    stream.SetLength(0);
                    document.Save(stream);
                    stream.Close();
                }
            }
            catch (System.Exception exception)
            {
                throw new FilesystemMetadataDecodingException(@"Filesystem metadata decoding failed!", exception);
            }

            return true;
        }

        /// <summary>
        /// Lets the package-wide Internal instance of each integration subsystem encode its
        /// manifest form into ExtensionsConfiguration. Side-by-side assemblies, shell extensions,
        /// ActiveX and browser plugins are encoded only for format versions from Version50Sp2 on,
        /// which relies on the enum's ordering. Returns false when the template has no
        /// ExtensionsConfiguration node; other failures are rethrown as
        /// AppxManifestDecodingException.
        /// </summary>
        private static bool EncodeExtensionsConfiguration(AppVPackage package, XmlDocument document, XmlNamespaceManager namespaceManager)
        {
            try
            {
                var configurationNode = document.SelectSingleNode("appx:Package/appv:ExtensionsConfiguration", namespaceManager);
                if (configurationNode == null) return false;

                package.IntegrationSubsystems.AppPathSubsystem.Internal.EncodeManifest(configurationNode, namespaceManager);

                package.IntegrationSubsystems.ShortcutsSubsystem.Internal.EncodeManifest(configurationNode, namespaceManager);

                package.IntegrationSubsystems.ComSubsystem.Internal.EncodeManifest(configurationNode, namespaceManager, package.IntegrationSubsystems.ComSubsystem.Internal);

                if (package.Properties.FormatVersion >= AppVFormatVersion.Version50Sp2)
                {
                    package.IntegrationSubsystems.SxSAssembliesSubsystem.Internal.EncodeManifest(configurationNode, namespaceManager);
                    package.IntegrationSubsystems.ShellExtensionsSubsystem.Internal.EncodeManifest(configurationNode, namespaceManager);
                    package.IntegrationSubsystems.ActiveXSubsystem.Internal.EncodeManifest(configurationNode, namespaceManager);
                    package.IntegrationSubsystems.BrowserPluginSubsystem.Internal.EncodeManifest(configurationNode, namespaceManager);
                }


                package.IntegrationSubsystems.EnvironmentVariableSubsystem.Internal.EncodeManifest(configurationNode, namespaceManager);

                package.IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal.EncodeManifest(configurationNode, namespaceManager);

                package.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.EncodeManifest(configurationNode, namespaceManager);

                package.IntegrationSubsystems.ApplicationCapabilitiesSubsystem.Internal.EncodeManifest(configurationNode, namespaceManager);

                package.IntegrationSubsystems.ObjectsSubsystem.Internal.EncodeManifest(configurationNode, namespaceManager);

                package.IntegrationSubsystems.UrlProtocolHandlerSubsystem.Internal.EncodeManifest(configurationNode, namespaceManager);

                package.IntegrationSubsystems.FilesystemSubsystem.Internal.EncodeManifest(configurationNode, namespaceManager);

                package.IntegrationSubsystems.RegistrySubsystem.Internal.EncodeManifest(configurationNode, namespaceManager);

                package.IntegrationSubsystems.ServicesSubsystem.Internal.EncodeManifest(configurationNode, namespaceManager);

                package.IntegrationSubsystems.FontsSubsystem.Internal.EncodeManifest(configurationNode, namespaceManager);
            }
            catch (System.Exception exception)
            {
                throw new AppxManifestDecodingException(@"Could not encode App-V extensions configuration to the manifest!", exception);
            }

            return true;
        }

        /// <summary>
        /// Writes the package's internal scripts into the manifest as a UserScripts element for
        /// User scripts and a MachineScripts element for AllUsers scripts, each inserted under the
        /// Package root only when it holds at least one script. Scripts with any other context are
        /// left out, and with no scripts the document is not touched. Failures are rethrown as
        /// AppxManifestDecodingException.
        /// </summary>
        private static bool EncodeManifestScripts(AppVPackage package, XmlDocument document, XmlNamespaceManager namespaceManager)
        {
            // Storing package scripts into Appx manifest files
            if (package.InternalScripts.Scripts.Count == 0) return true;

            try
            {
                var userScripts = new List<PackageScript>(package.InternalScripts.Scripts.Count);
                var machineScripts = new List<PackageScript>(package.InternalScripts.Scripts.Count);

                foreach (var script in package.InternalScripts.Scripts)
                {
                    if (script.ExecutionContext == PackageScriptContext.User) userScripts.Add(script);
                    if (script.ExecutionContext == PackageScriptContext.AllUsers) machineScripts.Add(script);
                }

                if (userScripts.Count > 0)
                {
                    var packageNode = document.SelectSingleNode("appx:Package", namespaceManager);
                    // The wrapper is created in the namespace the package's own namespace map
                    // gives for "appv", filled with scripts, and only then attached to Package.
                    var userScriptsNode = package.AppendElement("UserScripts", null, package.GetNamespaceMap()["appv"], "appv");

                    foreach (var userScript in userScripts)
                    {
                        var userScriptNode = userScript.ToXmlNode("appv");
                        XmlConfigHelpers.InsertChild(userScriptsNode, userScriptNode, null, true);
                    }

                    XmlConfigHelpers.InsertChild(packageNode, userScriptsNode, null, true);
                }

                if (machineScripts.Count > 0)
                {
                    var packageNode = document.SelectSingleNode("appx:Package", namespaceManager);
                    var machineScriptsNode = package.AppendElement("MachineScripts", null, package.GetNamespaceMap()["appv"], "appv");

                    foreach (var machineScript in machineScripts)
                    {
                        var machineScriptNode = machineScript.ToXmlNode("appv");
                        XmlConfigHelpers.InsertChild(machineScriptsNode, machineScriptNode, null, true);
                    }

                    XmlConfigHelpers.InsertChild(packageNode, machineScriptsNode, null, true);
                }
            }
            catch (System.Exception exception)
            {
                throw new AppxManifestDecodingException(@"Could not encode App-V package scripts to the manifest!", exception);
            }

            return true;
        }

        /// <summary>
        /// Inserts the package-wide applications into the manifest's Applications node. Nodes are
        /// built with the "appv" prefix and moved into the manifest's appv namespace, whereas the
        /// dynamic configuration files move them into their own default namespace. A missing node
        /// or an application yielding no element returns false.
        /// </summary>
        private static bool EncodeManifestApplications(AppVPackage package, XmlDocument document, XmlNamespaceManager namespaceManager)
        {
            // Storing virtual applications into Appx manifest files
            try
            {
                var applicationsNode = document.SelectSingleNode("appx:Package/appv:Applications", namespaceManager);
                if (applicationsNode == null) return false;

                foreach (var application in package.IntegrationSubsystems.ApplicationsSubsystem.Internal.Applications)
                {
                    var applicationNode = application.BuildPackageNode("appv");
                    if (applicationNode == null) return false;

                    XmlConfigHelpers.InsertChild(applicationsNode, XmlConfigHelpers.ChangeNamespace(applicationNode, string.Empty, namespaceManager.LookupNamespace("appv")), null, true);
                }
            }
            catch (System.Exception exception)
            {
                throw new Lorvevo.LibV.Exceptions.AppxManifestEncodingException(
                    @"Could not encode App-V virtual applications to the manifest!", exception);
            }

            return true;
        }

        /// <summary>
        /// Finds the Extensions node under Package and passes it, with the namespace manager and
        /// the package, to ManifestExtensionBase.ReadAllExtensions; returns false when the node is
        /// absent and wraps any failure in AppxManifestEncodingException.
        /// </summary>
        private static bool EncodeManifestExtensions(AppVPackage package, XmlDocument document, XmlNamespaceManager namespaceManager)
        {
            try
            {
                var extensionsNode = document.SelectSingleNode("appx:Package/appv:Extensions", namespaceManager);
                if (extensionsNode == null) return false;

                ManifestExtensionBase.ReadAllExtensions(extensionsNode, namespaceManager, package);

            }
            catch (System.Exception exception)
            {
                throw new Lorvevo.LibV.Exceptions.AppxManifestEncodingException(
                    @"Could not encode App-V extensions to the manifest!", exception);
            }

            return true;
        }

        /// <summary>
        /// Refreshes the prerequisites section: the OS minimum and maximum-tested versions become
        /// the text of the matching child elements, and TargetOSes is rebuilt with the processor
        /// architecture and, unless all systems are targeted, one TargetOS element per targeted
        /// system. A template with no prerequisite children returns false, so the manifest save
        /// fails.
        /// </summary>
        private static bool EncodePrerequisites(AppVPackage package, XmlDocument document, XmlNamespaceManager namespaceManager)
        {
            try
            {
                var prerequisiteNodes = document.SelectNodes("appx:Package/appx:Prerequisites/*", namespaceManager);
                if (prerequisiteNodes == null || prerequisiteNodes.Count == 0) return false;

                foreach (XmlNode prerequisiteNode in prerequisiteNodes)
                {
                    // Matching uses the element's qualified Name, so only unprefixed OSMinVersion
                    // and OSMaxVersionTested elements are updated; other children keep their
                    // template content.
                    switch (prerequisiteNode.Name)
                    {
                        case "OSMinVersion":
                            prerequisiteNode.InnerText = package.Prerequisites.MinimumSupportedOsVersion;
                            break;
                        case "OSMaxVersionTested":
                            prerequisiteNode.InnerText = package.Prerequisites.MaximumTestedOsVersion;
                            break;
                    }
                }

                var targetOsesNode = document.SelectSingleNode("appx:Package/appx:Prerequisites/appv:TargetOSes", namespaceManager);
                if (targetOsesNode != null)
                {
                    // RemoveAll clears both children and attributes, so TargetOS elements and the
                    // architecture from the template never accumulate.
                    targetOsesNode.RemoveAll();

                    // Architecture: a hybrid package is always x86x64combined; otherwise x64 or
                    // x86 by Is64BitPackage.
                    if (package.Properties.Is64BitPackage)
                    {
                        if (package.Properties.Is3264BitHybridPackage)
                            XmlConfigHelpers.SetAttribute(targetOsesNode, "SequencingStationProcessorArchitecture", "x86x64combined", null);
                        else
                            XmlConfigHelpers.SetAttribute(targetOsesNode, "SequencingStationProcessorArchitecture", "x64", null);
                    }
                    else
                    {
                        if (package.Properties.Is3264BitHybridPackage)
                            XmlConfigHelpers.SetAttribute(targetOsesNode, "SequencingStationProcessorArchitecture", "x86x64combined", null);
                        else
                            XmlConfigHelpers.SetAttribute(targetOsesNode, "SequencingStationProcessorArchitecture", "x86", null);
                    }


                    // When the All flag is set no TargetOS elements are written. Otherwise every
                    // enum value the flag helper reports as set adds a TargetOS whose text comes
                    // from OsNamesByVersion, in the order Enum.GetValues returns them.
                    if (!EnumFlagHelper.HasFlag<OperatingSystemVersions>(package.Prerequisites.TargetOperatingSystems, OperatingSystemVersions.All))
                    {
                        var osValues = Enum.GetValues(typeof (OperatingSystemVersions));
                        foreach (Enum osValue in osValues)
                        {
                            if (EnumFlagHelper.HasFlag<OperatingSystemVersions>(package.Prerequisites.TargetOperatingSystems, osValue))
                            {
                                var targetOsNode = package.AppendElement(@"TargetOS", null, package.GetNamespaceMap()["appv"], "appv");
                                targetOsNode.InnerText = AppVPackageLoader.OsNamesByVersion[(OperatingSystemVersions) osValue];
                                XmlConfigHelpers.InsertChild(targetOsesNode, targetOsNode, null, true);
                            }
                        }
                    }
                }
            }
            catch (System.Exception exception)
            {
                throw new Lorvevo.LibV.Exceptions.AppxManifestEncodingException(
                    @"Could not encode App-V package pre-requisites to the manifest!", exception);
            }

            return true;
        }

        /// <summary>
        /// Appends one node per asset intelligence entry under AssetIntelligence; a missing node
        /// returns false, and an empty collection leaves the node empty.
        /// </summary>
        private static bool EncodeAssetIntelligence(AppVPackage package, XmlDocument document, XmlNamespaceManager namespaceManager)
        {
            // Encoding Asset Intelligence information into Appx manifest file.
            try
            {
                var assetIntelligenceNode = document.SelectSingleNode("appx:Package/appv:AssetIntelligence", namespaceManager);
                if (assetIntelligenceNode == null) return false;

                foreach (var information in package.AssetIntelligence)
                {
                    var informationNode = information.ToXmlNode("appv");
                    XmlConfigHelpers.InsertChild(assetIntelligenceNode, informationNode, null, true);
                }
            }
            catch (System.Exception exception)
            {
                throw new Lorvevo.LibV.Exceptions.AppxManifestEncodingException(
                    @"Could not encode App-V Asset Intelligence properties to the manifest!", exception);
            }

            return true;
        }

        /// <summary>
        /// Builds the Appx manifest from a template chosen by format version: sets identity and
        /// properties, then encodes prerequisites, extensions, asset intelligence, applications,
        /// scripts and extensions configuration in that order, and writes the document as
        /// tab-indented UTF-8. Progress 21 and 38 are reported through the saver around extension
        /// encoding. A missing identity, display name or description node returns false, a false
        /// from any encoder throws, and every exception is rethrown as
        /// AppxManifestEncodingException.
        /// </summary>
        internal static bool SaveAppxManifest(this AppVPackage package, VirtualizedFile manifestFile, PackageSaver saver)
        {
            var document = new XmlDocument();
            var namespaceManager = new XmlNamespaceManager(document.NameTable);
            const string appxNamespace = "http://schemas.microsoft.com/appx/2010/manifest";
            const string appvNamespace = "http://schemas.microsoft.com/appv/2010/manifest";
            const string appv11Namespace = "http://schemas.microsoft.com/appv/2013/manifest";
            const string appv12Namespace = "http://schemas.microsoft.com/appv/2014/manifest";
            // Lookups below use appx for the package structure, appv for package-specific elements
            // and appv1.2 for FullVFSWriteMode.
            namespaceManager.AddNamespace("appv", appvNamespace);
            namespaceManager.AddNamespace("appx", appxNamespace);
            namespaceManager.AddNamespace("appv1.1", appv11Namespace);
            namespaceManager.AddNamespace("appv1.2", appv12Namespace);

            try
            {
                // Version50Sp3, Version51, Version1607 and Unknown share one template with
                // Version50Sp2Hf4. A version not listed leaves the document empty, so the identity
                // lookup finds nothing and the method returns false.
                switch (package.Properties.FormatVersion)
                {
                    case AppVFormatVersion.Version50:
                        document.LoadXml(ResourceStrings.GetMessageTwo());
                        break;
                    case AppVFormatVersion.Version50Sp2:
                        document.LoadXml(ResourceStrings.GetMessageThree());
                        break;
                    case AppVFormatVersion.Unknown:
                    case AppVFormatVersion.Version50Sp2Hf4:
                    case AppVFormatVersion.Version50Sp3:
                    case AppVFormatVersion.Version51:
                    case AppVFormatVersion.Version1607:
                        document.LoadXml(ResourceStrings.GetMessageFour());
                        break;
                }

                var identityNode = document.SelectSingleNode("/appx:Package/appx:Identity", namespaceManager);
                var propertiesNode = document.SelectSingleNode("/appx:Package/appx:Properties", namespaceManager);

                if (identityNode == null) return false;

                XmlConfigHelpers.SetAttribute(identityNode, "PackageId", package.Properties.PackageId.ToString().ToLowerInvariant(), appvNamespace);
                XmlConfigHelpers.SetAttribute(identityNode, "VersionId", package.Properties.VersionId.ToString().ToLowerInvariant(), appvNamespace);
                XmlConfigHelpers.SetAttribute(identityNode, "Version", string.Format(@"0.0.0.{0}", package.Properties.PackageVersion.ToString(CultureInfo.InvariantCulture)), null);

                var displayNameNode = document.SelectSingleNode("/appx:Package/appx:Properties/appx:DisplayName", namespaceManager);
                if (displayNameNode == null) return false;

                displayNameNode.InnerText = package.Properties.DisplayName;

                var descriptionNode = document.SelectSingleNode("/appx:Package/appx:Properties/appv:AppVPackageDescription", namespaceManager);
                if (descriptionNode == null) return false;

                descriptionNode.InnerText = package.Properties.Description;

                // AppVInProcExt is written under Properties only when the property has a value, as
                // "true" or "false".
                if (package.Properties.GetAppVInProcExt() != null)
                {
                    var inProcNode = package.AppendElement("AppVInProcExt", null, package.GetNamespaceMap()["appv"], "appv");
                    XmlConfigHelpers.InsertChild(propertiesNode, XmlConfigHelpers.SetText(inProcNode, package.Properties.GetAppVInProcExt().Value ? "true" : "false"), null, true);
                }

                // FullVFSWriteMode is set only for versions from Version50Sp2Hf4 on, which relies
                // on the enum's ordering.
                if (package.Properties.FormatVersion >= AppVFormatVersion.Version50Sp2Hf4)
                {
                    var writeModeNode = document.SelectSingleNode("/appx:Package/appx:Properties/appv1.2:FullVFSWriteMode", namespaceManager);
                    XmlConfigHelpers.SetText(writeModeNode, package.VirtualEnvironment.Filesystem.EnableVfsWriteMode ? "true" : "false");
                }

                // Prerequisites come first; progress 21 and 38 then bracket extension encoding
                // only.
                if (!EncodePrerequisites(package, document, namespaceManager))
                    throw new Lorvevo.LibV.Exceptions.AppxManifestEncodingException(
                        @"App-V package pre-requisites could not be encoded to the manifest");

                saver.ReportProgress(21, AppVPackageSavePhase.SubsystemsEncodingStart);

                if (!EncodeManifestExtensions(package, document, namespaceManager))
                    throw new Lorvevo.LibV.Exceptions.AppxManifestEncodingException(
                        @"App-V package extensions could not be encoded to the manifest");

                saver.ReportProgress(38, AppVPackageSavePhase.SubsystemsEncodingEnd);

                if (!EncodeAssetIntelligence(package, document, namespaceManager))
                    throw new Lorvevo.LibV.Exceptions.AppxManifestEncodingException(
                        @"App-V package Assent Intelligence information could not be encoded to the manifest");

                if (!EncodeManifestApplications(package, document, namespaceManager))
                    throw new Lorvevo.LibV.Exceptions.AppxManifestEncodingException(
                        @"App-V virtual applications could not be encoded to the manifest");

                if (!EncodeManifestScripts(package, document, namespaceManager))
                    throw new Lorvevo.LibV.Exceptions.AppxManifestEncodingException(
                        @"App-V package scripts could not be encoded to the manifest");

                if (!EncodeExtensionsConfiguration(package, document, namespaceManager))
                    throw new Lorvevo.LibV.Exceptions.AppxManifestEncodingException(
                        @"App-V extensions configuration could not be encoded to the manifest");

                // The stream is truncated and written through a UTF-8 StreamWriter with tab
                // indentation, whereas the other parts call document.Save on the stream directly.
                using (var stream = manifestFile.OpenStream(FileAccess.ReadWrite))
                {
                    stream.SetLength(0);
                    var writerSettings = new XmlWriterSettings
                    {
                        Indent = true,
                        IndentChars = "\t"
                    };

                    using (TextWriter textWriter = new StreamWriter(stream, Encoding.UTF8))
                    {
                        using (var xmlWriter = XmlWriter.Create(textWriter, writerSettings))
                        {
                            document.Save(xmlWriter);
                            xmlWriter.Close();
                        }
                        textWriter.Close();
                    }
                    stream.Close();
                }
            }
            catch (System.Exception exception)
            {
                throw new Lorvevo.LibV.Exceptions.AppxManifestEncodingException(@"Appx manifest encoding failed!", exception);
            }

            return true;
        }
    }
}
