/*
 * Turns the shell extension entry of a package manifest into a typed extension object, and turns
 * typed extension objects back into manifest XML. ReadShellExtension looks up the first
 * appv1.1:ShellExtension child of the given node and requires a Subcategory attribute. It switches
 * on the exact value of that attribute to pick one of eighteen private builders. Each builder
 * constructs one concrete extension type from the same element and adds it to the subsystem's
 * shellExtensions collection, stamped with the source configuration group name.
 * WriteShellExtensions goes the other way: it walks the subsystem's ShellExtensions and wraps each
 * object's XML in its own AppV.ShellExtension extension element under the integration node. The
 * class keeps no state of its own, so everything it reads or changes lives in the arguments passed
 * in.
 */
using System.Xml;
using Lorvevo.LibV;
using Lorvevo.LibV.Exceptions;
using Lorvevo.LibV.IntegrationSubsystems;

namespace Helpers
{
    /// <summary>
    /// Holds no fields, so every result depends only on the XML nodes, namespace manager, package
    /// and subsystems handed to each call.
    /// </summary>
    internal static class ShellExtensionRegistrar
    {
        /// <summary>
        /// Builder for the ContextMenuHandler subcategory. The element, namespace manager, package
        /// and group name go to the ShortcutMenuHandlerShellExtension constructor, which does the
        /// reading of the node, and the finished object joins the subsystem's list. The seventeen
        /// builders below follow the same two steps with a different concrete type.
        /// </summary>
        static void ParseShellExtensionFromAppxManifest_ContextMenuHandler(XmlNode shellExtensionNode,
                                                                           XmlNamespaceManager manager,
                                                                           AppVPackage package,
                                                                           ShellExtensionsSubsystem shellExtensionsSubsystem,
                                                                           string sourceConfigurationGroupName = null)
        {
            var shellExtension = new ShortcutMenuHandlerShellExtension(shellExtensionNode,
                                                                       manager,
                                                                       package,
                                                                       sourceConfigurationGroupName);

            // SourceConfiguration is set again after construction, so the stored value is the
            // group name passed here whatever the constructor did with its own copy. When the
            // caller omits the argument, the value is null.
            shellExtension.SourceConfiguration = sourceConfigurationGroupName;
            // There is no duplicate check: reading the same node twice adds two entries.
            shellExtensionsSubsystem.shellExtensions.Add(shellExtension);
        }

        /// <summary>
        /// Builder for the DragAndDropHandler subcategory, producing a
        /// DragAndDropHandlerShellExtension; kept apart from DropTargetHandler, which has its own
        /// case and type.
        /// </summary>
        static void ParseShellExtensionFromAppxManifest_DragAndDropHandler(XmlNode shellExtensionNode,
                                                                           XmlNamespaceManager manager,
                                                                           AppVPackage package,
                                                                           ShellExtensionsSubsystem shellExtensionsSubsystem,
                                                                           string sourceConfigurationGroupName = null)
        {
            var shellExtension = new DragAndDropHandlerShellExtension(shellExtensionNode,
                                                                      manager,
                                                                      package,
                                                                      sourceConfigurationGroupName);

            shellExtension.SourceConfiguration = sourceConfigurationGroupName;
            shellExtensionsSubsystem.shellExtensions.Add(shellExtension);
        }

        /// <summary>
        /// Builder for the ThumbnailImageHandler subcategory, producing a
        /// ThumbnailImageHandlerShellExtension in the same two steps.
        /// </summary>
        static void ParseShellExtensionFromAppxManifest_ThumbnailImageHandler(XmlNode shellExtensionNode,
                                                                              XmlNamespaceManager manager,
                                                                              AppVPackage package,
                                                                              ShellExtensionsSubsystem shellExtensionsSubsystem,
                                                                              string sourceConfigurationGroupName = null)
        {
            var shellExtension = new ThumbnailImageHandlerShellExtension(shellExtensionNode,
                                                                         manager,
                                                                         package,
                                                                         sourceConfigurationGroupName);

            shellExtension.SourceConfiguration = sourceConfigurationGroupName;
            shellExtensionsSubsystem.shellExtensions.Add(shellExtension);
        }

        /// <summary>
        /// Builder for the PropertySheetHandler subcategory, producing a
        /// PropertySheetHandlerShellExtension.
        /// </summary>
        static void ParseShellExtensionFromAppxManifest_PropertySheetHandler(XmlNode shellExtensionNode,
                                                                             XmlNamespaceManager manager,
                                                                             AppVPackage package,
                                                                             ShellExtensionsSubsystem shellExtensionsSubsystem,
                                                                             string sourceConfigurationGroupName = null)
        {
            var shellExtension = new PropertySheetHandlerShellExtension(shellExtensionNode,
                                                                        manager,
                                                                        package,
                                                                        sourceConfigurationGroupName);

            shellExtension.SourceConfiguration = sourceConfigurationGroupName;
            shellExtensionsSubsystem.shellExtensions.Add(shellExtension);
        }

        /// <summary>
        /// Reached from the manifest value "CopyHookHandler" with a capital H. The different casing
        /// in this method's name plays no part, because only the switch string is compared against
        /// the manifest.
        /// </summary>
        static void ParseShellExtensionFromAppxManifest_CopyhookHandler(XmlNode shellExtensionNode,
                                                                        XmlNamespaceManager manager,
                                                                        AppVPackage package,
                                                                        ShellExtensionsSubsystem shellExtensionsSubsystem,
                                                                        string sourceConfigurationGroupName = null)
        {
            var shellExtension = new CopyhookHandlerShellExtension(shellExtensionNode,
                                                                   manager,
                                                                   package,
                                                                   sourceConfigurationGroupName);

            shellExtension.SourceConfiguration = sourceConfigurationGroupName;
            shellExtensionsSubsystem.shellExtensions.Add(shellExtension);
        }

        /// <summary>
        /// Reached from the manifest value "ColumnHandler", not "ColumnProviderHandler". A manifest
        /// using the longer name matches no case and nothing is added for it.
        /// </summary>
        static void ParseShellExtensionFromAppxManifest_ColumnProviderHandler(XmlNode shellExtensionNode,
                                                                              XmlNamespaceManager manager,
                                                                              AppVPackage package,
                                                                              ShellExtensionsSubsystem shellExtensionsSubsystem,
                                                                              string sourceConfigurationGroupName = null)
        {
            var shellExtension = new ColumnProviderHandlerShellExtension(shellExtensionNode,
                                                                         manager,
                                                                         package,
                                                                         sourceConfigurationGroupName);

            shellExtension.SourceConfiguration = sourceConfigurationGroupName;
            shellExtensionsSubsystem.shellExtensions.Add(shellExtension);
        }

        /// <summary>
        /// Builder for the ImageHandler subcategory, producing an ImageHandlerShellExtension.
        /// </summary>
        static void ParseShellExtensionFromAppxManifest_ImageHandler(XmlNode shellExtensionNode,
                                                                     XmlNamespaceManager manager,
                                                                     AppVPackage package,
                                                                     ShellExtensionsSubsystem shellExtensionsSubsystem,
                                                                     string sourceConfigurationGroupName = null)
        {
            var shellExtension = new ImageHandlerShellExtension(shellExtensionNode,
                                                                manager,
                                                                package,
                                                                sourceConfigurationGroupName);

            shellExtension.SourceConfiguration = sourceConfigurationGroupName;
            shellExtensionsSubsystem.shellExtensions.Add(shellExtension);
        }

        /// <summary>
        /// Builder for the IconHandler subcategory, producing an IconHandlerShellExtension. It is
        /// separate from the icon overlay builder below, because the two manifest strings are
        /// distinct cases.
        /// </summary>
        static void ParseShellExtensionFromAppxManifest_IconHandler(XmlNode shellExtensionNode,
                                                                    XmlNamespaceManager manager,
                                                                    AppVPackage package,
                                                                    ShellExtensionsSubsystem shellExtensionsSubsystem,
                                                                    string sourceConfigurationGroupName = null)
        {
            var shellExtension = new IconHandlerShellExtension(shellExtensionNode,
                                                               manager,
                                                               package,
                                                               sourceConfigurationGroupName);

            shellExtension.SourceConfiguration = sourceConfigurationGroupName;
            shellExtensionsSubsystem.shellExtensions.Add(shellExtension);
        }

        /// <summary>
        /// Builder for the InfotipHandler subcategory, producing an InfotipHandlerShellExtension.
        /// </summary>
        static void ParseShellExtensionFromAppxManifest_InfotipHandler(XmlNode shellExtensionNode,
                                                                       XmlNamespaceManager manager,
                                                                       AppVPackage package,
                                                                       ShellExtensionsSubsystem shellExtensionsSubsystem,
                                                                       string sourceConfigurationGroupName = null)
        {
            var shellExtension = new InfotipHandlerShellExtension(shellExtensionNode,
                                                                  manager,
                                                                  package,
                                                                  sourceConfigurationGroupName);

            shellExtension.SourceConfiguration = sourceConfigurationGroupName;
            shellExtensionsSubsystem.shellExtensions.Add(shellExtension);
        }

        /// <summary>
        /// Reached from the manifest value "PropertyHandler" and builds a
        /// MetadataHandlerShellExtension, so the manifest string, method name and object type all
        /// differ. Code that looks for these entries in the list has to test for
        /// MetadataHandlerShellExtension.
        /// </summary>
        static void ParseShellExtensionFromAppxManifest_PropertyStoreHandler(XmlNode shellExtensionNode,
                                                                             XmlNamespaceManager manager,
                                                                             AppVPackage package,
                                                                             ShellExtensionsSubsystem shellExtensionsSubsystem,
                                                                             string sourceConfigurationGroupName = null)
        {
            var shellExtension = new MetadataHandlerShellExtension(shellExtensionNode,
                                                                   manager,
                                                                   package,
                                                                   sourceConfigurationGroupName);

            shellExtension.SourceConfiguration = sourceConfigurationGroupName;
            shellExtensionsSubsystem.shellExtensions.Add(shellExtension);
        }

        /// <summary>
        /// Reached from the manifest value "IconOverlayHandler". The method name puts the words the
        /// other way round, but the built type, IconOverlayHandlerShellExtension, follows the
        /// manifest string.
        /// </summary>
        static void ParseShellExtensionFromAppxManifest_OverlayIconHandler(XmlNode shellExtensionNode,
                                                                           XmlNamespaceManager manager,
                                                                           AppVPackage package,
                                                                           ShellExtensionsSubsystem shellExtensionsSubsystem,
                                                                           string sourceConfigurationGroupName = null)
        {
            var shellExtension = new IconOverlayHandlerShellExtension(shellExtensionNode,
                                                                      manager,
                                                                      package,
                                                                      sourceConfigurationGroupName);

            shellExtension.SourceConfiguration = sourceConfigurationGroupName;
            shellExtensionsSubsystem.shellExtensions.Add(shellExtension);
        }

        /// <summary>
        /// Builder for the StaticSearchHandler subcategory. Because matching is exact,
        /// "StaticSearchHandler" and "SearchHandler" never land in each other's type.
        /// </summary>
        static void ParseShellExtensionFromAppxManifest_StaticSearchHandler(XmlNode shellExtensionNode,
                                                                            XmlNamespaceManager manager,
                                                                            AppVPackage package,
                                                                            ShellExtensionsSubsystem shellExtensionsSubsystem,
                                                                            string sourceConfigurationGroupName = null)
        {
            var shellExtension = new StaticSearchHandlerShellExtension(shellExtensionNode,
                                                                       manager,
                                                                       package,
                                                                       sourceConfigurationGroupName);

            shellExtension.SourceConfiguration = sourceConfigurationGroupName;
            shellExtensionsSubsystem.shellExtensions.Add(shellExtension);
        }

        /// <summary>
        /// Builder for the SearchHandler subcategory, producing a SearchHandlerShellExtension.
        /// </summary>
        static void ParseShellExtensionFromAppxManifest_SearchHandler(XmlNode shellExtensionNode,
                                                                      XmlNamespaceManager manager,
                                                                      AppVPackage package,
                                                                      ShellExtensionsSubsystem shellExtensionsSubsystem,
                                                                      string sourceConfigurationGroupName = null)
        {
            var shellExtension = new SearchHandlerShellExtension(shellExtensionNode,
                                                                 manager,
                                                                 package,
                                                                 sourceConfigurationGroupName);

            shellExtension.SourceConfiguration = sourceConfigurationGroupName;
            shellExtensionsSubsystem.shellExtensions.Add(shellExtension);
        }

        /// <summary>
        /// Builder for the DropTargetHandler subcategory, producing a
        /// DropTargetHandlerShellExtension.
        /// </summary>
        static void ParseShellExtensionFromAppxManifest_DropTargetHandler(XmlNode shellExtensionNode,
                                                                          XmlNamespaceManager manager,
                                                                          AppVPackage package,
                                                                          ShellExtensionsSubsystem shellExtensionsSubsystem,
                                                                          string sourceConfigurationGroupName = null)
        {
            var shellExtension = new DropTargetHandlerShellExtension(shellExtensionNode,
                                                                     manager,
                                                                     package,
                                                                     sourceConfigurationGroupName);

            shellExtension.SourceConfiguration = sourceConfigurationGroupName;
            shellExtensionsSubsystem.shellExtensions.Add(shellExtension);
        }

        /// <summary>
        /// Builder for the DataObjectHandler subcategory, producing a
        /// DataObjectHandlerShellExtension.
        /// </summary>
        static void ParseShellExtensionFromAppxManifest_DataObjectHandler(XmlNode shellExtensionNode,
                                                                          XmlNamespaceManager manager,
                                                                          AppVPackage package,
                                                                          ShellExtensionsSubsystem shellExtensionsSubsystem,
                                                                          string sourceConfigurationGroupName = null)
        {
            var shellExtension = new DataObjectHandlerShellExtension(shellExtensionNode,
                                                                     manager,
                                                                     package,
                                                                     sourceConfigurationGroupName);

            shellExtension.SourceConfiguration = sourceConfigurationGroupName;
            shellExtensionsSubsystem.shellExtensions.Add(shellExtension);
        }

        /// <summary>
        /// Builder for the ShellLinkAnsiHandler subcategory. It has its own case apart from
        /// ShellLinkHandler, and exact matching keeps the two apart even though one name contains
        /// the other's words.
        /// </summary>
        static void ParseShellExtensionFromAppxManifest_ShellLinkAnsiHandler(XmlNode shellExtensionNode,
                                                                             XmlNamespaceManager manager,
                                                                             AppVPackage package,
                                                                             ShellExtensionsSubsystem shellExtensionsSubsystem,
                                                                             string sourceConfigurationGroupName = null)
        {
            var shellExtension = new ShellLinkAnsiHandlerShellExtension(shellExtensionNode,
                                                                        manager,
                                                                        package,
                                                                        sourceConfigurationGroupName);

            shellExtension.SourceConfiguration = sourceConfigurationGroupName;
            shellExtensionsSubsystem.shellExtensions.Add(shellExtension);
        }

        /// <summary>
        /// Builder for the ShellLinkHandler subcategory, producing a
        /// ShellLinkHandlerShellExtension.
        /// </summary>
        static void ParseShellExtensionFromAppxManifest_ShellLinkHandler(XmlNode shellExtensionNode,
                                                                         XmlNamespaceManager manager,
                                                                         AppVPackage package,
                                                                         ShellExtensionsSubsystem shellExtensionsSubsystem,
                                                                         string sourceConfigurationGroupName = null)
        {
            var shellExtension = new ShellLinkHandlerShellExtension(shellExtensionNode,
                                                                    manager,
                                                                    package,
                                                                    sourceConfigurationGroupName);

            shellExtension.SourceConfiguration = sourceConfigurationGroupName;
            shellExtensionsSubsystem.shellExtensions.Add(shellExtension);
        }

        /// <summary>
        /// Builder for the StructuredStorageHandler subcategory, the last of the eighteen cases.
        /// </summary>
        static void ParseShellExtensionFromAppxManifest_StructuredStorageHandler(XmlNode shellExtensionNode,
                                                                                 XmlNamespaceManager manager,
                                                                                 AppVPackage package,
                                                                                 ShellExtensionsSubsystem shellExtensionsSubsystem,
                                                                                 string sourceConfigurationGroupName = null)
        {
            var shellExtension = new StructuredStorageHandlerShellExtension(shellExtensionNode,
                                                                            manager,
                                                                            package,
                                                                            sourceConfigurationGroupName);

            shellExtension.SourceConfiguration = sourceConfigurationGroupName;
            shellExtensionsSubsystem.shellExtensions.Add(shellExtension);
        }

        /// <summary>
        /// Reads at most one shell extension from shellExtensionsNode, with three outcomes. With no
        /// ShellExtension child, it returns and the subsystem is untouched. With a child but no
        /// Subcategory attribute, it throws. Otherwise at most one object is added. The optional
        /// group name is passed unchanged to whichever builder runs.
        /// </summary>
        internal static void ReadShellExtension(XmlNode shellExtensionsNode,
                                                XmlNamespaceManager manager,
                                                AppVPackage package,
                                                ShellExtensionsSubsystem shellExtensionsSubsystem,
                                                string sourceConfigurationGroupName = null)
        {
            // SelectSingleNode returns only the first matching child, so a second ShellExtension
            // sibling under the same node is never read by this call. The appv1.1 prefix has to be
            // defined in manager, because XPath evaluation with an undeclared prefix throws
            // instead of returning null.
            var element = shellExtensionsNode.SelectSingleNode("appv1.1:ShellExtension", manager);
            // A missing element is treated as a normal case, not an error, and the method leaves
            // before any attribute check.
            if (element == null)
            {
                // do not have a shell extension
                return;
            }

            // The presence check runs before the read, so a missing attribute raises
            // MissingAppxManifestAttributeException naming Subcategory. An attribute that is
            // present but empty passes this check and then matches no case below.
            if (!XmlHelper.HasAttribute(element, "Subcategory"))
            {
                throw new MissingAppxManifestAttributeException("Subcategory");
            }

            // The null default is the fallback value handed to the helper; a null subcategory
            // would match no case in the switch.
            var subcategory = XmlHelper.GetStringAttribute(element, "Subcategory", null);

            // Matching is an exact, case-sensitive string comparison: "ContextMenuHandler"
            // matches, while "contextmenuhandler" or a value with surrounding spaces does not.
            // There is no default branch, so an unknown subcategory ends the method with nothing
            // added and no exception. For example, Subcategory="ThumbnailImageHandler" runs the
            // thumbnail builder, and the list grows by one.
            switch (subcategory)
            {
                case "ContextMenuHandler":
                    ParseShellExtensionFromAppxManifest_ContextMenuHandler(element, manager, package, shellExtensionsSubsystem, sourceConfigurationGroupName);
                    break;

                case "DragAndDropHandler":
                    ParseShellExtensionFromAppxManifest_DragAndDropHandler(element, manager, package, shellExtensionsSubsystem, sourceConfigurationGroupName);
                    break;

                case "ThumbnailImageHandler":
                    ParseShellExtensionFromAppxManifest_ThumbnailImageHandler(element, manager, package, shellExtensionsSubsystem, sourceConfigurationGroupName);
                    break;

                case "PropertySheetHandler":
                    ParseShellExtensionFromAppxManifest_PropertySheetHandler(element, manager, package, shellExtensionsSubsystem, sourceConfigurationGroupName);
                    break;

                // The manifest string uses "CopyHook", while the builder's name uses "Copyhook".
                case "CopyHookHandler":
                    ParseShellExtensionFromAppxManifest_CopyhookHandler(element, manager, package, shellExtensionsSubsystem, sourceConfigurationGroupName);
                    break;

                // The short manifest name "ColumnHandler" leads to the column provider builder.
                case "ColumnHandler":
                    ParseShellExtensionFromAppxManifest_ColumnProviderHandler(element, manager, package, shellExtensionsSubsystem, sourceConfigurationGroupName);
                    break;

                case "ImageHandler":
                    ParseShellExtensionFromAppxManifest_ImageHandler(element, manager, package, shellExtensionsSubsystem, sourceConfigurationGroupName);
                    break;

                case "IconHandler":
                    ParseShellExtensionFromAppxManifest_IconHandler(element, manager, package, shellExtensionsSubsystem, sourceConfigurationGroupName);
                    break;

                case "InfotipHandler":
                    ParseShellExtensionFromAppxManifest_InfotipHandler(element, manager, package, shellExtensionsSubsystem, sourceConfigurationGroupName);
                    break;

                // "PropertyHandler" leads to the builder that creates a
                // MetadataHandlerShellExtension.
                case "PropertyHandler":
                    ParseShellExtensionFromAppxManifest_PropertyStoreHandler(element, manager, package, shellExtensionsSubsystem, sourceConfigurationGroupName);
                    break;

                // "IconOverlayHandler" leads to the builder whose name reads OverlayIconHandler.
                case "IconOverlayHandler":
                    ParseShellExtensionFromAppxManifest_OverlayIconHandler(element, manager, package, shellExtensionsSubsystem, sourceConfigurationGroupName);
                    break;

                case "StaticSearchHandler":
                    ParseShellExtensionFromAppxManifest_StaticSearchHandler(element, manager, package, shellExtensionsSubsystem, sourceConfigurationGroupName);
                    break;

                case "SearchHandler":
                    ParseShellExtensionFromAppxManifest_SearchHandler(element, manager, package, shellExtensionsSubsystem, sourceConfigurationGroupName);
                    break;

                case "DropTargetHandler":
                    ParseShellExtensionFromAppxManifest_DropTargetHandler(element, manager, package, shellExtensionsSubsystem, sourceConfigurationGroupName);
                    break;

                case "DataObjectHandler":
                    ParseShellExtensionFromAppxManifest_DataObjectHandler(element, manager, package, shellExtensionsSubsystem, sourceConfigurationGroupName);
                    break;

                case "ShellLinkAnsiHandler":
                    ParseShellExtensionFromAppxManifest_ShellLinkAnsiHandler(element, manager, package, shellExtensionsSubsystem, sourceConfigurationGroupName);
                    break;

                case "ShellLinkHandler":
                    ParseShellExtensionFromAppxManifest_ShellLinkHandler(element, manager, package, shellExtensionsSubsystem, sourceConfigurationGroupName);
                    break;

                case "StructuredStorageHandler":
                    ParseShellExtensionFromAppxManifest_StructuredStorageHandler(element, manager, package, shellExtensionsSubsystem, sourceConfigurationGroupName);
                    break;
            }
        }

        /// <summary>
        /// Writes every entry of shellExtensionsSubsystem.ShellExtensions into integrationNode, one
        /// wrapper element per extension, in enumeration order. For example, a list holding a
        /// context menu handler followed by an icon handler produces two AppV.ShellExtension
        /// elements, with the context menu one first.
        /// </summary>
        internal static void WriteShellExtensions(XmlNode integrationNode,
                                                  XmlNamespaceManager manager,
                                                  AppVPackage package,
                                                  ShellExtensionsSubsystem shellExtensionsSubsystem,
                                                  ComSubsystem comSubsystem)
        {
            // With an empty list, integrationNode is left exactly as received. The loop would also
            // do nothing in that case, so this check only ends the method early.
            if (shellExtensionsSubsystem.ShellExtensions.Count == 0)
            {
                return;
            }

            // Each pass builds a fresh wrapper element, so no wrapper is ever shared between two
            // extensions.
            foreach (var shellExtension in shellExtensionsSubsystem.ShellExtensions)
            {
                // The extension name AppV.ShellExtension, the format version Version50Sp2 and the
                // appv prefix are fixed here. Every subcategory is therefore written under the
                // same extension name and version.
                var extensionElement = ManifestExtensionBase.CreateExtensionElement(manager,
                                                                                    package,
                                                                                    "AppV.ShellExtension",
                                                                                    AppVFormatVersion.Version50Sp2,
                                                                                    "appv");

                // Each extension object produces its own XML, and this method does not inspect it.
                // The shape of the output for a subcategory is decided by the extension classes.
                var shellExtensionNode = shellExtension.ToXml(string.Empty);

                // The extension's node goes into the wrapper first, and the filled wrapper is
                // attached to integrationNode only afterwards, so the integration node only ever
                // receives a complete wrapper.
                XmlHelper.AppendAppxChildNode(extensionElement, shellExtensionNode, null, true);
                // Each loop pass attaches exactly one wrapper under integrationNode, so the number
                // of wrappers equals the number of extensions in the list.
                XmlHelper.AppendAppxChildNode(integrationNode, extensionElement, null, true);
            }
        }
    }
}
