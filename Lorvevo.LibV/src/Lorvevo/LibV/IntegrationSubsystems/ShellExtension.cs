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

        static XmlNode BuildExternalComclassContainer(AppVPackage package, XmlNamespaceManager xnm, ComSubsystem comSubsystem, params ComClass[] classes) {
            List<Guid> externalComClasses = new List<Guid>(classes.Length);
            List<Guid> externalTypeLibraries = new List<Guid>(classes.Length);
            List<string> externalAppIds = new List<string>(10);
            SortedList<string, ProgrammaticIdentifier> comClassProgIds = new SortedList<string,ProgrammaticIdentifier>();
            XmlElement comContainer = null;
            XmlDocumentFragment comContainers = package.GetDocument().CreateDocumentFragment();
            SortedDictionary<ComGuid, XmlElement> TracksExternalCC
                = new SortedDictionary<ComGuid, XmlElement>();
            SortedDictionary<ComGuid, List<String>> TracksProgIds
                = new SortedDictionary<ComGuid, List<String>>();
            SortedDictionary<ComGuid, List<String>> TracksAppIds
                = new SortedDictionary<ComGuid, List<String>>();
            SortedDictionary<ComGuid, List<ComGuid>> TracksTypeLibIds
                = new SortedDictionary<ComGuid, List<ComGuid>>();
            // First build external container as prescribed:
            //   1. per architecture
            //   2. per comclass
            //   3. acquiring external progids of form:
            //     a. specified by comclass
            //     b. other version independent progids in comSubsystem associated to comclass guid
            //     c. all progids in comSubsystem container, associated to comclass guid of form 
            //        VersionIndependentProgId.VersionProgId[].CurrentVersion
            //        as specified by 9.3.5.4 of OpenDocument.pdf and
            //        http://msdn.microsoft.com/en-us/library/windows/desktop/cc144066.aspx#registration_Element.
            // Added any app ids pertaining to comclass
            // Add any type libraries pertaining to comclass        
            foreach (ComClass comClass in classes) {
                if (comClass != null) {
                    // Look for previously built comclass container
                    //   1. for first comclass, create one
                    //   2. for all proceeding comclass examine all comclasses in container if
                    //      already folded and only fold new bitness, 
                    //      else if folded but wrong bitness no problem
                    bool isNewContainer = false;
                    if (TracksExternalCC.ContainsKey(comClass.Id)) {
                        comContainer = TracksExternalCC[comClass.Id];
                    }
                    else {
                        comContainer = package.AppendElement("COM", null, package.GetNamespaceMap()["appvsp2"], "appv");
                        comContainers.AppendChild(comContainer);
                        TracksExternalCC.Add(comClass.Id, comContainer);
                        TracksProgIds.Add(comClass.Id, new List<String>());
                        TracksAppIds.Add(comClass.Id, new List<String>());
                        TracksTypeLibIds.Add(comClass.Id, new List<ComGuid>());
                        isNewContainer = true;
                    }
                    XmlNode comClassNode = XmlHelper.ChangeNamespace(comClass.ToXmlNode("appv"), "appv",
                            package.GetNamespaceMap()["appvsp2"]);
                    if (comClass.Bitness == ComPlatform.Win32) {
                        XmlNode bitnessNode = package.AppendElement("x86", null, package.GetNamespaceMap()["appvsp2"], "appv");
                        XmlHelper.InsertNode(bitnessNode, comClassNode, null, true);
                        if (isNewContainer) {
                            XmlHelper.InsertNode(comContainer, bitnessNode, null, true);
                        }
                        else {
                            XmlNode anchorNode = comContainer.SelectSingleNode("appvsp2:x64", xnm);
                            if (anchorNode != null) {
                                XmlHelper.InsertNode(comContainer, bitnessNode, anchorNode, false);
                            }
                            else {
                                XmlHelper.InsertNode(comContainer, bitnessNode, null, true);
                            }
                        }
                    }
                    else {
                        XmlNode bitnessNode = package.AppendElement("x64", null, package.GetNamespaceMap()["appvsp2"], "appv");
                        XmlHelper.InsertNode(bitnessNode, comClassNode, null, true);
                        if (isNewContainer) {
                            XmlHelper.InsertNode(comContainer, bitnessNode, null, true);
                        }
                        else {
                            // But we know the data is not messed up because we'll always build with
                            // x86 first then x64 so coming back here is going to be merging x64.
                            // In any case the code reflects this condition when coming in here.
                            XmlNode anchorNode = comContainer.SelectSingleNode("appvsp2:x86", xnm);
                            if (anchorNode != null) {
                                XmlHelper.InsertNode(comContainer, bitnessNode, anchorNode, true);
                            }
                            else {
                                XmlHelper.InsertNode(comContainer, bitnessNode, null, true);
                            }
                        }
                    }
                    // collect as many different progids as possible.
                    comClassProgIds.Clear();
                    // by adding specified progid to index
                    foreach (ProgrammaticIdentifier pi in comSubsystem.ProgIds) {
                        if ((pi.ClassId != null) &&
                            (comClass.Id.Equals(pi.ClassId.Value)) &&
                            (!comClassProgIds.ContainsKey(pi.Name)) &&
                            (!pi.IsExternalToAppVPackage) &&
                            (!TracksProgIds[comClass.Id].Contains(pi.Name))) {
                            comClassProgIds.Add(pi.Name, pi);
                        }
                    }
                    if ((comClass.ProgId != null) &&
                        (!comClassProgIds.ContainsKey(comClass.ProgId.Name)) &&
                        (!comClass.ProgId.IsExternalToAppVPackage) &&
                        (!TracksProgIds[comClass.Id].Contains(comClass.ProgId.Name))) {
                        comClassProgIds.Add(comClass.ProgId.Name, comClass.ProgId);
                    }
                    // Add VI-ProgId:
                    // 1. if comclass has one
                    // 2. unless already added in (1)
                    // 3. unless skipping adding external references
                    if ((comClass.VersionIndependentProgId != null) &&
                        (!comClassProgIds.ContainsKey(comClass.VersionIndependentProgId.Name)) &&
                        (!comClass.VersionIndependentProgId.IsExternalToAppVPackage) &&
                        (!TracksProgIds[comClass.Id].Contains(comClass.VersionIndependentProgId.Name))) {
                        comClassProgIds.Add(comClass.VersionIndependentProgId.Name, comClass.VersionIndependentProgId);
                    }
                    // by examining pis with VI IDs
                    foreach (ProgrammaticIdentifier pi in new List<ProgrammaticIdentifier>(comClassProgIds.Values)) {
                        foreach (ProgrammaticIdentifier viPI in comSubsystem.ProgIds) {
                            if ((viPI.CurrentVersionProgId != null) &&
                                (viPI.CurrentVersionProgId.Name.Equals(pi.Name)) &&
                                (!comClassProgIds.ContainsKey(viPI.Name)) &&
                                !viPI.IsExternalToAppVPackage &&
                                !TracksProgIds[comClass.Id].Contains(viPI.Name)) {
                                comClassProgIds.Add(viPI.Name, viPI);
                            }
                        }
                    }
                    // Preserve progids that have already been added (because
                    // an element must be non-empty) from multiple executables
                    if (comClassProgIds.Count > 0) {
                        XmlNode progIdsNode = comContainer.SelectSingleNode("appvsp2:ProgIds", xnm) ??
                            package.AppendElement("ProgIds", comContainer, package.GetNamespaceMap()["appvsp2"], "appv");
                        foreach (ProgrammaticIdentifier pi in comClassProgIds.Values) {
                            XmlHelper.InsertNode(progIdsNode, XmlHelper.ChangeNamespace(pi.ToXmlNode("appv", true), "appv",
                                package.GetNamespaceMap()["appvsp2"]), null, true);
                            TracksProgIds[comClass.Id].Add(pi.Name);
                        }
                    }
                    // Next add typelibrary id if there is one and it is not external to the package:
                    // 1. and doesn't exists in list of id
                    if (((comClass.TypeLibrary != null) && (!comClass.TypeLibrary.IsExternalToAppVPackage)) &&
                        (!TracksTypeLibIds[comClass.Id].Contains(comClass.TypeLibrary.Id))) {
                        XmlNode typelibsNode = comContainer.SelectSingleNode("appvsp2:TypeLibraries", xnm) ??
                            package.AppendElement("TypeLibraries", comContainer, package.GetNamespaceMap()["appvsp2"], "appv");
                        XmlHelper.InsertNode(typelibsNode, XmlHelper.ChangeNamespace(comClass.TypeLibrary.ToXmlNode("appv"), "appv",
                            package.GetNamespaceMap()["appvsp2"]), null, true);
                        TracksTypeLibIds[comClass.Id].Add(comClass.TypeLibrary.Id);
                        if(comClass.TypeLibrary.Id.IsValidGuid && (!externalTypeLibraries.Contains(comClass.TypeLibrary.Id.GetValidGuid())))
                            externalTypeLibraries.Add(comClass.TypeLibrary.Id.GetValidGuid());
                    }
                    // Lastly add AppId if there is one and if it is not external to the package:
                    // 2. and doesnt exist i entire list of added AppIds and
                    // 3. doesnt exist on this comclass container
                    if ((comClass.AppId != null) &&
                        (!comClass.AppId.IsExternalToAppVPackage) &&
                        (!TracksAppIds[comClass.Id].Contains(comClass.AppId.GetManifestId()))) {
                        XmlNode appIdsNode = comContainer.SelectSingleNode("appvsp2:AppIds", xnm) ??
                            package.AppendElement("AppIds", comContainer, package.GetNamespaceMap()["appvsp2"], "appv");
                        XmlHelper.InsertNode(appIdsNode, XmlHelper.ChangeNamespace(comClass.AppId.ToXmlNode("appv"), "appv",
                            package.GetNamespaceMap()["appvsp2"]), null, true);
                        TracksAppIds[comClass.Id].Add(comClass.AppId.GetManifestId());
                        if (!externalAppIds.Contains(comClass.AppId.GetManifestId()))
                            externalAppIds.Add(comClass.AppId.GetManifestId());
                    }
                    if (comClass.Id.IsValidGuid)
                        if(!externalComClasses.Contains(comClass.Id.GetValidGuid()))
                            externalComClasses.Add(comClass.Id.GetValidGuid());
                }
            }
            return comContainers;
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
