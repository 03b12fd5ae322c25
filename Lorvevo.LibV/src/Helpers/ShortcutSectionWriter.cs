using System.Xml;
using Lorvevo.LibV;
using Lorvevo.LibV.IntegrationSubsystems;

namespace Helpers
{
    /// <summary>
    /// Writes the shortcut extensions of a package into its manifest.
    /// </summary>
    internal static class ShortcutSectionWriter
    {
        #region Encoding
        /// <summary>
        /// Each shortcut gets its own AppV.Shortcut extension element, appended to rootNode in list
        /// order.
        /// </summary>
        internal static void WriteShortcuts(XmlNode rootNode, XmlNamespaceManager nmgr,
           AppVPackage container, ShortcutsSubsystem shortcuts, ApplicationsSubsystem applications)
        {
            foreach (ShortcutExtension shortcut in shortcuts.Shortcuts)
            {
                XmlElement shortcutExtensionElement =
                    ManifestExtensionBase.CreateExtensionElement(nmgr, container, "AppV.Shortcut", AppVFormatVersion.Version50, "appv");

                XmlNode shortcutNode = shortcut.ToXmlNode("appv");

                // Transfer the properties of the AppV shortcut to the result
                XmlHelper.ApplyTransferNode(shortcutExtensionElement, shortcutNode, null, true);

                XmlHelper.ApplyTransferNode(rootNode, shortcutExtensionElement, null, true);
            }
        }

        internal static void WriteShortcutsSection(XmlNode rootNode, XmlNamespaceManager nmgr,
          AppVPackage container, ShortcutsSubsystem shortcuts, ApplicationsSubsystem applications)
        {
            XmlNode shortcutsNode = rootNode.SelectSingleNode("appv:Shortcuts", nmgr);

            // When both subsystems are empty, any existing Shortcuts element is removed and
            // nothing is written.
            if (container.IntegrationSubsystems.ShortcutsSubsystem.Internal.Shortcuts.Count == 0 && shortcuts.Shortcuts.Count == 0
                && shortcutsNode != null)
            {
                // Remove the shortcuts element
                rootNode.RemoveChild(shortcutsNode);

                return;
            }


            // If we are not using internal subsystem, we are done here
            if (!shortcuts.UseInternalSubsystemExtensionsOnEncoding)
            {
                // Create the extensions XML graph
                XmlElement extensionsElement =
                    container.AppendElement("Extensions", null, nmgr.LookupNamespace("appv"), string.Empty);

                // The graph is built in a detached Extensions element, then stripped of the appv
                // namespace and copied into shortcutsNode.
                WriteShortcuts(extensionsElement, nmgr, container, shortcuts, applications);

                if (shortcutsNode == null)
                {
                    string appvNamespace = nmgr.LookupNamespace("appv");
                    shortcutsNode = rootNode.AppendChild(rootNode.OwnerDocument.CreateElement(
                        rootNode.GetPrefixOfNamespace(appvNamespace), "Shortcuts", appvNamespace));
                }

                // Transfer the properties of the extension node to the active xml
                XmlHelper.ApplyTransferNode(shortcutsNode,
                    XmlHelper.Strip(extensionsElement, string.Empty, nmgr.LookupNamespace("appv")), null, true);

                return;
            }

            // In internal mode nothing is written when the internal list is empty, and the
            // existing node is left as it is.
            if (container.IntegrationSubsystems.ShortcutsSubsystem.Internal.Shortcuts.Count > 0)
            {
                // Create the extensions XML graph
                XmlElement extensionsElement =
                    container.AppendElement("Extensions", null, nmgr.LookupNamespace("appv"), string.Empty);


                WriteShortcuts(extensionsElement, nmgr, container, container.IntegrationSubsystems.ShortcutsSubsystem.Internal, 
                    container.IntegrationSubsystems.ApplicationsSubsystem.Internal);

                // Transfer the properties of the extension node to the active xml
                XmlHelper.ApplyTransferNode(shortcutsNode,
                    XmlHelper.Strip(extensionsElement, string.Empty, nmgr.LookupNamespace("appv")), null, true);
            }

        }

        #endregion
    }

}
