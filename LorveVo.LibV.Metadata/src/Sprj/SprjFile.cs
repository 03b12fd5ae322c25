/*
 * Reads and writes a sequencer project document. CreateInstance walks a parsed XML tree rooted at
 * SEQUENCERPROJECT and fills the properties of a new SprjFile, and CreateXml builds a matching
 * tree from those properties. Defaults, parser substitutions and exclusions, and deleted objects
 * are each handed to their element class's own CreateInstance and CreateXml. The embedded OSD
 * document travels as escaped text and is handled by OsdFile. The public constructors build a
 * fresh project instead: they fill exclusions and defaults from built-in tables and, when given an
 * SftPackage, take the project version and substitutions from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using LorveVo.LibV.Metadata;
using LorveVo.LibV.Metadata.Structures;
using LorveVo.LibV.Metadata.Osd;
using LorveVo.LibV.Metadata.Exceptions;
using LorveVo.LibV.Structures;
namespace LorveVo.LibV.Metadata.Sprj {
    /// <summary>
    /// All state lives in plain settable properties; the list properties are the live lists that
    /// CreateXml walks, so a caller that edits a returned list changes what gets written.
    /// </summary>
    public class SprjFile : MetadataFileBase {
        /// <summary>
        /// Set to UTF-8 without a byte-order mark by the protected constructor and carried across
        /// by the copy constructor.
        /// </summary>
        private System.Text.Encoding encoding;
		private bool useUtf8Bom;
		private string projectVersion;
		private string sftFilename;
		/// <summary>
		/// Unlike the other lists this one gets no empty default, so it stays null until a
		/// constructor or CreateInstance assigns it; CreateXml reads its Count and needs it
		/// non-null.
		/// </summary>
		private System.Collections.Generic.IList<string> osdFilenames;
		private System.Collections.Generic.IList<SprjDefaultElement> defaults;
		private System.Collections.Generic.IList<SprjExclusionElement> exclusions;
		private System.Collections.Generic.IList<SprjSubstitutionElement> substitutions;
		private System.Collections.Generic.IList<SprjDeletedObjectElement> deletedObjects;
		/// <summary>
		/// Parsed from the text of DEFAULTOSD; stays null when that element is missing or empty,
		/// and CreateXml then writes an empty DEFAULTOSD element.
		/// </summary>
		private LorveVo.LibV.Metadata.Osd.OsdFile defaultOsd;
		/// <summary>
		/// Both stay null unless PACKAGEROOTFOLDER carries non-empty Longname or Shortname
		/// attributes; CreateXml writes that element only when at least one of them is non-null.
		/// </summary>
		private string rootFolderNameLong;
		private string rootFolderNameShort;
		public System.Text.Encoding Encoding {
            get {
                return encoding;
            }

            set {
                encoding = value;
            }
        }

		public bool UseUtf8Bom {
            get {
                return useUtf8Bom;
            }

            set {
                useUtf8Bom = value;
            }
        }

		public string ProjectVersion {
            get {
                return projectVersion;
            }

            set {
                projectVersion = value;
            }
        }

		public string SftFilename {
            get {
                return sftFilename;
            }

            set {
                sftFilename = value;
            }
        }

		public System.Collections.Generic.IList<string> OsdFilenames {
            get {
                return osdFilenames;
            }

            set {
                osdFilenames = value;
            }
        }

		public System.Collections.Generic.IList<SprjDefaultElement> Defaults {
            get {
                return defaults;
            }

            set {
                defaults = value;
            }
        }

		public System.Collections.Generic.IList<SprjExclusionElement> Exclusions {
            get {
                return this.exclusions;
            }

            set {
                this.exclusions = value;
            }
        }

		public System.Collections.Generic.IList<SprjSubstitutionElement> Substitutions {
            get {
                return substitutions;
            }

            set {
                substitutions = value;
            }
        }

		public System.Collections.Generic.IList<SprjDeletedObjectElement> DeletedObjects {
            get {
                return deletedObjects;
            }

            set {
                deletedObjects = value;
            }
        }

		public LorveVo.LibV.Metadata.Osd.OsdFile DefaultOsd {
            get {
                return defaultOsd;
            }

            set {
                defaultOsd = value;
            }
        }

		public string RootFolderNameLong {
            get {
                return rootFolderNameLong;
            }

            set {
                rootFolderNameLong = value;
            }
        }

		public string RootFolderNameShort {
            get {
                return rootFolderNameShort;
            }

            set {
                rootFolderNameShort = value;
            }
        }	
        /// <summary>
        /// Builds an SprjFile from an already loaded document: required parts (root, Version,
        /// PACKAGEFILE and its Path) throw SprjFileException when absent, while each optional
        /// section replaces a property only when it is present.
        /// </summary>
        protected static SprjFile CreateInstance(XmlDocument sprjXml) {
            try {
                // The absolute XPath means the document element itself must be named
                // SEQUENCERPROJECT, matched case-sensitively; a differently named root fails here.
                XmlNode sprjElement = sprjXml.SelectSingleNode("/SEQUENCERPROJECT");
                if (sprjElement == null)
                    throw new SprjFileException("XML is not valid SPRJ file.");

                XmlAttribute projectVersionAttribute = sprjElement.Attributes["Version"];
                if (projectVersionAttribute == null)
                    throw new SprjFileException("XML is not valid SPRJ file.");

                SprjFile sprj = new SprjFile();
                sprj.ProjectVersion = projectVersionAttribute.InnerText;

                // A missing PACKAGEFILE gets its own message, unlike the generic one used for the
                // other structural failures.
                XmlNode packageFileElement = sprjElement.SelectSingleNode("PACKAGEFILE");
                if (packageFileElement == null)
                    throw new SprjFileException("SPRJ file does not refer to any SFT file.");

                XmlAttribute sftPathAttribute = packageFileElement.Attributes["Path"];
                if (sftPathAttribute == null)
                    throw new SprjFileException("XML is not valid SPRJ file.");

                sprj.SftFilename = sftPathAttribute.InnerText;

                // Every SHORTCUT must carry a Path attribute; one without it aborts the whole load
                // rather than being skipped, and the list is pre-sized to the node count.
                XmlNodeList shortcutsNodes = sprjElement.SelectNodes("SHORTCUTS/SHORTCUT");
                if (shortcutsNodes != null) {
                    sprj.OsdFilenames = new List<string>(shortcutsNodes.Count);
                    foreach (XmlNode shortcutNode in shortcutsNodes) {
                        XmlAttribute shortcutPathAttribute = shortcutNode.Attributes["Path"];
                        if (shortcutPathAttribute == null)
                            throw new SprjFileException("XML is not valid SPRJ file.");

                        sprj.OsdFilenames.Add(shortcutPathAttribute.InnerText);
                   }
                }

                // Assigning here replaces the empty list made by the protected constructor; each
                // DEFAULT node is parsed by SprjDefaultElement.CreateInstance, whose exceptions
                // pass straight up.
                XmlNodeList defaultsElements = sprjElement.SelectNodes("DEFAULTS/DEFAULT");
                if (defaultsElements != null) {
                    sprj.Defaults = new List<SprjDefaultElement>(defaultsElements.Count);
                    foreach (XmlNode defaultNode in defaultsElements)                        
                        sprj.Defaults.Add(SprjDefaultElement.CreateInstance(defaultNode));
                }

                // Substitutions and exclusions share the PARSERITEMS parent but are selected
                // separately, so a file with EXCLUSION before SUBSTITUTION is written back by
                // CreateXml with all substitutions first.
                XmlNodeList substitutionsElements = sprjElement.SelectNodes("PARSERITEMS/SUBSTITUTION");
                if (substitutionsElements != null) {
                    sprj.Substitutions = new List<SprjSubstitutionElement>(substitutionsElements.Count);
                    foreach (XmlNode substitutionNode in substitutionsElements)                        
                        sprj.Substitutions.Add(SprjSubstitutionElement.CreateInstance(substitutionNode));
                }

                XmlNodeList exclusionsElements = sprjElement.SelectNodes("PARSERITEMS/EXCLUSION");
                if (exclusionsElements != null) {
                    sprj.Exclusions = new List<SprjExclusionElement>(exclusionsElements.Count);
                    foreach (XmlNode exclusionNode in exclusionsElements)                        
                        sprj.Exclusions.Add(SprjExclusionElement.CreateInstance(exclusionNode));
                }

                // The element text is a complete OSD XML document; InnerText returns it with
                // entities unescaped, so it can be parsed again as its own document.
                XmlNode defaultOsdHtmlElement = sprjElement.SelectSingleNode("DEFAULTOSD");
                if (defaultOsdHtmlElement != null && !String.IsNullOrEmpty(defaultOsdHtmlElement.InnerText)) {
                    XmlDocument defaultOsdXml = new XmlDocument();
                    // With no resolver, LoadXml does not fetch external DTDs or entities named in
                    // the embedded text; malformed text still throws XmlException, which ends the
                    // load.
                    defaultOsdXml.XmlResolver = null;
                    defaultOsdXml.LoadXml(defaultOsdHtmlElement.InnerText);
                    OsdFile defaultOsdFile = OsdFile.CreateInstance(defaultOsdXml);
                    sprj.DefaultOsd = defaultOsdFile;
                }

                XmlNodeList deletedObjectsElements = sprjElement.SelectNodes("DELETEDOBJECTS/DELETEDOBJECT");
                if (deletedObjectsElements != null) {
                    sprj.DeletedObjects = new List<SprjDeletedObjectElement>(deletedObjectsElements.Count);
                    foreach (XmlNode deletedObjectElement in deletedObjectsElements)                        
                        sprj.DeletedObjects.Add(SprjDeletedObjectElement.CreateInstance(deletedObjectElement));
                }

                // The section is optional, and an attribute that is present but empty leaves the
                // matching property null rather than an empty string.
                XmlNode packageRootFolderElement = sprjElement.SelectSingleNode("PACKAGEROOTFOLDER");
                if (packageRootFolderElement != null) {
                    XmlAttribute rootFolderLonnameAttribute = packageRootFolderElement.Attributes["Longname"];
                    if (rootFolderLonnameAttribute != null && !String.IsNullOrEmpty(rootFolderLonnameAttribute.InnerText))
                        sprj.RootFolderNameLong = rootFolderLonnameAttribute.InnerText;

                    XmlAttribute rootFolderShortnameAttribute = packageRootFolderElement.Attributes["Shortname"];
                    if (rootFolderShortnameAttribute != null && !String.IsNullOrEmpty(rootFolderShortnameAttribute.InnerText))
                        sprj.RootFolderNameShort = rootFolderShortnameAttribute.InnerText;
                }

                return sprj;
            }
            catch(Exception ex) {
                // Every failure, whether an SprjFileException or an exception from XML parsing or
                // an element class, reaches the caller; no partly filled object is returned.
                throw ex;
            }      
        }     

        /// <summary>
        /// Produces a new document from the current properties in a fixed child order: PACKAGEFILE,
        /// SHORTCUTS, DEFAULTS, PARSERITEMS, DEFAULTOSD, DELETEDOBJECTS, then the optional
        /// PACKAGEROOTFOLDER.
        /// </summary>
        protected XmlDocument CreateXml() {
            try {
                XmlDocument xml = new XmlDocument();

                // The declaration is version 1.0 with standalone="no" and no encoding attribute.
                xml.AppendChild(xml.CreateXmlDeclaration("1.0", null, "no"));
                XmlElement sprjElement = xml.CreateElement("SEQUENCERPROJECT");

                // An empty ProjectVersion leaves out the Version attribute, and CreateInstance
                // rejects a document without it, so such an object does not load back.
                if (!String.IsNullOrEmpty(ProjectVersion)) {
                    XmlAttribute projectVersionAttribute = xml.CreateAttribute("Version");
                    projectVersionAttribute.Value = ProjectVersion;
                    sprjElement.Attributes.Append(projectVersionAttribute);
                }

                // PACKAGEFILE is always written; its Path comes from SftFilename as it stands.
                XmlElement packageFileElement = xml.CreateElement("PACKAGEFILE");
                XmlAttribute sftPathAttribute = xml.CreateAttribute("Path");
                sftPathAttribute.Value = SftFilename;
                packageFileElement.Attributes.Append(sftPathAttribute);
                sprjElement.AppendChild(packageFileElement);

                // The container is appended even when it has no children, so reading the output
                // back yields an empty list rather than leaving the property unset.
                XmlElement shortcutsElement = xml.CreateElement("SHORTCUTS");
                // Reading Count requires OsdFilenames to be non-null; the Count checks below
                // likewise need Defaults, Substitutions, Exclusions and DeletedObjects non-null.
                if (OsdFilenames.Count > 0) {
                    foreach (string osdFilename in OsdFilenames) {
                        XmlElement shortcutElement = xml.CreateElement("SHORTCUT");
                        XmlAttribute shortcutPathAttribute = xml.CreateAttribute("Path");
                        shortcutPathAttribute.Value = osdFilename;
                        shortcutElement.Attributes.Append(shortcutPathAttribute);
                        shortcutsElement.AppendChild(shortcutElement);
                    }
                }
                sprjElement.AppendChild(shortcutsElement);

                XmlElement defaultsElement = xml.CreateElement("DEFAULTS");
                if (Defaults.Count > 0) {
                    foreach (SprjDefaultElement defaultElement in Defaults)                        
                        defaultsElement.AppendChild(defaultElement.CreateXml(xml));
                }
                sprjElement.AppendChild(defaultsElement);

                // All substitutions are appended before any exclusion, whatever order they had
                // when loaded.
                XmlElement parserItemsElement = xml.CreateElement("PARSERITEMS");
                if (Substitutions.Count > 0) {
                    foreach (SprjSubstitutionElement substitutionElement in Substitutions)                        
                        parserItemsElement.AppendChild(substitutionElement.CreateXml(xml));
                }
                if (Exclusions.Count > 0) {
                    foreach (SprjExclusionElement exclusionElement in Exclusions)                        
                        parserItemsElement.AppendChild(exclusionElement.CreateXml(xml));
                }
                sprjElement.AppendChild(parserItemsElement);

                XmlElement defaultOsdHtmlElement = xml.CreateElement("DEFAULTOSD");
                // The OSD is built inside this document and only its OuterXml string is stored as
                // element text, so it is escaped on output and unescaped and reparsed by
                // CreateInstance.
                if (DefaultOsd != null)
                    defaultOsdHtmlElement.InnerText = DefaultOsd.CreateXml(xml).OuterXml;
                sprjElement.AppendChild(defaultOsdHtmlElement);

                XmlElement deletedObjectsElement = xml.CreateElement("DELETEDOBJECTS");
                if (DeletedObjects.Count > 0){
                    foreach (SprjDeletedObjectElement substitutionElement in DeletedObjects){                        
                        deletedObjectsElement.AppendChild(substitutionElement.CreateXml(xml));
                    }
                }
                sprjElement.AppendChild(deletedObjectsElement);

                // When either name is set, both attributes are written, the unset one taking the
                // property's null value.
                if (RootFolderNameLong != null || RootFolderNameShort != null) {
                    XmlElement packageRootFolderElement = xml.CreateElement("PACKAGEROOTFOLDER");

                    XmlAttribute rootFolderLongnameAttribute = xml.CreateAttribute("Longname");
                    rootFolderLongnameAttribute.Value = RootFolderNameLong;
                    packageRootFolderElement.Attributes.Append(rootFolderLongnameAttribute);

                    XmlAttribute rootFolderShortnameAttribute = xml.CreateAttribute("Shortname");
                    rootFolderShortnameAttribute.Value = RootFolderNameShort;
                    packageRootFolderElement.Attributes.Append(rootFolderShortnameAttribute);
                    sprjElement.AppendChild(packageRootFolderElement);
                }

                // The root is attached last, after the declaration, so the declaration stays the
                // first node of the document.
                xml.AppendChild(sprjElement);
                return xml;
            }
            catch (Exception ex) {
                throw ex;
            }
        }
        
        /// <summary>
        /// Gives every list except OsdFilenames an empty instance so CreateXml can count them, and
        /// sets the UTF-8, no-BOM defaults; public constructors chain here first.
        /// </summary>
        protected SprjFile() {
            Defaults = new List<SprjDefaultElement>();
            Exclusions = new List<SprjExclusionElement>();
            Substitutions = new List<SprjSubstitutionElement>();
            DeletedObjects = new List<SprjDeletedObjectElement>();
            Encoding = System.Text.Encoding.UTF8;
            UseUtf8Bom = false;
        }
        /// <summary>
        /// The copy shares the same list and OsdFile instances as the source, so editing a list
        /// through either object changes what both serialize.
        /// </summary>
        protected SprjFile(SprjFile sprj) {
            DefaultOsd = sprj.DefaultOsd;
            Defaults = sprj.Defaults;
            DeletedObjects = sprj.DeletedObjects;
            Encoding = sprj.Encoding;
            UseUtf8Bom = sprj.UseUtf8Bom;
            Exclusions = sprj.Exclusions;
            Substitutions = sprj.Substitutions;
            OsdFilenames = sprj.OsdFilenames;
            ProjectVersion = sprj.ProjectVersion;
            SftFilename = sprj.SftFilename;
        }
        /// <summary>
        /// Replaces Exclusions with a built-in set; tokens such as %CSIDL_APPDATA% are stored
        /// unexpanded, and any exception is swallowed, leaving whatever entries were added before
        /// it.
        /// </summary>
        public void LoadDefaultExclusions() {
            try { // Thou shall not crash the sequencer!
                Exclusions = new List<SprjExclusionElement>();
                // Context tells where an exclusion applies: VirtualFilesystem for file paths,
                // VirtualRegistry for registry keys, Both for the two temp locations.
                Exclusions.Add(new SprjExclusionElement(@"%CSIDL_APPDATA%\Microsoft\Crypto", SprjParserItemContext.VirtualFilesystem, SprjParserItemType.System));
                Exclusions.Add(new SprjExclusionElement(@"%CSIDL_COMMON_APPDATA%\Microsoft\Crypto", SprjParserItemContext.VirtualFilesystem, SprjParserItemType.System));
                Exclusions.Add(new SprjExclusionElement(@"%CSIDL_COMMON_APPDATA%\Microsoft\Search\Data", SprjParserItemContext.VirtualFilesystem, SprjParserItemType.System));
                Exclusions.Add(new SprjExclusionElement(@"%CSIDL_COOKIES%", SprjParserItemContext.VirtualFilesystem, SprjParserItemType.System));
                Exclusions.Add(new SprjExclusionElement(@"%CSIDL_HISTORY%", SprjParserItemContext.VirtualFilesystem, SprjParserItemType.System));
                Exclusions.Add(new SprjExclusionElement(@"%CSIDL_INTERNET_CACHE%", SprjParserItemContext.VirtualFilesystem, SprjParserItemType.System));
                Exclusions.Add(new SprjExclusionElement(@"%CSIDL_LOCAL_APPDATA%", SprjParserItemContext.VirtualFilesystem, SprjParserItemType.System));
                Exclusions.Add(new SprjExclusionElement(@"%CSIDL_PERSONAL%", SprjParserItemContext.VirtualFilesystem, SprjParserItemType.System));
                Exclusions.Add(new SprjExclusionElement(@"%CSIDL_PROFILE%\Local Settings", SprjParserItemContext.VirtualFilesystem, SprjParserItemType.System));
                Exclusions.Add(new SprjExclusionElement(@"%CSIDL_PROFILE%\NTUSER.DAT.LOG1", SprjParserItemContext.VirtualFilesystem, SprjParserItemType.System));
                Exclusions.Add(new SprjExclusionElement(@"%CSIDL_PROFILE%\NTUSER.DAT.LOG2", SprjParserItemContext.VirtualFilesystem, SprjParserItemType.System));
                Exclusions.Add(new SprjExclusionElement(@"%CSIDL_RECENT%", SprjParserItemContext.VirtualFilesystem, SprjParserItemType.System));
                Exclusions.Add(new SprjExclusionElement(@"%CSIDL_WINDOWS%\Debug\", SprjParserItemContext.VirtualFilesystem, SprjParserItemType.System));
                Exclusions.Add(new SprjExclusionElement(@"%CSIDL_WINDOWS%\Logs\CBS", SprjParserItemContext.VirtualFilesystem, SprjParserItemType.System));
                // The Windows temp folder and %TMP% are the only entries here marked for Both
                // contexts.
                Exclusions.Add(new SprjExclusionElement(@"%CSIDL_WINDOWS%\Temp\", SprjParserItemContext.Both, SprjParserItemType.System));
                Exclusions.Add(new SprjExclusionElement(@"%CSIDL_WINDOWS%\WinSxS\ManifestCache", SprjParserItemContext.VirtualFilesystem, SprjParserItemType.System));
                Exclusions.Add(new SprjExclusionElement(@"%CSIDL_WINDOWS%\WindowsUpdate.log", SprjParserItemContext.VirtualFilesystem, SprjParserItemType.System));
                Exclusions.Add(new SprjExclusionElement(@"%TMP%", SprjParserItemContext.Both, SprjParserItemType.System));
                Exclusions.Add(new SprjExclusionElement(@"C:\$Recycle.Bin\", SprjParserItemContext.VirtualFilesystem, SprjParserItemType.System));

                // The recycle bin on the virtual drive is added only when a drive is known; for a
                // drive value of "Q" the path becomes "Q:\$Recycle.Bin\".
                if (!String.IsNullOrEmpty(IntermediateValueManager.VirtualDrive))
                    Exclusions.Add(new SprjExclusionElement(IntermediateValueManager.VirtualDrive + @":\$Recycle.Bin\", SprjParserItemContext.VirtualFilesystem, SprjParserItemType.System));

                Exclusions.Add(new SprjExclusionElement(@"\REGISTRY\MACHINE\SOFTWARE\Microsoft\Cryptography", SprjParserItemContext.VirtualRegistry, SprjParserItemType.System));

                // On x64 the Wow6432Node copy of the Cryptography key is added next to the native
                // key; otherwise the native key path is added again, giving the list a duplicate
                // entry.
                if (IntermediateValueManager.IsX64)
                    Exclusions.Add(new SprjExclusionElement(@"\REGISTRY\MACHINE\SOFTWARE\Wow6432Node\Microsoft\Cryptography", SprjParserItemContext.VirtualRegistry, SprjParserItemType.System));
                else
                    Exclusions.Add(new SprjExclusionElement(@"\REGISTRY\MACHINE\SOFTWARE\Microsoft\Cryptography", SprjParserItemContext.VirtualRegistry, SprjParserItemType.System));

                // %SFT_SID% is kept as a literal token inside the user hive path.
                Exclusions.Add(new SprjExclusionElement(@"\REGISTRY\USER\%SFT_SID%\Software\Microsoft\Windows\CurrentVersion\Explorer\StreamMRU", SprjParserItemContext.VirtualRegistry, SprjParserItemType.System));
                Exclusions.Add(new SprjExclusionElement(@"\REGISTRY\USER\%SFT_SID%\Software\Microsoft\Windows\CurrentVersion\Explorer\Streams", SprjParserItemContext.VirtualRegistry, SprjParserItemType.System));            
            }
            catch {}
        }
        /// <summary>
        /// Replaces Defaults with nine fixed name/value pairs, such as AllowMSI set to "Yes" and
        /// DisableVE set to "No"; a failure is swallowed like in LoadDefaultExclusions.
        /// </summary>
        public void LoadDefaults() {            
            try { // Thou shall not crash the sequencer!
                Defaults = new List<SprjDefaultElement>();
                Defaults.Add(new SprjDefaultElement("AllowMSI", "Yes"));
                Defaults.Add(new SprjDefaultElement("DisableVE", "No"));
                Defaults.Add(new SprjDefaultElement("Rebase", "No"));
                Defaults.Add(new SprjDefaultElement("VirtualServices", "No"));
                Defaults.Add(new SprjDefaultElement("ShowVariables", "Yes"));
                Defaults.Add(new SprjDefaultElement("FilesystemFlushActive", "Yes"));
                Defaults.Add(new SprjDefaultElement("FileManifestRequested", "No"));
                Defaults.Add(new SprjDefaultElement("GenerateMSIOnSave", "Yes"));
                Defaults.Add(new SprjDefaultElement("UseSecurityDescriptors", "Yes"));            
            }
            catch {}
        }
        /// <summary>
        /// Fills Substitutions from the parser items for the package's file format version, routing
        /// each item through the same XML parsing path used when loading a file.
        /// </summary>
        public void LoadDefaultSubstitutions(SftPackage sftPackage) {
            try { // Thou shall not crash the sequencer!
                IntermediateValueManager.ParserItem[] parserItems = null;
                // The parser item table is chosen by the SFT file format version, so packages of
                // different formats can get different substitution sets.
                IntermediateValueManager.Version(sftPackage.FileformatVersion).GetParserItems(out parserItems);
                // With no items the method returns before touching Substitutions, so any previous
                // list, even one loaded from a file, is kept.
                if (parserItems == null)
                    return;

                Substitutions = new List<SprjSubstitutionElement>(parserItems.Length);

                // A scratch document is used only to create elements; they are never appended to
                // it, just handed to SprjSubstitutionElement.CreateInstance.
                XmlDocument xml = new XmlDocument();
                foreach (IntermediateValueManager.ParserItem parserItem in parserItems) {
                    XmlElement substitutionElement = xml.CreateElement("SUBSTITUTION");
                    XmlAttribute patternAttribute = xml.CreateAttribute("Pattern");
                    patternAttribute.InnerText = parserItem.Pattern;
                    XmlAttribute replacementAttribute = xml.CreateAttribute("Replacement");
                    replacementAttribute.InnerText = parserItem.Replacement;
                    XmlAttribute contextAttribute = xml.CreateAttribute("Context");
                    contextAttribute.InnerText = parserItem.Context;
                    XmlAttribute typeAttribute = xml.CreateAttribute("Type");
                    typeAttribute.InnerText = parserItem.Type;
                    // Attributes are appended as Pattern, Replacement, Context, Type; a null value
                    // from a parser item, or any parse exception, lands in the empty catch and
                    // leaves a partly filled list.
                    substitutionElement.Attributes.Append(patternAttribute);
                    substitutionElement.Attributes.Append(replacementAttribute);
                    substitutionElement.Attributes.Append(contextAttribute);
                    substitutionElement.Attributes.Append(typeAttribute);
                    Substitutions.Add(SprjSubstitutionElement.CreateInstance(substitutionElement));
                }
            }
            catch {}
        }

        private void SetProjectVersionFromHistory(SftPackage sftPackage)
        {
            if (sftPackage.VersionHistory != null && sftPackage.VersionHistory.Count > 0)
            {
                HistoryEntry mostRecentEntry = sftPackage.VersionHistory[sftPackage.VersionHistory.Count - 1];
                this.ProjectVersion = "(" + mostRecentEntry.Sequencer.Version + ")";
            }
        }
        /// <summary>
        /// Builds a new project without a package: the given list becomes OsdFilenames as-is, even
        /// when null, and the built-in exclusions and defaults are loaded.
        /// </summary>
        public SprjFile(string sftFilename, IList<string> osdFilenames) : this() {
            SftFilename = sftFilename;
            OsdFilenames = osdFilenames;
            LoadDefaultExclusions();
            LoadDefaults();
        }
        /// <summary>
        /// The chained constructor has already loaded exclusions and defaults before the null
        /// check, so the check only guards the version and substitution steps.
        /// </summary>
        public SprjFile(string sftFilename, IList<string> osdFilenames, SftPackage sftPackage) : this(sftFilename, osdFilenames) {
            if (sftPackage == null)
                throw new SprjFileException("SFT package object reference is null.");

            SetProjectVersionFromHistory(sftPackage);
            LoadDefaultSubstitutions(sftPackage);
        }
        /// <summary>
        /// Chains with a null OSD list so the protected defaults, exclusions and defaults are
        /// loaded, then replaces that list with the collection's keys once both arguments are
        /// checked.
        /// </summary>
        public SprjFile(string sftFilename, LorveVo.LibV.Metadata.Osd.NameOsdFileCollection osdCollection, SftPackage sftPackage) : this(sftFilename, (IList<string>)null) {
            if (sftPackage == null)
                throw new SprjFileException("SFT package object reference is null.", new NullReferenceException());

            if (osdCollection == null)
                throw new SprjFileException("OSD collection reference is null.", new NullReferenceException());

            OsdFilenames = new List<string>(osdCollection.Count);
            // The names come from the collection's keys in AllKeys order, pre-sized to its Count.
            foreach (string osdFilename in osdCollection.AllKeys)
                OsdFilenames.Add(osdFilename);

            // The version is set before the substitutions, as in the other package constructor;
            // neither step depends on the OSD names.
            SetProjectVersionFromHistory(sftPackage);
            LoadDefaultSubstitutions(sftPackage);
        }
    }
}
