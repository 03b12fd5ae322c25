using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Lorvevo.LibV.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using Lorvevo.LibV.Exceptions;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// A ProgID entry of a file type association, read from and written back to the manifest's
    /// ProgId element. Sorting, IEquatable and GetHashCode use Name only, while the Exact
    /// methods use the full serialized XML.
    /// </summary>
    public class ProgrammaticIdentifier : AppVExtensionItem,
        IComparable<ProgrammaticIdentifier>,
        IEquatable<ProgrammaticIdentifier>,
        ICloneable
    {
        #region String data
        private bool _IsExternalToAppVPackage = false;
        /// <summary>
        /// Gets or sets whether this item is specified explicity in the AppXManifest.xml
        /// or if it was added by the integration subsystem or user code.
        /// </summary>
        public bool IsExternalToAppVPackage
        {
            get { return this._IsExternalToAppVPackage; }
            set { this._IsExternalToAppVPackage = value; }
        }

        private string _Name;
        /// <summary>
        /// Gets or sets the name of the ProgID.
        /// </summary>
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        private string _Description;
        /// <summary>
        /// Gets or sets a description of the ProgID.
        /// </summary>
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }

        private string _AppUserModelId;
        /// <summary>
        /// Gets or sets a specially-formatted string that identifies a shell object and allows Windows applications to discover, from the toolbar, information about an application.
        /// </summary>
        public string AppUserModelId
        {
            get { return _AppUserModelId; }
            set { _AppUserModelId = value; }
        }

        private FileTypeAttributeFlags? _EditFlags;
        /// <summary>
        /// Gets or sets the value of the EditFlags value under the ProgId key.
        /// </summary>
        public FileTypeAttributeFlags? EditFlags
        {
            get { return _EditFlags; }
            set { _EditFlags = value; }
        }

        private uint? _BrowserFlags;
        /// <summary>
        /// Gets or sets the value of the Browserflags value under the ProgId key.
        /// </summary>
        public uint? BrowserFlags
        {
            get { return _BrowserFlags; }
            set { _BrowserFlags = value; }
        }

        private ParseableString _InfoTip;
        /// <summary>
        /// Gets or sets the value of the InfoTip value under the ProgId key.
        /// </summary>
        public ParseableString InfoTip
        {
            get { return _InfoTip; }
            private set { _InfoTip = value; }
        }

        private ParseableString _FriendlyTypeName;
        /// <summary>
        /// Gets or sets the value of the FriendlyTypeName value under the ProgId key.
        /// </summary>
        public ParseableString FriendlyTypeName
        {
            get { return _FriendlyTypeName; }
            private set { _FriendlyTypeName = value; }
        }

        private ProgrammaticIdentifier _CurrentVersionProgId;
        /// <summary>
        /// Gets or sets the ProgID that represents the current version of this ProgID.
        /// </summary>
        public ProgrammaticIdentifier CurrentVersionProgId
        {
            get { return _CurrentVersionProgId; }
            set { _CurrentVersionProgId = value; }
        }

        private ParseableString _DefaultIcon;
        /// <summary>
        /// Gets or sets the path to a resource (.EXE, .DLL, or other allowed resource) that contains the icon for the class.
        /// </summary>
        public ParseableString DefaultIcon
        {
            get { return _DefaultIcon; }
            private set { _DefaultIcon = value; }
        }

        private IList<ShellCommand> _ShellCommands;
        /// <summary>
        /// Gets or sets the list of ShellCommands associated with this ProgrammaticIdentifier.
        /// </summary>
        public IList<ShellCommand> ShellCommands
        {
            get
            {
                return _ShellCommands;
            }
            set
            {
                _ShellCommands = value;
            }
        }

        private string _DefaultShellCommandName;
        /// <summary>
        /// Gets or sets the name of the ShellCommand that represents the default command for this ProgID.
        /// </summary>
        public string DefaultShellCommandName
        {
            get { return _DefaultShellCommandName; }
            set { _DefaultShellCommandName = value; }
        }

        /// <summary>
        /// Gets or sets the ShellCommand that represents the default command for this ProgID.
        /// </summary>
        public ShellCommand DefaultShellCommand
        {
            get
            {
                // A null or empty name means no default. The match is case-insensitive under the
                // current culture, and the first matching command wins when names repeat.
                if(String.IsNullOrEmpty(DefaultShellCommandName))
                {
                    return null;
                }

                // Null entries in the list are skipped rather than treated as an error.
                if (ShellCommands == null)
                {
                    return null;
                }

                foreach (ShellCommand cmd in ShellCommands)
                {
                    if (cmd != null && String.Equals(cmd.Name, DefaultShellCommandName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return cmd;
                    }
                }

                return null;
            }
            set
            {
                // Setting null clears the name. Otherwise only the name is stored, so the command
                // need not be in ShellCommands for the setter to succeed.
                if (value == null)
                {
                    DefaultShellCommandName = null;
                    return;
                }

                DefaultShellCommandName = value.Name;
            }
        }
        #endregion

        #region COM Objects only
        private ComGuid? _ClassId;
        /// <summary>
        /// Gets or sets the value of the CLSID key associated with this ProgId.
        /// </summary>
        public ComGuid? ClassId
        {
            get { return _ClassId; }
            set { _ClassId = value; }
        }

        private bool? _IsInsertable = null;
        /// <summary>
        /// Gets or sets whether this ProgId represents an insertable OLE object. This value is based off the value
        /// of the InsertableObject value in the CLSID key and the presence of the Insertable key under the ProgId.
        /// </summary>
        public bool? IsInsertable
        {
            get { return _IsInsertable; }
            set { _IsInsertable = value; }
        }

        private ComStdFileEditingProtocol _Protocol;
        /// <summary>
        /// Gets or sets the protocol data for this object, if any.
        /// </summary>
        public ComStdFileEditingProtocol Protocol
        {
            get { return _Protocol; }
            set { _Protocol = value; }
        }
        #endregion

        #region Virtual internals
        /// <summary>
        /// This is true once any COM-only value is set. ToXmlNode writes ClassId, InsertableObject
        /// and the protocol element only when it holds.
        /// </summary>
        internal bool HasComIdentity()
        {
            return ClassId != null || IsInsertable != null || Protocol != null;
        }
        #endregion

        /// <summary>
        /// Always uses the "appv" alias, so exact comparison sees the same prefix
        /// whatever alias a caller passes elsewhere.
        /// </summary>
        internal string SerializedXml()
        {
            return (this.ToXmlNode("appv")).OuterXml;
        }

        #region Clone functionality

        /// <summary>
        /// strict selects which group of elements is written. Null writes everything, false writes
        /// only the non-COM data, and true writes only the COM data (ClassId, InsertableObject,
        /// protocol). Name and CurrentVersionProgId are written in every mode. Elements are
        /// appended in a fixed order, and the serialized text of that order drives exact
        /// comparison.
        /// </summary>
        internal XmlNode ToXmlNode(string appvNamespaceAlias = "appv", bool? strict = null)
        {
            XmlElement ProgIdElement = this.GetPackage().AppendElement("ProgId", null, this.GetPackage().GetNamespaceMap()[appvNamespaceAlias], "appv");

            XmlElement NameElement = this.GetPackage().AppendElement("Name", ProgIdElement, null, "appv");
            // Name is written even when null, so the element is always present; the XML-reading
            // constructor throws when it is missing.
            NameElement.InnerText = this.Name;

            if (this.Description != null)
            {
                XmlElement DescriptionElement = this.GetPackage().AppendElement("Description", ProgIdElement, null, "appv");
                DescriptionElement.InnerText = this.Description;
            }

            if (strict.HasValue == false || strict.Value == false)
            {
                // DefaultIcon, FriendlyTypeName and InfoTip are assigned in the public constructor
                // and never replaced, so their dereference here holds. An empty encoded icon is
                // left out, while an empty FriendlyTypeName or InfoTip is still written because
                // those checks test only for null.
                if (!String.IsNullOrEmpty(this.DefaultIcon.Encoded))
                {
                    XmlElement DefaultIconElement = this.GetPackage().AppendElement("DefaultIcon", ProgIdElement, null, "appv");
                    DefaultIconElement.InnerText = this.DefaultIcon.Encoded;
                }
            }

            if (strict.HasValue == false || strict.Value == false)
            {
                if (!String.IsNullOrEmpty(this.AppUserModelId))
                {
                    XmlElement AppUserModelId = this.GetPackage().AppendElement("AppUserModelId", ProgIdElement, null, "appv");
                    AppUserModelId.InnerText = this.AppUserModelId;
                }
            }

            if (strict.HasValue == false || strict.Value == true)
            {
                if (this.HasComIdentity())
                {
                    if (this.ClassId.HasValue)
                    {
                        XmlElement ClassIdElement = this.GetPackage().AppendElement("ClassId", ProgIdElement, null, "appv");
                        ClassIdElement.InnerText = String.Format("{0}", this.ClassId.Value.ToString());
                    }
                }
            }

            if (this.CurrentVersionProgId != null)
            {
                XmlElement CurrentVersionElement = this.GetPackage().AppendElement("CurrentVersionProgId", ProgIdElement, null, "appv");
                // Only the name of the referenced ProgID is written. On reload it is kept as
                // attached data, and Clone resolves it again through the registry.
                CurrentVersionElement.InnerText = this.CurrentVersionProgId.Name;
            }

            if (strict.HasValue == false || strict.Value == false)
            {
                if (this.EditFlags != null)
                {
                    XmlElement EditFlagsElement = this.GetPackage().AppendElement("EditFlags", ProgIdElement, null, "appv");
                    // The flags are written as the invariant-culture decimal of their unsigned
                    // value, which LoadFromXml parses back with uint.TryParse.
                    EditFlagsElement.InnerText = ((uint)this.EditFlags.Value).ToString(CultureInfo.InvariantCulture);
                }
            }

            if( strict.HasValue == false || strict.Value == false )
            {
                if (this.BrowserFlags != null)
                {
                    XmlElement e = this.GetPackage().AppendElement("BrowserFlags", ProgIdElement, null, "appv");
                    e.InnerText = this.BrowserFlags.Value.ToString(CultureInfo.InvariantCulture);
                }
            }

            if (strict.HasValue == false || strict.Value == false)
            {
                if (this.FriendlyTypeName.Encoded != null)
                {
                    XmlElement e = this.GetPackage().AppendElement("FriendlyTypeName", ProgIdElement, null, "appv");
                    e.InnerText = this.FriendlyTypeName.Encoded;
                }
            }

            if (strict.HasValue == false || strict.Value == false)
            {
                if (this.InfoTip.Encoded != null)
                {
                    XmlElement e = this.GetPackage().AppendElement("InfoTip", ProgIdElement, null, "appv");
                    e.InnerText = this.InfoTip.Encoded;
                }
            }

            if (strict.HasValue == false || strict.Value == true)
            {
                if (this.HasComIdentity())
                {
                    if (this.IsInsertable != null)
                    {
                        XmlElement InsertableObjectElement = this.GetPackage().AppendElement("InsertableObject", ProgIdElement, null, "appv");
                        // The value is lower-cased, so it is written as "true" or "false", which
                        // bool.TryParse accepts on reload.
                        InsertableObjectElement.InnerText = this.IsInsertable.Value.ToString().ToLowerInvariant();
                    }
                }
            }

            if (strict == null || strict == false)
            {
                if (this.ShellCommands != null)
                {
                    // A non-null list writes a ShellCommands element even when the list is empty.
                    // A null entry in the list would throw here.
                    XmlElement ShellElement = this.GetPackage().AppendElement("ShellCommands", ProgIdElement, null, "appv");

                    if (!String.IsNullOrEmpty(this.DefaultShellCommandName))
                    {
                        XmlElement DefaultCommandElement = this.GetPackage().AppendElement("DefaultCommand", ShellElement, null, "appv");
                        DefaultCommandElement.InnerText = this.DefaultShellCommandName;
                    }

                    foreach (ShellCommand shellCommand in this.ShellCommands)
                    {
                        ShellElement.AppendChild(shellCommand.BuildXml("appv"));
                    }
                }
            }

            if (strict == null || strict == true)
            {
                // Technically this isn't legal unless it's also a COM object
                if (this.HasComIdentity() && this.Protocol != null)
                {
                    ProgIdElement.AppendChild(this.Protocol.ToXmlNode("appv"));
                }
            }
            return ProgIdElement;
        }

        /// <summary>
        /// Constructs a new ProgrammaticIdentifier object. This constructor should never be called.
        /// </summary>
        /// <param name="package">The AppVPackage instance to use as the owner of this ProgrammaticIdentifier object.</param>
        public ProgrammaticIdentifier(AppVPackage package)
        {
            // The package is set first because the ParseableString members below are created
            // against it.
            this.SetPackage(package);

            // This placeholder name stays in effect until an XML load replaces it.
            Name = "MyApplication.MyProgId";
            DefaultIcon = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
            InfoTip = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
            FriendlyTypeName = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
        }

        /// <summary>
        /// Initializes a new ProgrammaticIdentifier instance.
        /// </summary>
        /// <param name="node">The XmlNode to begin the decode at.</param>
        /// <param name="nameSpaceManager">The XmlNamespaceManager to use to process the XML data.</param>
        internal ProgrammaticIdentifier(AppVPackage package, XmlNode node, XmlNamespaceManager nameSpaceManager)
            : this(package)
        {
            // Only Name is read here. The remaining data comes from LoadFromXml, and the COM data
            // from LoadClassIdAndProtocol.
            XmlNode name = node.SelectSingleNode("appv:Name", nameSpaceManager);
            if (name == null)
            {
                throw new MissingAppxManifestElementException("Name");
            }
            this.Name = name.InnerText;
        }

        /// <summary>
        /// Each of the three elements is optional. When one is absent, the current value is kept
        /// instead of being cleared.
        /// </summary>
        internal void LoadClassIdAndProtocol(AppVPackage package, XmlNode node, XmlNamespaceManager nameSpaceManager)
        {
            XmlNode classId = node.SelectSingleNode("appv:ClassId", nameSpaceManager);
            String classIdText;
            if (classId != null)
            {
                classIdText = classId.InnerText;
                ClassId = new ComGuid(classIdText);
            }

            XmlNode insertable = node.SelectSingleNode("appv:InsertableObject", nameSpaceManager);
            bool insertableValue;
            if (insertable != null)
            {
                insertableValue = false;
                // Only text that bool.TryParse accepts is allowed here, such as "true" or "False".
                // Anything else throws.
                if (!bool.TryParse(insertable.InnerText, out insertableValue))
                {
                    throw new InvalidAppxManifestElementDataException("appv:InsertableObject");
                }
                IsInsertable = insertableValue;
            }

            XmlNode protocolNode = node.SelectSingleNode("appv:StdFileEditingProtocol", nameSpaceManager);
            if (protocolNode != null)
            {
                Protocol = new ComStdFileEditingProtocol(package, protocolNode, nameSpaceManager);
            }

        }

        internal void LoadFromXml(AppVPackage package, XmlNode node, XmlNamespaceManager nameSpaceManager, ApplicationsSubsystem appSubsys, string sourceConfiguration = null)
        {

            XmlNode nameNode = node.SelectSingleNode("appv:Name", nameSpaceManager);
            if (nameNode != null)
            {
                Name = nameNode.InnerText;
            }

            XmlNode descriptionNode = node.SelectSingleNode("appv:Description", nameSpaceManager);
            if (descriptionNode != null)
            {
                Description = descriptionNode.InnerText;
            }

            XmlNode currentVersionProgIdNode = node.SelectSingleNode("appv:CurrentVersionProgId", nameSpaceManager);
            if (currentVersionProgIdNode != null)
            {
                // The CurrentVersionProgId name is stored as raw attached data and is not resolved
                // to an object here, because the target ProgID may not have been loaded yet.
                SetAttachedData(currentVersionProgIdNode.InnerText);
            }

            XmlNode defaultIconNode = node.SelectSingleNode("appv:DefaultIcon", nameSpaceManager);
            if (defaultIconNode != null)
            {
                DefaultIcon.Encoded = defaultIconNode.InnerText;
            }

            XmlNode shellNode = node.SelectSingleNode("appv:ShellCommands", nameSpaceManager);
            if (shellNode != null)
            {
                XmlNodeList commandsList = shellNode.SelectNodes("appv:ShellCommand", nameSpaceManager);
                if (commandsList != null)
                {
                    // Loading replaces any earlier list with a new one. A ShellCommands element
                    // that has no entries yields an empty list rather than null.
                    ShellCommands = new List<ShellCommand>(commandsList.Count);

                    foreach (XmlNode singleCommand in commandsList)
                    {
                        ShellCommand cmd = new ShellCommand(package, singleCommand, nameSpaceManager, appSubsys);
                        ShellCommands.Add(cmd);
                    }
                }

                XmlNode defaultCommand = shellNode.SelectSingleNode("appv:DefaultCommand", nameSpaceManager);
                if (defaultCommand != null)
                {
                    DefaultShellCommandName = defaultCommand.InnerText;
                }
            }

            XmlNode editFlags = node.SelectSingleNode("appv:EditFlags", nameSpaceManager);
            if (editFlags != null)
            {
                uint flags;
                // uint.TryParse is culture-sensitive by default, while the writer uses the
                // invariant culture. Only unsigned decimal text fits, so "-1" or "0x10" throws.
                if (!uint.TryParse(editFlags.InnerText, out flags))
                {
                    throw new InvalidAppxManifestElementDataException("appv:EditFlags");
                }
                EditFlags = (FileTypeAttributeFlags)flags;
            }

            XmlNode browserFlags = node.SelectSingleNode("appv:BrowserFlags", nameSpaceManager);
            if (browserFlags != null)
            {
                uint flags;
                if (!uint.TryParse(browserFlags.InnerText, out flags))
                {
                    throw new InvalidAppxManifestElementDataException("appv:BrowserFlags");
                }
                BrowserFlags = flags;
            }

            XmlNode appUserModelId = node.SelectSingleNode("appv:AppUserModelId", nameSpaceManager);
            if (appUserModelId != null)
            {
                AppUserModelId = appUserModelId.InnerText;
            }

            XmlNode friendlyTypeName = node.SelectSingleNode("appv:FriendlyTypeName", nameSpaceManager);
            if (friendlyTypeName != null)
            {
                FriendlyTypeName.Encoded = friendlyTypeName.InnerText;
            }

            XmlNode infoTipNode = node.SelectSingleNode("appv:InfoTip", nameSpaceManager);
            if (infoTipNode != null)
            {
                InfoTip.Encoded = infoTipNode.InnerText;
            }

            // Registers this object under its lower-cased name in the registry for its
            // configuration, with null mapped to "". An existing entry under that key is kept, so
            // the first object loaded for a name stays the registered one.
            if (!package.IntegrationSubsystems.GetSubsystemRegistry()[sourceConfiguration ?? ""].ProgrammaticIdentifiers.ContainsKey(Name.ToLowerInvariant()))
            {
                package.IntegrationSubsystems.GetSubsystemRegistry()[sourceConfiguration ?? ""].ProgrammaticIdentifiers.Add(Name.ToLowerInvariant(), this);
            }
        }
        #endregion

        #region Comparison and related
        /// <summary>
        /// This is an ordinal by sort order, not an identity test: it uses an invariant-culture
        /// comparison of Name only and treats case as significant. A null other throws.
        /// </summary>
        int IComparable<ProgrammaticIdentifier>.CompareTo(ProgrammaticIdentifier other)
        {
            // Sorted (i.e. not a straight) comparison
            return String.Compare(Name, other.Name, StringComparison.InvariantCulture);
        }
        bool IEquatable<ProgrammaticIdentifier>.Equals(ProgrammaticIdentifier other)
        {
            return ((IComparable<ProgrammaticIdentifier>)this).CompareTo(other) == 0;
        }
        /// <summary>
        /// Compares this instance of the class to a specified object instance sort order.
        /// </summary>
        /// <param name="other">The ProgrammaticIdentifier instance to compare this instance to.</param>
        /// <returns>-1 if this instance is less than the specified instance, 0 if they are the equivalent, or 1 if this instance is greater than the specified instance.</returns>
        public int CompareToExact(ProgrammaticIdentifier other)
        {
            // Compares every serialized field. A null other throws.
            return String.Compare(this.SerializedXml(), other.SerializedXml(), StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Compares this instance of the class to a specified object instance to determine if it is exactly equal.
        /// </summary>
        /// <param name="other">The ProgrammaticIdentifier instance to compare this instance to.</param>
        /// <returns>True if this instance is equal to the specified instance, otherwise False.</returns>
        public bool EqualsExact(ProgrammaticIdentifier other)
        {
            return CompareToExact(other) == 0;
        }
        /// <summary>
        /// Returns a string that represents this item.
        /// </summary>
        /// <returns>The value of Name.</returns>
        public override string ToString()
        {
            return Name;
        }
        #endregion

        /// <summary>
        /// Creates a duplicate of this instance.
        /// </summary>
        /// <returns>The clone.</returns>
        object ICloneable.Clone()
        {
            return this.Clone(null);
        }

        /// <summary>
        /// Copies the contents from the specified object into this instance. The COM data is also copied if cloneRelatedObjects is true.
        /// </summary>
        /// <param name="from">The object to copy from.</param>
        /// <param name="cloneRelatedObjects">Whether or not to copy the COM data.</param>
        internal void CopyFrom(ProgrammaticIdentifier from, bool cloneRelatedObjects = true)
        {
            // Copying goes through a full XML round trip, so only the data that ToXmlNode writes
            // is carried across.
            var modelElement = from.ToXmlNode();

            // Loading is done with this object's own SourceConfiguration, not the one on from.
            LoadFromXml(this.GetPackage(), modelElement, this.GetPackage().GetAttachedData(), this.GetPackage().IntegrationSubsystems.ApplicationsSubsystem[SourceConfiguration], SourceConfiguration);

            if (cloneRelatedObjects)
            {
                LoadClassIdAndProtocol(this.GetPackage(), modelElement, this.GetPackage().GetAttachedData());
            }
        }

        /// <summary>
        /// Creates a duplicate of this instance with the specified target configuration name.
        /// </summary>
        /// <param name="targetConfiguration">The target configuration the new instance will be associated with. Specified configuration must already be in the current package.</param>
        /// <returns>The clone.</returns>
        public ProgrammaticIdentifier Clone(string targetConfiguration)
        {
            // A null or empty target configuration skips the check.
            if (!String.IsNullOrEmpty(targetConfiguration) && !GetPackage().Sources.HasLoadedConfiguration(targetConfiguration))
            {
                throw new ArgumentException("Specified configuration is not loaded", "targetConfiguration");
            }

            var modelElement = this.ToXmlNode();

            // The clone loads from this object's XML using the current SourceConfiguration, and
            // only after that is it moved to the target configuration.
            ProgrammaticIdentifier Cloned = new ProgrammaticIdentifier(this.GetPackage(), modelElement, this.GetPackage().GetAttachedData());

            Cloned.LoadFromXml(this.GetPackage(), modelElement, this.GetPackage().GetAttachedData(), this.GetPackage().IntegrationSubsystems.ApplicationsSubsystem[SourceConfiguration], SourceConfiguration);
            Cloned.LoadClassIdAndProtocol(this.GetPackage(), modelElement, this.GetPackage().GetAttachedData());
            Cloned.SourceConfiguration = targetConfiguration;

            // Remap the CurrentVersionProgId if it isn't already mapped
            if (Cloned.GetAttachedData() != null)
            {
                String currentVersionProgIdName = Cloned.GetAttachedData() as String;

                // Check to see if it's a reference to the cloned object
                if (String.Equals(currentVersionProgIdName, Cloned.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    Cloned.CurrentVersionProgId = Cloned;
                }
                else if ((currentVersionProgIdName != null) && GetPackage().IntegrationSubsystems.GetSubsystemRegistry()[SourceConfiguration].ProgrammaticIdentifiers.ContainsKey(currentVersionProgIdName.ToLowerInvariant()))
                {
                    ProgrammaticIdentifier sourceCurrentVersionProgId = GetPackage().IntegrationSubsystems.GetSubsystemRegistry()[SourceConfiguration].ProgrammaticIdentifiers[currentVersionProgIdName.ToLowerInvariant()];

                    // The check skips a source whose current version points back at this object,
                    // which stops two ProgIDs that name each other from recursing forever. Longer
                    // cycles are not caught.
                    if(sourceCurrentVersionProgId.CurrentVersionProgId == null || !object.Equals(sourceCurrentVersionProgId.CurrentVersionProgId, this))
                    {
                        Cloned.CurrentVersionProgId = sourceCurrentVersionProgId.Clone(targetConfiguration);
                    }
                }
            }

            // Clone external object tracking flag
            if (this.IsExternalToAppVPackage)
            {
                Cloned.IsExternalToAppVPackage = true;
            }

            return Cloned;
        }

        /// <summary>
        /// Gets the hash code for this instance.
        /// </summary>
        /// <remarks>
        /// This generates hash codes based on the name, so that equal objects will have identical hash codes.
        /// </remarks>
        /// <returns>The Hash code for the object.</returns>
        public override int GetHashCode()
        {
            // This hash is built from Name with the same invariant-culture rules that Equals uses,
            // so equal objects share a hash code.
            return Name == null ? 0 : StringComparer.InvariantCulture.GetHashCode(Name);
        }

        /// <summary>
        /// Determines whether or not this instance is equal to another
        /// </summary>
        /// <returns>True if the objects are equal (based on operator==). False otherwise.</returns>
        public override bool Equals(object obj)
        {
            if (!(obj is ProgrammaticIdentifier))
            {
                return false;
            }

            // A null obj fails the type test above, so it returns false instead of throwing.
            return ((IEquatable<ProgrammaticIdentifier>)this).Equals((ProgrammaticIdentifier)obj);
        }
    }
}
