/*
 * Models a URL protocol registration and its optional asynchronous pluggable protocol, each parsed
 * from manifest XML and serialized back through the owning package's element helpers.
 * UrlProtocolExtension reads a required Name, the optional ApplicationURLProtocol children and an
 * optional AsyncPluggableProtocol node. ToXmlNode writes these back in a fixed order and skips
 * values that are absent. Plain equality, ordering and hashing use only Name, while CompareToExact
 * and EqualsExact compare the complete serialized XML. Cloning serializes the instance and parses
 * the result into a new object, optionally under another loaded configuration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Helpers;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    ///   Represents the asynchronous pluggable protocol of a URL protocol extension.
    /// </summary>
    public class UrlAsyncPluggableProtocol : AppVPackageObjectBase
    {
        #region Private Fields
        private string m_Description;
        private ComGuid m_ClassId;
        #endregion

        #region Constructors

        public UrlAsyncPluggableProtocol(AppVPackage package)
        {
            SetPackage(package);
        }

        /// <summary>
        /// Reads only Description and CLSID, matched by local name regardless of namespace prefix.
        /// Other children are ignored, and a missing CLSID leaves ClassId at its default.
        /// </summary>
        internal UrlAsyncPluggableProtocol(AppVPackage owner, XmlNode node, XmlNamespaceManager ns)
            : this(owner)
        {
            foreach (XmlNode childNode in node.ChildNodes)
            {
                switch (childNode.LocalName) {
                    case "Description":
                        Description = childNode.InnerText;
                        break;
                    case "CLSID":
                        ClassId = new ComGuid(childNode.InnerText);
                        break;
                }
            }
        }

        #endregion

        #region Properties

        public string Description
        {
            get
            {
                return m_Description;
            }
            set
            {
                m_Description = value;
            }
        }

        public ComGuid ClassId
        {
            get
            {
                return m_ClassId;
            }
            set
            {
                m_ClassId = value;
            }
        }
        #endregion

        internal XmlNode ToXmlNode(string @namespace = "appvsp2")
        {
            // The namespace URI comes from the package's namespace map, keyed by the given prefix
            // key.
            var node = GetPackage().AppendElement("AsyncPluggableProtocol", null, GetPackage().GetNamespaceMap()[@namespace], "appv");

            var clsid = GetPackage().AppendElement("CLSID", node, null, "appv");
            // CLSID is always written, while Description is written only when it is non-null.
            clsid.InnerText = ClassId.ToString();

            if (Description != null)
            {
                var desc = GetPackage().AppendElement("Description", node, null, "appv");
                desc.InnerText = Description;
            }

            return node;
        }
    }

    /// <summary>
    ///   Represents a URL protocol extension of a package.
    /// </summary>
    public class UrlProtocolExtension : AppVExtensionItem, IComparable<UrlProtocolExtension>, IEquatable<UrlProtocolExtension>, ICloneable
    {
        #region Private Fields
        /// <summary>
        /// Must reference an entry of ShellCommands, and the property setter enforces this.
        /// </summary>
        private UrlProtocolShellCommand m_DefaultShellCommand;
        private string m_Name;
        private string m_Description;
        private ParseableString m_DefaultIcon;
        private ParseableString m_FriendlyTypeName;
        private FileTypeAttributeFlags? m_EditFlags;
        private IList<UrlProtocolShellCommand> m_ShellCommands;
        private UrlAsyncPluggableProtocol m_AsyncPluggableProtocol;
        private string m_AppUserModelId;
        private ParseableString m_InfoToolTip;
        private ComGuid? m_SourceFilter;
        private ComGuid? m_ShellFolder;
        private ComGuid? m_WebNavigableClassId;
        private uint? m_ExplorerFlags;
        private ComGuid? m_ClassId;
        private bool? m_UseOriginalUrlEncoding;
        #endregion

        #region Constructors

        /// <summary>
        /// Creates empty ParseableStrings and an empty command list. This lets the parsing
        /// constructor assign Encoded directly, and lets ToXmlNode read Encoded and Count without
        /// null checks. The private setters keep these instances owned by the extension.
        /// </summary>
        public UrlProtocolExtension(AppVPackage package)
        {
            SetPackage(package);
            DefaultIcon = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
            FriendlyTypeName = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
            InfoTip = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
            ShellCommands = new List<UrlProtocolShellCommand>(2);
        }

        /// <summary>
        /// Name is required. The ApplicationURLProtocol children are dispatched by local name,
        /// unknown ones are ignored, and a repeated scalar child overwrites the earlier value.
        /// </summary>
        internal UrlProtocolExtension(AppVPackage owner, XmlNode node, XmlNamespaceManager ns, string sourceConfiguration = null)
            : this(owner)
        {
            SourceConfiguration = sourceConfiguration;

            var nameELement = node.SelectSingleNode("appv:Name", ns);
            if (nameELement == null)
            {
                throw new MissingAppxManifestElementException("appv:Name");
            }
            Name = nameELement.InnerText;


            var appUrlElement = node.SelectSingleNode("appv:ApplicationURLProtocol", ns);
            if (appUrlElement != null)
            {
                foreach (XmlNode childNode in appUrlElement.ChildNodes)
                {
                    switch (childNode.LocalName) {
                        case "Description":
                            Description = childNode.InnerText;
                            break;
                        case "DefaultIcon":
                            DefaultIcon.Encoded = childNode.InnerText;
                            break;
                        case "FriendlyTypeName":
                            FriendlyTypeName.Encoded = childNode.InnerText;
                            break;
                        case "EditFlags":
                            // EditFlags must be an unsigned decimal. For example, "-1" or "0x10"
                            // fails TryParse and throws.
                            uint editFlags = 0;
                            if (!uint.TryParse(childNode.InnerText, out editFlags))
                            {
                                throw new InvalidAppxManifestElementDataException("appv:EditFlags");
                            }
                            EditFlags = (FileTypeAttributeFlags)editFlags;
                            break;
                        case "ShellCommands":
                            var shellCommandNodes = childNode.SelectNodes("appv:ShellCommand", ns);
                            // Maps each command name to its command so DefaultCommand can be
                            // resolved. A repeated name makes Dictionary.Add throw
                            // ArgumentException.
                            var verbLookup = new Dictionary<string, UrlProtocolShellCommand>();
                            if (shellCommandNodes != null)
                            {
                                foreach (XmlNode shellCommandNode in shellCommandNodes)
                                {
                                    // Each command receives the applications subsystem that the
                                    // indexer returns for this extension's source configuration.
                                    var shellCommand = new UrlProtocolShellCommand(owner, shellCommandNode, ns, this.GetPackage().IntegrationSubsystems.ApplicationsSubsystem[sourceConfiguration]);
                                    this.ShellCommands.Add(shellCommand);
                                    verbLookup.Add(shellCommand.Name, shellCommand);
                                }
                            }
                            var defaultverbnode = childNode.SelectSingleNode("appv:DefaultCommand", ns);
                            // A DefaultCommand naming no parsed verb is ignored and
                            // DefaultShellCommand stays null. A known name passes the setter's
                            // check because that command was just added to ShellCommands.
                            if (defaultverbnode != null && verbLookup.ContainsKey(defaultverbnode.InnerText))
                            {
                                DefaultShellCommand = verbLookup[defaultverbnode.InnerText];
                            }
                            break;
                        case "AppUserModelId":
                            AppUserModelId = childNode.InnerText;
                            break;
                        case "InfoTip":
                            InfoTip.Encoded = childNode.InnerText;
                            break;
                        case "SourceFilter":
                            SourceFilter = new ComGuid(childNode.InnerText);
                            break;
                        case "ShellFolder":
                            ShellFolder = new ComGuid(childNode.InnerText);
                            break;
                        case "WebNavigableCLSID":
                            WebNavigableClassId = new ComGuid(childNode.InnerText);
                            break;
                        case "CLSID":
                            ClassId = new ComGuid(childNode.InnerText);
                            break;
                        case "ExplorerFlags":
                            uint explorerFlags;
                            if (!uint.TryParse(childNode.InnerText, out explorerFlags))
                            {
                                throw new InvalidAppxManifestElementDataException("appv:ExplorerFlags");

                            }
                            this.ExplorerFlags = explorerFlags;
                            break;
                        case "UseOriginalUrlEncoding":
                            uint useOriginalUrlEncoding;
                            if (!uint.TryParse(childNode.InnerText, out useOriginalUrlEncoding))
                            {
                                throw new InvalidAppxManifestElementDataException("appv:UseOriginalUrlEncoding");
                            }
                            // Only 1 maps to true. For example, "2" parses but gives false, while
                            // non-numeric text throws.
                            this.UseOriginalUrlEncoding = useOriginalUrlEncoding == 1;
                            break;
                    }
                }
            }

            // AsyncPluggableProtocol is read directly under URLProtocol, not from inside
            // ApplicationURLProtocol.
            var asyncPlugProtNode = node.SelectSingleNode("appv:AsyncPluggableProtocol", ns);
            if (asyncPlugProtNode != null)
            {
                this.AsyncPluggableProtocol = new UrlAsyncPluggableProtocol(owner, asyncPlugProtNode, ns);
            }
        }
        #endregion

        #region Properties
        public string Name
        {
            get
            {
                return m_Name;
            }
            set
            {
                m_Name = value;
            }
        }
        public string Description
        {
            get
            {
                return m_Description;
            }
            set
            {
                m_Description = value;
            }
        }

        public ParseableString DefaultIcon
        {
            get
            {
                return m_DefaultIcon;
            }
            private set
            {
                m_DefaultIcon = value;
            }
        }

        public ParseableString FriendlyTypeName
        {
            get
            {
                return m_FriendlyTypeName;
            }
            private set
            {
                m_FriendlyTypeName = value;
            }
        }
        public FileTypeAttributeFlags? EditFlags
        {
            get
            {
                return m_EditFlags;
            }
            set
            {
                m_EditFlags = value;
            }
        }

        public IList<UrlProtocolShellCommand> ShellCommands
        {
            get
            {
                return m_ShellCommands;
            }
            set
            {
                m_ShellCommands = value;
            }
        }

        public UrlProtocolShellCommand DefaultShellCommand
        {
            get
            {
                return m_DefaultShellCommand;
            }
            // Membership is checked with List Contains, so assigning null also throws unless the
            // list holds a null entry.
            set
            {
                if (!ShellCommands.Contains(value))
                {
                    throw new ArgumentException("Cannot set default command to one which does not exist in the command list");

                }

                m_DefaultShellCommand = value;
            }
        }

        public UrlAsyncPluggableProtocol AsyncPluggableProtocol
        {
            get
            {
                return m_AsyncPluggableProtocol;
            }
            set
            {
                m_AsyncPluggableProtocol = value;
            }
        }

        public string AppUserModelId
        {
            get
            {
                return m_AppUserModelId;
            }
            set
            {
                m_AppUserModelId = value;
            }
        }
        public ParseableString InfoTip
        {
            get
            {
                return m_InfoToolTip;
            }
            private set
            {
                m_InfoToolTip = value;
            }
        }

        public ComGuid? SourceFilter
        {
            get
            {
                return m_SourceFilter;
            }
            set
            {
                m_SourceFilter = value;
            }
        }
        public ComGuid? ShellFolder
        {
            get
            {
                return m_ShellFolder;
            }
            set
            {
                m_ShellFolder = value;
            }
        }
        public ComGuid? WebNavigableClassId
        {
            get
            {
                return m_WebNavigableClassId;
            }
            set
            {
                m_WebNavigableClassId = value;
            }
        }
        public uint? ExplorerFlags
        {
            get
            {
                return m_ExplorerFlags;
            }
            set
            {
                m_ExplorerFlags = value;
            }
        }
        public ComGuid? ClassId
        {
            get
            {
                return m_ClassId;
            }
            set
            {
                m_ClassId = value;
            }
        }

        public bool? UseOriginalUrlEncoding
        {
            get
            {
                return m_UseOriginalUrlEncoding;
            }
            set
            {
                m_UseOriginalUrlEncoding = value;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Serializes with the appv namespace key. CompareToExact compares this text.
        /// </summary>
        internal string GetAttachedData()
        {
            return this.ToXmlNode("appv").OuterXml;
        }

        /// <summary>
        /// Writes Name, then ApplicationURLProtocol with its children in a fixed order, then
        /// AsyncPluggableProtocol after it. Empty strings and empty Encoded values count as absent,
        /// and nullable values are written only when set.
        /// </summary>
        internal XmlNode ToXmlNode(string @namespace = "appv")
        {
            var node = GetPackage().AppendElement("URLProtocol", null, GetPackage().GetNamespaceMap()[@namespace], "appv");
            {
                var nameNode = GetPackage().AppendElement("Name", node, null, "appv");
                nameNode.InnerText = this.Name;
            }
            {
                var appNode = GetPackage().AppendElement("ApplicationURLProtocol", node, null, "appv");

                if (!String.IsNullOrEmpty(this.Description))
                {
                    var eln = GetPackage().AppendElement("Description", appNode, null, "appv");
                    eln.InnerText = this.Description;
                }

                if (!String.IsNullOrEmpty(this.AppUserModelId))
                {
                    var eln = GetPackage().AppendElement("AppUserModelId", appNode, null, "appv");
                    eln.InnerText = this.AppUserModelId;

                }

                if (!String.IsNullOrEmpty(this.InfoTip.Encoded))
                {
                    var eln = GetPackage().AppendElement("InfoTip", appNode, null, "appv");
                    eln.InnerText = this.InfoTip.Encoded;
                }

                if (!String.IsNullOrEmpty(this.DefaultIcon.Encoded))
                {
                    var eln = GetPackage().AppendElement("DefaultIcon", appNode, null, "appv");
                    eln.InnerText = this.DefaultIcon.Encoded;
                }

                if (this.SourceFilter != null)
                {
                    var eln = GetPackage().AppendElement("SourceFilter", appNode, null, "appv");
                    eln.InnerText = this.SourceFilter.ToString();
                }

                if (this.ShellFolder != null)
                {
                    var eln = GetPackage().AppendElement("ShellFolder", appNode, null, "appv");
                    eln.InnerText = this.ShellFolder.ToString();
                }

                if (this.WebNavigableClassId != null)
                {
                    var eln = GetPackage().AppendElement("WebNavigableCLSID", appNode, null, "appv");
                    eln.InnerText = this.WebNavigableClassId.ToString();
                }

                if (!String.IsNullOrEmpty(this.FriendlyTypeName.Encoded))
                {
                    var eln = GetPackage().AppendElement("FriendlyTypeName", appNode, null, "appv");
                    eln.InnerText = this.FriendlyTypeName.Encoded;
                }


                if (this.EditFlags != null)
                {
                    var eln = GetPackage().AppendElement("EditFlags", appNode, null, "appv");
                    // The flags are written as an invariant-culture decimal so the output does not
                    // vary with the current culture.
                    eln.InnerText = ((int)this.EditFlags.Value).ToString(CultureInfo.InvariantCulture);
                }

                if (this.ExplorerFlags != null)
                {
                    var eln = GetPackage().AppendElement("ExplorerFlags", appNode, null, "appv");
                    // The invariant-culture format keeps the output in the plain decimal form that
                    // uint.TryParse reads back.
                    eln.InnerText = ((uint)this.ExplorerFlags).ToString(CultureInfo.InvariantCulture);
                }

                if (this.UseOriginalUrlEncoding != null)
                {
                    var eln = GetPackage().AppendElement("UseOriginalUrlEncoding", appNode, null, "appv");
                    // Writes 1 or 0, matching the parser, which treats only 1 as true.
                    eln.InnerText = ((bool)this.UseOriginalUrlEncoding) ? "1" : "0";
                }

                if (this.ClassId != null)
                {
                    var eln = GetPackage().AppendElement("CLSID", appNode, null, "appv");
                    eln.InnerText = this.ClassId.ToString();
                }

                // ShellCommands is emitted only when the list is non-empty, with DefaultCommand
                // ahead of the verb elements, and each command builds its own element.
                if (this.ShellCommands.Count > 0)
                {
                    var verbsnode = GetPackage().AppendElement("ShellCommands", appNode, null, "appv");

                    if (this.DefaultShellCommand != null)
                    {
                        var verbnode = GetPackage().AppendElement("DefaultCommand", verbsnode, null, "appv");
                        verbnode.InnerText = this.DefaultShellCommand.Name;
                    }

                    foreach (var verb in this.ShellCommands)
                    {
                        verbsnode.AppendChild(verb.BuildXml(@namespace));
                    }
                }

                if (this.AsyncPluggableProtocol != null)
                {
                    // Built with the empty namespace key, then imported into this node's document
                    // by the helper before it is appended.
                    XmlHelper.AppendImportedChild(node, this.AsyncPluggableProtocol.ToXmlNode(""), null, true);
                }
            }

            return node;
        }

        /// <summary>
        /// Expects a wrapper node that contains URLProtocol and throws if it is missing. The parsed
        /// extension is appended to the handler's list without any duplicate check.
        /// </summary>
        static internal void LoadUrlProtocol(XmlNode node, XmlNamespaceManager ns, AppVPackage owner, UrlProtocolHandlerSubsystem handlerSubsystem, ApplicationsSubsystem applicationsSubsystem, string sourceConfiguration = null)
        {
            var urlNode = node.SelectSingleNode("appv:URLProtocol", ns);
            if (urlNode == null)
            {
                throw new MissingAppxManifestElementException("appv:URLProtocol");
            }

            var urlProtocol = new UrlProtocolExtension(owner, urlNode, ns, sourceConfiguration);
            handlerSubsystem.UrlProtocolList.Add(urlProtocol);
        }

        #endregion

        #region Interfaces

        #region IComparable<UrlProtocolExtension>

        /// <summary>
        /// Orders by Name alone, with a null other sorting first. Two protocols with the same Name
        /// but different settings compare as 0, so use CompareToExact when every field matters.
        /// </summary>
        int IComparable<UrlProtocolExtension>.CompareTo(UrlProtocolExtension other)
        {
            if (other == null)
            {
                return 1;
            }
            return String.Compare(Name, other.Name, StringComparison.InvariantCulture);
        }

        #endregion

        #region IEquatable<UrlProtocolExtension>
        bool IEquatable<UrlProtocolExtension>.Equals(UrlProtocolExtension other)
        {
            return ((IComparable<UrlProtocolExtension>)this).CompareTo(other) == 0;
        }

        /// <summary>
        /// Compares the full serialized XML text of both extensions, so any written field that
        /// differs gives a non-zero result.
        /// </summary>
        public int CompareToExact(UrlProtocolExtension other)
        {
            return String.Compare(GetAttachedData(), other.GetAttachedData(), StringComparison.InvariantCulture);
        }


        public bool EqualsExact(UrlProtocolExtension other)
        {
            return CompareToExact(other) == 0;
        }

        #endregion

        #region ICloneable
        /// <summary>
        /// A null or empty target skips the loaded-configuration check. The copy is rebuilt from
        /// XML, so shell commands and the async protocol are new objects.
        /// </summary>
        public UrlProtocolExtension Clone(string targetConfiguration)
        {
            if (!String.IsNullOrEmpty(targetConfiguration) && !GetPackage().Sources.HasLoadedConfiguration(targetConfiguration))
            {
                throw new ArgumentException("Specified configuration is not loaded", "targetConfiguration");
            }

            var node = ToXmlNode("appv");
            return new UrlProtocolExtension(GetPackage(), node, GetPackage().GetAttachedData(), targetConfiguration);
        }

        /// <summary>
        /// Keeps this extension's source configuration for the copy.
        /// </summary>
        object ICloneable.Clone()
        {
            return Clone(SourceConfiguration);
        }
        #endregion
        #region object
        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Hashes Name with the same invariant-culture rules used for name-only equality, and a
            // null Name hashes to 0.
            return Name == null ? 0 : StringComparer.InvariantCulture.GetHashCode(Name);
        }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            // Equality is name-only, so hashed collections treat two protocols with the same Name
            // as duplicates even if their other settings differ.
            if (!(obj is UrlProtocolExtension))
            {
                return false;
            }
            var other = (UrlProtocolExtension)obj;
            return ((IEquatable<UrlProtocolExtension>)this).Equals(other);
        }
        #endregion
        #endregion


    }
}
