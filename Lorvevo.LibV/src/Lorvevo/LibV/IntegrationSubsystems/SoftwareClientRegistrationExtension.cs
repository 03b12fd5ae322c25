/*
 * Converts one software client registration between a manifest XML element and an object model:
 * browser, e-mail, instant messaging, Java virtual machine or media player. The node-reading
 * constructor first chains to the plain constructor. That constructor binds the package and
 * creates the install information and both parseable strings. The node-reading constructor then
 * fills properties from the MakeDefault attribute and from child elements. ToXmlNode writes them
 * back under an element named after ClientType, emitting optional values only when they are set,
 * so elements absent on input stay null or empty and are omitted again on output. Subclasses pick
 * the client type through the protected constructors and may override ToXmlNode.
 */
using System;
using System.Xml;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// Represents the software client registration extension.
    /// </summary>
    public class SoftwareClientRegistrationExtension : AppVExtensionItem
    {
        /// <summary>
        /// Gets or sets a value indicating whether to make software client the default.
        /// </summary>
        /// <value>
        /// True - make default; False - remove default; <c>null</c> - leave untouched
        /// </value>
        public bool? MakeAsDefault { get; set; }

        /// <summary>
        /// Gets the type of the client.
        /// </summary>
        /// <value>
        /// The type of the client.
        /// </value>
        public SoftwareClientType ClientType { get; private set; }

        /// <summary>
        /// Gets or sets the canonical product name.
        /// </summary>
        /// <value>
        /// The name of the product.
        /// </value>
        public string CanonicalName { get; set; }

        /// <summary>
        /// Gets or sets the product description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets the resource string referencing ("@Resource.dll,-102") from PkgData.
        /// </summary>
        /// <value>
        /// The localized product description.
        /// </value>
        public ParseableString LocalizedDisplayName { get; private set; }

        /// <summary>
        /// Gets the product default icon path.
        /// </summary>
        /// <value>
        /// The default icon.
        /// </value>
        public ParseableString DefaultIcon { get; private set; }

        /// <summary>
        /// Gets the installation information.
        /// </summary>
        /// <value>
        /// The installation information.
        /// </value>
        public SoftwareClientInstallInformation InstallInformation { get; private set; }

        /// <summary>
        /// Builds a detached element tree through the package's element and attribute helpers and
        /// returns its root; the caller decides where to attach it.
        /// </summary>
        internal virtual XmlNode ToXmlNode(string prefix = "appv")
        {
            string elementName = null;

            // Each of the five handled client types maps to a fixed manifest element name. Some
            // names differ from the enum member, such as Email becoming "EMail" and JavaVM
            // becoming "JavaVirtualMachine".
            switch (this.ClientType)
            {
                case SoftwareClientType.Browser:
                    elementName = "Browser";
                    break;

                case SoftwareClientType.Email:
                    elementName = "EMail";
                    break;

                case SoftwareClientType.InstantMessaging:
                    elementName = "InstantMessaging";
                    break;

                case SoftwareClientType.JavaVM:
                    elementName = "JavaVirtualMachine";
                    break;

                case SoftwareClientType.MediaPlayer:
                    elementName = "MediaPlayer";
                    break;
            }

            // The prefix argument only chooses which namespace URI is looked up in the package's
            // namespace map; the element is always written with the "appv" prefix.
            var rootnode = GetPackage().AppendElement(elementName, null, GetPackage().GetNamespaceMap()[prefix], "appv");

            // MakeAsDefault has three states: null omits the attribute entirely, while true or
            // false is lower-cased because bool.ToString yields "True" or "False"; the constructor
            // reads it back with bool.TryParse, which accepts either case.
            if (MakeAsDefault != null)
            {
                var el = GetPackage().AppendAttribute("MakeDefault", rootnode);
                el.InnerText = MakeAsDefault.Value.ToString().ToLowerInvariant();
            }

            if (!string.IsNullOrEmpty(CanonicalName))
            {
                var el = GetPackage().AppendElement("Name", rootnode, null, "appv");
                el.InnerText = CanonicalName;
            }

            // A null or empty encoded value skips the element, so a localized description is only
            // written when one was read or set.
            if (!string.IsNullOrEmpty(LocalizedDisplayName.Encoded))
            {
                var el = GetPackage().AppendElement("LocalizedDescription", rootnode, null, "appv");
                el.InnerText = LocalizedDisplayName.Encoded;
            }

            if (!string.IsNullOrEmpty(DisplayName))
            {
                var el = GetPackage().AppendElement("Description", rootnode, null, "appv");
                el.InnerText = DisplayName;
            }

            if (!string.IsNullOrEmpty(DefaultIcon.Encoded))
            {
                var el = GetPackage().AppendElement("DefaultIcon", rootnode, null, "appv");
                el.InnerText = DefaultIcon.Encoded;
            }

            // Both constructors assign InstallInformation and its setter is private, so for these
            // instances this block runs on every call and always emits InstallationInformation,
            // RegistrationCommands, IconsVisible and OEMSettings, even when their contents are
            // empty.
            if (InstallInformation != null)
            {
                var installationInformationNode = GetPackage().AppendElement("InstallationInformation", rootnode, null, "appv");

                var registrationCommands = GetPackage().AppendElement("RegistrationCommands", installationInformationNode, null, "appv");

                // Each registration command is written only when its encoded text is non-empty, so
                // RegistrationCommands may be an empty element.
                if (!string.IsNullOrEmpty(InstallInformation.ReinstallCommand.Encoded))
                {
                    var el = GetPackage().AppendElement("Reinstall", registrationCommands, null, "appv");
                    el.InnerText = InstallInformation.ReinstallCommand.Encoded;
                }

                if (!string.IsNullOrEmpty(InstallInformation.HideIconsCommand.Encoded))
                {
                    var el = GetPackage().AppendElement("HideIcons", registrationCommands, null, "appv");
                    el.InnerText = InstallInformation.HideIconsCommand.Encoded;
                }

                if (!string.IsNullOrEmpty(InstallInformation.ShowIconsCommand.Encoded))
                {
                    var el = GetPackage().AppendElement("ShowIcons", registrationCommands, null, "appv");
                    el.InnerText = InstallInformation.ShowIconsCommand.Encoded;
                }

                var iconsVisible = GetPackage().AppendElement("IconsVisible", installationInformationNode, null, "appv");
                // Flags use "1" and "0" rather than "true" and "false", matching the constructor,
                // which treats only the exact text "1" as true.
                iconsVisible.InnerText = (InstallInformation.IconsVisible ? "1" : "0");

                XmlElement oemSettings;
                oemSettings = GetPackage().AppendElement("OEMSettings", installationInformationNode, null, "appv");
                // A null OEM value omits its child; with both null, OEMSettings is written as an
                // empty element.
                if (InstallInformation.OemShowIcons != null)
                {
                    var el = GetPackage().AppendElement("ShowIcons", oemSettings, null, "appv");
                    el.InnerText = InstallInformation.OemShowIcons.Value ? "1" : "0" ;
                }

                if (InstallInformation.OemDefaultClient != null)
                {
                    var el = GetPackage().AppendElement("DefaultClient", oemSettings, null, "appv");
                    el.InnerText = InstallInformation.OemDefaultClient.Value ? "1" : "0";
                }
            }

            return rootnode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SoftwareClientRegistrationExtension"/> class.
        /// </summary>
        /// <param name="extensionNode">The extension node.</param>
        /// <param name="nsmgr">The nsmgr.</param>
        /// <param name="container">The container.</param>
        /// <param name="clientType">Type of the client.</param>
        /// <param name="configurationSource">Optional source configuration name.</param>
        /// <exception cref="DecodingException">Cannot parse software client registration, invalid MakeDefault attribute value</exception>
        protected SoftwareClientRegistrationExtension(XmlNode extensionNode, XmlNamespaceManager nsmgr, AppVPackage container, SoftwareClientType clientType, string configurationSource = null)
            : this( container, clientType )
        {
            // Records the configuration name this item was read for; it stays null when the caller
            // passes none.
            this.SourceConfiguration = configurationSource;

            bool value;
            // When MakeDefault is absent, MakeAsDefault stays null. When it is present but not a
            // boolean word, for example "1" or "yes", parsing fails and a DecodingException is
            // thrown rather than guessing.
            if (XmlHelper.HasAttribute(extensionNode, "MakeDefault"))
            {
                value = false;
                if (!bool.TryParse(XmlHelper.GetStringAttribute(extensionNode, "MakeDefault", null), out value))
                {
                    throw new DecodingException("Cannot parse software client registration, invalid MakeDefault attribute value");
                }

                this.MakeAsDefault = value;
            }

            // The same node variable is reused for each optional child; a missing child leaves the
            // property at what the chained constructor set, null for strings or an empty encoded
            // value.
            XmlNode node = extensionNode.SelectSingleNode("appv:Name", nsmgr);
            if (node != null)
            {
                this.CanonicalName = node.InnerText;
            }

            node = extensionNode.SelectSingleNode("appv:LocalizedDescription", nsmgr);
            if (node != null)
            {
                this.LocalizedDisplayName.Encoded = node.InnerText;
            }

            node = extensionNode.SelectSingleNode("appv:Description", nsmgr);
            if (node != null)
            {
                this.DisplayName = node.InnerText;
            }

            node = extensionNode.SelectSingleNode("appv:DefaultIcon", nsmgr);
            if (node != null)
            {
                this.DefaultIcon.Encoded = node.InnerText;
            }

            // This pass walks the direct children of InstallationInformation and matches on
            // LocalName, so their prefix is not checked here. The RegistrationCommands child
            // matches no case and is handled in the separate pass below.
            node = extensionNode.SelectSingleNode("appv:InstallationInformation", nsmgr);
            if (node != null)
            {
                foreach (XmlNode installInfo in node.ChildNodes)
                {
                    switch (installInfo.LocalName)
                    {
                        case "IconsVisible":
                            // Exact comparison with "1": "0", "true" or " 1" all give false, and a
                            // missing IconsVisible leaves the default from
                            // SoftwareClientInstallInformation.
                            this.InstallInformation.IconsVisible = installInfo.InnerText.Equals("1");
                            break;

                        case "OEMSettings":
                            // Inside OEMSettings the children are selected through the namespace
                            // manager; a missing DefaultClient or ShowIcons leaves the matching
                            // OEM value unset, so ToXmlNode omits it again.
                            var oemSettings = installInfo.SelectSingleNode("appv:DefaultClient", nsmgr);
                            if (oemSettings != null)
                            {
                                this.InstallInformation.OemDefaultClient = oemSettings.InnerText.Equals("1");
                            }

                            oemSettings = installInfo.SelectSingleNode("appv:ShowIcons", nsmgr);
                            if (oemSettings != null)
                            {
                                this.InstallInformation.OemShowIcons = oemSettings.InnerText.Equals("1");
                            }
                            break;
                    }
                }
            }

            // Registration commands are read by a direct path query. If a command element appears
            // more than once, each assignment overwrites the previous one, so the last occurrence
            // wins.
            node = extensionNode.SelectSingleNode("appv:InstallationInformation/appv:RegistrationCommands", nsmgr);
            if (node != null)
            {
                foreach (XmlNode installInfo in node.ChildNodes)
                {
                    switch (installInfo.LocalName)
                    {
                        case "Reinstall":
                            this.InstallInformation.ReinstallCommand.Encoded = installInfo.InnerText;
                            break;

                        case "HideIcons":
                            this.InstallInformation.HideIconsCommand.Encoded = installInfo.InnerText;
                            break;

                        case "ShowIcons":
                            this.InstallInformation.ShowIconsCommand.Encoded = installInfo.InnerText;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SoftwareClientRegistrationExtension"/> class.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="clientType">Type of the client.</param>
        protected SoftwareClientRegistrationExtension(AppVPackage container, SoftwareClientType clientType)
        {
            // Creating the install information and both parseable strings here lets the node
            // constructor assign their Encoded values, and lets ToXmlNode read DefaultIcon.Encoded
            // and LocalizedDisplayName.Encoded without null checks.
            this.SetPackage(container);
            this.ClientType = clientType;
            this.InstallInformation = new SoftwareClientInstallInformation( container );
            // Both strings are parsed in the virtual filesystem context, the same context used for
            // other path-like values in the package model.
            this.DefaultIcon = new ParseableString( null, true, container, ParseContext.VirtualFilesystem );
            this.LocalizedDisplayName = new ParseableString(null, true, container, ParseContext.VirtualFilesystem);
        }
    }
}
