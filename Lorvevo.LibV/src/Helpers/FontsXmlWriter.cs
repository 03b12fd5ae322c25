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

            if (ss.Fonts.Count == 0)
            {
                return;
            }

            var xappvsubsys = ManifestExtensionBase.CreateExtensionElement(ns, owner, "AppV.Fonts", Lorvevo.LibV.AppVFormatVersion.Version50, "appv");
            var xappvfonts = owner.AppendElement("Fonts", xappvsubsys, owner.GetNamespaceMap()["appv"], "appv");

            foreach (var font in ss.Fonts)
            {
                var vfont = font.ToXmlNode("appv");
                XmlHelper.AppendImportedChild(xappvfonts, vfont, null, true);
            }

            XmlHelper.AppendImportedChild(dom, xappvsubsys, null, true);
        }

        internal static void RemoveEmptyFonts(XmlNode dom, XmlNamespaceManager ns, AppVPackage owner, FontsSubsystem ss, ApplicationsSubsystem appsub)
        {
            var fontsNode = dom.SelectSingleNode("appv:Fonts", ns);

            if (owner.IntegrationSubsystems.FontsSubsystem.Internal.Fonts.Count == 0 && ss.Fonts != null && ss.Fonts.Count == 0 && fontsNode != null)
            {
                dom.RemoveChild(fontsNode);
            }

        }
    }
}
