/*
 * Turns a browser plugin entry into a BrowserPlugin XML element and reads one back from a manifest
 * node. ToXml writes the element with a Subcategory taken from PluginType and an empty
 * Registration child for subclasses to fill. When a 32-bit or 64-bit implementing class is set, it
 * then appends the COM section built by BuildComObjectsRegistrationSubNode. That builder groups
 * classes by CLSID, places x86 content ahead of x64 content in a group, and writes each ProgId,
 * type library and AppId of a group once. The parsing constructor records the class ids in the
 * package's attached data and resolves the application, and CloneComClasses lets subclass clones
 * reuse the package's registered classes.
 */
using System;
using System.Collections.Generic;
using Lorvevo.LibV;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Helpers;
using System.Xml;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// ToXml is virtual: the toolbar and shortcut menu subclasses call it first and then add their
    /// own entry under the Registration element it creates.
    /// </summary>
    public class BrowserPluginExtension : AppVExtensionItem
    {
        /// <summary>
        /// Fixed by the protected constructor, since the setter is private, and read by ToXml to
        /// choose the Subcategory attribute.
        /// </summary>
        public BrowserPluginType PluginType { get; private set; }
        /// <summary>
        /// Either class may be null; when both are null, ToXml writes no COM section at all.
        /// </summary>
        public ComClass ImplementingClass32 { get; set; }
        public ComClass ImplementingClass64 { get; set; }
        /// <summary>
        /// The toolbar subclass writes this as its ToolBand Id; the serialization code in this
        /// class never reads it.
        /// </summary>
        public ComGuid Id { get; set; }
        /// <summary>
        /// Set by the parsing constructor from the ApplicationId element; ToXml here does not write
        /// it back out.
        /// </summary>
        public VirtualApplication Application { get; set; }

        /// <summary>
        /// Builds a fragment with one COM element per distinct CLSID among comClasses. Each element
        /// holds the class nodes under x86 or x64 and then, created on first need, ProgIds,
        /// TypeLibraries and AppIds lists. For example, a 32-bit and a 64-bit class that share one
        /// CLSID give a single COM element with x86 then x64. Two different CLSIDs give two COM
        /// elements. nsManager must map the appvsp2 prefix, or the child lookups below cannot find
        /// existing nodes.
        /// </summary>
        private static XmlNode BuildComObjectsRegistrationSubNode(AppVPackage package, XmlNamespaceManager nsManager, ComSubsystem comSubsystem, params ComClass[] comClasses)
        {
            // Holds the ProgIds gathered for the current class only; it is cleared for each class,
            // and keying by name drops repeats and keeps them in name order.
            SortedList<string, ProgrammaticIdentifier> localProgIdNamesList = new SortedList<string, ProgrammaticIdentifier>();
            XmlElement comGroup = null;
            // Each new COM element is added here, and the fragment is the return value.
            XmlDocumentFragment comGroups = package.GetDocument().CreateDocumentFragment();
            // The four dictionaries below are keyed by CLSID and are filled together when a group
            // is first created, so indexing them later with comClass.Id never misses.
            SortedDictionary<ComGuid, XmlElement> clsIdListsByGuid = new SortedDictionary<ComGuid, XmlElement>();
            // The AppId names, ProgId names and type library ids below record what a group already
            // holds, so a second class with the same CLSID does not write them again.
            SortedDictionary<ComGuid, List<string>> appIdNamesListByClassGuid = new SortedDictionary<ComGuid, List<string>>();
            SortedDictionary<ComGuid, List<string>> localProgIdNamesListByClassGuid = new SortedDictionary<ComGuid, List<string>>();
            SortedDictionary<ComGuid, List<ComGuid>> lclTypeLibraryIdsListByClassGuid = new SortedDictionary<ComGuid, List<ComGuid>>();

            foreach (ComClass comClass in comClasses)
            {
                // Null entries are skipped, which lets ToXml pass a missing 32-bit or 64-bit class
                // straight through.
                if (comClass != null)
                {
                    bool localClsIdIsNew = false;
                    // A second class with a CLSID already seen joins the existing group instead of
                    // opening a new one.
                    if (clsIdListsByGuid.ContainsKey(comClass.Id))
                    {
                        comGroup = clsIdListsByGuid[comClass.Id];
                    }
                    else
                    {
                        // The element is created without a parent here and attached to the
                        // fragment on the next line.
                        comGroup = package.AppendElement("COM", null, package.GetNamespaceMap()["appvsp2"], "appv");
                        comGroups.AppendChild(comGroup);
                        clsIdListsByGuid.Add(comClass.Id, comGroup);
                        appIdNamesListByClassGuid.Add(comClass.Id, new List<string>());
                        localProgIdNamesListByClassGuid.Add(comClass.Id, new List<string>());
                        lclTypeLibraryIdsListByClassGuid.Add(comClass.Id, new List<ComGuid>());
                        localClsIdIsNew = true;
                    }

                    // The class node is moved into the appvsp2 namespace so that it matches the
                    // surrounding COM elements.
                    XmlNode singleClassNode = XmlHelper.SetNamespace(comClass.ToXmlNode("appv"), "appv", package.GetNamespaceMap()["appvsp2"]);
                    // Only Win32 goes to x86; every other Bitness value is written under x64.
                    switch (comClass.Bitness)
                    {
                        case ComPlatform.Win32:
                            {
                                XmlNode x86SingleCLassNode = package.AppendElement("x86", null, package.GetNamespaceMap()["appvsp2"], "appv");
                                XmlHelper.InsertChild(x86SingleCLassNode, singleClassNode, null, true);
                                if (localClsIdIsNew)
                                {
                                    // Always add a new x86 node here.
                                    XmlHelper.InsertChild(comGroup, x86SingleCLassNode, null, true);
                                }
                                else
                                {
                                    // When a 64-bit class with this CLSID was handled first, the
                                    // x86 node goes in front of it to keep x86 first.
                                    XmlNode existingx64Node = comGroup.SelectSingleNode("appvsp2:x64", nsManager);
                                    if (existingx64Node != null)
                                    {
                                        // Insert our x86 node _before_ an existing x64 node.
                                        XmlHelper.InsertChild(comGroup, x86SingleCLassNode, existingx64Node, false);
                                    }
                                    else
                                    {
                                        // Append our new x86 node after any other x86 node that exists.
                                        XmlHelper.InsertChild(comGroup, x86SingleCLassNode, null, true);
                                    }
                                }

                                break;
                            }
                        default:
                            {
                                XmlNode x64SingleCLassNode = package.AppendElement("x64", null, package.GetNamespaceMap()["appvsp2"], "appv");
                                XmlHelper.InsertChild(x64SingleCLassNode, singleClassNode, null, true);
                                if (localClsIdIsNew)
                                {
                                    // Always add a new x64 node here.
                                    XmlHelper.InsertChild(comGroup, x64SingleCLassNode, null, true);
                                }
                                else
                                {
                                    XmlNode existingx86Node = comGroup.SelectSingleNode("appvsp2:x86", nsManager);
                                    if (existingx86Node != null)
                                    {
                                        // Insert our x64 node _after_ an existing x86 node.  We always want the x86 contents first, if its available.
                                        XmlHelper.InsertChild(comGroup, x64SingleCLassNode, existingx86Node, true);
                                    }
                                    else
                                    {
                                        // Append our new x64 node after any other x64 node that exists.
                                        XmlHelper.InsertChild(comGroup, x64SingleCLassNode, null, true);
                                    }
                                }
                                break;
                            }
                    }

                    // Make programmatic identifier list, without double entries
                    // and take care, that no double entries are written out.
                    localProgIdNamesList.Clear();

                    // First try to find prog ids with class ids fitting to comClass.
                    foreach (ProgrammaticIdentifier progId in comSubsystem.ProgIds)
                    {
                        // A ProgId with no ClassId cannot belong to any class and is passed over.
                        if (!progId.ClassId.HasValue) { continue; }
                        if (comClass.Id.Equals(progId.ClassId.Value))
                        {
                            // we have found a class id fitting:
                            // is it already a prog id fitting to that class id, or part of a different appv package?
                            if (!localProgIdNamesList.ContainsKey(progId.Name) && progId.IsExternalToAppVPackage == false)
                            {
                                // is it already contained in other entries with that very same class id?
                                if (!localProgIdNamesListByClassGuid[comClass.Id].Contains(progId.Name))
                                {
                                    // none of this, thus add it to our list with the other fitting prog ids.
                                    localProgIdNamesList.Add(progId.Name, progId);
                                }
                            }
                        }
                    }

                    // second check, whether the ProgId of the current class is contained already.
                    if (comClass.ProgId != null &&
                        !localProgIdNamesList.ContainsKey(comClass.ProgId.Name) &&
                        comClass.ProgId.IsExternalToAppVPackage == false &&
                        !localProgIdNamesListByClassGuid[comClass.Id].Contains(comClass.ProgId.Name))
                        // none of this, thus add it to our list with the other fitting prog ids.
                    {
                        // The list is keyed by name, so the ContainsKey check above is needed:
                        // SortedList.Add throws on a duplicate key.
                        localProgIdNamesList.Add(comClass.ProgId.Name, comClass.ProgId);
                    }

                    // third check, whether the prog id without version number of the current classes prog id is contained.
                    if (comClass.VersionIndependentProgId != null &&
                        !localProgIdNamesList.ContainsKey(comClass.VersionIndependentProgId.Name) &&
                        !comClass.VersionIndependentProgId.IsExternalToAppVPackage &&
                        !localProgIdNamesListByClassGuid[comClass.Id].Contains(comClass.VersionIndependentProgId.Name))
                        // none of this, thus add it to our list with the other fitting prog ids.
                    {
                        localProgIdNamesList.Add(comClass.VersionIndependentProgId.Name, comClass.VersionIndependentProgId);
                    }
                    
                    // Check now all our prog ids, whether there is a current version prog id that conforms to one of our Ids.
                    // If so, add that prog id as well.
                    foreach (ProgrammaticIdentifier tempProgId in new List<ProgrammaticIdentifier>(localProgIdNamesList.Values))
                    {
                        // The outer loop runs over a copy of the collected values because adding
                        // to the SortedList while enumerating it would throw. As a result, entries
                        // added in this pass are not scanned themselves, so only one level of
                        // CurrentVersionProgId links is followed.
                        foreach (ProgrammaticIdentifier additionalProgId in comSubsystem.ProgIds)
                        {
                            if ((additionalProgId.CurrentVersionProgId != null) &&
                                 additionalProgId.CurrentVersionProgId.Name.Equals(tempProgId.Name) &&
                                 !localProgIdNamesList.ContainsKey(additionalProgId.Name) &&
                                 additionalProgId.IsExternalToAppVPackage == false &&
                                 !localProgIdNamesListByClassGuid[comClass.Id].Contains(additionalProgId.Name))
                            {
                                localProgIdNamesList.Add(additionalProgId.Name, additionalProgId);
                            }
                        }
                    }

                    // add the found ProgId list to the node.
                    if (localProgIdNamesList.Count > 0)
                    {
                        // The ?? creates the ProgIds list on first use and reuses it when a later
                        // class with the same CLSID adds more names.
                        XmlNode progIdList = comGroup.SelectSingleNode("appvsp2:ProgIds", nsManager) ?? package.AppendElement("ProgIds", comGroup, package.GetNamespaceMap()["appvsp2"], "appv");
                        foreach (ProgrammaticIdentifier progId in localProgIdNamesList.Values)
                        {
                            XmlHelper.InsertChild(progIdList, XmlHelper.SetNamespace(progId.ToXmlNode("appv", true), "appv", package.GetNamespaceMap()["appvsp2"]), null, true);
                            // Recording each written name per CLSID is what makes the later checks
                            // skip names already present in the group.
                            localProgIdNamesListByClassGuid[comClass.Id].Add(progId.Name);
                        }
                    }

                    // insert the corresponding type library, if it is not part of a different appv package, and if it is not already
                    // contained into that list.
                    if (comClass.TypeLibrary != null && comClass.TypeLibrary.IsExternalToAppVPackage == false && !lclTypeLibraryIdsListByClassGuid[comClass.Id].Contains(comClass.TypeLibrary.Id))
                    {
                        // add the current type library to the comGroups TypeLibraryList
                        XmlNode typeLibList = comGroup.SelectSingleNode("appvsp2:TypeLibraries", nsManager) ?? package.AppendElement("TypeLibraries", comGroup, package.GetNamespaceMap()["appvsp2"], "appv");
                        // Type libraries are deduplicated by Id within the group, and ones
                        // external to the package are never written.
                        XmlHelper.InsertChild(typeLibList, XmlHelper.SetNamespace(comClass.TypeLibrary.ToXmlNode("appv"), "appv", package.GetNamespaceMap()["appvsp2"]), null, true);
                        lclTypeLibraryIdsListByClassGuid[comClass.Id].Add(comClass.TypeLibrary.Id);
                    }

                    // insert the corresponding app id, if it is not part of a different appv package, and if it is not already
                    // contained into that list.
                    if (comClass.AppId != null && comClass.AppId.IsExternalToAppVPackage == false && !appIdNamesListByClassGuid[comClass.Id].Contains(comClass.AppId.GetName()))
                    {
                        // add our appid
                        XmlNode appIdList = comGroup.SelectSingleNode("appvsp2:AppIds", nsManager) ?? package.AppendElement("AppIds", comGroup, package.GetNamespaceMap()["appvsp2"], "appv");
                        XmlHelper.InsertChild(appIdList, XmlHelper.SetNamespace(comClass.AppId.ToXmlNode("appv"), "appv", package.GetNamespaceMap()["appvsp2"]), null, true);
                        // AppIds are deduplicated by GetName(), not by object, so two AppId
                        // objects with the same name are written once.
                        appIdNamesListByClassGuid[comClass.Id].Add(comClass.AppId.GetName());
                    }
                }
            }

            // The fragment is empty when every entry of comClasses is null.
            return comGroups;
        }

        /// <summary>
        /// Builds the base BrowserPlugin element; a PluginType that matches none of the cases gets
        /// no Subcategory attribute.
        /// </summary>
        internal virtual XmlNode ToXml(String nsPrefix = "appvsp2")
        {
            XmlElement singleBrowserPluginNode = GetPackage().AppendElement("BrowserPlugin", null, GetPackage().GetNamespaceMap()[nsPrefix], "appv");

            switch (this.PluginType)
            {
                case BrowserPluginType.ToolbarButtonOrMenuItem:
                    {
                        GetPackage().AppendAttribute("Subcategory", singleBrowserPluginNode).InnerText = "BrowserExtension";
                        break;
                    }
                case BrowserPluginType.BrowserHelperObject:
                    {
                        GetPackage().AppendAttribute("Subcategory", singleBrowserPluginNode).InnerText = "BrowserHelperObject";
                        break;
                    }
                case BrowserPluginType.ExplorerBar:
                    {
                        GetPackage().AppendAttribute("Subcategory", singleBrowserPluginNode).InnerText = "ExplorerBar";
                        break;
                    }
                case BrowserPluginType.ShortcutMenu:
                    {
                        GetPackage().AppendAttribute("Subcategory", singleBrowserPluginNode).InnerText = "BrowserContextMenu";
                        break;
                    }
                case BrowserPluginType.Toolbar:
                    {
                        GetPackage().AppendAttribute("Subcategory", singleBrowserPluginNode).InnerText = "ToolBand";
                        break;
                    }
            }

            // The Registration child is left empty here; subclasses find it again with an appvsp2
            // XPath and add their entry to it.
            GetPackage().AppendElement("Registration", singleBrowserPluginNode, null, "appv");

            if (this.ImplementingClass32 != null || this.ImplementingClass64 != null)
            {
                // The COM data comes from the ComSubsystem of this entry's SourceConfiguration,
                // and the package's attached data serves as the namespace manager for the
                // builder's lookups.
                XmlHelper.InsertChild(singleBrowserPluginNode, BuildComObjectsRegistrationSubNode(GetPackage(), GetPackage().GetAttachedData(), GetPackage().IntegrationSubsystems.ComSubsystem[this.SourceConfiguration], this.ImplementingClass32, this.ImplementingClass64), null, true);
            }

            return singleBrowserPluginNode;
        }

        /// <summary>
        /// Used by subclasses; the package must be set here because ToXml and CloneComClasses reach
        /// everything through GetPackage().
        /// </summary>
        protected BrowserPluginExtension(AppVPackage container, BrowserPluginType pluginType)
        {
            SetPackage(container);
            PluginType = pluginType;
        }

        /// <summary>
        /// Reads a manifest node that uses the appv1.1 prefix, so nsManager must map it. COM
        /// classes are not resolved here: only their CLSIDs are kept in the attached data, the x86
        /// one as FirstId and the x64 one as SecondId.
        /// </summary>
        internal BrowserPluginExtension(XmlNode singleBrowserPluginAppExtensionNode, XmlNamespaceManager nsManager, AppVPackage package, ApplicationsSubsystem appSubsystem, BrowserPluginType pluginType, string sourceConfiguration=null)
            :this(package,pluginType)
        {
            // Kept so that ToXml and clones pick the ComSubsystem of the same configuration.
            this.SourceConfiguration = sourceConfiguration;

            // Extract Com classes
            XmlNode implementingClassNode32 = singleBrowserPluginAppExtensionNode.SelectSingleNode("appv1.1:COM/appv1.1:x86/appv1.1:Class/appv1.1:ClassId", nsManager);
            if (implementingClassNode32 != null)
            {
                // The pair is created once and then shared, so a node with both x86 and x64 ids
                // fills both fields of one object.
                if (GetAttachedData() == null)
                {
                    SetAttachedData(new ComGuidPair2());
                }
                ((ComGuidPair2)GetAttachedData()).FirstId = new ComGuid(implementingClassNode32.InnerText);
            }

            XmlNode implementingClassNode64 = singleBrowserPluginAppExtensionNode.SelectSingleNode("appv1.1:COM/appv1.1:x64/appv1.1:Class/appv1.1:ClassId", nsManager);
            if (implementingClassNode64 != null)
            {
                if (GetAttachedData() == null)
                {
                    SetAttachedData(new ComGuidPair2());
                }
                ((ComGuidPair2)GetAttachedData()).SecondId = new ComGuid(implementingClassNode64.InnerText);
            }

            // Extract Application Id, if any
            XmlNode applicationIdNode = singleBrowserPluginAppExtensionNode.SelectSingleNode("appv1.1:ApplicationId", nsManager);
            if (applicationIdNode != null)
            {
                // FindOrCreate resolves the id against the applications subsystem, which may
                // create a new application entry.
                this.Application = VirtualApplication.FindOrCreate(package, applicationIdNode.InnerText, appSubsystem);
            }
        }

        /// <summary>
        /// Sets the clone's implementing classes, preferring the instance already registered in the
        /// package under the same Id so the clone shares it. A private copy made with Clone(null)
        /// is used only when no registered class is found.
        /// </summary>
        protected void CloneComClasses(BrowserPluginExtension cloneTarget)
        {
            if (this.ImplementingClass32 != null)
            {
                ComClass newClass32 = null;
                if (this.GetPackage().IntegrationSubsystems.ComSubsystem.Internal.classIds32.ContainsKey(this.ImplementingClass32.Id))
                {
                    newClass32 = this.GetPackage().IntegrationSubsystems.ComSubsystem.Internal.classIds32[this.ImplementingClass32.Id];
                }
                if (newClass32 == null)
                {
                    newClass32 = this.ImplementingClass32.Clone(null);
                }
                cloneTarget.ImplementingClass32 = newClass32;
            }

            if (this.ImplementingClass64 != null)
            {
                ComClass newClass64 = null;
                // The 64-bit class is looked up in the separate 64-bit table, so a CLSID
                // registered only for 32 bits still gets a copy here.
                if (this.GetPackage().IntegrationSubsystems.ComSubsystem.Internal.classIds64.ContainsKey(this.ImplementingClass64.Id))
                {
                    newClass64 = this.GetPackage().IntegrationSubsystems.ComSubsystem.Internal.classIds64[this.ImplementingClass64.Id];
                }
                if (newClass64 == null)
                {
                    newClass64 = this.ImplementingClass64.Clone(null);
                }
                cloneTarget.ImplementingClass64 = newClass64;
            }
        }

    }
}
