/*
 * Maps manifest Extension elements to and from the package's integration subsystems. ReadExtension
 * dispatches one Extension element, by its Category attribute, to the loader for that category,
 * and each loader is handed the Internal store of the matching subsystem. CreateExtensionElement
 * makes the Extension wrapper, with its Category attribute, that writers fill. ReadAllExtensions
 * goes the other way: it calls each writer in a fixed sequence to append the internal subsystems'
 * extensions under one node, adding four categories only for 5.0 SP2 and later formats.
 */
namespace Helpers
{
    using System;
    using System.Xml;
    using Lorvevo.LibV;
    using Lorvevo.LibV.Exceptions;
    using Lorvevo.LibV.IntegrationSubsystems;
    using Lorvevo.LibV.PackageFiles;

    internal abstract class ManifestExtensionBase : AppVPackageObjectBase
    {
        /// <summary>
        /// Returns false only when the element has no Category attribute. Any element that has one
        /// returns true, including skipped and unknown categories, so the result does not say
        /// whether anything was loaded. isInternal is forwarded only to the COM loader.
        /// </summary>
        internal static bool ReadExtension(XmlNode extension, XmlNamespaceManager nsManager, AppVPackage appvPackage, bool isInternal = false)
        {
            XmlAttribute extensionCategoryAttribute = extension.Attributes["Category"];
            if (extensionCategoryAttribute == null)
                return false;

            // Matching is an exact, case-sensitive string switch, so a Category of "appv.apppath"
            // falls to the default case.
            switch (extensionCategoryAttribute.InnerText)
            {
                case "AppV.AppPath":
                    // Every loader receives the package's Internal subsystem stores; the trailing
                    // source-configuration argument is null for some categories and String.Empty
                    // for others.
                    ApplicationPathExtension.ParseAppPaths(extension, nsManager, appvPackage, appvPackage.IntegrationSubsystems.AppPathSubsystem.Internal, appvPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal, null);
                    break;

                case "AppV.COM":
                    ComManifestLoader.ImportComExtension(extension, nsManager, appvPackage, appvPackage.IntegrationSubsystems.ComSubsystem.Internal, appvPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal, null, isInternal);
                    break;
                
                case "AppV.FileTypeAssociation":
                    AssociationWriter.ReadProgIds(extension, nsManager, appvPackage, appvPackage.IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal, appvPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal, null);
                    break;

                case "AppV.URLProtocol":
                    UrlProtocolExtension.LoadUrlProtocol(extension, nsManager, appvPackage, appvPackage.IntegrationSubsystems.UrlProtocolHandlerSubsystem.Internal, appvPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal, null);
                    break;

                case "AppV.Service":
                    WindowsServiceExtension.RegisterFromNode(extension, nsManager, appvPackage, appvPackage.IntegrationSubsystems.ServicesSubsystem.Internal, null);
                    break;

                case "AppV.Shortcut":
                    ShortcutExtension.AddShortcuts(extension, nsManager, appvPackage, appvPackage.IntegrationSubsystems.ShortcutsSubsystem.Internal, appvPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal, null);
                    break;

                case "AppV.EnvironmentVariables":
                    EnvironmentVariablesXmlHandler.ReadEnvironmentVariables(extension, nsManager, appvPackage, appvPackage.IntegrationSubsystems.EnvironmentVariableSubsystem.Internal, null);
                    break;

                case "AppV.Fonts":
                    VirtualFontExtension.LoadFonts(extension, nsManager, appvPackage, appvPackage.IntegrationSubsystems.FontsSubsystem.Internal, null);
                    break;

                case "AppV.ApplicationCapabilities":
                    ApplicationCapabilitiesExtension.LoadExtensions(extension, nsManager, appvPackage, appvPackage.IntegrationSubsystems.ApplicationCapabilitiesSubsystem.Internal, null);
                    break;

                case "AppV.SoftwareClient":
                    SoftwareClientXml.ReadSoftwareClients(extension, nsManager, appvPackage, appvPackage.IntegrationSubsystems.SoftwareClientsSubsystem.Internal, String.Empty);
                    break;

                case "AppV.Objects":
                    ObjectsXmlSerializer.ReadObjects(extension, nsManager, appvPackage, appvPackage.IntegrationSubsystems.ObjectsSubsystem.Internal);
                    break;

                case "AppV.Registry":
                    // Registry content from this extension is read in the machine context.
                    RegistryXmlSerializer.ReadRegistrySection(extension, nsManager, appvPackage, appvPackage.IntegrationSubsystems.RegistrySubsystem.Internal, DynamicConfigurationContext.Machine);
                    break;

                case "AppV.ShellExtension":
                    ShellExtensionRegistrar.ReadShellExtension(extension, nsManager, appvPackage, appvPackage.IntegrationSubsystems.ShellExtensionsSubsystem.Internal, String.Empty);
                    break;

                case "AppV.SxSAssembly":
                    SxSAssemblyExtension.LoadSxSAssembly(extension, nsManager, appvPackage, appvPackage.IntegrationSubsystems.SxSAssembliesSubsystem.Internal, String.Empty);
                    break;

                case "AppV.ActiveX":
                    ActiveXControlExtension.LoadInto(extension, nsManager, appvPackage, appvPackage.IntegrationSubsystems.ActiveXSubsystem.Internal, appvPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal, String.Empty);
                    break;

                case "AppV.BrowserPlugin":
                    BrowserPluginLoader.LoadBrowserPlugin(extension, nsManager, appvPackage, appvPackage.IntegrationSubsystems.BrowserPluginSubsystem.Internal, appvPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal, String.Empty);
                    break;

                // FileSystem and Shell categories are recognised but load nothing; they still make
                // the method return true.
                case "AppV.FileSystem":
                    break;

                case "AppV.Shell":
                    break;

                default:
                    // An unknown category does not stop decoding: the exception is built only to
                    // be recorded in InternalLogStore, is never thrown, and the method still
                    // returns true.
                    DecodingException ex = new DecodingException(String.Format(
                        "Unknown extension category in AppxManifest: {0}", extensionCategoryAttribute.InnerText));
                    InternalLogStore.Record(ex);
                    break;
            }

            return true;
        }

        /// <summary>
        /// The Extension element's namespace comes from the package's namespace map, "appv" for
        /// Version50 and "appvsp2" for Version50Sp2, while nodesNamespacePrefix supplies the
        /// prefix. Any other version value matches no case and null is returned.
        /// </summary>
        internal static XmlElement CreateExtensionElement(XmlNamespaceManager nsManager, AppVPackage appvPackage, string extensionCategory, AppVFormatVersion appvExtensionNamespacesPreloaded = AppVFormatVersion.Version50, string nodesNamespacePrefix = "appv")
        {
            XmlElement returnValue = null;
            switch (appvExtensionNamespacesPreloaded)
            {
                case AppVFormatVersion.Version50:
                    returnValue = appvPackage.AppendElement("Extension", null, appvPackage.GetNamespaceMap()["appv"], nodesNamespacePrefix);
                    XmlHelper.SetAttribute(returnValue, "Category", extensionCategory, null);
                    break;
                case AppVFormatVersion.Version50Sp2:
                    returnValue = appvPackage.AppendElement("Extension", null, appvPackage.GetNamespaceMap()["appvsp2"], nodesNamespacePrefix);
                    XmlHelper.SetAttribute(returnValue, "Category", extensionCategory, null);
                    break;
            }
            
            return returnValue;
        }

        /// <summary>
        /// Appends the extensions of the internal subsystems under extensionsNode by calling each
        /// writer in turn. Each writer appends, so the call order is the order of categories in the
        /// output. Always returns true.
        /// </summary>
        internal static bool ReadAllExtensions(XmlNode extensionsNode, XmlNamespaceManager nsManager, AppVPackage appvPackage)
        {
            AppPathExtensionWriter.WriteAppPaths(extensionsNode, nsManager, appvPackage, appvPackage.IntegrationSubsystems.AppPathSubsystem.Internal, appvPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal);
            ComManifestLoader.ExportComExtension(extensionsNode, nsManager, appvPackage, appvPackage.IntegrationSubsystems.ComSubsystem.Internal, appvPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal);
            UrlProtocolXmlWriter.WriteUrlProtocols(extensionsNode, nsManager, appvPackage, appvPackage.IntegrationSubsystems.UrlProtocolHandlerSubsystem.Internal, appvPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal);
            ApplicationCapabilitiesWriter.WriteCapabilityExtensions(extensionsNode, nsManager, appvPackage, appvPackage.IntegrationSubsystems.ApplicationCapabilitiesSubsystem.Internal, appvPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal);
            SoftwareClientXml.WriteSoftwareClientExtensions(extensionsNode, nsManager, appvPackage, appvPackage.IntegrationSubsystems.SoftwareClientsSubsystem.Internal, appvPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal);
            EnvironmentVariablesXmlHandler.WriteEnvironmentVariables(extensionsNode, nsManager, appvPackage, appvPackage.IntegrationSubsystems.EnvironmentVariableSubsystem.Internal, appvPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal);

            // SxS assemblies, shell extensions, browser plug-ins and ActiveX controls are written
            // only for format 5.0 SP2 or later; for earlier formats these stores are left out even
            // if they hold entries. These four writers take the internal COM subsystem instead of
            // the applications one.
            if (appvPackage.Properties.FormatVersion >= AppVFormatVersion.Version50Sp2)
            {
                SxSAssemblyWriter.WriteSxSAssemblies(extensionsNode, nsManager, appvPackage, appvPackage.IntegrationSubsystems.SxSAssembliesSubsystem.Internal, appvPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal);
                ShellExtensionRegistrar.WriteShellExtensions(extensionsNode, nsManager, appvPackage, appvPackage.IntegrationSubsystems.ShellExtensionsSubsystem.Internal, appvPackage.IntegrationSubsystems.ComSubsystem.Internal);
                BrowserPluginLoader.WriteBrowserPlugins(extensionsNode, nsManager, appvPackage, appvPackage.IntegrationSubsystems.BrowserPluginSubsystem.Internal, appvPackage.IntegrationSubsystems.ComSubsystem.Internal);
                ActiveXControlsWriter.WriteActiveXControls(extensionsNode, nsManager, appvPackage, appvPackage.IntegrationSubsystems.ActiveXSubsystem.Internal, appvPackage.IntegrationSubsystems.ComSubsystem.Internal);
            }

            // The remaining writers run for every format version, after the SP2-only ones.
            ServicesManifestWriter.WriteServices(extensionsNode, nsManager, appvPackage, appvPackage.IntegrationSubsystems.ServicesSubsystem.Internal, appvPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal);
            FontsXmlWriter.WriteFonts(extensionsNode, nsManager, appvPackage, appvPackage.IntegrationSubsystems.FontsSubsystem.Internal, appvPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal);
            ShortcutSectionWriter.WriteShortcuts(extensionsNode, nsManager, appvPackage, appvPackage.IntegrationSubsystems.ShortcutsSubsystem.Internal, appvPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal);
            AssociationWriter.WriteAssociations(extensionsNode, nsManager, appvPackage, appvPackage.IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal, appvPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal);
            ObjectsXmlSerializer.WriteObjects(extensionsNode, nsManager, appvPackage, appvPackage.IntegrationSubsystems.ObjectsSubsystem.Internal, appvPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal);

            return true;
        }
    }
}
