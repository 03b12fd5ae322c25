#region Using directives

using System;
using System.Collections.Generic;
using System.Xml;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Helpers;

#endregion

namespace Lorvevo.LibV.IntegrationSubsystems {
    /// <summary>
    /// Represents a shell extension component.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Shell extensions can expose a variety of functionality from a shell namespace extension, or they 
    /// can enhance file handling with property sheets, context menu items, and so on. 
    /// </para>
    /// <para>
    /// Shell extensions are implemented as a set of handlers, and in V2 we expose that subset of handler 
    /// types as documented <see href="http://msdn.microsoft.com/en-us/library/windows/desktop/cc144067.aspx">here</see>.
    /// </para>
    /// </remarks>
    /// <sa cref="ShellExtensionHandlerType"/>
    public class ShellExtension : AppVExtensionItem {
        /// <summary>
        /// Gets or sets the type of the handler.
        /// </summary>
        /// <value>The type of the handler.</value>
        public ShellExtensionHandlerType ExtensionType { get; private set; }

        /// <summary>
        /// Gets or sets the implementing 32-bit COM class.
        /// </summary>
        /// <value>The implementing class32.</value>
        public ComClass ImplementingClass32 { get; set; }

        /// <summary>
        /// Gets or sets the implementing 64-bit COM class.
        /// </summary>
        /// <value>The implementing class64.</value>
        public ComClass ImplementingClass64 { get; set; }

        static XmlNode BuildExternalComclassContainer(AppVPackage package, XmlNamespaceManager xnm, ComSubsystem c, params ComClass[] classes) {
            List<Guid> externalComClasses = new List<Guid>(classes.Length);
            List<Guid> externalTypeLibraries = new List<Guid>(classes.Length);
            List<string> externalAppIds = new List<string>(10);
            SortedList<string, ProgrammaticIdentifier> ccProgIds = new SortedList<string,ProgrammaticIdentifier>();
            XmlElement ecc = null;
            SortedDictionary<ComGuid, XmlElement> TracksExternalCC
                = new SortedDictionary<ComGuid, XmlElement>();
            SortedDictionary<ComGuid, List<String>> TracksProgIds
                = new SortedDictionary<ComGuid, List<String>>();
            SortedDictionary<ComGuid, List<String>> TracksRelatedProgIds
                = new SortedDictionary<ComGuid, List<String>>();
            SortedDictionary<ComGuid, List<ComGuid>> TracksTypeLibIds
                = new SortedDictionary<ComGuid, List<ComGuid>>();
            // First build external container as prescribed:
            //   1. per architecture
            //   2. per comclass
            //   3. acquiring external progids of form:
            //     a. specified by comclass
            //     b. other version independent progids in c associated to comclass guid
            //     c. all progids in c container, associated to comclass guid of form 
            //        VersionIndependentProgId.VersionProgId[].CurrentVersion
            //        as specified by 9.3.5.4 of OpenDocument.pdf and
            //        http://msdn.microsoft.com/en-us/library/windows/desktop/cc144066.aspx#registration_Element.
            // Added any app ids pertaining to comclass
            // Add any type libraries pertaining to comclass        
            foreach (ComClass cc in classes) {
                if (cc != null) {
                    // Look for previously built comclass container
                    //   1. for first comclass, create one
                    //   2. for all proceeding comclass examine all comclasses in container if
                    //      already folded and only fold new bitness, 
                    //      else if folded but wrong bitness no problem
                    bool isNewContainer = false;
                    if (TracksExternalCC.ContainsKey(cc.Id)) {
                        ecc = TracksExternalCC[cc.Id];
                    }
                    else {
                        ecc = package.AppendElement("COM", null, package.GetNamespaceMap()["appvsp2"], "appv");
                        TracksExternalCC.Add(cc.Id, ecc);
                        TracksProgIds.Add(cc.Id, new List<String>());
                        TracksRelatedProgIds.Add(cc.Id, new List<String>());
                        TracksTypeLibIds.Add(cc.Id, new List<ComGuid>());
                        isNewContainer = true;
                    }
                    XmlNode comClassNode = XmlHelper.ChangeNamespace(cc.ToXmlNode("appv"), "appv",
                            package.GetNamespaceMap()["appvsp2"]);
                    if (cc.Bitness == ComPlatform.Win32) {
                        XmlNode n = package.AppendElement("x86", null, package.GetNamespaceMap()["appvsp2"], "appv");
                        XmlHelper.InsertNode(n, comClassNode, null, true);
                        if (isNewContainer) {
                            XmlHelper.InsertNode(ecc, n, null, true);
                        }
                        else {
                            XmlNode anchorNode = ecc.SelectSingleNode("appv:x64", xnm);
                            if (anchorNode != null) {
                                XmlHelper.InsertNode(ecc, n, anchorNode, false);
                            }
                            else {
                                XmlHelper.InsertNode(ecc, n, null, true);
                            }
                        }
                    }
                    else {
                        XmlNode n = package.AppendElement("x64", null, package.GetNamespaceMap()["appvsp2"], "appv");
                        XmlHelper.InsertNode(n, comClassNode, null, true);
                        if (isNewContainer) {
                            XmlHelper.InsertNode(ecc, n, null, true);
                        }
                        else {
                            // But we know the data is not messed up because we'll always build with
                            // x86 first then x64 so coming back here is going to be merging x64.
                            // In any case the code reflects this condition when coming in here.
                            XmlNode anchorNode = ecc.SelectSingleNode("appv:x86", xnm);
                            if (anchorNode != null) {
                                XmlHelper.InsertNode(ecc, n, anchorNode, true);
                            }
                            else {
                                XmlHelper.InsertNode(ecc, n, null, true);
                            }
                        }
                    }
                    // collect as many different progids as possible.
                    ccProgIds.Clear();
                    // by adding specified progid to index
                    foreach (ProgrammaticIdentifier pi in c.ProgIds) {
                        if ((pi.ClassId != null) &&
                            (cc.Id.Equals(pi.ClassId.Value)) &&
                            (!ccProgIds.ContainsKey(pi.Name)) &&
                            (!pi.IsExternalToAppVPackage) &&
                            (!TracksProgIds[cc.Id].Contains(pi.Name))) {
                            ccProgIds.Add(pi.Name, pi);
                        }
                    }
                    if ((cc.ProgId != null) &&
                        (!ccProgIds.ContainsKey(cc.ProgId.Name)) &&
                        (!cc.ProgId.IsExternalToAppVPackage) &&
                        (!TracksProgIds[cc.Id].Contains(cc.ProgId.Name))) {
                        ccProgIds.Add(cc.ProgId.Name, cc.ProgId);
                    }
                    // Add VI-ProgId:
                    // 1. if comclass has one
                    // 2. unless already added in (1)
                    // 3. unless skipping adding external references
                    if ((cc.VersionIndependentProgId != null) &&
                        (!ccProgIds.ContainsKey(cc.VersionIndependentProgId.Name)) &&
                        (!cc.VersionIndependentProgId.IsExternalToAppVPackage) &&
                        (!TracksProgIds[cc.Id].Contains(cc.VersionIndependentProgId.Name))) {
                        ccProgIds.Add(cc.VersionIndependentProgId.Name, cc.VersionIndependentProgId);
                    }
                    // by examining pis with VI IDs
                    foreach (ProgrammaticIdentifier pi in new List<ProgrammaticIdentifier>(ccProgIds.Values)) {
                        foreach (ProgrammaticIdentifier viPI in c.ProgIds) {
                            if ((viPI.CurrentVersionProgId != null) &&
                                (viPI.CurrentVersionProgId.Name.Equals(pi.Name)) &&
                                (!ccProgIds.ContainsKey(viPI.Name)) &&
                                !viPI.IsExternalToAppVPackage &&
                                !TracksProgIds[cc.Id].Contains(viPI.Name)) {
                                ccProgIds.Add(viPI.Name, viPI);
                            }
                        }
                    }
                    // Preserve progids that have already been added (because
                    // an element must be non-empty) from multiple executables
                    if (ccProgIds.Count > 0) {
                        XmlNode progIdsNode = ecc.SelectSingleNode("appv:ProgIds", xnm) ??
                            package.AppendElement("ProgIds", ecc, package.GetNamespaceMap()["appvsp2"], "appv");
                        foreach (ProgrammaticIdentifier pi in ccProgIds.Values) {
                            XmlHelper.InsertNode(progIdsNode, XmlHelper.ChangeNamespace(pi.ToXmlNode("appv", true), "appv",
                                package.GetNamespaceMap()["appvsp2"]), null, true);
                            TracksProgIds[cc.Id].Add(pi.Name);
                        }
                    }
                    // Next add typelibrary id if there is one and it is not external to the package:
                    // 1. and doesn't exists in list of id
                    if (((cc.TypeLibrary != null) && (!cc.TypeLibrary.IsExternalToAppVPackage)) &&
                        (!TracksTypeLibIds[cc.Id].Contains(cc.TypeLibrary.Id))) {
                        XmlNode typelibsNode = ecc.SelectSingleNode("appv:TypeLibraries", xnm) ??
                            package.AppendElement("TypeLibraries", ecc, package.GetNamespaceMap()["appvsp2"], "appv");
                        XmlHelper.InsertNode(typelibsNode, XmlHelper.ChangeNamespace(cc.TypeLibrary.ToXmlNode("appv"), "appv",
                            package.GetNamespaceMap()["appvsp2"]), null, true);
                        TracksTypeLibIds[cc.Id].Add(cc.TypeLibrary.Id);
                        if(cc.TypeLibrary.Id.IsValidGuid && (!externalTypeLibraries.Contains(cc.TypeLibrary.Id.GetValidGuid())))
                            externalTypeLibraries.Add(cc.TypeLibrary.Id.GetValidGuid());
                    }
                    // Lastly add AppId if there is one and if it is not external to the package:
                    // 2. and doesnt exist i entire list of added AppIds and
                    // 3. doesnt exist on this comclass container
                    if ((cc.AppId != null) &&
                        (!cc.AppId.IsExternalToAppVPackage) &&
                        (!TracksRelatedProgIds[cc.Id].Contains(cc.AppId.GetManifestId()))) {
                        XmlNode appIdsNode = ecc.SelectSingleNode("appv:AppIds", xnm) ??
                            package.AppendElement("AppIds", ecc, package.GetNamespaceMap()["appvsp2"], "appv");
                        XmlHelper.InsertNode(appIdsNode, XmlHelper.ChangeNamespace(cc.AppId.ToXmlNode("appv"), "appv",
                            package.GetNamespaceMap()["appvsp2"]), null, true);
                        TracksRelatedProgIds[cc.Id].Add(cc.AppId.GetManifestId());
                        if (!externalAppIds.Contains(cc.AppId.GetManifestId()))
                            externalAppIds.Add(cc.AppId.GetManifestId());
                    }
                    if (cc.Id.IsValidGuid)
                        if(!externalComClasses.Contains(cc.Id.GetValidGuid()))
                            externalComClasses.Add(cc.Id.GetValidGuid());
                }
            }
            return ecc;
        }

        /// <remarks>
        ///  The 'Subcategory' is mapped to the specific handler action type.
        /// </remarks>
        internal virtual XmlNode ToXml(String namespaceKey = "appvsp2") {
            XmlElement node = GetPackage().AppendElement("ShellExtension", null, GetPackage().GetNamespaceMap()[namespaceKey], "appv");
            switch (ExtensionType) {
                case ShellExtensionHandlerType.ColumnProvider:
                    GetPackage().AppendAttribute("Subcategory", node).InnerText = "ColumnHandler";
                    break;
                case ShellExtensionHandlerType.CopyHook:
                    GetPackage().AppendAttribute("Subcategory", node).InnerText = "CopyHookHandler";
                    break;
                case ShellExtensionHandlerType.DragAndDrop:
                    GetPackage().AppendAttribute("Subcategory", node).InnerText = "DragAndDropHandler";
                    break;
                case ShellExtensionHandlerType.PropertySheet:
                    GetPackage().AppendAttribute("Subcategory", node).InnerText = "PropertySheetHandler";
                    break;
                case ShellExtensionHandlerType.ShortcutMenu:
                    GetPackage().AppendAttribute("Subcategory", node).InnerText = "ContextMenuHandler";
                    break;
                case ShellExtensionHandlerType.ThumbnailImage:
                    GetPackage().AppendAttribute("Subcategory", node).InnerText = "ThumbnailImageHandler";
                    break;
                case ShellExtensionHandlerType.IconOverlay:
                    GetPackage().AppendAttribute("Subcategory", node).InnerText = "IconOverlayHandler";
                    break;
                case ShellExtensionHandlerType.Image:
                    GetPackage().AppendAttribute("Subcategory", node).InnerText = "ImageHandler";
                    break;
                case ShellExtensionHandlerType.Metadata:
                    GetPackage().AppendAttribute("Subcategory", node).InnerText = "PropertyHandler";
                    break;
                case ShellExtensionHandlerType.Infotip:
                    GetPackage().AppendAttribute("Subcategory", node).InnerText = "InfotipHandler";
                    break;
                case ShellExtensionHandlerType.Icon:
                    GetPackage().AppendAttribute("Subcategory", node).InnerText = "IconHandler";
                    break;
                case ShellExtensionHandlerType.StaticSearch:
                    GetPackage().AppendAttribute("Subcategory", node).InnerText = "StaticSearchHandler";
                    break;
                case ShellExtensionHandlerType.Search:
                    GetPackage().AppendAttribute("Subcategory", node).InnerText = "SearchHandler";
                    break;
                case ShellExtensionHandlerType.DropTarget:
                    GetPackage().AppendAttribute("Subcategory", node).InnerText = "DropTargetHandler";
                    break;
                case ShellExtensionHandlerType.DataObject:
                    GetPackage().AppendAttribute("Subcategory", node).InnerText = "DataObjectHandler";
                    break;
                case ShellExtensionHandlerType.ShellLink:
                    GetPackage().AppendAttribute("Subcategory", node).InnerText = "ShellLinkHandler";
                    break;
                case ShellExtensionHandlerType.ShellLinkAnsi:
                    GetPackage().AppendAttribute("Subcategory", node).InnerText = "ShellLinkAnsiHandler";
                    break;
                case ShellExtensionHandlerType.StructuredStorage:
                    GetPackage().AppendAttribute("Subcategory", node).InnerText = "StructuredStorageHandler";
                    break;
                default:
                    // Do nothing as we don't recognise the type
                    break;
            }
            GetPackage().AppendElement("Registration", node, null, "appv");
            if ((this.ImplementingClass32 != null) || (this.ImplementingClass64 != null)) {
                XmlNode externals = BuildExternalComclassContainer(GetPackage(), GetPackage().GetAttachedData(),
                    GetPackage().IntegrationSubsystems.ComSubsystem[this.SourceConfiguration],
                    this.ImplementingClass32, this.ImplementingClass64);
                XmlHelper.InsertNode(node, externals, null, true);
            }
            return node;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ShellExtension"/> class.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="extensionType">Type of the extension.</param>
        protected ShellExtension(AppVPackage container, ShellExtensionHandlerType extensionType) {
            SetPackage(container);
            this.ExtensionType = extensionType;
        }

        internal ShellExtension(XmlNode node, XmlNamespaceManager xnm, 
            AppVPackage package, ShellExtensionHandlerType extensionType, string configurationName = null)
            : this(package, extensionType) {

            SourceConfiguration = configurationName;

            if (!XmlHelper.IsAttributeDefined(node, "Subcategory"))
                throw new MissingAppxManifestAttributeException("Subcategory");

            SetAttachedData(new ClassIdHolder());
        }

        /// <summary>
        /// Creates a new <see cref="ShellExtension"/> instance cloned from an existing one and
        /// associated to a different configuration.
        /// </summary>
        /// <param name="targetConfiguration">The configuration the new instance should be associated to.</param>
        /// <returns>
        /// A new <see cref="ShellExtension"/> instance cloned from the current one and prepared to be used
        /// in the specified configuration.
        /// </returns>
        public virtual ShellExtension Clone(String targetConfiguration) {
            // Check configuration
            if (!String.IsNullOrEmpty(targetConfiguration) && !GetPackage().Sources.HasLoadedConfiguration(targetConfiguration)) {
                throw new ArgumentException("Specified configuration is not loaded", "targetConfiguration");
            }
            XmlNode manifest = ToXml();
            ShellExtension ext = new ShellExtension(manifest, GetPackage().GetAttachedData(), GetPackage(), ExtensionType);
            ext.SourceConfiguration = targetConfiguration;
            // Clone the guid-related objects
            if (this.ImplementingClass32 != null) {
                ComClass newComClass = null;
                if (GetPackage().IntegrationSubsystems.ComSubsystem[targetConfiguration].ExtComClassesX86.ContainsKey(this.ImplementingClass32.Id))
                    newComClass = GetPackage().IntegrationSubsystems.ComSubsystem[targetConfiguration].ExtComClassesX86[this.ImplementingClass32.Id];
                if (newComClass == null)
                    newComClass = this.ImplementingClass32.Clone(targetConfiguration);
                ext.ImplementingClass32 = newComClass;
            }
            if (this.ImplementingClass64 != null) {
                ComClass newComClass = null;
                if (GetPackage().IntegrationSubsystems.ComSubsystem[targetConfiguration].ExtComClassesX64.ContainsKey(this.ImplementingClass64.Id))
                    newComClass = GetPackage().IntegrationSubsystems.ComSubsystem[targetConfiguration].ExtComClassesX64[this.ImplementingClass64.Id];
                if (newComClass == null)
                    newComClass = this.ImplementingClass64.Clone(targetConfiguration);
                ext.ImplementingClass64 = newComClass;
            }
            return ext;
        }
    }
}
