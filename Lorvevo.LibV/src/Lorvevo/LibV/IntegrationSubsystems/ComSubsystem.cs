/*
 * Keeps one configuration's COM registrations and settings. Classes and interfaces are held both
 * in insertion-ordered lists and in per-platform maps sorted by GUID, and the Add and Remove
 * overloads keep the list and map in step. Type libraries follow the same pattern through a
 * collection view. ProgIds and AppIds live only in lists. Mode and the two integration flags are
 * read from the COM element by ReadConfiguration and written back by EncodeManifest or
 * EncodeDynamicConfiguration through the shared WriteSettings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// COM registrations of one configuration: classes and interfaces per platform, type
    /// libraries, ProgIds and AppIds, and how the client integrates them (Mode).
    /// </summary>
    public class ComSubsystem : PackageExtensionSubsystemsBase<ComClass>
    {
        /// <summary>
        /// Integrated, IntegrateAll and Manual share one value, so parsing any of the three names
        /// yields Integrated.
        /// </summary>
        public enum ComSubsystemMode
        {
            Isolated,
            Integrated,
            Off,
            IntegrateAll = Integrated,
            Manual = Integrated
        }

        /// <summary>
        /// Type libraries by id, enumerated as type libraries.
        /// </summary>
        public sealed class TypeLibraryCollection : IEnumerable<ComTypeLibrary>
        {
            /// <summary>
            /// The view holds no items of its own; every member reads or writes the owner's type
            /// library map and list.
            /// </summary>
            private readonly ComSubsystem owner;

            internal TypeLibraryCollection(ComSubsystem owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// Count comes from the list, while lookups go through the map; the two stay equal only
            /// when changes go through Add here or the owner's Add and Remove.
            /// </summary>
            public int Count { get { return owner._typeLibraryList.Count; } }

            public bool ContainsKey(ComGuid id) { return owner._typeLibraryMap.ContainsKey(id); }

            public ComTypeLibrary this[ComGuid id] { get { return owner._typeLibraryMap[id]; } }

            public void Add(ComGuid id, ComTypeLibrary typeLibrary)
            {
                // The map is written first, so a duplicate id throws from the sorted dictionary
                // before the list is touched and no half-added entry is left behind.
                owner._typeLibraryMap.Add(id, typeLibrary);
                owner._typeLibraryList.Add(typeLibrary);
            }

            /// <summary>
            /// Enumeration follows insertion order from the list, not the GUID order of the map.
            /// </summary>
            public IEnumerator<ComTypeLibrary> GetEnumerator() { return owner._typeLibraryList.GetEnumerator(); }

            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        }

        /// <summary>
        /// Each map is sorted by ComGuid with the default comparer, so lookups and map enumeration
        /// go in GUID order.
        /// </summary>
        internal readonly IDictionary<ComGuid, ComTypeLibrary> _typeLibraryMap = new SortedDictionary<ComGuid, ComTypeLibrary>();
        internal readonly List<ComTypeLibrary> _typeLibraryList = new List<ComTypeLibrary>();
        /// <summary>
        /// Interfaces and classes have separate 32-bit and 64-bit maps, so the same GUID can be
        /// registered once per platform.
        /// </summary>
        internal readonly IDictionary<ComGuid, ComInterface> _interfaceMapWin32 = new SortedDictionary<ComGuid, ComInterface>();
        internal readonly IDictionary<ComGuid, ComInterface> _interfaceMapWin64 = new SortedDictionary<ComGuid, ComInterface>();
        internal readonly List<ComInterface> _interfaceList = new List<ComInterface>();
        internal readonly IDictionary<ComGuid, ComClass> _classMapWin32 = new SortedDictionary<ComGuid, ComClass>();
        internal readonly IDictionary<ComGuid, ComClass> _classMapWin64 = new SortedDictionary<ComGuid, ComClass>();
        internal readonly List<ComClass> _classList = new List<ComClass>();
        internal readonly List<ProgrammaticIdentifier> _progIdList = new List<ProgrammaticIdentifier>();
        internal readonly List<AppId> _appIdList = new List<AppId>();
        private readonly TypeLibraryCollection typeLibraries;

        public ComSubsystemMode Mode { get; set; }

        /// <summary>Integrated mode: in-process servers are integrated too (off by default).</summary>
        public bool IntegrateInProcessCom { get; set; }

        /// <summary>Integrated mode: out-of-process servers are integrated (on by default).</summary>
        public bool IntegrateOutOfProcessCom { get; set; }

        /// <summary>
        /// Classes, Interfaces, ProgIds and AppIds return the live lists without a wrapper; editing
        /// one directly changes only the list, not the maps that Add consults.
        /// </summary>
        public IList<ComClass> Classes { get { return _classList; } }

        public IList<ComInterface> Interfaces { get { return _interfaceList; } }

        public IList<ProgrammaticIdentifier> ProgIds { get { return _progIdList; } }

        public IList<AppId> AppIds { get { return _appIdList; } }

        public TypeLibraryCollection TypeLibraries { get { return typeLibraries; } }

        internal TypeLibraryCollection Typelibs { get { return typeLibraries; } }

        /// <summary>32-bit classes by CLSID.</summary>
        public IDictionary<ComGuid, ComClass> Classes32 { get { return _classMapWin32; } }

        /// <summary>64-bit classes by CLSID.</summary>
        public IDictionary<ComGuid, ComClass> Classes64 { get { return _classMapWin64; } }

        /// <summary>
        /// These internal names are aliases for the same two class maps; each returns the live
        /// dictionary.
        /// </summary>
        internal IDictionary<ComGuid, ComClass> ClassIds { get { return _classMapWin32; } }
        internal IDictionary<ComGuid, ComClass> ClassIds64 { get { return _classMapWin64; } }
        internal IDictionary<ComGuid, ComClass> classIds32 { get { return _classMapWin32; } }
        internal IDictionary<ComGuid, ComClass> classIds64 { get { return _classMapWin64; } }
        internal IDictionary<ComGuid, ComClass> x86Classes { get { return _classMapWin32; } }
        internal IDictionary<ComGuid, ComClass> x64Classes { get { return _classMapWin64; } }
        internal IDictionary<ComGuid, ComClass> ExtComClassesX86 { get { return _classMapWin32; } }
        internal IDictionary<ComGuid, ComClass> ExtComClassesX64 { get { return _classMapWin64; } }

        internal ComSubsystem(AppVPackage package, string configuration)
            : base(package, configuration)
        {
            // IntegrateInProcessCom keeps its default of false; only the out-of-process flag
            // starts true.
            typeLibraries = new TypeLibraryCollection(this);
            Mode = ComSubsystemMode.Isolated;
            IntegrateOutOfProcessCom = true;
        }

        /// <summary>
        /// Reads the COM element: Mode and the IntegratedCOMAttributes of integrated mode.
        /// </summary>
        internal void ReadConfiguration(XmlNode subsystemNode, XmlNamespaceManager nsmgr)
        {
            DecodeConfiguration(subsystemNode, nsmgr);
            if (XmlHelper.HasAttribute(subsystemNode, "Mode"))
            {
                ComSubsystemMode mode;
                // The parse ignores case, so "manual" or "INTEGRATED" both become Integrated; a
                // value that matches no name throws instead of leaving the default.
                if (!Enum.TryParse(XmlHelper.GetAttribute(subsystemNode, "Mode"), true, out mode))
                    throw new InvalidAppxManifestAttributeDataException("Mode");
                Mode = mode;
            }
            XmlNode attributesNode = subsystemNode.SelectSingleNode("appv:IntegratedCOMAttributes", nsmgr);
            if (attributesNode != null)
            {
                // When the attribute is absent, ReadFlag returns null and the ?? keeps the current
                // value. For example, a node with only InProcessEnabled="True" leaves
                // OutOfProcessEnabled at its constructor default of true.
                IntegrateOutOfProcessCom = ReadFlag(attributesNode, "OutOfProcessEnabled") ?? IntegrateOutOfProcessCom;
                IntegrateInProcessCom = ReadFlag(attributesNode, "InProcessEnabled") ?? IntegrateInProcessCom;
            }
        }

        private static bool? ReadFlag(XmlNode node, string name)
        {
            if (!XmlHelper.HasAttribute(node, name))
                return null;
            bool value;
            // bool.TryParse accepts "true" or "false" in any case but not "1" or "yes", which
            // throw here.
            if (!bool.TryParse(XmlHelper.GetAttribute(node, name), out value))
                throw new InvalidAppxManifestAttributeDataException(name);
            return value;
        }

        /// <summary>
        /// The settings may come from another subsystem, but the elements are always created
        /// through this subsystem's package.
        /// </summary>
        private void WriteSettings(XmlElement comNode, ComSubsystem settings)
        {
            // Integrated shares its value with the IntegrateAll and Manual aliases, whose names the schema doesn't take.
            XmlHelper.SetAttribute(comNode, "Mode", settings.Mode == ComSubsystemMode.Integrated ? "Integrated" : settings.Mode.ToString(), null);
            // IntegratedCOMAttributes is written only in Integrated mode, and both flags are
            // always spelled out.
            if (settings.Mode == ComSubsystemMode.Integrated)
            {
                XmlElement attributes = GetPackage().AppendElement("IntegratedCOMAttributes", comNode, null, "appv");
                XmlHelper.SetAttribute(attributes, "OutOfProcessEnabled", settings.IntegrateOutOfProcessCom ? "true" : "false", null);
                XmlHelper.SetAttribute(attributes, "InProcessEnabled", settings.IntegrateInProcessCom ? "true" : "false", null);
            }
        }

        internal void EncodeManifest(XmlNode packageNode, XmlNamespaceManager nsmgr, ComSubsystem settings)
        {
            // Unlike the extension subsystems, the COM element is written whatever the subsystem's
            // state; a null settings argument falls back to this subsystem's own values.
            XmlElement comNode = GetPackage().AppendElement("COM", null, GetPackage().GetNamespaceMap()["appv"], "appv");
            WriteSettings(comNode, settings ?? this);
            XmlHelper.AppendChild(packageNode, comNode, null, true);
        }

        /// <summary>
        /// Fills the COM element of a configuration template (replacing what it held).
        /// </summary>
        internal void EncodeDynamicConfiguration(XmlNode subsystemsNode, XmlNamespaceManager nsmgr, ComSubsystem settings)
        {
            XmlElement comNode = subsystemsNode.SelectSingleNode("appv:COM", nsmgr) as XmlElement;
            // A template without a COM element is left unchanged.
            if (comNode == null)
                return;
            // RemoveAll clears both the attributes and the children, so nothing from the template
            // survives beside what WriteSettings writes.
            comNode.RemoveAll();
            WriteSettings(comNode, settings ?? this);
        }

        public override ComClass Add(ComClass comClass)
        {
            if (comClass == null)
                return null;
            // Any bitness other than Win64 goes to the 32-bit map.
            IDictionary<ComGuid, ComClass> map = comClass.Bitness == ComPlatform.Win64 ? _classMapWin64 : _classMapWin32;
            // A class whose GUID is already mapped for that platform is not stored; the stored
            // instance is returned in place of the caller's object.
            if (map.ContainsKey(comClass.Id))
                return map[comClass.Id];
            map.Add(comClass.Id, comClass);
            _classList.Add(comClass);
            return comClass;
        }

        public ComTypeLibrary Add(ComTypeLibrary typeLibrary)
        {
            if (typeLibrary == null)
                return null;
            // As with classes, a known id returns the stored library, so TypeLibraryCollection.Add
            // is never reached with a duplicate from here.
            if (_typeLibraryMap.ContainsKey(typeLibrary.Id))
                return _typeLibraryMap[typeLibrary.Id];
            typeLibraries.Add(typeLibrary.Id, typeLibrary);
            return typeLibrary;
        }

        public ComInterface Add(ComInterface comInterface)
        {
            if (comInterface == null)
                return null;
            IDictionary<ComGuid, ComInterface> map = comInterface.Platform == ComPlatform.Win64 ? _interfaceMapWin64 : _interfaceMapWin32;
            if (map.ContainsKey(comInterface.Id))
                return map[comInterface.Id];
            map.Add(comInterface.Id, comInterface);
            _interfaceList.Add(comInterface);
            return comInterface;
        }

        public ProgrammaticIdentifier Add(ProgrammaticIdentifier progId)
        {
            // Unlike the other overloads, this always returns the argument, even when an equal
            // ProgId was already listed and this one was not added.
            if (progId != null && !_progIdList.Contains(progId))
                _progIdList.Add(progId);
            return progId;
        }

        public override void Remove(ComClass comClass)
        {
            if (comClass == null)
                return;
            _classList.Remove(comClass);
            IDictionary<ComGuid, ComClass> map = comClass.Bitness == ComPlatform.Win64 ? _classMapWin64 : _classMapWin32;
            // The map entry is removed only when it holds this very instance, so removing a
            // different object with the same GUID leaves the stored class mapped.
            if (map.ContainsKey(comClass.Id) && ReferenceEquals(map[comClass.Id], comClass))
                map.Remove(comClass.Id);
        }

        public void Remove(ComInterface comInterface)
        {
            if (comInterface == null || !_interfaceList.Remove(comInterface))
                return;
            // Both platform maps are checked, but each drops its entry only when it holds this
            // exact instance.
            foreach (var map in new[] { _interfaceMapWin32, _interfaceMapWin64 })
            {
                if (map.ContainsKey(comInterface.Id) && ReferenceEquals(map[comInterface.Id], comInterface))
                    map.Remove(comInterface.Id);
            }
        }

        public void Remove(ComTypeLibrary typeLibrary)
        {
            // A library that is not in the list returns early without touching the map.
            if (typeLibrary == null || !_typeLibraryList.Remove(typeLibrary))
                return;
            if (_typeLibraryMap.ContainsKey(typeLibrary.Id) && ReferenceEquals(_typeLibraryMap[typeLibrary.Id], typeLibrary))
                _typeLibraryMap.Remove(typeLibrary.Id);
        }

        /// <summary>
        /// Removes the ProgId; with clearReferences, classes pointing at it lose the link.
        /// </summary>
        public void Remove(ProgrammaticIdentifier progId, bool clearReferences)
        {
            // References are cleared only when the list actually removed the ProgId; passing
            // clearReferences with an unlisted ProgId changes nothing.
            if (progId == null || !_progIdList.Remove(progId) || !clearReferences)
                return;
            // Both the ProgId and the VersionIndependentProgId links are compared by reference, so
            // a class holding an equal but separate ProgId object keeps it.
            foreach (ComClass comClass in _classList)
            {
                if (ReferenceEquals(comClass.ProgId, progId))
                    comClass.ProgId = null;
                if (ReferenceEquals(comClass.VersionIndependentProgId, progId))
                    comClass.VersionIndependentProgId = null;
            }
        }

        /// <summary>
        /// Removes the AppId; with clearReferences, classes pointing at it lose the link.
        /// </summary>
        public void Remove(AppId appId, bool clearReferences)
        {
            // The list removal uses AppId.Equals, which compares names, or GUIDs when the name is
            // empty. An argument that only has the same name can therefore remove the listed
            // AppId, while the clearing loop below matches only the argument's own reference.
            if (appId == null || !_appIdList.Remove(appId) || !clearReferences)
                return;
            foreach (ComClass comClass in _classList)
            {
                if (ReferenceEquals(comClass.AppId, appId))
                    comClass.AppId = null;
            }
        }
    }
}
