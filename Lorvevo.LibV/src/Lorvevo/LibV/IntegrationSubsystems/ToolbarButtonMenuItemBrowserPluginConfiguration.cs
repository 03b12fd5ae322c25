/*
 * Holds one x86 or x64 entry of a toolbar button or menu item plugin. The entry holds display
 * texts, icons, visibility, menu placement and an action that either runs a script or executable,
 * invokes a COM object, or opens an Explorer bar. The XML constructor maps the ClassId element and
 * its companion element to Action and the matching target. ToXmlNode reverses that mapping,
 * writing a fixed ClassId per action followed by the optional elements. Target, Icon and HotIcon
 * are created in the constructor and are expected to stay non-null, since both the parser and the
 * writer use their Encoded values directly.
 */
namespace Lorvevo.LibV.IntegrationSubsystems {
    #region Using
    using System;
    using System.Xml;
    using global::Helpers;
    using Lorvevo.LibV.Data;
    using Lorvevo.LibV.Exceptions;
    #endregion


    public class ToolbarButtonMenuItemBrowserPluginConfiguration : AppVPackageObjectBase {
        // Fields
        private static readonly ComGuid CommandButtonClassId = new ComGuid("{1FBA04EE-3024-11d2-8F1F-0000F87ABD16}");
        /// <summary>
        /// Together with CommandButtonClassId, this is compared against the parsed ClassId to pick
        /// the action family and is written back as ClassId by ToXmlNode.
        /// </summary>
        private static readonly ComGuid ExplorerBarButtonClassId = new ComGuid("{E0DD6CAB-2D10-11D2-8F1A-0000F87ABD16}");

        /// <summary>
        /// Raw MenuCustomize text for any placement other than "help". Only the XML constructor
        /// sets it, so a ToolsMenu placement set through the property alone writes no MenuCustomize
        /// element.
        /// </summary>
        private string customMenuPlacement;
        private string name;
        private string buttonText;
        private ParseableString icon;
        private ParseableString hotIcon;
        private bool? isVisibleByDefault;
        private string toolTipText;
        private string menuItemText;
        private MenuItemPlacement? menuItemPlacement;
        private string menuStatusText;
        private bool register;
        /// <summary>
        /// Selects which ClassId and which companion element ToXmlNode writes. ComObjectId,
        /// ExplorerBarClassId and Target are each emitted only for their matching action.
        /// </summary>
        private ToolbarButtonMenuItemActionType action;
        private ComGuid comObjectId;
        private ComGuid explorerBarClassId;
        private ParseableString target;
        // Properties
        public string Name {
            get {
                return this.name;
            }
            set {
                this.name = value;
            }
        }

        public string ButtonText {
            get {
                return this.buttonText;
            }
            set {
                this.buttonText = value;
            }
        }

        public ParseableString Icon {
            get {
                return this.icon;
            }
            set {
                this.icon = value;
            }
        }

        public ParseableString HotIcon {
            get {
                return this.hotIcon;
            }
            set {
                this.hotIcon = value;
            }
        }

        public bool? IsVisibleByDefault {
            get {
                return this.isVisibleByDefault;
            }
            set {
                this.isVisibleByDefault = value;
            }
        }

        public string ToolTipText {
            get {
                return this.toolTipText;
            }
            set {
                this.toolTipText = value;
            }
        }

        public string MenuItemText {
            get {
                return this.menuItemText;
            }
            set {
                this.menuItemText = value;
            }
        }

        public MenuItemPlacement? MenuItemPlacement {
            get {
                return this.menuItemPlacement;
            }
            set {
                this.menuItemPlacement = value;
            }
        }

        public string MenuStatusText {
            get {
                return this.menuStatusText;
            }
            set {
                this.menuStatusText = value;
            }
        }

        public bool Register {
            get {
                return this.register;
            }
            set {
                this.register = value;
            }
        }

        public ToolbarButtonMenuItemActionType Action {
            get {
                return this.action;
            }
            set {
                this.action = value;
            }
        }

        public ComGuid ComObjectId {
            get {
                return this.comObjectId;
            }
            set {
                this.comObjectId = value;
            }
        }

        public ComGuid ExplorerBarClassId {
            get {
                return this.explorerBarClassId;
            }
            set {
                this.explorerBarClassId = value;
            }
        }

        public ParseableString Target {
            get {
                return this.target;
            }
            set {
                this.target = value;
            }
        }

        /// <summary>
        /// Creates empty VirtualFilesystem strings for Target, Icon and HotIcon, so the XML
        /// constructor can assign Encoded and ToXmlNode can read it without null checks.
        /// </summary>
        public ToolbarButtonMenuItemBrowserPluginConfiguration(AppVPackage package) {
            base.SetPackage(package);
            this.Register = true;
            this.Target = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
            this.Icon = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
            this.HotIcon = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
        }

        /// <summary>
        /// Runs the public constructor first, so Register starts true and the three parseable
        /// strings exist before any element is read.
        /// </summary>
        internal ToolbarButtonMenuItemBrowserPluginConfiguration(AppVPackage pkg, XmlNode node, XmlNamespaceManager manager) : this(pkg) {
            XmlNode nameNode = node.SelectSingleNode("appv1.1:Name", manager);
            if (nameNode != null) {
                this.Name = nameNode.InnerText;
            }
            XmlNode buttonTextNode = node.SelectSingleNode("appv1.1:ButtonText", manager);
            if (buttonTextNode != null) {
                this.ButtonText = buttonTextNode.InnerText;
            }
            XmlNode hotIconNode = node.SelectSingleNode("appv1.1:HotIcon", manager);
            if (hotIconNode != null) {
                this.HotIcon.Encoded = hotIconNode.InnerText;
            }
            XmlNode iconNode = node.SelectSingleNode("appv1.1:Icon", manager);
            if (iconNode != null) {
                this.Icon.Encoded = iconNode.InnerText;
            }
            XmlNode defaultVisibleNode = node.SelectSingleNode("appv1.1:DefaultVisible", manager);
            if (defaultVisibleNode != null) {
                string defaultVisible;
                // Matching is case-insensitive after lowering. "Yes" and "YES" both give true,
                // "no" gives false, and any other text leaves IsVisibleByDefault null, so nothing
                // is written back.
                if ((defaultVisible = defaultVisibleNode.InnerText.ToLowerInvariant()) != null) {
                    if (!(defaultVisible == "yes")) {
                        if (defaultVisible == "no") {
                            this.IsVisibleByDefault = false;
                        }
                    }
                    else {
                        this.IsVisibleByDefault = true;
                    }
                }
            }
            XmlNode toolTipNode = node.SelectSingleNode("appv1.1:ToolTip", manager);
            if (toolTipNode != null) {
                this.ToolTipText = toolTipNode.InnerText;
            }
            XmlNode menuTextNode = node.SelectSingleNode("appv1.1:MenuText", manager);
            if (menuTextNode != null) {
                this.MenuItemText = menuTextNode.InnerText;
            }
            XmlNode menuStatusBarNode = node.SelectSingleNode("appv1.1:MenuStatusBar", manager);
            if (menuStatusBarNode != null) {
                this.MenuStatusText = menuStatusBarNode.InnerText;
            }
            XmlNode menuCustomizeNode = node.SelectSingleNode("appv1.1:MenuCustomize", manager);
            if (menuCustomizeNode != null) {
                string menuCustomize;
                if ((menuCustomize = menuCustomizeNode.InnerText) != null) {
                    // Only the exact lower-case text "help" selects HelpMenu. Any other value, for
                    // example "Help" or "custom", selects ToolsMenu and keeps the raw text so it
                    // can be written back unchanged.
                    if (menuCustomize == "help") {
                        this.MenuItemPlacement = Lorvevo.LibV.IntegrationSubsystems.MenuItemPlacement.HelpMenu;
                    }
                    else {
                        this.MenuItemPlacement = Lorvevo.LibV.IntegrationSubsystems.MenuItemPlacement.ToolsMenu;
                        this.customMenuPlacement = menuCustomizeNode.InnerText;
                    }
                }
                else {
                    this.MenuItemPlacement = Lorvevo.LibV.IntegrationSubsystems.MenuItemPlacement.ToolsMenu;
                    this.customMenuPlacement = menuCustomizeNode.InnerText;
                }
            }
            XmlNode classIdNode = node.SelectSingleNode("appv1.1:ClassId", manager);
            if (classIdNode != null) {
                ComGuid guid = ComGuid.Empty;
                // A malformed ClassId is reported as invalid element data with its raw text.
                try {
                    guid = new ComGuid(classIdNode.InnerText);
                }
                catch (Exception) {
                    throw new InvalidAppxManifestElementDataException("ClassId", classIdNode.InnerText);
                }
                // For the command-button class id, the three companion elements are checked in
                // order and each one found overwrites Action. If Script and Exec are both present,
                // Action ends as RunExecutable with Target taken from Exec. A ComObjectId read
                // earlier stays set but is not written back.
                if (guid.Equals(CommandButtonClassId)) {
                    XmlNode classIdExtensionNode = node.SelectSingleNode("appv1.1:ClassIdExtension", manager);
                    XmlNode scriptNode = node.SelectSingleNode("appv1.1:Script", manager);
                    XmlNode execNode = node.SelectSingleNode("appv1.1:Exec", manager);
                    if (classIdExtensionNode != null) {
                        this.Action = ToolbarButtonMenuItemActionType.InvokeCom;
                        // Whatever ComGuid throws on malformed text propagates here unchanged.
                        this.ComObjectId = new ComGuid(classIdExtensionNode.InnerText);
                    }
                    if (scriptNode != null) {
                        this.Action = ToolbarButtonMenuItemActionType.RunScript;
                        // Script and Exec share Target, so only the last one read is kept.
                        this.Target.Encoded = scriptNode.InnerText;
                    }
                    if (execNode != null) {
                        this.Action = ToolbarButtonMenuItemActionType.RunExecutable;
                        this.Target.Encoded = execNode.InnerText;
                    }
                }
                // When ClassId matches neither fixed id, or the expected companion element is
                // missing, Action keeps its default value.
                if (guid.Equals(ExplorerBarButtonClassId)) {
                    XmlNode bandClassIdNode = node.SelectSingleNode("appv1.1:BandClassId", manager);
                    if (bandClassIdNode != null) {
                        this.Action = ToolbarButtonMenuItemActionType.OpenExplorerBar;
                        this.ExplorerBarClassId = new ComGuid(bandClassIdNode.InnerText);
                    }
                }
            }
            // Parsed the same way as in the browser helper object configuration. Only "true" or
            // "false", in any case, is accepted.
            if (XmlHelper.HasAttribute(node, "Register")) {
                bool result = false;
                if (!bool.TryParse(XmlHelper.GetAttribute(node, "Register", null), out result)) {
                    throw new InvalidAppxManifestAttributeDataException("Register", XmlHelper.GetAttribute(node, "Register", null));
                }
                this.Register = result;
            }
        }

        /// <summary>
        /// Builds the bitness element in the namespace mapped to nsPrefix and fills it in a fixed
        /// order: the Register attribute, Name, the ClassId with its action element, and then the
        /// optional display and menu elements.
        /// </summary>
        internal XmlNode ToXmlNode(BrowserPluginBitness bitness, string nsPrefix = "appvsp2") {
            XmlElement bitSpecificNode = this.GetPackage().AppendElement((bitness == BrowserPluginBitness.Bitness32) ? "x86" : "x64", null, this.GetPackage().GetNamespaceMap()[nsPrefix], "appv");
            XmlHelper.SetAttribute(bitSpecificNode, "Register", this.Register ? "true" : "false", null);
            // Name is written when it is non-null, even if empty. The later text fields are
            // skipped when empty.
            if (this.Name != null) {
                this.GetPackage().AppendElement("Name", bitSpecificNode, null, "appv").InnerText = this.Name;
            }
            // This switch has no default case, so an Action outside these four writes neither
            // ClassId nor a companion element.
            switch (this.Action) {
                case ToolbarButtonMenuItemActionType.OpenExplorerBar:
                    this.GetPackage().AppendElement("ClassId", bitSpecificNode, null, "appv").InnerText = ExplorerBarButtonClassId.ToString();
                    this.GetPackage().AppendElement("BandClassId", bitSpecificNode, null, "appv").InnerText = this.ExplorerBarClassId.ToString();
                    break;
                case ToolbarButtonMenuItemActionType.RunScript:
                    this.GetPackage().AppendElement("ClassId", bitSpecificNode, null, "appv").InnerText = CommandButtonClassId.ToString();
                    // A null Target is written as an empty Script element, not omitted.
                    this.GetPackage().AppendElement("Script", bitSpecificNode, null, "appv").InnerText = this.Target.Encoded ?? string.Empty;
                    break;
                case ToolbarButtonMenuItemActionType.RunExecutable:
                    this.GetPackage().AppendElement("ClassId", bitSpecificNode, null, "appv").InnerText = CommandButtonClassId.ToString();
                    this.GetPackage().AppendElement("Exec", bitSpecificNode, null, "appv").InnerText = this.Target.Encoded ?? string.Empty;
                    break;
                case ToolbarButtonMenuItemActionType.InvokeCom:
                    this.GetPackage().AppendElement("ClassId", bitSpecificNode, null, "appv").InnerText = CommandButtonClassId.ToString();
                    this.GetPackage().AppendElement("ClassIdExtension", bitSpecificNode, null, "appv").InnerText = this.ComObjectId.ToString();
                    break;
            }
            if (!string.IsNullOrEmpty(this.ButtonText)) {
                this.GetPackage().AppendElement("ButtonText", bitSpecificNode, null, "appv").InnerText = this.ButtonText;
            }
            if (this.IsVisibleByDefault.HasValue) {
                // Written capitalised as "Yes" or "No". The parser lowers the text before
                // comparing, so the value reads back the same way.
                this.GetPackage().AppendElement("DefaultVisible", bitSpecificNode, null, "appv").InnerText = this.IsVisibleByDefault.Value ? "Yes" : "No";
            }
            // Icons are written in their encoded form, the same form the constructor assigned from
            // the XML.
            if (!string.IsNullOrEmpty(this.Icon.Encoded)) {
                this.GetPackage().AppendElement("Icon", bitSpecificNode, null, "appv").InnerText = this.Icon.Encoded;
            }
            if (!string.IsNullOrEmpty(this.HotIcon.Encoded)) {
                this.GetPackage().AppendElement("HotIcon", bitSpecificNode, null, "appv").InnerText = this.HotIcon.Encoded;
            }
            if (!string.IsNullOrEmpty(this.MenuItemText)) {
                this.GetPackage().AppendElement("MenuText", bitSpecificNode, null, "appv").InnerText = this.MenuItemText;
            }
            if (!string.IsNullOrEmpty(this.MenuStatusText)) {
                this.GetPackage().AppendElement("MenuStatusBar", bitSpecificNode, null, "appv").InnerText = this.MenuStatusText;
            }
            // HelpMenu always writes "help". ToolsMenu writes the kept custom text, for example
            // "custom", and writes nothing when that text is empty.
            if (this.MenuItemPlacement.HasValue) {
                if (this.MenuItemPlacement.Value == Lorvevo.LibV.IntegrationSubsystems.MenuItemPlacement.HelpMenu) {
                    this.GetPackage().AppendElement("MenuCustomize", bitSpecificNode, null, "appv").InnerText = "help";
                }
                else if (!string.IsNullOrEmpty(this.customMenuPlacement)) {
                    this.GetPackage().AppendElement("MenuCustomize", bitSpecificNode, null, "appv").InnerText = this.customMenuPlacement;
                }
            }
            return bitSpecificNode;
        }
    }
}
