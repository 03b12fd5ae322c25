/*
 * Decodes the MSI and XML parts of an App-V package into an AppVPackage through extension methods,
 * each backed by private readers that fill one area of the package model. The wrapper MSI loader
 * checks the MSI's identity against the package and may raise the package format version. The
 * manifest loader reads identity, applications, extensions, prerequisites, scripts and subsystem
 * settings into the Internal subsystem instances, while the block map, filesystem metadata and
 * stream map loaders annotate files, directories and blocks that already exist in the virtual
 * filesystem. A dynamic configuration stream is classified by its root element and passed to the
 * deployment or user loader, which write into subsystem instances keyed by the configuration path.
 * The MSI and configuration loaders compare against package.Properties.PackageId and
 * FormatVersion, values LoadAppxManifest sets, so they depend on the manifest having been loaded
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using Lorvevo.LibV;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Lorvevo.LibV.IntegrationSubsystems;
using Lorvevo.LibV.PackageFiles;

namespace Helpers
{
	/// <summary>
	/// Contains appx package loading methods
	/// </summary>
	internal static partial class AppVPackageLoader
	{
        /// <summary>
        /// Loads the App-V wrapper MSI
        /// </summary>
        /// <param name="package">An instance of <see cref="AppVPackage"/></param>
        /// <param name="wrapperMsiPath">The filepath of the MSI</param>
        /// <param name="loadOptions">Package loading options.</param>
        /// <param name="progressCallback">Load outcome owner-provided progress callback</param>
        /// <returns></returns>
        internal static bool LoadWrapperMsi(this AppVPackage package, string wrapperMsiPath, AppVLoadOptions loadOptions, AppVPackageLoadProgressCallback progressCallback = null)
        {
            //Trigger appcallback, try/catch
            ReportProgress(progressCallback, 0, AppVPackageLoadPhase.WrapperMsiLoadingStart);

            // The wrapper MSI file object is created before reading because it is handed to
            // ReadPackageIdentity, and the upgrade-code check after the try block reads
            // MsiUpgradeCode from this same local object, even if package.Sources.PackageMsi has
            // been replaced by then.
            var wrapperMsi = new WrapperMsiFile(package, wrapperMsiPath);
            var wrapperMsiDecoder = new MsiPackageEditor();
            var detectedMsiType = default(MsiPackageEditor.PackageOsVersion);
            // Both out values keep their defaults when reading fails, but Guid.Empty never reaches
            // the ID comparison below, because the catch block returns false before that point.
            Guid wrapperMsiPackageId = Guid.Empty;
            //Read package ID from the MSI
            try
            {
                // The false argument opens the MSI for reading, as the error message states;
                // Close2 in the finally block runs whether or not Open succeeded.
                if (!wrapperMsiDecoder.Open(wrapperMsiPath, false))
                {
                    throw new MsiDecodingException(string.Format("Could not access MSI file '{0}' in reading mode.", wrapperMsiPath));
                }

                // One call yields both the package ID stored in the MSI and the MSI type used
                // below to adjust the format version; a false result becomes an exception that the
                // catch turns into a false return.
                if (!wrapperMsiDecoder.ReadPackageIdentity(wrapperMsi, out wrapperMsiPackageId, out detectedMsiType))
                {
                    throw new MsiDecodingException(string.Format("Could not read MSI properties from file '{0}'.", wrapperMsiPath));
                }
                
                package.Sources.PackageMsi = wrapperMsi;

                // PackageMsi was assigned just above, only after the identity read succeeded. The
                // three MSI types raise FormatVersion along one chain and never lower it:
                // FullPackageMsi lifts Version50Sp2Hf4 to Version50Sp3, FullWithHfMsi lifts either
                // of those to Version51, and FullWith1607Msi lifts any of the three to
                // Version1607. A version outside the listed ones is kept; for example a
                // Version50Sp2 package stays Version50Sp2 whatever the MSI type.
                if (detectedMsiType == MsiPackageEditor.PackageOsVersion.FullPackageMsi)
                {
                    if (package.Properties.FormatVersion == AppVFormatVersion.Version50Sp2Hf4)
                    {
                        package.Properties.FormatVersion = AppVFormatVersion.Version50Sp3;
                    }
                }
                // detectedMsiType holds a single value, so at most one of the three independent if
                // blocks changes the version.
                if (detectedMsiType == MsiPackageEditor.PackageOsVersion.FullWithHfMsi)
                {
                    if (package.Properties.FormatVersion == AppVFormatVersion.Version50Sp2Hf4 ||
                        package.Properties.FormatVersion == AppVFormatVersion.Version50Sp3)
                    {
                        package.Properties.FormatVersion = AppVFormatVersion.Version51;
                    }
                }
                // This is the widest step: three earlier versions all end up as Version1607.
                if (detectedMsiType == MsiPackageEditor.PackageOsVersion.FullWith1607Msi)
                {
                    if (package.Properties.FormatVersion == AppVFormatVersion.Version50Sp2Hf4 ||
                        package.Properties.FormatVersion == AppVFormatVersion.Version50Sp3 ||
                        package.Properties.FormatVersion == AppVFormatVersion.Version51)
                    {
                        package.Properties.FormatVersion = AppVFormatVersion.Version1607;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure here, including the MsiDecodingException thrown on purpose above,
                // becomes a plain false result. The exception text is not kept, and the finally
                // block still closes the decoder and reports the end phase.
                return false;
            }
            finally
            {
                // Runs on both the success and failure paths, so the decoder is closed before the
                // 100 percent end-of-phase report goes out.
                wrapperMsiDecoder.Close2();
                ReportProgress(progressCallback, 100, AppVPackageLoadPhase.WrapperMsiLoadingEnd);
            }

            // The ID checks sit outside the try block, so a mismatch without LenientDecode reaches
            // the caller as an MsiDecodingException instead of being turned into a false result.
            var manifestPackageId = package.Properties.PackageId;
            // Guid.Equals compares the two values. Under LenientDecode a mismatch does not stop
            // loading: the package gets a WrapperMsiFile with an empty path in place of the real
            // one, and the method still returns true.
            if (!manifestPackageId.Equals(wrapperMsiPackageId))
            {
                //Is msi lenient load options set?
                if (EnumFlagHelper.HasFlag<AppVLoadOptions>(loadOptions, AppVLoadOptions.LenientDecode))
                {
                    //Replacing wrapper msi with non-existent one (by passing empty string)
                    package.Sources.PackageMsi = new WrapperMsiFile(package, string.Empty);
                }
                else
                {
                    throw new MsiDecodingException(string.Format("MSI refers to package id that differs from package id stored in APPV file"));
                }
            }

            // The manifest package ID must also equal the upgrade code read from the MSI. In
            // lenient mode both checks can fire; each installs its own empty-path WrapperMsiFile,
            // and the last one assigned stays.
            if (!package.Properties.PackageId.Equals(wrapperMsi.MsiUpgradeCode))
            {
                //Is msi lenient load options set?
                if (EnumFlagHelper.HasFlag<AppVLoadOptions>(loadOptions, AppVLoadOptions.LenientDecode))
                {
                    //Replacing wrapper msi with non-existent one (by passing empty string)
                    package.Sources.PackageMsi = new WrapperMsiFile(package, string.Empty);
                }
                else
                {
                    throw new MsiDecodingException(string.Format("MSI refers to upgrade code id that differs from package id stored in APPV file"));
                }
            }

            // True means the MSI was read and both ID checks either passed or were relaxed by
            // LenientDecode.
            return true;
        }

        /// <summary>
        /// Loads History manifest for the APPX package.
        /// Contains information about package upgrades.
        /// </summary>
        /// <param name="package">An instance of <see cref="AppVPackage"/></param>
        /// <param name="historyXmlFile">
        /// The file containing the history manifest XML.
        /// </param>
        /// <param name="coreOptions">Core package decoding options.</param>
        /// <returns></returns>
        internal static bool LoadPackageHistory(this AppVPackage package,
            VirtualizedFile historyXmlFile, bool coreOptions)
        {
            // Reads the PackageHistoryItem elements of a history manifest into package.History, in
            // document order.
            var doc = new XmlDocument();
            // A null XmlResolver stops the document from fetching external DTDs or entities while
            // loading; every XmlDocument and reader created in this class is set up the same way.
            doc.XmlResolver = null;
            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            // Queries address elements through this namespace URI, so the prefix the history file
            // itself uses does not matter.
            nsmgr.AddNamespace("appv", "http://schemas.microsoft.com/appv/2010/PackageHistory");

            try
            {
                // The using block disposes the stream even if Load throws; the explicit Close only
                // runs after a successful load.
                using (Stream historyXmlStream = historyXmlFile.GetStream(FileAccess.Read))
                {
                    doc.Load(historyXmlStream);
                    historyXmlStream.Close();
                }

                var historyItemElements = doc.SelectNodes("/appv:PackageHistory/appv:PackageHistoryItem", nsmgr);
                // A history file with no PackageHistoryItem elements is valid and leaves
                // package.History unchanged.
                if (historyItemElements == null || historyItemElements.Count == 0) return true; //no history objects found

                foreach (XmlNode historyItemNode in historyItemElements)
                {
                    // Each entry decodes itself from its node with the shared namespace manager.
                    // If one entry fails, the loop stops and the entries added before it stay in
                    // package.History.
                    var historyItem = new PackageHistoryEntry(historyItemNode, nsmgr, package);

                    package.History.Add(historyItem);
                }
            }
            catch (Exception e)
            {
                // Every failure, from a malformed stream to a bad entry, is rethrown as
                // DecodingException with the original as inner exception.
                throw new DecodingException("History entries decoding failed!", e);
            }

            return true;
        }

        /// <summary>
        /// Invoke package load progress callback in try-catch
        /// </summary>
        /// <param name="progressCallback"></param>
        /// <param name="percentCompleted"></param>
        /// <param name="loadPhase"></param>
        internal static void ReportProgress(AppVPackageLoadProgressCallback progressCallback, int percentCompleted, AppVPackageLoadPhase loadPhase)
        {
            // A null callback is allowed and turns reporting into a no-op, which lets every loader
            // pass its optional callback parameter straight through.
            if (progressCallback == null)
            {
                return;
            }
            try
            {
                // The callback gets the phase first and the percentage second, the reverse of this
                // method's parameter order.
                progressCallback(loadPhase, percentCompleted);
            }
            catch (Exception e)
            {
                // Callback exceptions are recorded in InternalLogStore and dropped, so a throwing
                // progress handler can never abort a load or replace an exception that a finally
                // block is already propagating.
                InternalLogStore.Record(e); //progress reporter may not raise exceptions to the caller.
            }
        }

        #region Dynamic Xml loaders

        /// <summary>
        /// Registers each Application child of a configuration file's Applications element into the
        /// applications subsystem for configPath, which keeps apps from different configuration
        /// files apart. It returns true whenever it returns; a decoding error comes out as
        /// DynamicConfigurationDecodingException wrapping the cause.
        /// </summary>
        private static bool ReadConfigurationApplications(AppVPackage package, XmlNode configElem,
            XmlNamespaceManager nsmgr, DynamicConfigurationContext configContext, string configPath,
            AppVLoadOptions loadOptions)
        {
            try
            {
                var appNodes = configElem.SelectNodes("appv:Application", nsmgr);
                // An Applications element without Application children is not an error.
                if (appNodes == null || appNodes.Count == 0) return true;

                foreach (XmlNode appNode in appNodes)
                {
                    // The subsystem indexer is keyed by configPath; both configuration loaders
                    // call RegisterSubsystems on the configuration file before this method runs.
                    VirtualApplication.DecodeAndRegister(appNode, nsmgr, package, package.IntegrationSubsystems.ApplicationsSubsystem[configPath]);
                }
            }
            catch (Exception e)
            {
                throw new DynamicConfigurationDecodingException(
                    "Could not decode App-V virtual applications from the configuration file!", e);
            }

            return true;
        }

        /// <summary>
        /// Sends one Extension element to the handler for its Category attribute, passing the
        /// subsystem instance that belongs to configPath. A missing Category gives false; an
        /// unrecognized Category is logged and still gives true, so unknown extension kinds never
        /// stop loading.
        /// </summary>
        private static bool ReadConfigurationExtension(AppVPackage package, XmlNode extensionNode,
                                       XmlNamespaceManager nsManager, DynamicConfigurationContext configContext,
                                       string configPath)
        {
            if (!XmlHelper.HasAttribute(extensionNode, "Category"))
            {
                return false;
            }
            // Fetched once before the switch because five of the handlers (AppPath, COM,
            // FileTypeAssociation, URLProtocol and Shortcut) take it alongside their own
            // subsystem.
            var applicationsSubsystem = package.IntegrationSubsystems.ApplicationsSubsystem[configPath];

            switch (XmlHelper.GetAttribute(extensionNode, "Category"))
            {
                case "AppV.AppPath":
                    ApplicationPathExtension.ParseAppPaths(extensionNode, nsManager, package, package.IntegrationSubsystems.AppPathSubsystem[configPath], applicationsSubsystem, configPath);
                    break;
                case "AppV.COM":
                    ComManifestLoader.ImportComExtension(extensionNode, nsManager, package, package.IntegrationSubsystems.ComSubsystem[configPath], applicationsSubsystem, configPath, false);
                    break;
                case "AppV.FileTypeAssociation":
                    AssociationWriter.ReadProgIds(extensionNode, nsManager, package, package.IntegrationSubsystems.FileTypeAssociationsSubsystem[configPath], applicationsSubsystem, configPath);
                    break;
                case "AppV.URLProtocol":
                    UrlProtocolExtension.LoadUrlProtocol(extensionNode, nsManager, package, package.IntegrationSubsystems.UrlProtocolHandlerSubsystem[configPath], applicationsSubsystem, configPath);
                    break;
                case "AppV.Service":
                    WindowsServiceExtension.RegisterFromNode(extensionNode, nsManager, package, package.IntegrationSubsystems.ServicesSubsystem[configPath], configPath);
                    break;
                case "AppV.Shortcut":
                    ShortcutExtension.AddShortcuts(extensionNode, nsManager, package, package.IntegrationSubsystems.ShortcutsSubsystem[configPath], applicationsSubsystem, configPath);
                    break;
                case "AppV.Fonts":
                    VirtualFontExtension.LoadFonts(extensionNode, nsManager, package, package.IntegrationSubsystems.FontsSubsystem[configPath], configPath); 
                    break;
                case "AppV.ApplicationCapabilities":
                    ApplicationCapabilitiesExtension.LoadExtensions(extensionNode, nsManager, package, package.IntegrationSubsystems.ApplicationCapabilitiesSubsystem[configPath], configPath); 
                    break;
                case "AppV.SoftwareClient":
                    SoftwareClientXml.ReadSoftwareClients(extensionNode, nsManager, package, package.IntegrationSubsystems.SoftwareClientsSubsystem[configPath], configPath); 
                    break;
                case "AppV.Objects":
                    ObjectsXmlSerializer.ReadObjects(extensionNode, nsManager, package, package.IntegrationSubsystems.ObjectsSubsystem[configPath]);
                    break;
                case "AppV.Registry":
                    // Registry is the only category here whose handler also gets configContext,
                    // the User or Machine context of the section being read.
                    RegistryXmlSerializer.ReadRegistrySection(extensionNode, nsManager, package, package.IntegrationSubsystems.RegistrySubsystem[configPath], configContext);
                    break;
                // FileSystem extensions are accepted without decoding anything and without the
                // unknown-category log entry.
                case "AppV.FileSystem":
                    break;
                default:
                    // The DecodingException is only recorded, never thrown, and the method goes on
                    // to return true.
                    InternalLogStore.Record(new DecodingException(
                        string.Format("Unknown extension category in dynamic configuration file {0}",
                                      XmlHelper.GetAttribute(extensionNode, "Category"))));
                    break;
            }

            return true;
        }

        /// <summary>
        /// Reads the scripts of one configuration section into package.ExternalScripts[configPath].
        /// Only the list that matches configContext is read: UserScripts in the User context,
        /// MachineScripts in the Machine context, so a MachineScripts element inside a user section
        /// is ignored.
        /// </summary>
        private static bool ReadConfigurationScripts(AppVPackage package, XmlNode configNode, XmlNamespaceManager nsManager,
                                       DynamicConfigurationContext configContext, string configPath)
        {
            try
            {
                if (configContext == DynamicConfigurationContext.User)
                {
                    var userScriptNodes = configNode.SelectNodes("appv:UserScripts/*", nsManager);
                    if (userScriptNodes != null && userScriptNodes.Count > 0)
                    {
                        foreach (XmlNode userScriptNode in userScriptNodes)
                        {
                            // The XPath wildcard makes every direct child element of UserScripts
                            // one script, whatever its name; each is tagged
                            // PackageScriptContext.User and appended in document order.
                            PackageScript script = PackageScript.FromXml(userScriptNode, nsManager, package,
                                                                           PackageScriptContext.User);
                            package.ExternalScripts[configPath].Scripts.Add(script);
                        }
                    }
                }

                if (configContext == DynamicConfigurationContext.Machine)
                {
                    var machineScriptNodes = configNode.SelectNodes("appv:MachineScripts/*", nsManager);
                    if (machineScriptNodes != null && machineScriptNodes.Count > 0)
                    {
                        foreach (XmlNode machineScriptNode in machineScriptNodes)
                        {
                            // Machine scripts go into the same per-configPath list as user
                            // scripts, told apart only by their PackageScriptContext.
                            PackageScript script = PackageScript.FromXml(machineScriptNode, nsManager, package,
                                                                           PackageScriptContext.Machine);
                            package.ExternalScripts[configPath].Scripts.Add(script);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures surface as AppxManifestDecodingException; the calling loader's catch
                // then returns Ignored under LenientDecode or wraps it again in
                // DynamicConfigurationDecodingException.
                throw new AppxManifestDecodingException(
                    "Could not decode App-V package scripts from the configuration file!", e);
            }

            return true;
        }

        /// <summary>
        /// Reads each child of the Subsystems element under a configuration section into the
        /// subsystem instance for configPath, then decodes any Extension elements beneath that
        /// child. After all children are handled, ResolveReferences(configPath) is called once; it
        /// is not called when the section has no Subsystems children at all.
        /// </summary>
        private static bool ReadConfigurationSubsystems(AppVPackage package, XmlNode subsystemAndExtensionsNode,
            XmlNamespaceManager nsManager, DynamicConfigurationContext configContext,
            string configPath)
        {
            try
            {
                var subsystemNodes = subsystemAndExtensionsNode.SelectNodes("appv:Subsystems/*", nsManager);

                if (subsystemNodes != null && subsystemNodes.Count > 0)
                {
                    foreach (XmlNode subsystemNode in subsystemNodes)
                    {
                        // Fetched before the switch because it controls two things: whether the
                        // subsystem's UseInternalSubsystemExtensionsOnEncoding flag is cleared,
                        // and whether the Extension loop after the switch runs.
                        var extensionsNode = subsystemNode.SelectSingleNode("appv:Extensions", nsManager);

                        // Matched on LocalName, so the prefix used in the file does not matter.
                        // AppPaths, COM, FileTypeAssociations, URLProtocols, Shortcuts,
                        // ApplicationCapabilities, SoftwareClients and ShellExtensions clear
                        // UseInternalSubsystemExtensionsOnEncoding when an Extensions child
                        // exists; the other cases only read configuration. A name not listed reads
                        // no settings, but its Extension elements are still decoded below.
                        switch (subsystemNode.LocalName)
                        {
                            case "AppPaths":
                                package.IntegrationSubsystems.AppPathSubsystem[configPath].ReadConfiguration(subsystemNode,
                                                                                                 nsManager);
                                if (extensionsNode != null)
                                {
                                    package.IntegrationSubsystems.AppPathSubsystem[configPath].UseInternalSubsystemExtensionsOnEncoding = false;
                                }
                                break;
                            case "COM":
                                package.IntegrationSubsystems.ComSubsystem[configPath].ReadConfiguration(subsystemNode,
                                                                                             nsManager);
                                if (extensionsNode != null)
                                {
                                    package.IntegrationSubsystems.ComSubsystem[configPath].UseInternalSubsystemExtensionsOnEncoding = false;
                                }
                                break;
                            case "FileTypeAssociations":
                                package.IntegrationSubsystems.FileTypeAssociationsSubsystem[configPath].ReadConfiguration(subsystemNode,
                                                                                                 nsManager);
                                if (extensionsNode != null)
                                {
                                    package.IntegrationSubsystems.FileTypeAssociationsSubsystem[configPath].UseInternalSubsystemExtensionsOnEncoding = false;
                                }
                                break;

                            case "URLProtocols":
                                package.IntegrationSubsystems.UrlProtocolHandlerSubsystem[configPath].ReadConfiguration(subsystemNode,
                                                                                                 nsManager);
                                if (extensionsNode != null)
                                {
                                    package.IntegrationSubsystems.UrlProtocolHandlerSubsystem[configPath].UseInternalSubsystemExtensionsOnEncoding = false;
                                }
                                break;

                            case "Services":
                                package.IntegrationSubsystems.ServicesSubsystem[configPath].ReadConfiguration(subsystemNode,
                                                                                                 nsManager);
                                break;

                            case "Shortcuts":
                                package.IntegrationSubsystems.ShortcutsSubsystem[configPath].ReadConfiguration(subsystemNode,
                                                                                                 nsManager);
                                if (extensionsNode != null)
                                {
                                    package.IntegrationSubsystems.ShortcutsSubsystem[configPath].UseInternalSubsystemExtensionsOnEncoding = false;
                                }
                                break;

                            case "EnvironmentVariables":
                                package.IntegrationSubsystems.EnvironmentVariableSubsystem[configPath].ReadConfiguration(
                                    subsystemNode, nsManager);
                                // Environment variables take a second pass when the element has
                                // any child nodes; the handler receives the parent Subsystems
                                // element rather than the EnvironmentVariables element itself.
                                if (subsystemNode.ChildNodes.Count > 0)
                                {
                                    EnvironmentVariablesXmlHandler.ReadEnvironmentVariables(subsystemNode.ParentNode, nsManager, package,
                                                                                 package.IntegrationSubsystems.EnvironmentVariableSubsystem[configPath], configPath);
                                }

                                break;

                            case "Fonts":
                                package.IntegrationSubsystems.FontsSubsystem[configPath].ReadConfiguration(subsystemNode, nsManager);
                                break;
                            case "ApplicationCapabilities":
                                package.IntegrationSubsystems.ApplicationCapabilitiesSubsystem[configPath].ReadConfiguration(subsystemNode, nsManager);
                               if(extensionsNode != null)
                               {
                                package.IntegrationSubsystems.ApplicationCapabilitiesSubsystem[configPath].UseInternalSubsystemExtensionsOnEncoding = false;
                               }
                                break;
                            case "SoftwareClients":
                                package.IntegrationSubsystems.SoftwareClientsSubsystem[configPath].ReadConfiguration(subsystemNode, nsManager);
                               if(extensionsNode != null)
                               {
                                package.IntegrationSubsystems.SoftwareClientsSubsystem[configPath].UseInternalSubsystemExtensionsOnEncoding = false;
                               }
                                break;
                            case "Objects":
                                package.IntegrationSubsystems.ObjectsSubsystem[configPath].ReadConfiguration(subsystemNode, nsManager);
                                break;
                            case "Registry":
                                package.IntegrationSubsystems.RegistrySubsystem[configPath].ReadConfiguration(subsystemNode, nsManager, configContext);
                                // Registry gets configContext both for its settings and for the
                                // section contents; the section is decoded from the Registry
                                // element itself, and only when that element has child nodes.
                                if (subsystemNode.ChildNodes.Count > 0)
                                {
                                    RegistryXmlSerializer.ReadRegistrySection(subsystemNode, nsManager, package,
                                                                               package.IntegrationSubsystems.RegistrySubsystem[configPath], configContext);
                                }
                                break;
                            case "FileSystem":
                                package.IntegrationSubsystems.FilesystemSubsystem[configPath].ReadConfiguration(subsystemNode, nsManager);
                                break;
                            case "Shell":
                                 package.IntegrationSubsystems.ShellSubsystem[configPath].ReadConfiguration(subsystemNode,
                                                                                                 nsManager);
                                 break;
                            case "ShellExtensions":
                                package.IntegrationSubsystems.ShellExtensionsSubsystem[configPath].ReadConfiguration(subsystemNode, nsManager);
                                if (extensionsNode != null)
                                {
                                     package.IntegrationSubsystems.ShellExtensionsSubsystem[configPath].UseInternalSubsystemExtensionsOnEncoding = false;
                                }
                                break;
                        }

                        // Extension elements are decoded only after the subsystem's own settings
                        // have been read from the same node.
                        if (extensionsNode != null)
                        {
                            var extensionNodes = extensionsNode.SelectNodes("appv:Extension", nsManager);
                            // The bool result of ReadConfigurationExtension is discarded, so an
                            // Extension without a Category attribute is passed over without an
                            // error.
                            foreach (XmlNode extensionNode in extensionNodes)
                            {
                                ReadConfigurationExtension(package, extensionNode, nsManager, configContext, configPath);
                            }
                        }
                    }


                    package.IntegrationSubsystems.ResolveReferences(configPath);
                }
            }
            catch (Exception e)
            {
                // Any failure while reading subsystems or extensions is reported as
                // AppxManifestDecodingException with the cause inside.
                throw new AppxManifestDecodingException(
                    "Could not decode App-V extensions configuration from the manifest!", e);
            }

            return true;
        }

        /// <summary>
        /// Collects the executables listed under TerminateChildProcesses into the configuration
        /// file's settings. Each Application gives its path in a Path attribute or, when that is
        /// absent, in its text; one with neither aborts the whole read.
        /// </summary>
        private static bool ReadTerminateChildProcesses(AppVPackage package, DynamicConfigurationFile configFile,
            XmlNode configElem, XmlNamespaceManager nsmgr)
        {
            try
            {
                var terminateAppNodes = configElem.SelectNodes("appv:TerminateChildProcesses/appv:Application", nsmgr);

                if (terminateAppNodes != null && terminateAppNodes.Count > 0)
                {
                    foreach (XmlNode terminateAppNode in terminateAppNodes)
                    {
                        string path = null;
                        // The Path attribute wins over element text, so an Application with both
                        // keeps only the attribute value.
                        if (XmlHelper.HasAttribute(terminateAppNode, "Path"))
                        {
                            path = XmlHelper.GetAttribute(terminateAppNode, "Path");
                        }
                        else if (!string.IsNullOrEmpty(terminateAppNode.InnerText))
                        {
                            path = terminateAppNode.InnerText;
                        }

                        // Empty inner text counts as missing, so such an element reaches this
                        // throw, which the catch below wraps in AppxManifestDecodingException.
                        if (path == null)
                        {
                            throw new InvalidDynamicConfigurationElementDataException(
                                "Application");
                        }

                        // Each path is stored as a ParseableString in the VirtualFilesystem parse
                        // context instead of as raw text, and the list keeps document order.
                        var parseablePath = new ParseableString(path, true, package, ParseContext.VirtualFilesystem);

                        configFile.Settings.TerminateChildProcesses.Add(parseablePath);
                    }
                }
            }
            catch (Exception e)
            {
                throw new AppxManifestDecodingException(
                    "Could not decode App-V TerminateChildProcesses information from the configuration file!", e);
            }

            return true;
        }

        /// <summary>
        /// Reads the optional ManagingAuthority element into CoExistenceSettings. Its absence is
        /// normal and leaves the settings untouched; when it exists, TakeoverExtensionPointsFrom46
        /// and PackageName are both required, the first must parse as a bool and the second as a
        /// Guid.
        /// </summary>
        private static bool ReadManagingAuthority(AppVPackage package, DynamicConfigurationFile configFile,
            XmlNode configElem, XmlNamespaceManager nsmgr)
        {
            try
            {
                var managingAuthorityNode = configElem.SelectSingleNode("appv:ManagingAuthority", nsmgr);
                if (managingAuthorityNode == null)
                {
                    return true; //DCF is not subject to co-existence
                }

                if (!XmlHelper.HasAttribute(managingAuthorityNode, "TakeoverExtensionPointsFrom46"))
                {
                    throw new MissingDynamicConfigurationAttributeException("TakeoverExtensionPointsFrom46");
                }
                if (!XmlHelper.HasAttribute(managingAuthorityNode, "PackageName"))
                {
                    throw new MissingDynamicConfigurationAttributeException("PackageName");
                }

                // The settings object is assigned before the values are parsed, so a parse failure
                // after this line leaves a new, partly filled CoExistenceSettings on the file
                // while the exception propagates.
                configFile.Settings.CoExistenceSettings = new PackageCoexistenceSettings();

                bool handoverEnabled = false;
                // bool.TryParse accepts true or false in any letter case, ignoring surrounding
                // white space; values such as 1 or yes fail here.
                if (!bool.TryParse(XmlHelper.GetAttribute(managingAuthorityNode, "TakeoverExtensionPointsFrom46"), out handoverEnabled))
                {
                    throw new InvalidDynamicConfigurationAttributeDataException("TakeoverExtensionPointsFrom46");
                }

                configFile.Settings.CoExistenceSettings.AppV5PackageAssumesExtensionPointsFrom46 = handoverEnabled;

                // The Guid constructor throws FormatException for text that is not a Guid; the
                // catch below turns that into AppxManifestDecodingException.
                var appV46PkgId = new Guid(XmlHelper.GetAttribute(managingAuthorityNode, "PackageName"));

                configFile.Settings.CoExistenceSettings.AppV46PackageId = appV46PkgId;
            }
            catch (Exception e)
            {
                throw new AppxManifestDecodingException(
                    "Could not decode App-V managing authority settings from the configuration file!", e);
            }

            return true;
        }

        /// <summary>
        /// Loads the DeploymentConfiguration.xml from plain XML string.
        /// </summary>
        /// <param name="package">An instance of <see cref="AppVPackage"/></param>
        /// <param name="dynamicConfigurationFile"></param>
        /// <param name="configPath">Name of the configuration file.</param>
        /// <param name="configContents">A <see cref="Stream"/> containing the configuration xml</param>
        /// <param name="loadOptions">Package decoding options.</param>
        /// <param name="progressCallback">Load outcome owner-provided progress callback</param>
        internal static ConfigurationLoadResult LoadDeploymentConfiguration(this AppVPackage package,
            DynamicConfigurationFile dynamicConfigurationFile, string configPath, Stream configContents,
            AppVLoadOptions loadOptions,
            AppVPackageLoadProgressCallback progressCallback = null)
        {
            // Progress goes 10, 20, 99 and finally 100 in the finally block, following the 0 and 9
            // that LoadDynamicConfiguration reports while detecting the type. The result is Loaded
            // on success, Mismatched when PackageId differs and SkipMismatchedConfigurationFiles
            // is set, and Ignored whenever LenientDecode is set and anything fails, including a
            // PackageId mismatch without the skip flag.
            ReportProgress(progressCallback, 10, AppVPackageLoadPhase.DynamicDeploymentConfigLoadingStart);
            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xDoc.NameTable);
            // Both the empty prefix and appv map to the same URI; every query below uses appv,
            // since an unprefixed XPath name matches only elements with no namespace.
            nsmgr.AddNamespace(string.Empty, "http://schemas.microsoft.com/appv/2010/deploymentconfiguration");
            nsmgr.AddNamespace("appv", "http://schemas.microsoft.com/appv/2010/deploymentconfiguration");

            try
            {
                // The stream is read from its current position; LoadDynamicConfiguration rewinds
                // it to the start before calling here.
                xDoc.Load(configContents);
                XmlNode deploymentConfigElem = xDoc.SelectSingleNode("/appv:DeploymentConfiguration", nsmgr);

                if (deploymentConfigElem == null)
                {
                    // Without LenientDecode, this throw lands in the catch below and is rethrown
                    // wrapped in DynamicConfigurationDecodingException, so callers see the
                    // missing-element exception only as the inner exception.
                    if ((loadOptions & AppVLoadOptions.LenientDecode) == AppVLoadOptions.LenientDecode)
                    {
                        return ConfigurationLoadResult.Ignored; //ignored
                    }

                    throw new MissingDynamicConfigurationElementException(
                        "DeploymentConfiguration");
                }

                if (!XmlHelper.HasAttribute(deploymentConfigElem, "PackageId"))
                {
                    if ((loadOptions & AppVLoadOptions.LenientDecode) == AppVLoadOptions.LenientDecode)
                    {
                        return ConfigurationLoadResult.Ignored; //ignored
                    }

                    throw new MissingDynamicConfigurationAttributeException("PackageId");
                }

                // A PackageId that is not a valid Guid throws here and takes the same catch path
                // as any other failure.
                var dcfPackageId = new Guid(XmlHelper.GetAttribute(deploymentConfigElem, "PackageId"));

                Guid manifestPackageId = package.Properties.PackageId;

                // The file must belong to the package whose manifest set Properties.PackageId.
                // With SkipMismatchedConfigurationFiles, a file for another package returns
                // Mismatched; without it, the throw leads the catch to return Ignored under
                // LenientDecode, or to throw otherwise.
                if (!manifestPackageId.Equals(dcfPackageId))
                {
                    if ((loadOptions & AppVLoadOptions.SkipMismatchedConfigurationFiles) == AppVLoadOptions.SkipMismatchedConfigurationFiles)
                    {
                        return ConfigurationLoadResult.Mismatched; //ignored, continue with visible warning
                    }

                    throw new MissingDynamicConfigurationAttributeException("PackageId");
                }

                // Called only once the root element and PackageId have been validated, so a file
                // rejected at that stage never reaches this call; everything read below goes into
                // the subsystem instances indexed by configPath.
                dynamicConfigurationFile.RegisterSubsystems();

                // Applications are decoded before subsystems and extensions, whose handlers
                // receive the applications subsystem for configPath.
                var userConfigApps = deploymentConfigElem.SelectSingleNode("appv:UserConfiguration/appv:Applications", nsmgr);
                //VirtualApps
                if (userConfigApps != null && !ReadConfigurationApplications(package, userConfigApps, nsmgr, DynamicConfigurationContext.User, configPath, loadOptions))
                {
                    throw new DynamicConfigurationDecodingException(
                        "App-V virtual applications could not be decoded from configuration file");
                }

                ReportProgress(progressCallback, 20, AppVPackageLoadPhase.SubsystemsParsingStart);

                //User config
                var userConfigSubsystemXml = deploymentConfigElem.SelectSingleNode("appv:UserConfiguration", nsmgr);

                // The user section is optional; when present, its subsystems, scripts and managing
                // authority are read in that order, all in the User context.
                if (userConfigSubsystemXml != null)
                {
                    if (
                        !ReadConfigurationSubsystems(package, userConfigSubsystemXml, nsmgr,
                                                        DynamicConfigurationContext.User, configPath))
                    {
                        throw new DynamicConfigurationDecodingException(
                            "App-V machine subsystem settings could not be decoded from configuration file");
                    }

                    //Scripts
                    if (
                        !ReadConfigurationScripts(package, userConfigSubsystemXml, nsmgr,
                                                         DynamicConfigurationContext.User, configPath))
                    {
                        throw new DynamicConfigurationDecodingException(
                            "App-V package scripts could not be decoded from manifest");
                    }

                    // In a deployment file the managing authority is taken from the user section,
                    // not from the machine section.
                    if (!ReadManagingAuthority(package, dynamicConfigurationFile, userConfigSubsystemXml, nsmgr))
                    {
                        throw new DynamicConfigurationDecodingException(
                            "App-V managing authority could not be decoded from manifest");
                    }
                }

                //Machine config
                var machineConfigXml = deploymentConfigElem.SelectSingleNode("appv:MachineConfiguration", nsmgr);
                // The machine section is read after the user section, uses the Machine context for
                // subsystems and scripts, and adds the terminate-child-process list and the
                // ProductSourceURLOptOut setting.
                if (machineConfigXml != null)
                {
                    if (
                        !ReadConfigurationSubsystems(package, machineConfigXml, nsmgr,
                                                        DynamicConfigurationContext.Machine, configPath))
                    {
                        throw new DynamicConfigurationDecodingException(
                            "App-V user subsystem settings could not be decoded from configuration file");
                    }

                    //Scripts
                    if (
                        !ReadConfigurationScripts(package, machineConfigXml, nsmgr,
                                                         DynamicConfigurationContext.Machine, configPath))
                    {
                        throw new DynamicConfigurationDecodingException(
                            "App-V package scripts could not be decoded from manifest");
                    }

                    if (!ReadTerminateChildProcesses(package, dynamicConfigurationFile, machineConfigXml, nsmgr))
                    {
                        throw new DynamicConfigurationDecodingException(
                            "App-V terminate child process information could not be decoded from manifest");
                    }

                    //ProductSourceRoot opt-out
                    var productSourceRootOptOutNode =
                        machineConfigXml.SelectSingleNode("appv:ProductSourceURLOptOut", nsmgr);
                    if (productSourceRootOptOutNode != null)
                    {
                        // A missing ProductSourceURLOptOut element or Enabled attribute leaves
                        // IsPackageSourceRootAllowed as it was; an Enabled value that is present
                        // must parse as a bool.
                        if (XmlHelper.HasAttribute(productSourceRootOptOutNode, "Enabled"))
                        {
                            bool isPkgSourceRootAllowed = false;
                            if (!bool.TryParse(XmlHelper.GetAttribute(productSourceRootOptOutNode, "Enabled"), out isPkgSourceRootAllowed))
                            {
                                throw new InvalidDynamicConfigurationAttributeDataException("Enabled");
                            }

                            // The parsed Enabled value is stored unchanged in
                            // IsPackageSourceRootAllowed.
                            dynamicConfigurationFile.Settings.IsPackageSourceRootAllowed = isPkgSourceRootAllowed;
                        }
                    }
                }

                ReportProgress(progressCallback, 99, AppVPackageLoadPhase.SubsystemsParsingEnd);
            }
            catch (Exception e)
            {
                // Under LenientDecode every failure, including the ones thrown on purpose above,
                // becomes Ignored. Nothing already registered into the package's subsystems or
                // scripts is removed on this path.
                if ((loadOptions & AppVLoadOptions.LenientDecode) == AppVLoadOptions.LenientDecode)
                {
                    return ConfigurationLoadResult.Ignored; //ignored
                }
                throw new DynamicConfigurationDecodingException(
                    "Dynamic deployment configuration file decoding failed!", e);
            }
            finally
            {
                // Runs on every exit, including the early Ignored and Mismatched returns inside
                // the try block.
                ReportProgress(progressCallback, 100, AppVPackageLoadPhase.DynamicDeploymentConfigLoadingEnd);
            }

            // Only this result makes LoadDynamicConfiguration record the file as loaded.
            return ConfigurationLoadResult.Loaded;
        }

        /// <summary>
        /// Loads the UserConfiguration.xml from plain XML string.
        /// </summary>
        /// <param name="package">An instance of <see cref="AppVPackage"/></param>
        /// <param name="dynamicConfigurationFile"></param>
        /// <param name="configPath">Name of the configuration file.</param>
        /// <param name="configContents">A <see cref="Stream"/> containing the configuration xml</param>
        /// <param name="loadOptions">Package decoding options.</param>
        /// <param name="progressCallback">Load outcome owner-provided progress callback</param>
        internal static ConfigurationLoadResult LoadUserConfiguration(this AppVPackage package,
            DynamicConfigurationFile dynamicConfigurationFile, string configPath, Stream configContents,
            AppVLoadOptions loadOptions,
            AppVPackageLoadProgressCallback progressCallback = null)
        {
            // Works like LoadDeploymentConfiguration for a UserConfiguration root: the same
            // validation, result values and progress steps, but only the User context, with
            // Applications directly under the root and none of the machine-only settings such as
            // TerminateChildProcesses or ProductSourceURLOptOut.
            ReportProgress(progressCallback, 10, AppVPackageLoadPhase.DynamicUserConfigLoadingStart);
            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xDoc.NameTable);
            // The URI differs from the deployment one, so a UserConfiguration root in any other
            // namespace is not matched by the query below and is handled like a missing root
            // element.
            nsmgr.AddNamespace(string.Empty, "http://schemas.microsoft.com/appv/2010/userconfiguration");
            nsmgr.AddNamespace("appv", "http://schemas.microsoft.com/appv/2010/userconfiguration");

            try
            {
                xDoc.Load(configContents);

                XmlNode userConfigElem = xDoc.SelectSingleNode("/appv:UserConfiguration", nsmgr);

                if (userConfigElem == null)
                {
                    if ((loadOptions & AppVLoadOptions.LenientDecode) == AppVLoadOptions.LenientDecode)
                    {
                        return ConfigurationLoadResult.Ignored; //ignored
                    }

                    throw new MissingDynamicConfigurationElementException("UserConfiguration");
                }

                if (!XmlHelper.HasAttribute(userConfigElem, "PackageId"))
                {
                    if ((loadOptions & AppVLoadOptions.LenientDecode) == AppVLoadOptions.LenientDecode)
                    {
                        return ConfigurationLoadResult.Ignored; //ignored
                    }

                    throw new MissingDynamicConfigurationAttributeException("PackageId");
                }

                var dcfPackageId = new Guid(XmlHelper.GetAttribute(userConfigElem, "PackageId"));

                Guid manifestPackageId = package.Properties.PackageId;

                if (!manifestPackageId.Equals(dcfPackageId))
                {
                    if ((loadOptions & AppVLoadOptions.SkipMismatchedConfigurationFiles) == AppVLoadOptions.SkipMismatchedConfigurationFiles)
                    {
                        return ConfigurationLoadResult.Mismatched; //ignored, continue with visible warning
                    }

                    throw new MissingDynamicConfigurationAttributeException("PackageId");
                }

                dynamicConfigurationFile.RegisterSubsystems();

                // Applications sits directly under the root here, not under a UserConfiguration
                // child.
                var userConfigApps = userConfigElem.SelectSingleNode("appv:Applications", nsmgr);
                //VirtualApps
                if (userConfigApps != null && !ReadConfigurationApplications(package, userConfigApps, nsmgr, DynamicConfigurationContext.User, configPath, loadOptions))
                {
                    throw new DynamicConfigurationDecodingException(
                        "App-V virtual applications could not be decoded from configuration file");
                }

                ReportProgress(progressCallback, 20, AppVPackageLoadPhase.SubsystemsParsingStart);

                //Subsystems
                // Unlike a deployment file, a user file keeps its subsystems, scripts and managing
                // authority directly under the root element.
                if (!ReadConfigurationSubsystems(package, userConfigElem, nsmgr,
                    DynamicConfigurationContext.User, configPath))
                {
                    throw new DynamicConfigurationDecodingException(
                        "App-V user subsystem settings could not be decoded from configuration file");
                }

                //Scripts
                if (
                    !ReadConfigurationScripts(package, userConfigElem, nsmgr,
                                                     DynamicConfigurationContext.User, configPath))
                {
                    throw new DynamicConfigurationDecodingException(
                        "App-V package scripts could not be decoded from manifest");
                }

                // The managing authority is read from the root element itself, the same node that
                // supplied subsystems and scripts.
                if (!ReadManagingAuthority(package, dynamicConfigurationFile, userConfigElem, nsmgr))
                {
                    throw new DynamicConfigurationDecodingException(
                        "App-V managing authority could not be decoded from manifest");
                }

                ReportProgress(progressCallback, 99, AppVPackageLoadPhase.SubsystemsParsingEnd);
            }
            catch (Exception e)
            {
                if ((loadOptions & AppVLoadOptions.LenientDecode) == AppVLoadOptions.LenientDecode)
                {
                    return ConfigurationLoadResult.Ignored; //ignored
                }
                throw new DynamicConfigurationDecodingException(
                    "Dynamic user configuration file decoding failed!", e);
            }
            finally
            {
                // Runs on every exit, like the final report in the deployment loader.
                ReportProgress(progressCallback, 100, AppVPackageLoadPhase.DynamicDeploymentConfigLoadingEnd);
            }

            return ConfigurationLoadResult.Loaded;
        }
        
        /// <summary>
        /// Loads the dynamic configuration file (DeploymentConfiguration or UserConfiguration) from plain XML string.
        /// </summary>
        /// <param name="package">An instance of <see cref="AppVPackage"/></param>
        /// <param name="configPath">Name of the configuration file.</param>
        /// <param name="configContents">A <see cref="Stream"/> containing the configuration xml</param>
        /// <param name="loadOptions">Package decoding options.</param>
        /// <param name="progressCallback">Load outcome owner-provided progress callback</param>
        internal static ConfigurationLoadResult LoadDynamicConfiguration(this AppVPackage package,
            string configPath, Stream configContents, AppVLoadOptions loadOptions,
            AppVPackageLoadProgressCallback progressCallback = null)
        {
            // Refuses a configPath that is already loaded, reads the first element to choose
            // between deployment and user configuration, rewinds the stream and passes it to the
            // matching loader. Only a Loaded result is recorded in
            // package.Sources.LoadedConfigurations under configPath. A repeated configPath gives
            // Ignored under LenientDecode and an exception otherwise.
            if (package.Sources.HasLoadedConfiguration(configPath))
            {
                if ((loadOptions & AppVLoadOptions.LenientDecode) == AppVLoadOptions.LenientDecode)
                {
                    return ConfigurationLoadResult.Ignored; //ignored
                }

                throw new DynamicConfigurationDecodingException(
                    string.Format("Configuration file {0} is already loaded!", configPath));
            }

            ReportProgress(progressCallback, 0, AppVPackageLoadPhase.DynamicConfigValidationStart);
            bool configTypeDetected = false;
            bool isDeploymentConfig = false;

            // A forward-only reader that stops at the first element, so only the start of the
            // document is parsed at this stage.
            XmlTextReader rdr = new XmlTextReader(configContents);
            rdr.XmlResolver = null;

            while (rdr.Read())
            {
                if (rdr.NodeType == XmlNodeType.Element)
                {
                    // LocalName ignores the prefix and the namespace is not checked here; the
                    // chosen loader's XPath query checks the namespace afterwards.
                    switch (rdr.LocalName)
                    {
                        case "DeploymentConfiguration":
                            configTypeDetected = true;
                            isDeploymentConfig = true;
                            break;
                        case "UserConfiguration":
                            configTypeDetected = true;
                            isDeploymentConfig = false;
                            break;
                    }

                    //only the root element is examined
                    break;
                }
            }

            // Type detection covers 0 to 9 percent; the chosen loader then reports from 10 to 100.
            ReportProgress(progressCallback, 9, AppVPackageLoadPhase.DynamicConfigValidationEnd);

            // A document whose first element has any other name, or that has no element at all,
            // ends up here.
            if (!configTypeDetected)
            {
                rdr.Close();
                if ((loadOptions & AppVLoadOptions.LenientDecode) == AppVLoadOptions.LenientDecode)
                {
                    return ConfigurationLoadResult.Ignored; //ignored
                }
                throw new DynamicConfigurationDecodingException(
                    "Contents cannot be detected as being either Deployment or User configuration file!");
            }

            // The reader has consumed part of the stream, so it is rewound before the loader reads
            // it again; the stream must support seeking, or Seek throws NotSupportedException.
            configContents.Seek(0, SeekOrigin.Begin);
            // The file object is created before loading because the loaders store managing
            // authority, terminate-child-process and source-root settings on it.
            DynamicConfigurationFile dynamicConfigFile = new DynamicConfigurationFile(package,
                isDeploymentConfig ? DynamicConfigurationFileType.DeploymentConfiguration : DynamicConfigurationFileType.UserConfiguration,
                configPath, configPath);
            // This initial value is always replaced by one of the two branches below.
            ConfigurationLoadResult ret = ConfigurationLoadResult.Ignored;

            if (isDeploymentConfig)
            {
                ret = package.LoadDeploymentConfiguration(dynamicConfigFile, configPath, configContents, loadOptions, progressCallback);
            }
            else
            {
                ret = package.LoadUserConfiguration(dynamicConfigFile, configPath, configContents, loadOptions, progressCallback);
            }

            // Mismatched and Ignored results leave LoadedConfigurations unchanged, but anything
            // the loader registered before failing stays in the package.
            if (ret == ConfigurationLoadResult.Loaded)
            {
                package.Sources.LoadedConfigurations.Add(configPath, dynamicConfigFile);
            }

            return ret;
        }

        #endregion Dynamic Xml loaders

        #region Package Xml loaders

        /// <summary>
        /// Reads the manifest's ExtensionsConfiguration children into the Internal instance of each
        /// subsystem, where the dynamic loaders use per-configPath instances. Each child is matched
        /// by LocalName; an unrecognized name is logged to InternalLogStore and skipped rather than
        /// failing the manifest.
        /// </summary>
        private static bool ReadExtensionsConfiguration(AppVPackage package, XmlDocument packageManifestDocument,
                                       XmlNamespaceManager nsManager, bool coreOptions)
        {
            try
            {
                var extensionsConfigElements =
                    packageManifestDocument.SelectNodes("appx:Package/appv:ExtensionsConfiguration/*", nsManager);
                if (extensionsConfigElements != null && extensionsConfigElements.Count > 0)
                {
                    foreach (XmlNode extensionNode in extensionsConfigElements)
                    {
                        switch (extensionNode.LocalName)
                        {
                            case "AppPaths":
                                package.IntegrationSubsystems.AppPathSubsystem.Internal.ReadConfiguration(extensionNode,
                                                                                                 nsManager);
                                break;
                            case "COM":
                                package.IntegrationSubsystems.ComSubsystem.Internal.ReadConfiguration(extensionNode, nsManager);
                                break;
                            case "FileTypeAssociations":
                                package.IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal.ReadConfiguration(extensionNode,
                                                                                                 nsManager);
                                break;
                            case "URLProtocols":
                                package.IntegrationSubsystems.UrlProtocolHandlerSubsystem.Internal.ReadConfiguration(extensionNode,
                                                                                                 nsManager);
                                break;
                            case "Services":
                                package.IntegrationSubsystems.ServicesSubsystem.Internal.ReadConfiguration(extensionNode,
                                                                                                 nsManager);
                                break;
                            case "Shortcuts":
                                package.IntegrationSubsystems.ShortcutsSubsystem.Internal.ReadConfiguration(extensionNode,
                                                                                                 nsManager);
                                break;
                            case "EnvironmentVariables":
                                package.IntegrationSubsystems.EnvironmentVariableSubsystem.Internal.ReadConfiguration(
                                    extensionNode, nsManager);
                                break;
                            case "Fonts":
                                package.IntegrationSubsystems.FontsSubsystem.Internal.ReadConfiguration(extensionNode, nsManager);
                                break;
                            case "ApplicationCapabilities":
                                package.IntegrationSubsystems.ApplicationCapabilitiesSubsystem.Internal.ReadConfiguration(extensionNode, nsManager);
                                break;
                            case "SoftwareClients":
                                package.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.ReadConfiguration(extensionNode, nsManager);
                                break;
                            case "Objects":
                                package.IntegrationSubsystems.ObjectsSubsystem.Internal.ReadConfiguration(extensionNode, nsManager);
                                break;
                            // Registry gets null as its context here, where the dynamic loaders
                            // pass User or Machine.
                            case "Registry":
                                package.IntegrationSubsystems.RegistrySubsystem.Internal.ReadConfiguration(extensionNode, nsManager, null);
                                break;
                            case "FileSystem":
                                package.IntegrationSubsystems.FilesystemSubsystem.Internal.ReadConfiguration(extensionNode, nsManager);
                                break;
                             case "Shell":
                                package.IntegrationSubsystems.ShellSubsystem.Internal.ReadConfiguration(extensionNode, nsManager);
                                break;
                            default:
                                InternalLogStore.Record(new AppxManifestDecodingException(
                                    string.Format("Unknown ExtensionsConfiguration -element: {0}",
                                                  extensionNode.LocalName)));
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new AppxManifestDecodingException(
                    "Could not decode App-V extensions configuration from the manifest!", e);
            }

            return true;
        }

        /// <summary>
        /// Reads UserScripts and then MachineScripts from the manifest into
        /// package.InternalScripts, tagging each with its context, so user scripts come before
        /// machine scripts in the list.
        /// </summary>
        private static bool ReadManifestScripts(AppVPackage package, XmlDocument packageManifestDocument,
                                       XmlNamespaceManager nsManager, bool coreOptions)
        {
            try
            {
                var userScriptNodes = packageManifestDocument.SelectNodes("appx:Package/appv:UserScripts/*", nsManager);
                if (userScriptNodes != null && userScriptNodes.Count > 0)
                {
                    foreach (XmlNode userScriptNode in userScriptNodes)
                    {
                        PackageScript script = PackageScript.FromXml(userScriptNode, nsManager, package,
                                                                       PackageScriptContext.User);
                        package.InternalScripts.Scripts.Add(script);
                    }
                }

                var machineScriptNodes = packageManifestDocument.SelectNodes("appx:Package/appv:MachineScripts/*", nsManager);
                if (machineScriptNodes != null && machineScriptNodes.Count > 0)
                {
                    foreach (XmlNode machineScriptNode in machineScriptNodes)
                    {
                        PackageScript script = PackageScript.FromXml(machineScriptNode, nsManager, package,
                                                                       PackageScriptContext.Machine);
                        package.InternalScripts.Scripts.Add(script);
                    }
                }
            }
            catch (Exception e)
            {
                throw new AppxManifestDecodingException(
                    "Could not decode App-V package scripts from the manifest!", e);
            }

            return true;
        }

        /// <summary>
        /// Gives each file named in the block map its length and block list. A missing Name or
        /// Hash, a file absent from the virtual filesystem or a non-numeric size returns false at
        /// once; files handled before that point stay filled, and LoadBlockMap then throws.
        /// </summary>
        private static bool ReadBlockMapEntries(AppVPackage package, XmlDocument blockmapDocument,
                                       XmlNamespaceManager nsmgr, AppVLoadOptions loadOptions)
        {
            var fileNodes = blockmapDocument.SelectNodes("/appv:BlockMap/appv:File", nsmgr);

            if (fileNodes == null || fileNodes.Count == 0)
            {
                return true;
            }

            foreach (XmlNode fileNode in fileNodes)
            {
                if (!XmlHelper.HasAttribute(fileNode, "Name"))
                {
                    return false;
                }

                var name = XmlHelper.GetAttribute(fileNode, "Name");
                // The file must already exist in the virtual filesystem; the block map only
                // annotates files and never creates them.
                VirtualizedFile file = package.VirtualEnvironment.Filesystem.Root.GetFile(name);

                if (file == null) //file is missing from the package
                {
                    return false;
                }

                long fileSize = 0;

                // Without a Size attribute the length is set to 0, a value that also becomes the
                // size of a lone block without its own Size.
                if (XmlHelper.HasAttribute(fileNode, "Size"))
                {
                    //size attribute is present, it should contain size in bytes
                    if (!long.TryParse(XmlHelper.GetAttribute(fileNode, "Size"), out fileSize))
                    {
                        return false;
                    }
                }

                file.Length = fileSize;

                var blockNodes = fileNode.SelectNodes("appv:Block", nsmgr);
                if (blockNodes == null || blockNodes.Count == 0)
                {
                    //file may be zero bytes long, it is allowed
                    continue;
                }

                //offset will be zero-based
                long nextBlockOffset = (loadOptions & AppVLoadOptions.DoBlockScan) == AppVLoadOptions.DoBlockScan
                    ? file.GetInternalState().GetZipEntry().LocalDataOffset : -1;

                // With DoBlockScan, each block's absolute offset starts at the zip entry's
                // LocalDataOffset and grows by each block size: for a LocalDataOffset of 1000 and
                // blocks of 400 and 300 bytes, the offsets are 1000 and 1400. Without the flag
                // nextBlockOffset stays -1 and no offset is set.
                for (int i = 0; i < blockNodes.Count; i++)
                {
                    var blockNode = blockNodes[i];

                    if (!XmlHelper.HasAttribute(blockNode, "Hash")) //should contain Base64-encoded SHA256 hash
                    {
                        return false;
                    }

                    // Convert.FromBase64String throws FormatException for text that is not Base64;
                    // nothing catches it here, so it reaches the catch in LoadBlockMap, which
                    // wraps it.
                    byte[] hash = Convert.FromBase64String(XmlHelper.GetAttribute(blockNode, "Hash"));

                    // An explicit Size wins. Otherwise a lone block spans the whole file, every
                    // block but the last is VirtualizedFile.BlockSize, and the last takes the
                    // remainder. Example: for a file of length L with three Block elements and no
                    // sizes, blocks 0 and 1 get BlockSize each and block 2 gets L minus twice
                    // BlockSize.
                    int blockSize = 0;

                    if (XmlHelper.HasAttribute(blockNode, "Size"))
                    {
                        //block size attribute is present, it should contain size in bytes
                        if (!int.TryParse(XmlHelper.GetAttribute(blockNode, "Size"), out blockSize))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        //block size is not specified, it's either single block or these blocks are regular 64k blocks
                        if (blockNodes.Count == 1)
                        {
                            //a single block defines the whole file
                            blockSize = (int)file.Length;
                        }
                        else if (i < blockNodes.Count - 1)
                        {
                            blockSize = VirtualizedFile.BlockSize;
                        }
                        else
                        {
                            // The multiplication is done in long before the subtraction, then the
                            // remainder is narrowed to int.
                            blockSize =
                                (int)
                                (file.Length - ((blockNodes.Count - 1) * (long)VirtualizedFile.BlockSize));
                        }
                    }

                    var block = new VirtualFileBlock(hash, blockSize);

                    if (nextBlockOffset > -1)
                    {
                        //only matched when DoBlockScan from decoding options
                        block.AbsoluteOffset = nextBlockOffset;
                        nextBlockOffset += blockSize;
                    }

                    // Blocks are appended in document order, so a block's index in file.Blocks
                    // matches its position in the block map.
                    file.Blocks.Add(block);
                }
            }

            return true;
        }

        /// <summary>
        /// Loads the block map XML, selects the hash algorithm from the root's HashMethod
        /// attribute, then fills file blocks through ReadBlockMapEntries. A missing HashMethod
        /// returns false without an exception, while an unknown method or a failed entry read
        /// throws BlockmapDecodingException.
        /// </summary>
        internal static bool LoadBlockMap(this AppVPackage package, VirtualizedFile blockmapFile,
            AppVLoadOptions loadOptions)
        {
            XmlDocument blockmapDocument = new XmlDocument();
            blockmapDocument.XmlResolver = null;
            XmlNamespaceManager nsManager = new XmlNamespaceManager(blockmapDocument.NameTable);
            // Here appv is bound to the blockmap namespace URI, not to the App-V manifest one;
            // each loader binds its own prefixes.
            nsManager.AddNamespace("appv", "http://schemas.microsoft.com/appx/2010/blockmap");

            try
            {
                using (Stream blockmapStream = blockmapFile.GetStream(FileAccess.Read))
                {
                    blockmapDocument.Load(blockmapStream);
                    blockmapStream.Close();
                }

                var blockMapNode = blockmapDocument.SelectSingleNode("/appv:BlockMap", nsManager);

                if (blockMapNode == null)
                {
                    throw new MissingBlockmapElementException("BlockMap");
                }

                // Missing HashMethod is the only failure in this method that shows up as a false
                // result instead of an exception.
                if (blockMapNode.Attributes["HashMethod"] == null)
                {
                    return false;
                }

                var hashMethod = blockMapNode.Attributes["HashMethod"].InnerText;

                //Determine algorithm
                switch (hashMethod)
                {
                    // SHA-256, named by this XML Encryption algorithm URI, is the only method
                    // accepted; the filesystem gets its hash algorithm before any block is read.
                    case "http://www.w3.org/2001/04/xmlenc#sha256":
                        package.VirtualEnvironment.Filesystem.SetHashAlgorithm(new SHA256Managed());
                        break;
                    default:
                        throw new BlockmapDecodingException("Unknown hashing algorithm for blockmap");
                }

                if (!ReadBlockMapEntries(package, blockmapDocument, nsManager, loadOptions))
                {
                    throw new BlockmapDecodingException("Blockmap entries could not be decoded");
                }
            }
            catch (Exception e)
            {
                // BlockmapDecodingException, including the unknown-algorithm and failed-entries
                // cases, passes through unchanged; anything else, such as an XML parse error or a
                // Base64 FormatException, is wrapped once.
                if (e is BlockmapDecodingException) throw;

                throw new BlockmapDecodingException("Blockmap decoding failed!", e);
            }

            return true;
        }

        /// <summary>
        /// Decodes every Application in the manifest into the Internal applications subsystem; an
        /// absent or empty Applications element is accepted.
        /// </summary>
        private static bool ReadManifestApplications(AppVPackage package, XmlDocument packageManifestDocument,
                                       XmlNamespaceManager nsmgr, bool coreOptions)
        {
            try
            {
                var appNodes = packageManifestDocument.SelectNodes("appx:Package/appv:Applications/appv:Application", nsmgr);

                if(appNodes == null || appNodes.Count == 0) return true;

                foreach (XmlNode appNode in appNodes)
                {
                    VirtualApplication.DecodeAndRegister(appNode, nsmgr, package, package.IntegrationSubsystems.ApplicationsSubsystem.Internal);
                }
            }
            catch (Exception e)
            {
                throw new AppxManifestDecodingException(
                    "Could not decode App-V virtual applications from the manifest!", e);
            }

            return true;
        }

        /// <summary>
        /// Loads APPX package extensions.
        /// </summary>
        /// <param name="package">An instance of <see cref="AppVPackage"/></param>
        /// <param name="packageManifestDocument">XmlDocument instance containing the APPX manifest</param>
        /// <param name="nsmgr">Namespace manager of the manifest document</param>
        /// <param name="coreOptions">Package decoding options.</param>
        private static bool ReadManifestExtensions(AppVPackage package, XmlDocument packageManifestDocument,
            XmlNamespaceManager nsmgr, bool coreOptions)
        {
            // Extensions in the appv namespace are always read, those in the appv1.1 namespace
            // only when FormatVersion is at least Version50Sp2, a value LoadAppxManifest derives
            // from IgnorableNamespaces before calling here. All of them are read before
            // ResolveReferences is called once with null, where the dynamic loaders pass
            // configPath.
            try
            {
                var extensionNodes = packageManifestDocument.SelectNodes("appx:Package/appv:Extensions/appv:Extension", nsmgr);

                if (extensionNodes != null && extensionNodes.Count != 0)
                {
                    foreach (XmlNode extensionNode in extensionNodes)
                    {
                        ManifestExtensionBase.ReadExtension(extensionNode, nsmgr, package, coreOptions);
                    }
                }

                // The comparison relies on AppVFormatVersion values being ordered; every version
                // at or above Version50Sp2 includes the appv1.1 extensions.
                if (package.Properties.FormatVersion >= AppVFormatVersion.Version50Sp2)
                {
                    extensionNodes = packageManifestDocument.SelectNodes("appx:Package/appv:Extensions/appv1.1:Extension", nsmgr);
                    if (extensionNodes != null && extensionNodes.Count != 0)
                    {
                        foreach (XmlNode extensionNode in extensionNodes)
                        {
                            ManifestExtensionBase.ReadExtension(extensionNode, nsmgr, package, coreOptions);
                        }
                    }
                }

                package.IntegrationSubsystems.ResolveReferences(null);
            }
            catch (Exception e)
            {
                throw new AppxManifestDecodingException(
                    "Could not decode App-V extensions from the manifest!", e);
            }

            return true;
        }

        /// <summary>
        /// Builds two lookup tables from one list of pairs, so TargetOS names and
        /// OperatingSystemVersions values map the same way in both directions. Dictionary.Add
        /// throws on a duplicate key, so each name and each value may appear only once; a duplicate
        /// would make the type initializer fail and every member of AppVPackageLoader unusable.
        /// </summary>
        static AppVPackageLoader()
        {
            osVersionPairs = new[] {
                new KeyValuePair<string, OperatingSystemVersions>("WindowsClient_6.1_x86", OperatingSystemVersions.Windows7_32bit),
                new KeyValuePair<string, OperatingSystemVersions>("WindowsClient_6.1_x64", OperatingSystemVersions.Windows7_64bit),
                new KeyValuePair<string, OperatingSystemVersions>("WindowsServer_6.1_x64", OperatingSystemVersions.WindowsServer2008R2_64bit),
                new KeyValuePair<string, OperatingSystemVersions>("WindowsClient_6.2_x86", OperatingSystemVersions.Windows8_32bit),
                new KeyValuePair<string, OperatingSystemVersions>("WindowsClient_6.2_x64", OperatingSystemVersions.Windows8_64bit),
                new KeyValuePair<string, OperatingSystemVersions>("WindowsServer_6.2_x64", OperatingSystemVersions.WindowsServer2012_64bit),
                new KeyValuePair<string, OperatingSystemVersions>("WindowsClient_6.3_x86", OperatingSystemVersions.Windows8_1_32bit),
                new KeyValuePair<string, OperatingSystemVersions>("WindowsClient_6.3_x64", OperatingSystemVersions.Windows8_1_64bit),
                new KeyValuePair<string, OperatingSystemVersions>("WindowsServer_6.3_x64", OperatingSystemVersions.WindowsServer2012R2_64bit),
                new KeyValuePair<string, OperatingSystemVersions>("WindowsClient_10.0_x86", OperatingSystemVersions.Windows10_32bit),
                new KeyValuePair<string, OperatingSystemVersions>("WindowsClient_10.0_x64", OperatingSystemVersions.Windows10_64bit)
            };
            // Both tables are sized to the pair count up front.
            OsVersionsByName = new Dictionary<string, OperatingSystemVersions>(osVersionPairs.Length);
            OsNamesByVersion = new Dictionary<OperatingSystemVersions, string>(osVersionPairs.Length);
            foreach (var kvp in osVersionPairs)
            {
                OsVersionsByName.Add(kvp.Key, kvp.Value);
                OsNamesByVersion.Add(kvp.Value, kvp.Key);
            }
        }
        /// <summary>
        /// Source list for both dictionaries below, filled by the static constructor.
        /// </summary>
        private static readonly KeyValuePair<string, OperatingSystemVersions>[] osVersionPairs;

        /// <summary>
        /// Looked up by ReadPrerequisites with the TargetOS element text; for example
        /// WindowsClient_6.1_x64 gives Windows7_64bit.
        /// </summary>
        internal static Dictionary<string, OperatingSystemVersions> OsVersionsByName; //name->value
        /// <summary>
        /// Reverse table; each value is the exact text that ReadPrerequisites accepts for that OS.
        /// </summary>
        internal static Dictionary<OperatingSystemVersions, string> OsNamesByVersion; //value->name
        #endregion Package Xml loaders

        /// <summary>
        /// Reads minimum and maximum OS versions, the sequencing station architecture and the
        /// target OS list from the manifest's Prerequisites element. Unknown child names,
        /// architectures and TargetOS names are ignored rather than reported.
        /// </summary>
        private static bool ReadPrerequisites(AppVPackage package, XmlDocument packageManifestDocument,
            XmlNamespaceManager nsmgr, bool coreOptions)
        {
            try
            {
                var prereqNodes = packageManifestDocument.SelectNodes("appx:Package/appx:Prerequisites/*", nsmgr);

                if (prereqNodes == null || prereqNodes.Count == 0) return true;

                foreach (XmlNode prereqNode in prereqNodes)
                {
                    // Matched on Name, the qualified name, so OSMinVersion and OSMaxVersionTested
                    // are recognized as written without a prefix; their values are stored as raw
                    // text.
                    switch (prereqNode.Name)
                    {
                        case "OSMinVersion":
                            package.Prerequisites.MinimumSupportedOsVersion = prereqNode.InnerText;
                            break;
                        case "OSMaxVersionTested":
                            package.Prerequisites.MaximumTestedOsVersion = prereqNode.InnerText;
                            break;
                    }
                }

                var targetOsesNode = packageManifestDocument.SelectSingleNode("appx:Package/appx:Prerequisites/appv:TargetOSes", nsmgr);

                if (targetOsesNode != null)
                {
                    var sequencingStationProcessorArch = XmlHelper.GetAttribute(targetOsesNode, "SequencingStationProcessorArchitecture");

                    if (sequencingStationProcessorArch != null)
                    {
                        // x86 clears both flags, x64 sets only Is64BitPackage, and x86x64combined
                        // sets both; any other value, or a missing attribute, leaves both
                        // unchanged.
                        switch (sequencingStationProcessorArch)
                        {
                            case "x86":
                                package.Properties.Is64BitPackage = false;
                                package.Properties.Is3264BitHybridPackage = false;
                                break;
                            case "x64":
                                package.Properties.Is64BitPackage = true;
                                package.Properties.Is3264BitHybridPackage = false;
                                break;
                            case "x86x64combined":
                                package.Properties.Is64BitPackage = true;
                                package.Properties.Is3264BitHybridPackage = true;
                                break;
                        }
                    }


                    var targetOsNodes = packageManifestDocument.SelectNodes("appx:Package/appx:Prerequisites/appv:TargetOSes/appv:TargetOS", nsmgr);

                    // An empty TargetOS list returns here, after the architecture has already been
                    // applied.
                    if (targetOsNodes == null || targetOsNodes.Count == 0) return true;


                    foreach (XmlNode targetOsNode in targetOsNodes)
                    {
                        // Each known name ORs its flag into TargetOperatingSystems, so listing
                        // WindowsClient_6.1_x86 and WindowsClient_10.0_x64 leaves both
                        // Windows7_32bit and Windows10_64bit set; unknown names are skipped. The
                        // field is not cleared first, so flags set earlier remain.
                        if (OsVersionsByName.ContainsKey(targetOsNode.InnerText))
                        {
                            package.Prerequisites.TargetOperatingSystems |= OsVersionsByName[targetOsNode.InnerText];
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new AppxManifestDecodingException(
                    "Could not decode App-V package pre-requisites from the manifest!", e);
            }

            return true;
        }

        /// <summary>
        /// Adds one AssetIntelligenceInformation per AssetIntelligenceProperties element to
        /// package.AssetIntelligence; a manifest without the section is accepted.
        /// </summary>
        private static bool ReadAssetIntelligence(AppVPackage package, XmlDocument packageManifestDocument,
           XmlNamespaceManager nsmgr, bool coreOptions)
        {
            try
            {
                var propertyNodes = packageManifestDocument.SelectNodes("appx:Package/appv:AssetIntelligence/appv:AssetIntelligenceProperties", nsmgr);

                if (propertyNodes == null || propertyNodes.Count == 0) return true;

                foreach (XmlNode propertyNode in propertyNodes)
                {
                    // Each entry decodes itself from its node; one that fails stops the loop, and
                    // the entries added before it remain.
                    AssetIntelligenceInformation properties = new AssetIntelligenceInformation(propertyNode, nsmgr, package);

                    package.AssetIntelligence.Add(properties);
                }
            }
            catch (Exception e)
            {
                throw new AppxManifestDecodingException(
                    "Could not decode App-V Asset Intelligence properties from the manifest!", e);
            }

            return true;
        }

        /// <summary>
        /// Loads APPX package manifest with package information.
        /// </summary>
        /// <param name="package">An instance of <see cref="AppVPackage"/></param>
        /// <param name="packageManifestFile"></param>
        /// <param name="packageLoader">Load progress reporter.</param>
        /// <param name="loadOptions">Package decoding options.</param>
        internal static bool LoadAppxManifest(this AppVPackage package, VirtualizedFile packageManifestFile, LoadProgressReporter packageLoader, bool loadOptions)
        {
            // The bool loadOptions parameter is passed to every reader as its coreOptions
            // argument. Order matters: the format version is detected first because
            // ReadManifestExtensions depends on it, and applications are decoded before
            // extensions. Every exception is wrapped in AppxManifestDecodingException, even one
            // already of that type, so the real cause may sit two levels deep in InnerException.
            XmlDocument packageManifestDocument = new XmlDocument();
            packageManifestDocument.XmlResolver = null;
            XmlNamespaceManager nsManager = new XmlNamespaceManager(packageManifestDocument.NameTable);

            // Four prefixes are bound: appx for the base manifest, appv for the 2010 App-V schema,
            // and appv1.1 and appv1.2 for the 2013 and 2014 additions. Queries and namespaced
            // attribute reads below go through these URIs, not through the prefixes the file
            // itself uses.
            string appxUriString = "http://schemas.microsoft.com/appx/2010/manifest";
            string appv1UriString = "http://schemas.microsoft.com/appv/2010/manifest";

            string appv11UriString = "http://schemas.microsoft.com/appv/2013/manifest";
            string appv12UriString = "http://schemas.microsoft.com/appv/2014/manifest";

            nsManager.AddNamespace("appv", appv1UriString);
            nsManager.AddNamespace("appx", appxUriString);
            nsManager.AddNamespace("appv1.1", appv11UriString);
            nsManager.AddNamespace("appv1.2", appv12UriString);

            try
            {
                // The loaded document is cloned into the package before any parsing, so the
                // package keeps the full manifest even if a later step throws.
                using (Stream appxManStream = packageManifestFile.GetStream(FileAccess.Read))
                {
                    packageManifestDocument.Load(appxManStream);
                    appxManStream.Close();
                }
                package.SetDocument(packageManifestDocument.Clone() as XmlDocument);

                //Detect the package format version
                if (packageManifestDocument.DocumentElement != null &&
                    packageManifestDocument.DocumentElement.HasAttribute("IgnorableNamespaces"))
                {
                    var ignorableNamespaces = XmlHelper.GetAttribute(packageManifestDocument.DocumentElement, "IgnorableNamespaces");
                    if (!string.IsNullOrEmpty(ignorableNamespaces))
                    {
                        // IgnorableNamespaces is tested by substring: naming appv1.1 sets
                        // Version50Sp2, and also naming appv1.2 ends at Version50Sp2Hf4 because
                        // that check runs last. With neither, FormatVersion is left as it was.
                        if (ignorableNamespaces.Contains("appv1.1"))
                        {
                            package.Properties.FormatVersion = AppVFormatVersion.Version50Sp2;
                        }
                        if (ignorableNamespaces.Contains("appv1.2"))
                        {
                            package.Properties.FormatVersion = AppVFormatVersion.Version50Sp2Hf4;
                        }
                    }
                }

                //Read core package properties (XPath is /appx:Package/appx:Identity)
                var identityNode = packageManifestDocument.SelectSingleNode("/appx:Package/appx:Identity", nsManager);
                // A manifest without an Identity element gives false instead of an exception;
                // every other missing required field below throws.
                if (identityNode == null)
                {
                    return false;
                }

                // PackageId and VersionId are read as attributes in the appv namespace, while
                // Version has no namespace. Empty values throw, and PackageId or VersionId text
                // that is not a Guid throws FormatException in the Guid constructor.
                var packageId = XmlHelper.GetAttribute(identityNode, "PackageId", appv1UriString);
                var versionId = XmlHelper.GetAttribute(identityNode, "VersionId", appv1UriString);
                var version = XmlHelper.GetAttribute(identityNode, "Version");

                if (string.IsNullOrEmpty(packageId))
                {
                    throw new InvalidAppxManifestAttributeDataException("PackageId");
                }

                if (string.IsNullOrEmpty(versionId))
                {
                    throw new InvalidAppxManifestAttributeDataException("VersionId");
                }

                if (string.IsNullOrEmpty(version))
                {
                    throw new InvalidAppxManifestAttributeDataException("Version");
                }

                package.Properties.PackageId = new Guid(packageId);
                package.Properties.VersionId = new Guid(versionId);

                var versionParts = version.Split('.');
                var lastVersionPart = versionParts[versionParts.Length - 1];

                int packageVersion = 0;

                if (!int.TryParse(lastVersionPart, out packageVersion))
                {
                    throw new InvalidAppxManifestAttributeDataException("Version");
                }

                package.Properties.PackageVersion = packageVersion;

                // DisplayName and AppVPackageDescription are both required, and their text is
                // stored unchanged.
                var displayNameNode = packageManifestDocument.SelectSingleNode("/appx:Package/appx:Properties/appx:DisplayName", nsManager);

                if (displayNameNode == null)
                {
                    throw new MissingAppxManifestElementException("DisplayName");
                }
                package.Properties.DisplayName = displayNameNode.InnerText;

                var descriptionNode = packageManifestDocument.SelectSingleNode("/appx:Package/appx:Properties/appv:AppVPackageDescription", nsManager);

                if (descriptionNode == null)
                {
                    throw new MissingAppxManifestElementException("appv:AppVPackageDescription");
                }

                package.Properties.Description = descriptionNode.InnerText;

                var inProcExtNode = packageManifestDocument.SelectSingleNode("/appx:Package/appx:Properties/appv:AppVInProcExt", nsManager);

                // Applied only when the element has text, and only the exact lowercase string true
                // turns the extension on; True or 1 count as false.
                if (inProcExtNode != null && !string.IsNullOrEmpty(inProcExtNode.InnerText))
                {
                    package.Properties.SetInProcExtension(inProcExtNode.InnerText.Equals("true"));
                }

                //VFSWriteMode is new 5.1+ setting
                var vfsWriteModeNode = packageManifestDocument.SelectSingleNode("/appx:Package/appx:Properties/appv1.2:FullVFSWriteMode", nsManager);

                // A non-empty FullVFSWriteMode sets EnableVfsWriteMode the same way and raises
                // FormatVersion to at least Version50Sp2Hf4, never lowering a later version.
                if (vfsWriteModeNode != null && !string.IsNullOrEmpty(vfsWriteModeNode.InnerText))
                {
                    package.VirtualEnvironment.Filesystem.EnableVfsWriteMode = vfsWriteModeNode.InnerText.Equals("true");
                    if (package.Properties.FormatVersion < AppVFormatVersion.Version50Sp2Hf4)
                    {
                        package.Properties.FormatVersion = AppVFormatVersion.Version50Sp2Hf4;
                    }
                }

                // Every reader either returns true or throws its own
                // AppxManifestDecodingException, which the catch at the end wraps again.
                if (!ReadManifestApplications(package, packageManifestDocument, nsManager, loadOptions))
                {
                    throw
                        new AppxManifestDecodingException(
                            "App-V virtual applications could not be decoded from manifest");
                }
                // Progress goes through the LoadProgressReporter passed in, not through
                // ReportProgress; 21 and 38 bracket extension parsing.
                packageLoader.Report(21, AppVPackageLoadPhase.SubsystemsParsingStart);

                //Special Extensions
                if (!ReadManifestExtensions(package, packageManifestDocument, nsManager, loadOptions))
                {
                    throw
                        new AppxManifestDecodingException(
                            "App-V package extensions could not be decoded from manifest");
                }
                packageLoader.Report(38, AppVPackageLoadPhase.SubsystemsParsingEnd);

                //Prerequisites
                if (!ReadPrerequisites(package, packageManifestDocument, nsManager, loadOptions))
                {
                    throw
                        new AppxManifestDecodingException(
                            "App-V package pre-requisites could not be decoded from manifest");
                }
                
                //AppV 5.1 Asset Intelligence Properties
                if (!ReadAssetIntelligence(package, packageManifestDocument, nsManager, loadOptions))
                {
                    throw
                        new AppxManifestDecodingException(
                            "App-V package Assent Intelligence information could not be decoded from manifest");
                }

                //Scripts
                if (!ReadManifestScripts(package, packageManifestDocument, nsManager, loadOptions))
                {
                    throw
                        new AppxManifestDecodingException(
                            "App-V package scripts could not be decoded from manifest");
                }

                //ExtensionsConfiguration
                if (!ReadExtensionsConfiguration(package, packageManifestDocument, nsManager, loadOptions))
                {
                    throw
                        new AppxManifestDecodingException(
                            "App-V extensions configuration could not be decoded from manifest");
                }
            }
            catch (Exception e)
            {
                // All failures, including those thrown on purpose above, leave this method as
                // AppxManifestDecodingException with the cause inside.
                throw new AppxManifestDecodingException("Appx manifest decoding failed!", e);
            }

            return true;
        }

        /// <summary>
        /// Links executables to the executables they depend on, as listed in the StaticDependencies
        /// section of the filesystem metadata. Sources and targets missing from the virtual
        /// filesystem are skipped, while an Executable or Entry without a Long attribute returns
        /// false at once, which LoadFilesystemMetadata tolerates when coreOptions is true.
        /// </summary>
        private static bool ReadStaticDependencies(AppVPackage package, XmlDocument filesystemMetadataDocument,
            XmlNamespaceManager namespaces)
        {
            var staticDepNodes = filesystemMetadataDocument.SelectNodes("/appv:Metadata/appv:StaticDependencies/appv:Executable", namespaces);

            if (staticDepNodes == null || staticDepNodes.Count == 0) return true;

            foreach (XmlNode staticDepNode in staticDepNodes)
            {
                string sourceExecutableLong = XmlHelper.GetAttribute(staticDepNode, "Long");

                if (sourceExecutableLong == null)
                {
                    return false;
                }

                // A source executable that is not in the package is skipped together with all its
                // entries.
                if (package.VirtualEnvironment.Filesystem.Root.ContainsFile(sourceExecutableLong))
                {
                    var dependencyEntryNodes = staticDepNode.SelectNodes("appv:Entry", namespaces);

                    if (dependencyEntryNodes == null || dependencyEntryNodes.Count == 0) continue;

                    var sourceExecutable = package.VirtualEnvironment.Filesystem.Root.GetFile(sourceExecutableLong);
                    foreach (XmlNode dependencyEntryNode in dependencyEntryNodes)
                    {
                        string targetExecutableLong = XmlHelper.GetAttribute(dependencyEntryNode, "Long");
                        if (targetExecutableLong == null)
                        {
                            return false;
                        }

                        // A target missing from the package is skipped; the other entries of the
                        // same source are still processed.
                        if (package.VirtualEnvironment.Filesystem.Root.ContainsFile(targetExecutableLong))
                        {
                            var targetExecutable = package.VirtualEnvironment.Filesystem.Root.GetFile(targetExecutableLong);

                            var dependency = new StaticDependency(targetExecutable);

                            var dependencyOrdinalAttr = XmlHelper.GetAttribute(dependencyEntryNode, "Ordinal");

                            if(dependencyOrdinalAttr != null)
                            {
                                // An Ordinal that does not parse leaves the dependency's Ordinal
                                // at the value StaticDependency starts with.
                                int ordinal = -1;

                                if (int.TryParse(dependencyOrdinalAttr, out ordinal))
                                {
                                    dependency.Ordinal = ordinal;
                                }
                            }

                            // A target already linked to the source is not added again, so
                            // repeated entries collapse to the first one and keep its ordinal.
                            if (!sourceExecutable.HasStaticDependencyOnFile(targetExecutable))
                            {
                                sourceExecutable.StaticDependencies.Add(dependency);
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Marks the directories listed under OpaqueDirectories, creating any the virtual
        /// filesystem lacks. Directories created on the way to a path under Root\VFS get Merge
        /// mode, and the listed directory itself gets Override mode when its path starts with
        /// Root\VFS. An entry with neither Long nor Short throws; a parent that cannot be found
        /// returns false.
        /// </summary>
        private static bool ReadOpaqueDirectories(AppVPackage package, XmlDocument filesystemMetadataDocument,
            XmlNamespaceManager namespaces)
        {
            var vfsEntryNodes = filesystemMetadataDocument.SelectNodes("/appv:Metadata/appv:OpaqueDirectories/appv:Entry", namespaces);

            if (vfsEntryNodes == null || vfsEntryNodes.Count == 0) return true;

            foreach (XmlNode vfsEntryNode in vfsEntryNodes)
            {
                if (vfsEntryNode.Attributes == null
                    || (vfsEntryNode.Attributes["Long"] == null
                        && vfsEntryNode.Attributes["Short"] == null))
                {
                    throw
                        new FilesystemMetadataDecodingException(
                            "OpaqueDirectories entry has entries with no Long or Short attributes");
                }

                // If only Short is given it serves as both paths; if only Long is given, the short
                // path starts as a copy of it.
                string path = vfsEntryNode.Attributes["Long"] != null
                                  ? vfsEntryNode.Attributes["Long"].InnerText
                                  : null;
                string shortPath = vfsEntryNode.Attributes["Short"] != null
                                       ? vfsEntryNode.Attributes["Short"].InnerText
                                       : path;

                if (path == null && shortPath != null)
                {
                    //AppV Client gracefully falls back to short path if long path is not specified
                    path = shortPath;
                }

                // Trailing backslashes are trimmed so Root\VFS\ and Root\VFS name the same
                // directory and the split below yields no empty last segment.
                path = path.TrimEnd('\\');
                shortPath = shortPath.TrimEnd('\\');


                var directory = package.VirtualEnvironment.Filesystem.Root.GetDirectory(path);

                if (directory == null) //create directory and all missing subfolders
                {
                    // Long and short paths are split into segments that must line up one to one;
                    // when the counts differ, the short segments are rebuilt from the long ones.
                    string[] parts = path.Split('\\');
                    string[] shortParts = shortPath.Split('\\');

                    //Fix path length if short
                    if (shortParts.Length != parts.Length)
                    {
                        //AppV Client gracefully falls back to short path if long path is not specified
                        if (shortParts.Length == 1 && !string.IsNullOrEmpty(shortParts[0]))
                        {
                            // A single Short segment is taken as the short name of the deepest
                            // long segment that IsShortFileName rejects. Segments it accepts keep
                            // their own text, and shallower rejected ones get a generated short
                            // name. Example: Long Root\VFS\X\Some Long Name with Short SOMELO~1
                            // gives SOMELO~1 for the last segment and generated names for any
                            // earlier segment not already in short form.
                            var shortTail = shortParts[0];
                            bool first = false;
                            shortParts = path.Split('\\');

                            for (int i = shortParts.Length - 1; i >= 0; i--)
                            {
                                if (FileHelper.IsShortFileName(shortParts[i])) continue;

                                if (!first)
                                {
                                    shortParts[i] = shortTail;
                                    first = true;
                                }
                                else
                                {
                                    shortParts[i] = FileHelper.GenerateShortName(shortParts[i], null);
                                }
                            }
                        }
                        else
                        {
                            // In every other mismatch the given Short path is discarded and each
                            // segment not already in short form gets a generated short name.
                            shortParts = path.Split('\\');

                            for (int i = shortParts.Length - 1; i >= 0; i--)
                            {
                                if (FileHelper.IsShortFileName(shortParts[i])) continue;

                                var normalizedFileName = FileHelper.GenerateShortName(shortParts[i], null);
                                shortParts[i] = normalizedFileName;
                            }
                        }
                    }

                    // Walks the path one level at a time: for Root\VFS\A\B it checks Root,
                    // Root\VFS, Root\VFS\A and Root\VFS\A\B in turn, creating each missing level
                    // under its parent; for the first level, whose parent prefix is empty,
                    // Filesystem.Root is the parent.
                    for (int i = 1; i <= parts.Length; i++)
                    {
                        var currentLevelPath = string.Join("\\", parts, 0, i);

                        if (!package.VirtualEnvironment.Filesystem.Root.ContainsDirectory(currentLevelPath))
                        {
                            var parentPath = string.Join("\\", parts, 0, i - 1);

                            VirtualizedDirectory parentDir = !string.IsNullOrEmpty(parentPath)
                                                                 ? package.VirtualEnvironment.Filesystem.Root.GetDirectory(parentPath)
                                                                 : package.VirtualEnvironment.Filesystem.Root;

                            // A parent that cannot be found ends the whole read with false, even
                            // after earlier levels were created.
                            if (parentDir == null) return false;

                            directory = new VirtualizedDirectory(parts[i - 1], shortParts[i - 1], package, true);

                            parentDir.Add(directory);

                            // SetCreatedFromMetadata(true) records that this directory was made
                            // from the metadata rather than found already in place.
                            directory.GetInternalState().SetCreatedFromMetadata(true);

                            // Intermediate directories under Root\VFS start in Merge mode; the
                            // directory the entry names is switched to Override after the loop.
                            if (directory.Path.StartsWith(@"Root\VFS"))
                            {
                                directory.VfsMode = VirtualFilesystemMode.Merge;
                            }
                        }
                        else
                        {
                            directory = package.VirtualEnvironment.Filesystem.Root.GetDirectory(currentLevelPath);
                            // An existing level keeps its short name unless it has none, in which
                            // case the computed short segment fills it.
                            if (string.IsNullOrEmpty(directory.ShortName)) directory.ShortName = shortParts[i - 1];
                        }
                    }
                }

                if (directory == null)
                {
                    return false;
                }

                // Override is applied to the named directory whether it was just created or
                // already existed.
                if (directory.Path.StartsWith(@"Root\VFS"))
                {
                    directory.VfsMode = VirtualFilesystemMode.Override;
                }
            }

            return true;
        }

        /// <summary>
        /// Makes sure each directory listed under EmptyDirectories exists, building missing levels
        /// with the same long and short name handling as ReadOpaqueDirectories. The listed
        /// directory gets Override mode when its path starts with Root\VFS, just like an opaque
        /// one.
        /// </summary>
        private static bool ReadEmptyDirectories(AppVPackage package, XmlDocument filesystemMetadataDocument,
            XmlNamespaceManager namespaces)
        {
            var emptyDirNodes = filesystemMetadataDocument.SelectNodes("/appv:Metadata/appv:EmptyDirectories/appv:Entry", namespaces);

            if (emptyDirNodes == null || emptyDirNodes.Count == 0) return true;

            foreach (XmlNode emptyDirNode in emptyDirNodes)
            {
                if (emptyDirNode.Attributes == null
                    || (emptyDirNode.Attributes["Long"] == null
                        && emptyDirNode.Attributes["Short"] == null))
                {
                    throw
                        new FilesystemMetadataDecodingException(
                            "EmptyDirectories entry has entries with no Long or Short attributes");
                }

                string path = emptyDirNode.Attributes["Long"] != null
                                  ? emptyDirNode.Attributes["Long"].InnerText
                                  : null;
                string shortPath = emptyDirNode.Attributes["Short"] != null
                                       ? emptyDirNode.Attributes["Short"].InnerText
                                       : path;

                if (path == null && shortPath != null)
                {
                    path = shortPath;
                }

                path = path.TrimEnd('\\');
                shortPath = shortPath.TrimEnd('\\');


                var directory = package.VirtualEnvironment.Filesystem.Root.GetDirectory(path);

                if (directory == null)
                {
                    string[] parts = path.Split('\\');
                    string[] shortParts = shortPath.Split('\\');

                    //Fix path length if short
                    if (shortParts.Length != parts.Length)
                    {
                        //AppV Client gracefully falls back to short path if long path is not specified
                        if (shortParts.Length == 1 && !string.IsNullOrEmpty(shortParts[0]))
                        {
                            var shortTail = shortParts[0];
                            bool first = false;
                            shortParts = path.Split('\\');

                            for (int i = shortParts.Length - 1; i >= 0; i--)
                            {
                                if (FileHelper.IsShortFileName(shortParts[i])) continue;

                                if (!first)
                                {
                                    shortParts[i] = shortTail;
                                    first = true;
                                }
                                else
                                {
                                    shortParts[i] = FileHelper.GenerateShortName(shortParts[i], null);
                                }
                            }
                        }
                        else
                        {
                            shortParts = path.Split('\\');

                            for (int i = shortParts.Length - 1; i >= 0; i--)
                            {
                                if (FileHelper.IsShortFileName(shortParts[i])) continue;

                                var normalizedFileName = FileHelper.GenerateShortName(shortParts[i], null);
                                shortParts[i] = normalizedFileName;
                            }
                        }
                    }

                    for (int i = 1; i <= parts.Length; i++)
                    {
                        var currentLevelPath = string.Join("\\", parts, 0, i);

                        if (!package.VirtualEnvironment.Filesystem.Root.ContainsDirectory(currentLevelPath))
                        {
                            var parentPath = string.Join("\\", parts, 0, i - 1);

                            VirtualizedDirectory parentDir = !string.IsNullOrEmpty(parentPath)
                                                                 ? package.VirtualEnvironment.Filesystem.Root.GetDirectory(parentPath)
                                                                 : package.VirtualEnvironment.Filesystem.Root;

                            if (parentDir == null) return false;

                            directory = new VirtualizedDirectory(parts[i - 1], shortParts[i - 1], package, true);

                            parentDir.Add(directory);
                            directory.GetInternalState().SetCreatedFromMetadata(true);

                            // The prefix here ends with a backslash, so a directory created with
                            // the path Root\VFS itself keeps its mode; only directories below it
                            // get Merge.
                            if (directory.Path.StartsWith(@"Root\VFS\"))
                            {
                                directory.VfsMode = VirtualFilesystemMode.Merge;
                            }
                        }
                        else
                        {
                            directory = package.VirtualEnvironment.Filesystem.Root.GetDirectory(currentLevelPath);
                            if (string.IsNullOrEmpty(directory.ShortName)) directory.ShortName = shortParts[i - 1];
                        }
                    }
                }

                if (directory == null)
                {
                    return false;
                }

                if (directory.Path.StartsWith(@"Root\VFS"))
                {
                    directory.VfsMode = VirtualFilesystemMode.Override;
                }

            }

            return true;
        }

        /// <summary>
        /// Applies the Filesystem section's root paths and each Entry's long and short names to
        /// items already in the virtual filesystem. An entry whose path is neither a directory nor
        /// a file returns false, as does a missing Long attribute anywhere on the way up.
        /// </summary>
        private static bool ReadFilesystemEntries(AppVPackage package, XmlDocument filesystemMetadataDocument,
            XmlNamespaceManager nsManager)
        {
            var filesystemElement = filesystemMetadataDocument.SelectSingleNode("/appv:Metadata/appv:Filesystem", nsManager);

            if (filesystemElement == null)
            {
                return false; //no filesystem metadata?
            }

            if (filesystemElement.Attributes["Root"] == null)
            {
                return false;
            }

            package.VirtualEnvironment.Filesystem.RootPath = filesystemElement.Attributes["Root"].InnerText;
            // Short is optional; without it RootPathShort stays as it was.
            if (filesystemElement.Attributes["Short"] != null)
            {
                package.VirtualEnvironment.Filesystem.RootPathShort = filesystemElement.Attributes["Short"].InnerText;
            }

            // The double slash selects Entry elements at any depth, so nested directories and
            // files are all visited, parents before children in document order.
            var filesystemEntries = filesystemMetadataDocument.SelectNodes("/appv:Metadata/appv:Filesystem//appv:Entry", nsManager);

            if (filesystemEntries == null)
            {
                return false; //no filesystem metadata?
            }

            if (filesystemEntries.Count == 0) return true; //what if there is really none

            foreach (XmlNode filesystemEntry in filesystemEntries)
            {
                var entryElement = filesystemEntry;
                //walk up the xml tree and compose the path
                var parts = new List<string>(2);
                // The path is built from the Long attributes of the entry and its ancestors up to
                // the element named Filesystem: an Entry with Long VFS nested in one with Long
                // Root gives Root\VFS.
                while (entryElement != null && !entryElement.Name.Equals("Filesystem"))
                {
                    if (!XmlHelper.HasAttribute(entryElement, "Long")) return false;
                    parts.Insert(0, XmlHelper.GetAttribute(entryElement, "Long"));
                    entryElement = entryElement.ParentNode;
                }

                string path = string.Join(@"\", parts.ToArray());
                string name = XmlHelper.HasAttribute(filesystemEntry, "Long") ? XmlHelper.GetAttribute(filesystemEntry, "Long") : null;
                string shortName = XmlHelper.HasAttribute(filesystemEntry, "Short") ? XmlHelper.GetAttribute(filesystemEntry, "Short") : null;

               VirtualizedDirectoryEntry entry = null;
                // Directories are looked up before files, so a path that names both resolves to
                // the directory.
                if (package.VirtualEnvironment.Filesystem.Root.ContainsDirectory(path))
                {
                    entry = package.VirtualEnvironment.Filesystem.Root.GetDirectory(path);
                }
                else if (package.VirtualEnvironment.Filesystem.Root.ContainsFile(path))
                {
                    entry = package.VirtualEnvironment.Filesystem.Root.GetFile(path);
                }


                if (entry == null)
                {
                    return false;
                }
                // A non-empty Long replaces the entry's name, while ShortName is always
                // overwritten, with null when the Entry has no Short attribute.
                if (!string.IsNullOrEmpty(name))
                    entry.Name = name;

                entry.ShortName = shortName;
            }

            return true;
        }

        /// <summary>
        /// Loads filesystem metadata and applies it in four passes: entry names, empty directories,
        /// opaque directories and static dependencies. With coreOptions set, a false result from
        /// the first or the last pass is tolerated, while the two directory passes always throw on
        /// false; exceptions from any pass are wrapped in FilesystemMetadataDecodingException.
        /// </summary>
        internal static bool LoadFilesystemMetadata(this AppVPackage package, VirtualizedFile filesystemMetadataFile,
            bool coreOptions)
        {
            XmlDocument filesystemMetadataDocument = new XmlDocument();
            filesystemMetadataDocument.XmlResolver = null;
            XmlNamespaceManager nsManager = new XmlNamespaceManager(filesystemMetadataDocument.NameTable);
            nsManager.AddNamespace("appv", @"http://schemas.microsoft.com/appv/2010/FilesystemMetadata");

            try
            {
                using (Stream filesystemMetadataStream = filesystemMetadataFile.GetStream(FileAccess.Read))
                {
                    filesystemMetadataDocument.Load(filesystemMetadataStream);
                    filesystemMetadataStream.Close();
                }

                // Entry names are applied first, so the directory passes look paths up in the
                // already renamed tree. A missing Filesystem element also yields false here.
                if (!ReadFilesystemEntries(package, filesystemMetadataDocument, nsManager) &&
                    !coreOptions)
                {
                    throw new FilesystemMetadataDecodingException(
                        "Filesystem entries could not be decoded from the filesystem metadata");
                }

                // Runs before the opaque pass; a directory listed in both sections ends in
                // Override mode either way.
                if (!ReadEmptyDirectories(package, filesystemMetadataDocument, nsManager))
                {
                    throw new FilesystemMetadataDecodingException(
                        "Empty directories could not be decoded from the filesystem metadata");
                }

                if (!ReadOpaqueDirectories(package, filesystemMetadataDocument, nsManager))
                {
                    throw new FilesystemMetadataDecodingException(
                        "VFS information could not be decoded from the filesystem metadata");
                }

                if (!ReadStaticDependencies(package, filesystemMetadataDocument, nsManager) &&
                    !coreOptions)
                {
                    throw new FilesystemMetadataDecodingException(
                        "Executable files static dependencies could not be decoded from the filesystem metadata");
                }
            }
            catch (Exception e)
            {
                throw new FilesystemMetadataDecodingException("Filesystem metadata decoding failed!", e);
            }

            return true;
        }

        /// <summary>
        /// Tags file blocks with the feature block they belong to, as given by the stream map. Each
        /// FeatureBlock lists files, and each file either lists block ranges or, with no Blocks
        /// element, has all its blocks tagged. A FeatureBlock without Id returns false; every other
        /// structural problem throws StreamMapDecodingException.
        /// </summary>
        internal static bool LoadStreamMap(this AppVPackage package, VirtualizedFile streamMapFile,
            bool coreOptions)
        {
            XmlDocument streamMapDocument = new XmlDocument();
            streamMapDocument.XmlResolver = null;
            XmlNamespaceManager nsManager = new XmlNamespaceManager(streamMapDocument.NameTable);
            nsManager.AddNamespace("appv", @"http://schemas.microsoft.com/appv/2010/streammap");

            try
            {
                using (Stream streamMapStream = streamMapFile.GetStream(FileAccess.Read))
                {
                    streamMapDocument.Load(streamMapStream);
                    streamMapStream.Close();
                }

                var featureBlocksNodes = streamMapDocument.SelectNodes("/appv:StreamMap/appv:FeatureBlock", nsManager);

                if (featureBlocksNodes == null || featureBlocksNodes.Count == 0)
                {
                    return true; //none to be found
                }

                foreach (XmlNode featureBlockNode in featureBlocksNodes)
                {
                    if (!XmlHelper.HasAttribute(featureBlockNode, "Id"))
                    {
                        return false;
                    }

                    var blockIdString = XmlHelper.GetAttribute(featureBlockNode, "Id");
                    // Ids other than PublishingFeatureBlock and PrimaryFeatureBlock keep this
                    // StreamFaulted default.
                    var blockId = FeatureBlockType.StreamFaulted;

                    switch (blockIdString)
                    {
                        case "PublishingFeatureBlock":
                            blockId = FeatureBlockType.Publishing;
                            break;
                        case "PrimaryFeatureBlock":
                            blockId = FeatureBlockType.Primary;
                            break;
                    }

                    if (XmlHelper.HasAttribute(featureBlockNode, "LoadAll"))
                    {
                        var loadAllString = XmlHelper.GetAttribute(featureBlockNode, "LoadAll");
                        // LoadAll is honoured only on the primary feature block and only when
                        // non-empty; on any other block it is not even parsed.
                        if (blockId == FeatureBlockType.Primary && !string.IsNullOrEmpty(loadAllString))
                        {
                            bool loadAll = false;
                            if (!bool.TryParse(loadAllString, out loadAll))
                            {
                                throw new StreamMapDecodingException(
                                    "LoadAll attribute value is invalid in streammap");
                            }

                            package.VirtualEnvironment.Filesystem.EnableFullLoad = loadAll;
                        }
                    }

                    var referencedFilesElements = featureBlockNode.SelectNodes("appv:File", nsManager);
                    if (referencedFilesElements != null && referencedFilesElements.Count > 0)
                    {
                        foreach (XmlNode referencedFilesElement in referencedFilesElements)
                        {
                            if (!XmlHelper.HasAttribute(referencedFilesElement, "Name"))
                            {
                                throw new StreamMapDecodingException("File entry is missing a path in streammap");
                            }

                            var fileName = XmlHelper.GetAttribute(referencedFilesElement, "Name");

                            // Files are looked up with GetFileFromFilesystem, whereas the block
                            // map reader goes through Root.GetFile; a missing file throws.
                            var file = package.VirtualEnvironment.Filesystem.GetFileFromFilesystem(fileName);

                            if (file == null)
                            {
                                throw new StreamMapDecodingException(
                                    "Streammap referenced virtual file is missing from the package");
                            }

                            var blockLists = referencedFilesElement.SelectNodes("appv:Blocks", nsManager);
                            SortedList<int, int> blockEntries = null;

                            if (blockLists != null && blockLists.Count > 0)
                            {
                                // Keyed by start index; Add throws ArgumentException for a
                                // repeated Index, which the catch wraps in
                                // StreamMapDecodingException.
                                blockEntries = new SortedList<int, int>();

                                foreach (XmlNode blockList in blockLists)
                                {
                                    if (!XmlHelper.HasAttribute(blockList, "Index"))
                                    {
                                        throw new StreamMapDecodingException(
                                            "Blocks entry is missing an index in streammap");
                                    }

                                    if (!XmlHelper.HasAttribute(blockList, "Count"))
                                    {
                                        throw new StreamMapDecodingException(
                                            "Blocks entry is missing an count in streammap");
                                    }

                                    int index = 0;
                                    if (!int.TryParse(XmlHelper.GetAttribute(blockList, "Index"), out index))
                                    {
                                        throw new StreamMapDecodingException(
                                            "Index in Blocks entry has non-numeric value");
                                    }

                                    int count = 0;
                                    if (!int.TryParse(XmlHelper.GetAttribute(blockList, "Count"), out count))
                                    {
                                        throw new StreamMapDecodingException(
                                            "Count in Blocks entry has non-numeric value");
                                    }

                                    blockEntries.Add(index, count);
                                }
                            }

                            // Example: a Blocks entry with Index 2 and Count 3 tags blocks 2, 3
                            // and 4; i is then set to 4 and the loop goes on at 5. A range that
                            // starts inside one already applied is skipped because i jumps past
                            // it, and an Index at or beyond file.BlockMap.Count is never reached.
                            for (int i = 0; i < file.BlockMap.Count; i++)
                            {
                                if (blockEntries == null)
                                {
                                    // Without Blocks elements every block of the file is tagged. A
                                    // block named under several FeatureBlocks keeps the tag of the
                                    // last one processed.
                                    file.BlockMap[i].FeatureBlock = blockId;
                                }
                                else if (blockEntries.ContainsKey(i))
                                {
                                    for (int j = i; j < i + blockEntries[i]; j++)
                                    {
                                        file.BlockMap[j].FeatureBlock = blockId;
                                    }

                                    i += blockEntries[i] - 1;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // StreamMapDecodingException passes through unchanged; XML parse errors and other
                // exceptions are wrapped once.
                if (e is StreamMapDecodingException) throw;

                throw new StreamMapDecodingException("Streammap decoding failed!", e);
            }

            return true;
        }
    }
}
