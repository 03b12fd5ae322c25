/*
 * Writes URL protocol handlers under an appv:URLProtocols node, with one AppV.URLProtocol
 * extension per protocol. WriteOrRemoveUrlProtocols picks what to do. If the given and internal
 * protocol lists are both empty, it removes the node. If UseInternalSubsystemExtensionsOnEncoding
 * is off, it writes from the given subsystem. Otherwise it writes from the package's internal
 * subsystem, provided that subsystem has protocols. Each written path stages its output in a
 * temporary Extensions element, changes that element's namespace, and imports it under
 * URLProtocols, which is created when absent.
 */
using System.Xml;
using Lorvevo.LibV;
using Lorvevo.LibV.IntegrationSubsystems;

namespace Helpers
{
    internal static class UrlProtocolXmlWriter
    {
        internal static void WriteUrlProtocols(XmlNode dom, XmlNamespaceManager ns, AppVPackage owner, UrlProtocolHandlerSubsystem ss, ApplicationsSubsystem appsub)
        {
            // Each protocol gets its own extension element, so three protocols yield three
            // extensions, and an empty list adds nothing.
            foreach (var urlProtocol in ss.UrlProtocols)
            {
                var extensionElement = ManifestExtensionBase.CreateExtensionElement(ns, owner, "AppV.URLProtocol", Lorvevo.LibV.AppVFormatVersion.Version50, "appv");
                var urlProtocolNode = urlProtocol.ToXmlNode("appv");

                XmlHelper.AppendImportedChild(extensionElement, urlProtocolNode, null, true);
                XmlHelper.AppendImportedChild(dom, extensionElement, null, true);
            }
        }

        internal static void WriteOrRemoveUrlProtocols(XmlNode dom, XmlNamespaceManager ns, AppVPackage owner, UrlProtocolHandlerSubsystem ss, ApplicationsSubsystem appsub)
        {
            var urlProtocolsNode = dom.SelectSingleNode("appv:URLProtocols", ns);

            // Returning right after removal stops the later branches from recreating the node.
            if (owner.IntegrationSubsystems.UrlProtocolHandlerSubsystem.Internal.UrlProtocols.Count == 0 && ss.UrlProtocols.Count == 0 && urlProtocolsNode != null)
            {
                dom.RemoveChild(urlProtocolsNode);
                return;
            }

            if (!ss.UseInternalSubsystemExtensionsOnEncoding)
            {
                // This Extensions element has an empty prefix and the appv namespace, and it
                // serves only as a staging container for the extensions.
                var extensionsElement = owner.AppendElement("Extensions", null, ns.LookupNamespace("appv"), string.Empty);

                WriteUrlProtocols(extensionsElement, ns, owner, ss, appsub);
                // An existing URLProtocols node is reused, and otherwise a new one is appended to
                // dom.
                urlProtocolsNode = urlProtocolsNode ?? dom.AppendChild(dom.OwnerDocument.CreateElement("appv:URLProtocols", ns.LookupNamespace("appv")));
                XmlHelper.AppendImportedChild(urlProtocolsNode, XmlHelper.ChangeNamespace(extensionsElement, string.Empty, ns.LookupNamespace("appv")), null, true);
                return;
            }

            // With the flag set, output appears only when the internal subsystem has at least one
            // protocol.
            if (owner.IntegrationSubsystems.UrlProtocolHandlerSubsystem.Internal.UrlProtocols.Count > 0)
            {
                var extensionsElement = owner.AppendElement("Extensions", null, ns.LookupNamespace("appv"), string.Empty);

                // The package's internal URL protocol and applications subsystems replace ss and
                // appsub as the source.
                WriteUrlProtocols(extensionsElement, ns, owner, owner.IntegrationSubsystems.UrlProtocolHandlerSubsystem.Internal, owner.IntegrationSubsystems.ApplicationsSubsystem.Internal);
                urlProtocolsNode = urlProtocolsNode ?? dom.AppendChild(dom.OwnerDocument.CreateElement("appv:URLProtocols", ns.LookupNamespace("appv")));
                XmlHelper.AppendImportedChild(urlProtocolsNode, XmlHelper.ChangeNamespace(extensionsElement, string.Empty, ns.LookupNamespace("appv")), null, true);
            }
        }
    }
}
