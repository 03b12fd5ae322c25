/*
 * Builds an AppV.Fonts manifest extension from the fonts in the given subsystem and attaches it to
 * a DOM node. It also removes an existing appv:Fonts child when the given subsystem and the
 * package's internal fonts subsystem both hold no fonts. Writing does nothing at all when there
 * are no fonts.
 */
using System.Xml;
using Helpers;
using Lorvevo.LibV;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.IntegrationSubsystems;

namespace Helpers
{
    internal static class FontsXmlWriter
    {
        internal static void WriteFonts(XmlNode dom, XmlNamespaceManager ns, AppVPackage owner, FontsSubsystem ss, ApplicationsSubsystem appsub)
        {

            // Returning before the extension element is created keeps an empty AppV.Fonts
            // extension out of the DOM.
            if (ss.Fonts.Count == 0)
            {
                return;
            }

            var extensionElement = ManifestExtensionBase.CreateExtensionElement(ns, owner, "AppV.Fonts", Lorvevo.LibV.AppVFormatVersion.Version50, "appv");
            var fontsElement = owner.AppendElement("Fonts", extensionElement, owner.GetNamespaceMap()["appv"], "appv");

            foreach (var font in ss.Fonts)
            {
                var fontNode = font.ToXmlNode("appv");
                // Each font is serialized with the appv prefix and imported under the Fonts
                // element.
                XmlHelper.AppendImportedChild(fontsElement, fontNode, null, true);
            }

            // The extension is attached to dom only after all fonts have been added to it.
            XmlHelper.AppendImportedChild(dom, extensionElement, null, true);
        }

        internal static void RemoveEmptyFonts(XmlNode dom, XmlNamespaceManager ns, AppVPackage owner, FontsSubsystem ss, ApplicationsSubsystem appsub)
        {
            var fontsNode = dom.SelectSingleNode("appv:Fonts", ns);

            // The node is removed only if both font lists are empty, ss.Fonts is non-null and an
            // appv:Fonts node exists.
            if (owner.IntegrationSubsystems.FontsSubsystem.Internal.Fonts.Count == 0 && ss.Fonts != null && ss.Fonts.Count == 0 && fontsNode != null)
            {
                dom.RemoveChild(fontsNode);
            }

        }
    }
}
