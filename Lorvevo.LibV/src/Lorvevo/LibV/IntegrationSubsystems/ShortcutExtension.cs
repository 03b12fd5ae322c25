/*
 * Holds one AppV shortcut and moves it between object form and the appv:Shortcut manifest element.
 * ToXmlNode writes the fields as child elements of a new Shortcut element, and ParseShortcut reads
 * them back by local name, so the two must stay in step for round trips to hold. AddShortcuts
 * parses every Shortcut child of an extension node into a subsystem's list. Clone and the exact
 * comparisons reuse that XML form, while ordinary equality, ordering and hashing look only at the
 * encoded link file. The package set in the constructor is the one every XML call later goes
 * through.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using System.Xml;

using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// Encapsulates the AppV.Shortcut element
    /// inside of an Extension Element of an Application. Use this
    /// to add new shortcuts to a package
    /// </summary>
    public class ShortcutExtension:
        AppVExtensionItem, IComparable<ShortcutExtension>, IEquatable<ShortcutExtension>,
        ICloneable
    {
        #region Fields

        /// <summary>
        /// The five path-like values are ParseableStrings in the virtual filesystem context. They
        /// are created once in the constructor and only reassigned there, so parsing changes their
        /// Encoded text in place rather than replacing the objects.
        /// </summary>
        private ParseableString _linkFile;
        private ParseableString _linkTarget;
        private ParseableString _iconPath;
        private ParseableString _arguments;
        private ParseableString _workingDirectory;
        private VirtualApplication _application;
        /// <summary>
        /// Null hotkey means no Hotkey element is written; the modifiers are only encoded when a
        /// hotkey is present.
        /// </summary>
        private ShortcutHotkey? _hotkey;
        private ShortcutHotkeyModifiers? _hotkeyModifiers;
        private ShortcutWindowOpenState _windowState;
        private AppUserModelProperties _appUserModelProperties;
        
        private string _description;
        #endregion

        #region Properties


        /// <summary>
        /// The virtual file path to the shortcut link
        /// </summary>
        public ParseableString LinkFile
        {
            get { return _linkFile; }
            private set
            {
                _linkFile = value;
            }
        }

        /// <summary>
        /// The virtual file path to the shortcut target
        /// </summary>
        public ParseableString LinkTarget
        {
            get { return _linkTarget; }
            private set
            {
                _linkTarget = value;
            }
        }

        /// <summary>
        /// The virtual file path to the icon used for the shortcut
        /// </summary>
        public ParseableString IconPath
        {
            get { return _iconPath; }
            private set
            {
                _iconPath = value;
            }
        }

        /// <summary>
        /// The command line arguments passed to the application when launched
        /// by this shortcut
        /// </summary>
        public ParseableString Arguments
        {
            get { return _arguments; }
            private set
            {
                _arguments = value;
            }
        }

        /// <summary>
        /// The working directory in which the shortcut will be executed
        /// </summary>
        public ParseableString WorkingDirectory
        {
            get { return _workingDirectory; }
            private set
            {
                _workingDirectory = value;
            }
        }

        /// <summary>
        /// The virtual application that will be launched by the shortcut
        /// </summary>
        public VirtualApplication Application
        {
            get { return _application; }
            set { _application = value; }
        }

        /// <summary>
        /// A key that when pressed will launch the shortcut
        /// </summary>
        public ShortcutHotkey? Hotkey
        {
            get { return _hotkey; }
            set { _hotkey = value; }
        }

        /// <summary>
        /// The modifiers that should be pressed with Hotkey 
        /// </summary>
        public ShortcutHotkeyModifiers? HotkeyModifiers
        {
            get { return _hotkeyModifiers; }
            set { _hotkeyModifiers = value; }
        }

        /// <summary>
        /// The window state that will be initially active once the 
        /// application is launched
        /// </summary>
        public ShortcutWindowOpenState WindowState
        {
            get { return _windowState; }
            set { _windowState = value; }
        }

        /// <summary>
        /// Windows 8 properties for start menu integration
        /// </summary>
        public AppUserModelProperties AppUserModelProperties
        {
            get
            {
                return _appUserModelProperties;
            }
            set
            {
                _appUserModelProperties = value;
            }
        }

        /// <summary>
        /// Short explanation of the shortcut
        /// </summary>
        public String Description
        {
            get { return _description; }
            set { _description = value; }
        }

        #endregion

        #region Construction

        /// <summary>
        /// Creates a new shortcut extension bound to the given package
        /// and prepopulates it with the default values
        /// </summary>
        public ShortcutExtension(AppVPackage container)
        {
            // Must come first: ToXmlNode and Clone reach the package through base.GetPackage(), so
            // the package has to be attached before the object is used.
            SetPackage(container);

            // Set the defaults
            this.LinkFile  = new ParseableString(null, true, container, ParseContext.VirtualFilesystem);
            this.LinkTarget = new ParseableString(null, true, container, ParseContext.VirtualFilesystem);
            this.IconPath = new ParseableString(null, true, container, ParseContext.VirtualFilesystem);
            this.Arguments = new ParseableString(null, true, container, ParseContext.VirtualFilesystem);
            this.WorkingDirectory = new ParseableString(null, true, container, ParseContext.VirtualFilesystem);
        }


        #endregion

        #region Manifest Processing
        /// <summary>
        /// Hides the base GetPackage and returns the shortcut's full XML text instead.
        /// CompareToExact compares these strings, so every field written by ToXmlNode takes part in
        /// exact comparison.
        /// </summary>
        internal new string GetPackage()
        {
            return this.ToXmlNode().OuterXml;
        }

        /// <summary>
        /// The prefix only picks the namespace URI from the package's namespace map; child elements
        /// are always created with the appv prefix.
        /// </summary>
        internal XmlNode ToXmlNode(String prefix = "appv")
        {
            XmlElement shortcutElement = base.GetPackage().AppendElement(
                "Shortcut", null, base.GetPackage().GetNamespaceMap()[prefix], "appv");

            // File and Target are always written, even when empty. Icon, Arguments and
            // WorkingDirectory go through XmlHelper.Append instead of InnerText.
            base.GetPackage().AppendElement("File", shortcutElement, null, "appv").InnerText =
                this.LinkFile.Encoded;


            base.GetPackage().AppendElement("Target", shortcutElement, null, "appv").InnerText =
                this.LinkTarget.Encoded;

            XmlHelper.Append(base.GetPackage().AppendElement("Icon", shortcutElement, null, "appv"),
                this.IconPath.Encoded);

            XmlHelper.Append(base.GetPackage().AppendElement("Arguments", shortcutElement, null, "appv"),
                this.Arguments.Encoded);

            XmlHelper.Append(base.GetPackage().AppendElement("WorkingDirectory", shortcutElement, null, "appv"),
                this.WorkingDirectory.Encoded);

            // Each AppUserModel value is written only when set, so an instance with all three
            // unset adds no elements.
            if (this.AppUserModelProperties != null)
            {
                if (!String.IsNullOrEmpty(this.AppUserModelProperties.Id))
                {
                    base.GetPackage().AppendElement("AppUserModelId", 
                                        shortcutElement, null, "appv")
                        .InnerText = this.AppUserModelProperties.Id;
                }

                if (this.AppUserModelProperties.StartPinOption != null)
                {
                    base.GetPackage().AppendElement("AppUserModelStartPinOption", shortcutElement, null, "appv")
                            .InnerText =
                        ((int)this.AppUserModelProperties.StartPinOption.Value).ToString(CultureInfo.InvariantCulture);
                }

                if (this.AppUserModelProperties.ExcludeFromShowInNewInstall != null)
                {
                    // bool.ToString gives "True" or "False"; lowering it gives "true" or "false",
                    // which Boolean.TryParse in ParseShortcut reads back.
                    base.GetPackage().AppendElement("AppUserModelExcludeFromShowInNewInstall", shortcutElement,
                        null, "appv").InnerText = 
                            this.AppUserModelProperties.ExcludeFromShowInNewInstall.Value.ToString().ToLowerInvariant();
                }
            }

            if (!String.IsNullOrEmpty(this.Description))
            {
                base.GetPackage().AppendElement("Description", shortcutElement, null, "appv").InnerText = this.Description;
            }

            // ShowCommand is always written as the integer value of the window state enum.
            base.GetPackage().AppendElement("ShowCommand", shortcutElement, null, "appv").InnerText = ((int)WindowState).ToString(CultureInfo.InvariantCulture);

            if (Hotkey != null)
            {
                // The key goes in the low byte and the modifiers in the high byte. For example,
                // hotkey 0x41 with modifiers 0x03 gives 0x41 + (0x03 << 8) = 0x0341, written as
                // 833.
                var hotkeyValue = (ushort)(byte)Hotkey;
                if (HotkeyModifiers != null)
                    hotkeyValue += (ushort) ((byte) HotkeyModifiers << 8);

                base.GetPackage().AppendElement("Hotkey", shortcutElement, null, "appv").InnerText
                    = hotkeyValue.ToString(CultureInfo.InvariantCulture);
            }

            // ApplicationId is taken from the application's encoded Id, and is left out when no
            // application is linked.
            if (this.Application != null)
                base.GetPackage().AppendElement("ApplicationId", shortcutElement, null, "appv").InnerText =
                    this.Application.Id.Encoded;

            return shortcutElement;
        }

        /// <summary>
        /// Builds a fresh shortcut from a Shortcut element. Child elements with unknown names are
        /// ignored, and if a name repeats, the last one wins. Bad numbers or booleans throw
        /// InvalidAppxManifestElementDataException naming the element.
        /// </summary>
        internal static ShortcutExtension ParseShortcut(XmlNode node, XmlNamespaceManager nmgr, 
            AppVPackage package, ApplicationsSubsystem applications, string sourceConfig = null)
        {
            var extension = new ShortcutExtension(package) { SourceConfiguration = sourceConfig};

            foreach (XmlNode element in node.ChildNodes)
            {
                switch (element.LocalName)
                {
                    case "File":
                        extension.LinkFile.Encoded = element.InnerText;
                        break;
                    case "Target":
                        extension.LinkTarget.Encoded = element.InnerText;
                        break;
                    case "Icon":
                        extension.IconPath.Encoded = element.InnerText;
                        break;
                    case "Arguments":
                        extension.Arguments.Encoded = element.InnerText;
                        break;
                    case "WorkingDirectory":
                        extension.WorkingDirectory.Encoded = element.InnerText;
                        break;
                    case "Hotkey":
                        {
                            ushort hotkeyValue = 0;
                            if (!UInt16.TryParse(element.InnerText, out hotkeyValue))
                                throw new InvalidAppxManifestElementDataException("appv:Hotkey");

                            // Reverses the packing in ToXmlNode: 833 gives key 833 & 0xFF = 0x41
                            // and modifiers (833 & 0xFF00) >> 8 = 3. The modifiers are always set
                            // here, to zero when the high byte is empty.
                            extension.Hotkey = (ShortcutHotkey)(byte)(hotkeyValue & 0x00ff);
                            extension.HotkeyModifiers = (ShortcutHotkeyModifiers)(byte)((hotkeyValue & 0xff00) >> 8);
                        }
                        break;
                    case "ShowCommand":
                        {
                            int showCmdValue = 0;
                            if (!Int32.TryParse(element.InnerText, out showCmdValue))
                                throw new InvalidAppxManifestElementDataException("appv:ShowCommand");

                            // Any integer is cast straight to the enum; no range is checked here.
                            extension.WindowState = (ShortcutWindowOpenState)showCmdValue;
                            break;
                        }
                    case "ApplicationId":
                        // Resolves or creates the application through the given subsystem; Clone
                        // passes null for it.
                        extension.Application = VirtualApplication.FindOrCreate(package, element.InnerText, applications);
                        break;

                    case "AppUserModelId":
                    {
                        // The three AppUserModel elements can come in any order, so each one
                        // creates the properties object on first use.
                        if (extension.AppUserModelProperties == null)
                            extension.AppUserModelProperties = new AppUserModelProperties(package);

                        extension.AppUserModelProperties.Id = element.InnerText;

                        break;
                    }
                    case "AppUserModelStartPinOption":
                    {
                        if (extension.AppUserModelProperties == null)
                            extension.AppUserModelProperties = new AppUserModelProperties(package);

                        int pinValue = 0;
                        if (!int.TryParse(element.InnerText, out pinValue))
                            throw new InvalidAppxManifestElementDataException("appv:AppUserModelStartPinOption");

                        extension.AppUserModelProperties.StartPinOption = (AppUserModelProperties.StartPinOptions)pinValue;
                        break;
                    }
                    case "AppUserModelExcludeFromShowInNewInstall":
                    {
                        if (extension.AppUserModelProperties == null)
                            extension.AppUserModelProperties = new AppUserModelProperties(package);

                        bool excludeValue = false;
                        if (!Boolean.TryParse(element.InnerText, out excludeValue))
                            throw new InvalidAppxManifestElementDataException("appv:AppUserModelExcludeFromShowInNewInstall");

                        extension.AppUserModelProperties.ExcludeFromShowInNewInstall = excludeValue;
                        break;
                    }
                    case "Description":
                        extension.Description = element.InnerText;
                        break;
                }
            }

            // A shortcut with no application is still returned. The problem is only recorded, and
            // InternalLogStore.Record keeps it only when logging is enabled.
            if (extension.Application == null)
                InternalLogStore.Record(new Exception("Shortcut refers to non-existing application"));


            return extension;
        }

        /// <summary>
        /// Reads every appv:Shortcut child and appends it to the subsystem's list. It throws if
        /// there are none. Targets must be unique within this node.
        /// </summary>
        internal static void AddShortcuts(XmlNode node, XmlNamespaceManager nmgr,
            AppVPackage container, ShortcutsSubsystem shortcuts, ApplicationsSubsystem applications, string sourceConfig = null)
        {
            XmlNodeList shortcutNodes = node.SelectNodes("appv:Shortcut", nmgr);

            if (shortcutNodes == null || shortcutNodes.Count == 0)
            {
                throw new AppxManifestDecodingException(
                    "AppV.Shortcut extension does not have required elements within");
            }



            // Always check for duplicates
            IDictionary<string, Object> parsedItems =
                new SortedDictionary<string, Object>();

            foreach (XmlNode shortcutNode in shortcutNodes)
            {
                ShortcutExtension shortcut =
                    ParseShortcut(shortcutNode, nmgr, container, applications, sourceConfig);

                // The check runs before the add, so shortcuts parsed before a duplicate are
                // already in the list when the exception is thrown.
                if (parsedItems.ContainsKey(shortcut.LinkTarget.Encoded))
                    throw new AppxManifestDecodingException("Duplicate shortcut target defined");

                shortcuts.shortcutList.Add(shortcut);
                parsedItems.Add(shortcut.LinkTarget.Encoded, null);
            }
        }

        #endregion

        #region Data Object Methodology


        /// <summary>
        /// Ordering uses only the encoded link file with invariant culture. Two shortcuts that
        /// differ in other fields still compare as equal.
        /// </summary>
        int IComparable<ShortcutExtension>.CompareTo(ShortcutExtension other)
        {
            return String.Compare(LinkFile.Encoded, other.LinkFile.Encoded, StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Performs a value based, strict comparison between two ShortcutExtension objects
        /// </summary>
        public int CompareToExact(ShortcutExtension other)
        {
            // Compares the whole serialized XML, so every written field, including the hotkey and
            // the application id, counts.
            return String.Compare(GetPackage(), other.GetPackage(), StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Equality follows CompareTo, so it shares the link-file-only rule that GetHashCode relies
        /// on.
        /// </summary>
        bool IEquatable<ShortcutExtension>.Equals(ShortcutExtension other)
        {
            return ((IComparable<ShortcutExtension>) this).CompareTo(other) == 0;
        }

        /// <summary>
        /// Performs a deep clone of the object
        /// </summary>
        /// <param name="targetConfiguration">The configuration name that clone should be associated with</param>
        public ShortcutExtension Clone(string targetConfiguration)
        {
            // A non-empty configuration name must already be loaded into the package's sources;
            // null or empty skips the check.
            if (!String.IsNullOrEmpty(targetConfiguration) && !base.GetPackage().Sources.HasLoadedConfiguration(targetConfiguration))
                throw new ArgumentException("Specified configuration is not loaded", "targetConfiguration");


            // The copy is made by serializing and reparsing, so only the fields ToXmlNode writes
            // carry over to the clone.
            XmlNode xml = this.ToXmlNode();

            // Applications is null here, so the application is resolved by FindOrCreate on the
            // package alone. The namespace manager comes from the package's attached data.
            ShortcutExtension retVal =
                ParseShortcut(xml, base.GetPackage().GetAttachedData(), base.GetPackage(), null);

            // Set after parsing to replace the null source given to ParseShortcut; a null target
            // leaves the clone with no configuration.
            retVal.SourceConfiguration = targetConfiguration;

            return retVal;
        }

        object ICloneable.Clone()
        {
            // Passes null, so the clone gets no configuration and the configuration check is
            // skipped.
            return Clone(null);
        }

        /// <summary>
        /// The hash comes from the link file alone, using the same comparison as Equals, so equal
        /// shortcuts hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            var linkFile = LinkFile.Encoded;
            // A null link file hashes to 0; otherwise the invariant-culture hash matches the
            // invariant comparison used by Equals.
            return linkFile == null ? 0 : StringComparer.InvariantCulture.GetHashCode(linkFile);
        }

        /// <summary>
        /// Performs a full value comparison of this shortcut against another
        /// </summary>
        public bool EqualsExact(ShortcutExtension other)
        {
            // True only when both serialized XML strings match exactly.
            return CompareToExact(other) == 0;
        }

        public override bool Equals(object obj)
        {
            // Non-shortcut objects and null return false before the link-file comparison runs.
            var objAsShortcut = obj as ShortcutExtension;

            if (objAsShortcut == null)
                return false;

            return ((IEquatable<ShortcutExtension>)this).Equals(objAsShortcut);
        }
        #endregion
    }

}
