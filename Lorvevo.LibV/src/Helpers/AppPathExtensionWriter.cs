/*
 * Serializes a package's AppPath entries into manifest XML. WriteAppPaths wraps each entry of a
 * given AppPath subsystem in its own Extension element with Category "AppV.AppPath" and appends it
 * under the supplied parent. WriteExtensionsSection uses it to rebuild an AppPaths section under
 * an Extensions node. It chooses between the caller's subsystem and the package's internal one,
 * and removes an existing section when neither holds entries.
 */
namespace Helpers
{
    using System;
    using System.Xml;
    using Lorvevo.LibV;
    using Lorvevo.LibV.Exceptions;
    using Lorvevo.LibV.IntegrationSubsystems;

    internal static class AppPathExtensionWriter
    {
        internal static void WriteAppPaths(XmlNode legacyExtensionsNode, XmlNamespaceManager nsManager, AppVPackage package, AppPathSubsystem appPathSubsystem, ApplicationsSubsystem applicationsSubsystem)
        {
            // Each entry gets its own Extension element, so three AppPaths produce three sibling
            // Extension elements, each holding one AppPath child.
            foreach (var appPath in appPathSubsystem.AppPaths)
            {
                var extNode = ManifestExtensionBase.CreateExtensionElement(nsManager, package, "AppV.AppPath", AppVFormatVersion.Version50);
                var appPathNode = appPath.ToXmlNode();
                XmlHelper.AppendNode(extNode, appPathNode, null, true);
                XmlHelper.AppendNode(legacyExtensionsNode, extNode, null, true);
            }
        }

        internal static void WriteExtensionsSection(XmlNode extensionsNode, XmlNamespaceManager nsManager, AppVPackage package, AppPathSubsystem appPathSubsystem, ApplicationsSubsystem applicationsSubsystem)
        {
            XmlNode appPathsNode = extensionsNode.SelectSingleNode("appv:AppPaths", nsManager);

            // Removal needs all three conditions: no internal entries, no given entries and an
            // existing section. When the section is absent, the method falls through to the
            // branches below.
            if (package.IntegrationSubsystems.AppPathSubsystem.Internal.AppPaths.Count == 0 && appPathSubsystem.AppPaths.Count == 0 && appPathsNode != null)
            {
                extensionsNode.RemoveChild(appPathsNode);
                return;
            }

            if (!appPathSubsystem.UseInternalSubsystemExtensionsOnEncoding)
            {
                // Entries are first written into a separate scratch Extensions element and then
                // attached as one fragment, so the AppPaths node is looked up or created only once
                // per call.
                XmlElement tempExtensionsNode = package.AppendElement("Extensions", null, nsManager.LookupNamespace("appv"), String.Empty);
                AppPathExtensionWriter.WriteAppPaths(tempExtensionsNode, nsManager, package, appPathSubsystem, applicationsSubsystem);
                // Reuses an existing AppPaths element or appends a new one in the "appv"
                // namespace; AppendChild returns the added node, so either way appPathsNode points
                // at the section to fill.
                appPathsNode = appPathsNode ?? extensionsNode.AppendChild(extensionsNode.OwnerDocument.CreateElement("appv:AppPaths", nsManager.LookupNamespace("appv")));
                XmlHelper.AppendNode(appPathsNode, XmlHelper.CreateFragmentNode(tempExtensionsNode, String.Empty, nsManager.LookupNamespace("appv")), null, true);
                return;
            }

            // This branch uses the package's internal subsystems instead of the ones passed in,
            // and writes nothing when the internal store is empty.
            if (package.IntegrationSubsystems.AppPathSubsystem.Internal.AppPaths.Count > 0)
            {
                XmlElement internalExtensionsNode = package.AppendElement("Extensions", null, nsManager.LookupNamespace("appv"), String.Empty);
                AppPathExtensionWriter.WriteAppPaths(internalExtensionsNode, nsManager, package, package.IntegrationSubsystems.AppPathSubsystem.Internal, package.IntegrationSubsystems.ApplicationsSubsystem.Internal);
                appPathsNode = appPathsNode ?? extensionsNode.AppendChild(extensionsNode.OwnerDocument.CreateElement("appv:AppPaths", nsManager.LookupNamespace("appv")));
                XmlHelper.AppendNode(appPathsNode, XmlHelper.CreateFragmentNode(internalExtensionsNode, String.Empty, nsManager.LookupNamespace("appv")), null, true);
            }
        }
    }
}
