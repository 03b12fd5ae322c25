/*
 * Moves the COM section of a package manifest between XML and a ComSubsystem. ImportComExtension
 * selects node sets under appv:COM and hands each set to a parser, which builds type library,
 * ProgId, AppId, interface and class objects into the subsystem's maps and lists and skips
 * duplicates; interfaces and classes keep separate Win32 and Win64 maps. ProgId and AppId parsing
 * also use the package's per-child-package maps, keyed by packageId or by the empty string.
 * ExportComExtension groups classes, then interfaces, by ID into AppV.COM extension elements that
 * hold their linked entries. It then writes standalone elements for the ProgIds, valid-GUID type
 * libraries and AppIds that nothing carried.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Xml;
using Lorvevo.LibV;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.IntegrationSubsystems;

#endregion

namespace Helpers
{
    /// <summary>
    /// A library of functions used to read and write the COM extensions of a package manifest.
    /// </summary>
    internal static class ComManifestLoader
    {
        /// <summary>
        /// Parses type library nodes from a set of XML nodes.
        /// </summary>
        /// <param name="typeLibraryNodes">The XML nodes to parse.</param>
        /// <param name="xmlNamespaceManager">The XML document's namespace manager.</param>
        /// <param name="package">The AppV package.</param>
        /// <param name="subsystem">The subsystem to add the type libraries to.</param>
        /// <param name="ignoreInvalid">True to skip entries with an invalid ID.</param>
        private static void ParseTypeLibraryNodes(XmlNodeList typeLibraryNodes, XmlNamespaceManager xmlNamespaceManager, AppVPackage package, ComSubsystem subsystem, bool ignoreInvalid)
        {
            // A null or empty list returns at once, so callers can pass the result of SelectNodes
            // for a section the manifest lacks.
            if (typeLibraryNodes == null || typeLibraryNodes.Count == 0) { return; }
            foreach (XmlNode node in typeLibraryNodes)
            {
                // Each TypeLibrary element must carry a TypeLibraryId child. A missing one throws
                // ArgumentException even when ignoreInvalid is true, because ignoreInvalid covers
                // only IDs that are present but fail to parse.
                XmlNode typeLibraryIdNode = node.SelectSingleNode("appv:TypeLibraryId", xmlNamespaceManager);
                if (typeLibraryIdNode == null)
                {
                    throw new ArgumentException("AppV.COM extension does not have required elements within", "typeLibraryNodes");
                }

                // Initialized so the variable is definitely assigned for the compiler; the catch
                // block either continues or throws, so this empty value never reaches the map
                // lookup below.
                ComGuid typeLibraryId = ComGuid.Empty;
                try
                {
                    // The ID text goes straight to the ComGuid constructor, and any exception it
                    // throws counts as an invalid ID.
                    typeLibraryId = new ComGuid(typeLibraryIdNode.InnerText);
                }
                catch (Exception exc)
                {
                    // With ignoreInvalid, the failure is recorded through InternalLogStore and
                    // only this entry is skipped. Otherwise the whole import stops with
                    // InvalidOperationException, and entries added earlier in this call stay in
                    // the subsystem.
                    if (ignoreInvalid)
                    {
                        InternalLogStore.Record(exc);
                        continue;
                    }
                    throw new InvalidOperationException("Invalid type library ID detected");
                }

                // The first entry for an ID wins: a later TypeLibrary with the same ID is dropped
                // without error, so the map and the list stay one-to-one. The ComTypeLibrary
                // constructor parses the whole element again, apart from the ID read above.
                if (!subsystem._typeLibraryMap.ContainsKey(typeLibraryId))
                {
                    ComTypeLibrary typeLibrary = new ComTypeLibrary(node, xmlNamespaceManager, package);
                    subsystem._typeLibraryMap.Add(typeLibraryId, typeLibrary);
                    subsystem._typeLibraryList.Add(typeLibrary);
                }
            }
        }

        /// <summary>
        /// Parses interface id nodes from a set of XML nodes.
        /// </summary>
        /// <param name="interfaceNodes">The XML nodes to parse.</param>
        /// <param name="xmlNamespaceManager">The XML document's namespace manager.</param>
        /// <param name="package">The AppV package.</param>
        /// <param name="platform">The COM platform.</param>
        /// <param name="subsystem">The subsystem to add the interfaces to.</param>
        /// <param name="ignoreInvalid">True to skip entries with an invalid ID.</param>
        private static void ParseInterfaceNodes(XmlNodeList interfaceNodes, XmlNamespaceManager xmlNamespaceManager, AppVPackage package, ComPlatform platform, ComSubsystem subsystem, bool ignoreInvalid)
        {
            // Same contract as ParseTypeLibraryNodes: empty input returns, a missing InterfaceId
            // throws ArgumentException, and an unparsable one is skipped or thrown according to
            // ignoreInvalid.
            if (interfaceNodes == null || interfaceNodes.Count == 0) { return; }
            foreach (XmlNode node in interfaceNodes)
            {
                XmlNode interfaceIdNode = node.SelectSingleNode("appv:InterfaceId", xmlNamespaceManager);
                if (interfaceIdNode == null)
                {
                    throw new ArgumentException("AppV.COM extension does not have required elements within", "interfaceNodes");
                }

                ComGuid interfaceId = ComGuid.Empty;
                try
                {
                    interfaceId = new ComGuid(interfaceIdNode.InnerText);
                }
                catch (Exception exc)
                {
                    if (ignoreInvalid)
                    {
                        InternalLogStore.Record(exc);
                        continue;
                    }
                    throw new InvalidOperationException("Invalid interface ID detected");
                }

                // Interfaces are deduplicated per platform. An IID seen under both x86 and x64
                // yields two ComInterface objects, one in each map, and both go into the shared
                // _interfaceList. Any platform value other than Win32 lands in the Win64 map.
                if (platform == ComPlatform.Win32)
                {
                    if (!subsystem._interfaceMapWin32.ContainsKey(interfaceId))
                    {
                        ComInterface interface32 = new ComInterface(node, xmlNamespaceManager, package);
                        // Platform is set after construction from the argument, so it reflects
                        // which section ImportComExtension selected the node from.
                        interface32.Platform = platform;
                        subsystem._interfaceMapWin32.Add(interfaceId, interface32);
                        subsystem._interfaceList.Add(interface32);
                    }
                }
                else
                {
                    if (!subsystem._interfaceMapWin64.ContainsKey(interfaceId))
                    {
                        ComInterface interface64 = new ComInterface(node, xmlNamespaceManager, package);
                        interface64.Platform = platform;
                        subsystem._interfaceMapWin64.Add(interfaceId, interface64);
                        subsystem._interfaceList.Add(interface64);
                    }
                }
            }
        }

        /// <summary>
        /// Parses class id nodes from a set of XML nodes.
        /// </summary>
        /// <param name="classNodes">The XML nodes to parse.</param>
        /// <param name="xmlNamespaceManager">The XML document's namespace manager.</param>
        /// <param name="package">The AppV package.</param>
        /// <param name="platform">The COM platform.</param>
        /// <param name="subsystem">The subsystem to add the classes to.</param>
        /// <param name="ignoreInvalid">True to skip entries with an invalid ID.</param>
        private static void ParseClassNodes(XmlNodeList classNodes, XmlNamespaceManager xmlNamespaceManager, AppVPackage package, ComPlatform platform, ComSubsystem subsystem, bool ignoreInvalid)
        {
            // Mirrors ParseInterfaceNodes, keyed on ClassId, with the platform stored in Bitness.
            // A repeated CLSID within one platform keeps the first entry, while the same CLSID
            // under both platforms gives two ComClass objects.
            if (classNodes == null || classNodes.Count == 0) { return; }
            foreach (XmlNode node in classNodes)
            {
                XmlNode classIdNode = node.SelectSingleNode("appv:ClassId", xmlNamespaceManager);
                if (classIdNode == null)
                {
                    throw new ArgumentException("AppV.COM extension does not have required elements within", "classNodes");
                }

                ComGuid classId = ComGuid.Empty;
                try
                {
                    classId = new ComGuid(classIdNode.InnerText);
                }
                catch (Exception exc)
                {
                    if (ignoreInvalid)
                    {
                        InternalLogStore.Record(exc);
                        continue;
                    }
                    throw new InvalidOperationException("Invalid class ID detected");
                }

                if (platform == ComPlatform.Win32)
                {
                    if (!subsystem._classMapWin32.ContainsKey(classId))
                    {
                        ComClass class32 = new ComClass(node, xmlNamespaceManager, package);
                        class32.Bitness = platform;
                        subsystem._classMapWin32.Add(classId, class32);
                        subsystem._classList.Add(class32);
                    }
                }
                else
                {
                    if (!subsystem._classMapWin64.ContainsKey(classId))
                    {
                        ComClass class64 = new ComClass(node, xmlNamespaceManager, package);
                        class64.Bitness = platform;
                        subsystem._classMapWin64.Add(classId, class64);
                        subsystem._classList.Add(class64);
                    }
                }
            }
        }

        /// <summary>
        /// Parses programmatic identifier nodes from a set of XML nodes.
        /// </summary>
        /// <param name="progIdNodes">The XML nodes to parse.</param>
        /// <param name="xmlNamespaceManager">The XML document's namespace manager.</param>
        /// <param name="package">The AppV package.</param>
        /// <param name="subsystem">The subsystem to add the programmatic identifiers to.</param>
        private static void ParseProgIdNodes(XmlNodeList progIdNodes, XmlNamespaceManager xmlNamespaceManager, AppVPackage package, ComSubsystem subsystem, ApplicationsSubsystem appsSubSystem, string packageId = null)
        {
            // ProgIds get no ID check and no ignoreInvalid handling; anything the
            // ProgrammaticIdentifier constructor or loaders throw propagates to the caller.
            if (progIdNodes == null || progIdNodes.Count == 0) { return; }
            foreach (XmlNode node in progIdNodes)
            {
                ProgrammaticIdentifier progId = new ProgrammaticIdentifier(package, node, xmlNamespaceManager);
                // The per-child-package map is looked up by the lower-cased name, so Foo.Bar and
                // foo.bar resolve to one object. When a match is found, the existing object
                // replaces the one just built. This method only reads that map and never adds to
                // it.
                if (package.IntegrationSubsystems.GetChildPackageData()[packageId ?? ""]._progIdMap.ContainsKey(progId.Name.ToLowerInvariant()))
                {
                    progId = package.IntegrationSubsystems.GetChildPackageData()[packageId ?? ""]._progIdMap[progId.Name.ToLowerInvariant()];
                }
                // Both loaders run on whichever object survived, so a reused ProgId is refreshed
                // with this node's data, including its class ID and protocol.
                progId.LoadFromXml(package, node, xmlNamespaceManager, appsSubSystem, packageId);
                progId.LoadClassIdAndProtocol(package, node, xmlNamespaceManager);

                // Membership is decided by ProgIds.Contains, so a reused object that is already
                // listed is not added a second time.
                if (!subsystem.ProgIds.Contains(progId))
                {
                    subsystem._progIdList.Add(progId);
                }
            }
        }

        /// <summary>
        /// Parses AppId nodes from a set of XML nodes.
        /// </summary>
        /// <param name="appIdNodes">The XML nodes to parse.</param>
        /// <param name="xmlNamespaceManager">The XML document's namespace manager.</param>
        /// <param name="package">The AppV package.</param>
        /// <param name="subsystem">The subsystem to add the AppIds to.</param>
        private static void ParseAppIdNodes(XmlNodeList appIdNodes, XmlNamespaceManager xmlNamespaceManager, AppVPackage package, ComSubsystem subsystem, string packageId = null)
        {
            // AppIds are keyed by GetAttachedData: the name when one is set, otherwise the ID text
            // upper-cased. The AppId constructor turns a Name that is a braced, hyphenated GUID
            // into the ID, so such a node is keyed by its ID.
            if (appIdNodes == null || appIdNodes.Count == 0) { return; }
            foreach (XmlNode node in appIdNodes)
            {
                AppId appId = new AppId(package, node, xmlNamespaceManager);
                // A duplicate key skips the entry entirely, so the first AppId with a given key is
                // the one held in both the map and _appIdList. Unlike ProgIds, an existing entry
                // is not reloaded from the later node.
                if (!package.IntegrationSubsystems.GetChildPackageData()[packageId ?? ""]._appIdMap.ContainsKey(appId.GetAttachedData()))
                {
                    package.IntegrationSubsystems.GetChildPackageData()[packageId ?? ""]._appIdMap.Add(appId.GetAttachedData(), appId);
                    subsystem._appIdList.Add(appId);
                }
            }
        }

        /// <summary>
        /// Parses the COM extension data from a node.
        /// </summary>
        /// <param name="node">The node to parse.</param>
        /// <param name="xmlNamespaceManager">The XML document's namespace manager.</param>
        /// <param name="package">The AppV package.</param>
        /// <param name="subsystem">The subsystem to add the COM data to.</param>
        internal static void ImportComExtension(XmlNode node, XmlNamespaceManager xmlNamespaceManager, AppVPackage package, ComSubsystem subsystem, ApplicationsSubsystem appsSubSystem, string packageId = null, bool ignoreInvalid = false)
        {
            // Each path is relative to the extension node, and an absent section yields an empty
            // list that the parser ignores. ignoreInvalid reaches only the type library, interface
            // and class parsers, the ones that read a required ID.
            XmlNodeList typeLibraryNodes = node.SelectNodes("appv:COM/appv:TypeLibraries/appv:TypeLibrary", xmlNamespaceManager);
            ParseTypeLibraryNodes(typeLibraryNodes, xmlNamespaceManager, package, subsystem, ignoreInvalid);

            XmlNodeList progIdNodes = node.SelectNodes("appv:COM/appv:ProgIds/appv:ProgId", xmlNamespaceManager);
            ParseProgIdNodes(progIdNodes, xmlNamespaceManager, package, subsystem, appsSubSystem, packageId);

            XmlNodeList appIdNodes = node.SelectNodes("appv:COM/appv:AppIds/appv:AppId", xmlNamespaceManager);
            ParseAppIdNodes(appIdNodes, xmlNamespaceManager, package, subsystem, packageId);

            // The x86 and x64 sections are parsed separately, with the platform passed explicitly;
            // that argument alone routes each entry into the Win32 or Win64 map.
            XmlNodeList x86InterfaceIdNodes = node.SelectNodes("appv:COM/appv:x86/appv:Interfaces/appv:Interface", xmlNamespaceManager);
            ParseInterfaceNodes(x86InterfaceIdNodes, xmlNamespaceManager, package, ComPlatform.Win32, subsystem, ignoreInvalid);

            XmlNodeList x64InterfaceIdNodes = node.SelectNodes("appv:COM/appv:x64/appv:Interfaces/appv:Interface", xmlNamespaceManager);
            ParseInterfaceNodes(x64InterfaceIdNodes, xmlNamespaceManager, package, ComPlatform.Win64, subsystem, ignoreInvalid);

            // Class elements sit directly under x86 or x64, whereas interfaces sit inside an
            // Interfaces wrapper there, hence the different paths.
            XmlNodeList x86ClassIdNodes = node.SelectNodes("appv:COM/appv:x86/appv:Class", xmlNamespaceManager);
            ParseClassNodes(x86ClassIdNodes, xmlNamespaceManager, package, ComPlatform.Win32, subsystem, ignoreInvalid);

            XmlNodeList x64ClassIdNodes = node.SelectNodes("appv:COM/appv:x64/appv:Class", xmlNamespaceManager);
            ParseClassNodes(x64ClassIdNodes, xmlNamespaceManager, package, ComPlatform.Win64, subsystem, ignoreInvalid);
        }

        /// <summary>
        /// Writes the subsystem's COM data as AppV.COM extension elements appended to node. The
        /// class pass and the interface pass each build one extension per distinct ID. The
        /// used-name and used-GUID lists filled during those passes then decide which ProgIds, type
        /// libraries and AppIds still need an extension of their own.
        /// </summary>
        internal static void ExportComExtension(XmlNode node, XmlNamespaceManager xmlNamespaceManager, AppVPackage package, ComSubsystem subsystem, ApplicationsSubsystem appsSubSystem)
        {
            List<Guid> classIdsUsed = new List<Guid>(subsystem.Classes.Count);
            // Package-wide records of what has already been written, read by the standalone passes
            // at the end. Type libraries are recorded only when their ID is a valid GUID.
            List<Guid> typeLibrariesUsed = new List<Guid>(subsystem.TypeLibraries.Count);
            List<string> progIdsUsed = new List<string>(subsystem.ProgIds.Count);
            List<string> appIdsUsed = new List<string>(subsystem.AppIds.Count);

            // A scratch list reused for each class and again for the leftover ProgIds. As a
            // SortedList it yields ProgIds in name order and rejects a repeated name, which the
            // ContainsKey checks below avoid.
            SortedList<string, ProgrammaticIdentifier> progIdsToWrite = new SortedList<string, ProgrammaticIdentifier>();
            
            List<XmlElement> comElementsToAppend = new List<XmlElement>(subsystem.Classes.Count);
            // Maps each class ID to the COM element created for it, so classes that share an ID
            // are merged into one element.
            SortedDictionary<ComGuid, XmlElement> classToXmlMap = new SortedDictionary<ComGuid, XmlElement>();

            // Per-CLSID records of what already sits under that CLSID's COM element, so a second
            // class with the same ID does not write the same AppId, ProgId or type library again.
            SortedDictionary<ComGuid, List<string>> appIdsReferencedForCLSID = new SortedDictionary<ComGuid, List<string>>();
            SortedDictionary<ComGuid, List<string>> progIdsWrittenToCLSID = new SortedDictionary<ComGuid, List<string>>();
            SortedDictionary<ComGuid, List<ComGuid>> typeLibrariesUsedForCLSID = new SortedDictionary<ComGuid, List<ComGuid>>();

            // Example: x86 class A and x64 class B share CLSID X, and x86 class C has CLSID Y. The
            // pass yields two extensions: one whose COM element holds both x86 and x64 for X, and
            // one holding x86 for Y.
            foreach (ComClass comObject in subsystem.Classes)
            {
                // A fresh extension element is built on every pass but is kept only when
                // appendClassNode is set. For a repeated ID it is discarded, and the content goes
                // into the COM element found in classToXmlMap.
                XmlElement outputNode = ManifestExtensionBase.CreateExtensionElement(xmlNamespaceManager, package, "AppV.COM", AppVFormatVersion.Version50, "appv");
                XmlElement comNode = null;
                bool appendClassNode = false;

                if (classToXmlMap.ContainsKey(comObject.Id))
                {
                    comNode = classToXmlMap[comObject.Id];
                }
                else
                {
                    // The three per-CLSID lists are created together with the map entry, so the
                    // later indexing by comObject.Id always finds them.
                    comNode = package.AppendElement("COM", outputNode, package.GetNamespaceMap()["appv"], "appv");
                    classToXmlMap.Add(comObject.Id, comNode);
                    appIdsReferencedForCLSID.Add(comObject.Id, new List<string>());
                    progIdsWrittenToCLSID.Add(comObject.Id, new List<string>());
                    typeLibrariesUsedForCLSID.Add(comObject.Id, new List<ComGuid>());
                    appendClassNode = true;
                }

                // The class's own XML is wrapped in a new x86 or x64 element, built with no parent
                // given, which is then placed under the COM element.
                XmlNode identifyingNode = comObject.ToXmlNode("appv");
                if (comObject.Bitness == ComPlatform.Win32)
                {
                    XmlNode node32Bit = package.AppendElement("x86", null, package.GetNamespaceMap()["appv"], "appv");
                    XmlConfigHelpers.AppendElementIfAbsent(node32Bit, identifyingNode, null, true);
                    if (appendClassNode)
                    {
                        XmlConfigHelpers.AppendElementIfAbsent(comNode, node32Bit, null, true);
                    }
                    else
                    {
                        // When this CLSID's element already has an x64 child, that child is passed
                        // as the reference node with a false flag, unlike the true used elsewhere.
                        // XmlConfigHelpers.AppendElementIfAbsent decides where x86 lands relative
                        // to it.
                        XmlNode node64Bit = comNode.SelectSingleNode("appv:x64", xmlNamespaceManager);
                        if (node64Bit != null)
                        {
                            XmlConfigHelpers.AppendElementIfAbsent(comNode, node32Bit, node64Bit, false);
                        }
                        else
                        {
                            XmlConfigHelpers.AppendElementIfAbsent(comNode, node32Bit, null, true);
                        }
                    }
                }
                else
                {
                    XmlNode node64Bit = package.AppendElement("x64", null, package.GetNamespaceMap()["appv"], "appv");
                    XmlConfigHelpers.AppendElementIfAbsent(node64Bit, identifyingNode, null, true);
                    if (appendClassNode)
                    {
                        XmlConfigHelpers.AppendElementIfAbsent(comNode, node64Bit, null, true);
                    }
                    else
                    {
                        // The 64-bit branch passes an existing x86 child as the reference with
                        // true, the same flag that the plain appends use.
                        XmlNode node32Bit = comNode.SelectSingleNode("appv:x86", xmlNamespaceManager);
                        if (node32Bit != null)
                        {
                            XmlConfigHelpers.AppendElementIfAbsent(comNode, node64Bit, node32Bit, true);
                        }
                        else
                        {
                            XmlConfigHelpers.AppendElementIfAbsent(comNode, node64Bit, null, true);
                        }
                    }
                }

                // Cleared for each class because the list is shared across iterations.
                progIdsToWrite.Clear();
                foreach (ProgrammaticIdentifier progId in subsystem.ProgIds)
                {
                    Nullable<ComGuid> progIdComClassId = progId.ClassId;
                    // Picks ProgIds whose class ID matches this class. It skips ProgIds external
                    // to the package, names already queued and names already written under this
                    // CLSID. ClassId is tested for a value first because it is nullable.
                    if (progIdComClassId.HasValue && (comObject.Id.Equals(progId.ClassId.Value)) && (!(progIdsToWrite.ContainsKey(progId.Name)) && (!progId.IsExternalToAppVPackage) && !progIdsWrittenToCLSID[comObject.Id].Contains(progId.Name)))
                    {
                        progIdsToWrite.Add(progId.Name, progId);
                    }
                }
                
                // The class's own ProgId and version-independent ProgId are queued under the same
                // rules, even when their ClassId does not point back at this class.
                if ((comObject.ProgId != null) && (!progIdsToWrite.ContainsKey(comObject.ProgId.Name)) && (!comObject.ProgId.IsExternalToAppVPackage) && !progIdsWrittenToCLSID[comObject.Id].Contains(comObject.ProgId.Name))
                {
                    progIdsToWrite.Add(comObject.ProgId.Name, comObject.ProgId);
                }

                if ((comObject.VersionIndependentProgId != null) && (!progIdsToWrite.ContainsKey(comObject.VersionIndependentProgId.Name)) && (!comObject.VersionIndependentProgId.IsExternalToAppVPackage) && !progIdsWrittenToCLSID[comObject.Id].Contains(comObject.VersionIndependentProgId.Name))
                {
                    progIdsToWrite.Add(comObject.VersionIndependentProgId.Name, comObject.VersionIndependentProgId);
                }

                // Iterates over a copy because entries are added to progIdsToWrite inside the
                // loop, and changing a SortedList while enumerating it throws. The copy also
                // limits expansion to one level: if Foo.Bar.2 is queued and Foo.Bar names it as
                // its current version, Foo.Bar is added, but ProgIds pointing at Foo.Bar are not.
                foreach (ProgrammaticIdentifier progId in new List<ProgrammaticIdentifier>(progIdsToWrite.Values))
                {
                    foreach (ProgrammaticIdentifier candidateProgId in subsystem.ProgIds)
                    {
                        if (candidateProgId.CurrentVersionProgId != null && candidateProgId.CurrentVersionProgId.Name.Equals(progId.Name) && !progIdsToWrite.ContainsKey(candidateProgId.Name) && (!candidateProgId.IsExternalToAppVPackage) && !progIdsWrittenToCLSID[comObject.Id].Contains(candidateProgId.Name))
                        {
                            progIdsToWrite.Add(candidateProgId.Name, candidateProgId);
                        }
                    }
                }

                if (progIdsToWrite.Count > 0)
                {
                    // The ProgIds container is reused when an earlier class with this ID already
                    // created it.
                    XmlNode progIdsContainer = comNode.SelectSingleNode("appv:ProgIds", xmlNamespaceManager);
                    if (progIdsContainer == null)
                    {
                        progIdsContainer = package.AppendElement("ProgIds", comNode, package.GetNamespaceMap()["appv"], "appv");
                    }

                    foreach (ProgrammaticIdentifier progId in progIdsToWrite.Values)
                    {
                        // Names are recorded both per CLSID and package-wide; the package-wide
                        // list keeps these ProgIds out of the leftover pass below.
                        XmlConfigHelpers.AppendElementIfAbsent(progIdsContainer, progId.ToXmlNode("appv", true), null, true);
                        progIdsWrittenToCLSID[comObject.Id].Add(progId.Name);
                        progIdsUsed.Add(progId.Name);
                    }
                }

                // A class's type library is written at most once per CLSID and never when it is
                // external to the package. The ?? reuses an existing TypeLibraries container or
                // creates one.
                if (comObject.TypeLibrary != null && !comObject.TypeLibrary.IsExternalToAppVPackage && !typeLibrariesUsedForCLSID[comObject.Id].Contains(comObject.TypeLibrary.Id))
                {
                    XmlNode typeLibraryContainer = comNode.SelectSingleNode("appv:TypeLibraries", xmlNamespaceManager) ?? package.AppendElement("TypeLibraries", comNode, package.GetNamespaceMap()["appv"], "appv");
                    XmlConfigHelpers.AppendElementIfAbsent(typeLibraryContainer, comObject.TypeLibrary.ToXml("appv"), null, true);
                    typeLibrariesUsedForCLSID[comObject.Id].Add(comObject.TypeLibrary.Id);
                    // Only valid-GUID IDs are recorded package-wide, so a type library with an
                    // invalid ID can appear under a class but is never considered by the
                    // standalone pass.
                    if (comObject.TypeLibrary.Id.IsValidGuid)
                    {
                        if (!typeLibrariesUsed.Contains(comObject.TypeLibrary.Id.GetValidGuid()))
                        {
                            typeLibrariesUsed.Add(comObject.TypeLibrary.Id.GetValidGuid());
                        }
                    }
                }

                // AppIds are matched by GetAttachedData, the name or else the upper-cased ID, both
                // per CLSID and package-wide.
                if (comObject.AppId != null && !comObject.AppId.IsExternalToAppVPackage && !appIdsReferencedForCLSID[comObject.Id].Contains(comObject.AppId.GetAttachedData()))
                {
                    XmlNode appIdsContainer = comNode.SelectSingleNode("appv:AppIds", xmlNamespaceManager) ?? package.AppendElement("AppIds", comNode, package.GetNamespaceMap()["appv"], "appv");
                    XmlConfigHelpers.AppendElementIfAbsent(appIdsContainer, comObject.AppId.ToXmlNode("appv"), null, true);
                    appIdsReferencedForCLSID[comObject.Id].Add(comObject.AppId.GetAttachedData());
                    if (!appIdsUsed.Contains(comObject.AppId.GetAttachedData()))
                    {
                        appIdsUsed.Add(comObject.AppId.GetAttachedData());
                    }
                }

                if (comObject.Id.IsValidGuid)
                {
                    if (!classIdsUsed.Contains(comObject.Id.GetValidGuid()))
                    {
                        classIdsUsed.Add(comObject.Id.GetValidGuid());
                    }
                }

                // Only the first class for an ID contributes its extension element. Later classes
                // with that ID wrote into its COM element through classToXmlMap, so the recorded
                // element already holds their content too.
                if (appendClassNode)
                {
                    comElementsToAppend.Add(outputNode);
                }
            }

            // Class extensions are appended to node only after the whole class pass, in the order
            // their IDs were first seen.
            foreach (XmlElement comElement in comElementsToAppend)
            {
                XmlConfigHelpers.AppendElementIfAbsent(node, comElement, null, true);
            }

            progIdsToWrite.Clear();

            // Each ProgId that no class wrote gets its own extension element containing just a
            // ProgIds entry, in name order from the SortedList.
            foreach (ProgrammaticIdentifier progId in subsystem.ProgIds)
            {
                if (!(progIdsUsed.Contains(progId.Name)))
                {
                    progIdsToWrite.Add(progId.Name, progId);
                }
            }

            if (progIdsToWrite.Count > 0)
            {
                foreach (ProgrammaticIdentifier progId in progIdsToWrite.Values)
                {
                    XmlElement outputNode = ManifestExtensionBase.CreateExtensionElement(xmlNamespaceManager, package, "AppV.COM", AppVFormatVersion.Version50, "appv");
                    XmlElement comNode = package.AppendElement("COM", outputNode, package.GetNamespaceMap()["appv"], "appv");
                    XmlNode progIdsContainer = package.AppendElement("ProgIds", comNode, package.GetNamespaceMap()["appv"], "appv");
                    XmlConfigHelpers.AppendElementIfAbsent(progIdsContainer, progId.ToXmlNode("appv", true), null, true);
                    XmlConfigHelpers.AppendElementIfAbsent(node, outputNode, null, true);
                    progIdsUsed.Add(progId.Name);
                }
            }

            // Reused for the interface extensions now that the class elements have been appended.
            comElementsToAppend.Clear();

            {
                // The interface pass mirrors the class pass and groups entries by interface ID. It
                // tracks only type libraries per ID, because interfaces carry no ProgIds or AppIds
                // here.
                SortedDictionary<ComGuid, XmlElement> interfaceToXmlMap = new SortedDictionary<ComGuid, XmlElement>();
                SortedDictionary<ComGuid, List<ComGuid>> typeLibrariesUsedForIID = new SortedDictionary<ComGuid, List<ComGuid>>();

                foreach (ComInterface comInterface in subsystem.Interfaces)
                {
                    XmlElement outputNode = ManifestExtensionBase.CreateExtensionElement(xmlNamespaceManager, package, "AppV.COM", AppVFormatVersion.Version50, "appv");
                    XmlElement comNode = null;
                    bool appendInterfaceNode = false;

                    if (interfaceToXmlMap.ContainsKey(comInterface.Id))
                    {
                        comNode = interfaceToXmlMap[comInterface.Id];
                    }
                    else
                    {
                        comNode = package.AppendElement("COM", outputNode, package.GetNamespaceMap()["appv"], "appv");
                        interfaceToXmlMap.Add(comInterface.Id, comNode);
                        typeLibrariesUsedForIID.Add(comInterface.Id, new List<ComGuid>());
                        appendInterfaceNode = true;
                    }

                    XmlNode identifyingNode = comInterface.ToXml("appv");
                    if (comInterface.Platform == ComPlatform.Win32)
                    {
                        XmlNode node32Bit = package.AppendElement("x86", null, package.GetNamespaceMap()["appv"], "appv");
                        // Unlike classes, each interface's XML goes inside an Interfaces element
                        // within the new x86 or x64 element.
                        XmlElement interfacesElement = package.AppendElement("Interfaces", node32Bit, package.GetNamespaceMap()["appv"], "appv");
                        XmlConfigHelpers.AppendElementIfAbsent(interfacesElement, identifyingNode, null, true);

                        if (appendInterfaceNode)
                        {
                            XmlConfigHelpers.AppendElementIfAbsent(comNode, node32Bit, null, true);
                        }
                        else
                        {
                            // Placement against an existing sibling follows the class pass: x64 as
                            // the reference with false for a 32-bit interface, and x86 as the
                            // reference with true for a 64-bit one.
                            XmlNode node64Bit = comNode.SelectSingleNode("appv:x64", xmlNamespaceManager);
                            if (node64Bit != null)
                            {
                                XmlConfigHelpers.AppendElementIfAbsent(comNode, node32Bit, node64Bit, false);
                            }
                            else
                            {
                                XmlConfigHelpers.AppendElementIfAbsent(comNode, node32Bit, null, true);
                            }
                        }
                    }
                    else  // 64-bit interface
                    {
                        XmlNode node64Bit = package.AppendElement("x64", null, package.GetNamespaceMap()["appv"], "appv");
                        XmlElement interfacesElement = package.AppendElement("Interfaces", node64Bit, package.GetNamespaceMap()["appv"], "appv");
                        XmlConfigHelpers.AppendElementIfAbsent(interfacesElement, identifyingNode, null, true);

                        if (appendInterfaceNode)
                        {
                            XmlConfigHelpers.AppendElementIfAbsent(comNode, node64Bit, null, true);
                        }
                        else
                        {
                            XmlNode node32Bit = comNode.SelectSingleNode("appv:x86", xmlNamespaceManager);
                            if (node32Bit != null)
                            {
                                XmlConfigHelpers.AppendElementIfAbsent(comNode, node64Bit, node32Bit, true);
                            }
                            else
                            {
                                XmlConfigHelpers.AppendElementIfAbsent(comNode, node64Bit, null, true);
                            }
                        }
                    }

                    // Type libraries reached through interfaces also count toward
                    // typeLibrariesUsed, which is why the standalone type library pass must run
                    // only after this loop.
                    if (comInterface.TypeLibrary != null && !comInterface.TypeLibrary.IsExternalToAppVPackage && !typeLibrariesUsedForIID[comInterface.Id].Contains(comInterface.TypeLibrary.Id))
                    {
                        XmlNode typeLibraryContainer = comNode.SelectSingleNode("appv:TypeLibraries", xmlNamespaceManager) ?? package.AppendElement("TypeLibraries", comNode, package.GetNamespaceMap()["appv"], "appv");
                        XmlConfigHelpers.AppendElementIfAbsent(typeLibraryContainer, comInterface.TypeLibrary.ToXml("appv"), null, true);
                        typeLibrariesUsedForIID[comInterface.Id].Add(comInterface.TypeLibrary.Id);
                        if (comInterface.TypeLibrary.Id.IsValidGuid)
                        {
                            if (!typeLibrariesUsed.Contains(comInterface.TypeLibrary.Id.GetValidGuid()))
                            {
                                typeLibrariesUsed.Add(comInterface.TypeLibrary.Id.GetValidGuid());
                            }
                        }
                    }

                    // As with classes, the extension is recorded only for the first interface with
                    // this ID; later ones filled its COM element through interfaceToXmlMap.
                    if (appendInterfaceNode)
                    {
                        comElementsToAppend.Add(outputNode);
                    }
                }

                // Interface extensions are appended after all class and leftover ProgId
                // extensions.
                foreach (XmlElement comElement in comElementsToAppend)
                {
                    XmlConfigHelpers.AppendElementIfAbsent(node, comElement, null, true);
                }

                {
                    // A type library gets a standalone extension only when its ID is a valid GUID
                    // and no class or interface wrote it, so libraries with invalid IDs are not
                    // written by this loop at all.
                    foreach (ComTypeLibrary typeLibrary in subsystem.TypeLibraries)
                    {
                        if (typeLibrary.Id.IsValidGuid)
                        {
                            if (!typeLibrariesUsed.Contains(typeLibrary.Id.GetValidGuid()))
                            {
                                XmlElement outputNode = ManifestExtensionBase.CreateExtensionElement(xmlNamespaceManager, package, "AppV.COM", AppVFormatVersion.Version50, "appv");
                                XmlElement comNode = package.AppendElement("COM", outputNode, package.GetNamespaceMap()["appv"], "appv");
                                XmlNode typeLibrariesContainer = package.AppendElement("TypeLibraries", comNode, package.GetNamespaceMap()["appv"], "appv");

                                XmlConfigHelpers.AppendElementIfAbsent(typeLibrariesContainer, typeLibrary.ToXml("appv"), null, true);
                                XmlConfigHelpers.AppendElementIfAbsent(node, outputNode, null, true);
                            }
                        }
                    }

                    // AppIds are compared by GetAttachedData with the keys written in the class
                    // pass, since interfaces never add to appIdsUsed. Each unwritten AppId gets
                    // its own extension holding an AppIds entry.
                    foreach (AppId appId in subsystem.AppIds)
                    {
                        if (!appIdsUsed.Contains(appId.GetAttachedData()))
                        {
                            XmlElement outputNode = ManifestExtensionBase.CreateExtensionElement(xmlNamespaceManager, package, "AppV.COM", AppVFormatVersion.Version50, "appv");
                            XmlElement comNode = package.AppendElement("COM", outputNode, package.GetNamespaceMap()["appv"], "appv");
                            XmlNode appIdsContainer = package.AppendElement("AppIds", comNode, package.GetNamespaceMap()["appv"], "appv");
                            XmlConfigHelpers.AppendElementIfAbsent(appIdsContainer, appId.ToXmlNode("appv"), null, true);
                            XmlConfigHelpers.AppendElementIfAbsent(node, outputNode, null, true);
                        }
                    }
                }
            }
        }
    }
}
