/*
 * Writes the application-capabilities part of a package manifest node. WriteCapabilitiesSection
 * finds the appv:ApplicationCapabilities child and removes it when there is nothing to write.
 * Otherwise it builds one Extensions element, fills it through WriteCapabilityExtensions from
 * either the given subsystem or the package's internal one, and attaches it to that child.
 * WriteCapabilityExtensions wraps each capability in its own extension element.
 */
using Lorvevo.LibV;
using Lorvevo.LibV.IntegrationSubsystems;
using System;
using System.Xml;

namespace Helpers
{
    internal static class ApplicationCapabilitiesWriter
    {
        /// <summary>
        /// Each capability gets its own AppV.ApplicationCapabilities extension element (Version50,
        /// prefix appv). Three capabilities produce three sibling elements under node, in list
        /// order.
        /// </summary>
        internal static void WriteCapabilityExtensions(XmlNode node, XmlNamespaceManager nsMgr, AppVPackage package, ApplicationCapabilitiesSubsystem subsystem, ApplicationsSubsystem applications)
        {
            foreach (var capability in subsystem.ApplicationCapabilities)
            {
                XmlElement extensionElement = ManifestExtensionBase.CreateExtensionElement(nsMgr, package, "AppV.ApplicationCapabilities", AppVFormatVersion.Version50, "appv");
                var capabilityNode = capability.BuildXmlNode();
                // The capability's XML from BuildXmlNode goes inside the wrapper before the
                // wrapper is attached to node.
                XmlHelper.AppendNode(extensionElement, capabilityNode, null, true);
                XmlHelper.AppendNode(node, extensionElement, null, true);
            }
        }
        internal static void WriteCapabilitiesSection(XmlNode node, XmlNamespaceManager nsMgr, AppVPackage package, ApplicationCapabilitiesSubsystem subsystem, ApplicationsSubsystem applications)
        {
            var capabilitiesNode = node.SelectSingleNode("appv:ApplicationCapabilities", nsMgr);

            // The section is removed only when both the internal model and this subsystem are
            // empty and the node exists. If capabilitiesNode is null, the code below still runs.
            if (package.IntegrationSubsystems.ApplicationCapabilitiesSubsystem.Internal.ApplicationCapabilities.Count == 0
                && subsystem.ApplicationCapabilities.Count == 0
                && capabilitiesNode != null)
            {
                node.RemoveChild(capabilitiesNode);
                return;
            }

            // When the flag is set, the passed subsystem is ignored and the package's internal
            // subsystems are written instead. If that internal list is empty, nothing is appended
            // and the existing section is left unchanged.
            if (!subsystem.UseInternalSubsystemExtensionsOnEncoding)
            {
                // encoding the subsystem's own capabilities
                XmlElement extensionsElement = package.AppendElement("Extensions", null, nsMgr.LookupNamespace("appv"), String.Empty);
                // Extensions is created with no parent, filled first, and then attached to the
                // capabilities node in one step.
                WriteCapabilityExtensions(extensionsElement, nsMgr, package, subsystem, applications);

                XmlHelper.AppendNode(capabilitiesNode, XmlHelper.ChangeNamespace(extensionsElement, String.Empty, nsMgr.LookupNamespace("appv")), null, true);
            }
            else
            {
                // using internal model
                if (package.IntegrationSubsystems.ApplicationCapabilitiesSubsystem.Internal.ApplicationCapabilities.Count > 0)
                {
                    XmlElement extensionsElement = package.AppendElement("Extensions", null, nsMgr.LookupNamespace("appv"), String.Empty);

                    WriteCapabilityExtensions(extensionsElement, nsMgr, package, package.IntegrationSubsystems.ApplicationCapabilitiesSubsystem.Internal,package.IntegrationSubsystems.ApplicationsSubsystem.Internal);
                    // attach the node to the package document
                    XmlHelper.AppendNode(capabilitiesNode, XmlHelper.ChangeNamespace(extensionsElement, String.Empty, nsMgr.LookupNamespace("appv")), null, true);
                }
            }
        }
    }

}
