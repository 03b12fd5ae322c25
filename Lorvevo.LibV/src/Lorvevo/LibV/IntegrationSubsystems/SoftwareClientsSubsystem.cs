using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

using Lorvevo.LibV.Exceptions;
using Lorvevo.LibV.PackageFiles;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// Represents software clients subsystem, listing browsers, email/instant messaging software and media players
    /// that are allowed to access applications in this subsystem.
    /// </summary>
    public class SoftwareClientsSubsystem : PackageExtensionSubsystemsBase<SoftwareClientRegistrationExtension>
    {
        /// <summary>
        /// Each client kind has its own mutable list; the public properties below only wrap these,
        /// so all edits go through these fields.
        /// </summary>
        internal IList<BrowserRegistrationExtension> BrowserList;
        internal IList<EmailRegistrationExtension> EmailClientList;
        internal IList<MediaPlayerRegistrationExtension> MediaPlayerList;
        internal IList<InstantMessagingRegistrationExtension> InstantMessengerList;
        internal IList<JavaVMRegistrationExtension> JavaVMList;

        /// <summary>
        /// Gets the list of browser clients in this subsystem.
        /// </summary>
        public ReadOnlyCollection<BrowserRegistrationExtension> Browsers
        {
            // A new read-only wrapper is created on every call; it views the live list, so later
            // Add or Remove calls show through it.
            get { return new ReadOnlyCollection<BrowserRegistrationExtension>(BrowserList); }
        }

        /// <summary>
        /// Gets the list of email clients in this subsystem.
        /// </summary>
        public ReadOnlyCollection<EmailRegistrationExtension> EmailClients
        {
            get { return new ReadOnlyCollection<EmailRegistrationExtension>(EmailClientList); }
        }

        /// <summary>
        /// Gets the list of media players in this subsystem.
        /// </summary>
        public ReadOnlyCollection<MediaPlayerRegistrationExtension> MediaPlayers
        {
            get { return new ReadOnlyCollection<MediaPlayerRegistrationExtension>(MediaPlayerList); }
        }

        /// <summary>
        /// Gets the list of instant messaging clients in this subsystem.
        /// </summary>
        public ReadOnlyCollection<InstantMessagingRegistrationExtension> InstantMessengers
        {
            get { return new ReadOnlyCollection<InstantMessagingRegistrationExtension>(InstantMessengerList); }
        }

        /// <summary>
        /// Gets the list of Java Virtual Machines in this subsystem.
        /// </summary>
        public ReadOnlyCollection<JavaVMRegistrationExtension> JavaVMs
        {
            get { return new ReadOnlyCollection<JavaVMRegistrationExtension>(JavaVMList); }
        }

        /// <summary>
        /// Null means the package data gave no EmailEnabled setting; EncodeManifest and
        /// UpdateConfiguration emit the ClientConfiguration element only when this has a value.
        /// </summary>
        private bool? _emailClientEnabled = null;
        /// <summary>
        /// Configures whether the email client is enabled for the application.
        /// </summary>
        /// <value><c>true</c> if it is enabled, otherwise <c>false</c></value>
        public bool? EmailClientEnabled
        {
            get { return _emailClientEnabled; }
            set { _emailClientEnabled = value; }
        }

        /// <summary>
        /// Each list starts with capacity 1; they grow as needed.
        /// </summary>
        internal SoftwareClientsSubsystem(AppVPackage package, string configurationName)
            : base(package, configurationName)
        {
            BrowserList = new List<BrowserRegistrationExtension>(1);
            EmailClientList = new List<EmailRegistrationExtension>(1);
            MediaPlayerList = new List<MediaPlayerRegistrationExtension>(1);
            InstantMessengerList = new List<InstantMessagingRegistrationExtension>(1);
            JavaVMList = new List<JavaVMRegistrationExtension>(1);
        }

        /// <summary>
        /// The EmailEnabled attribute is optional, and EmailClientEnabled stays null when it is
        /// absent, but a present value that is not "true" or "false" (any case) throws.
        /// </summary>
        internal void ReadConfiguration(XmlNode appVNode, XmlNamespaceManager manager)
        {
            DecodeConfiguration(appVNode, manager);

            //look for configuration
            XmlNode clientConfigNode = appVNode.SelectSingleNode("appv:ClientConfiguration", manager);

            //look for EMail config
            if (clientConfigNode != null && XmlHelper.HasAttribute(clientConfigNode, "EmailEnabled"))
            {
                bool emailEnabled = false;
                // Boolean.TryParse accepts "True" or "false" but rejects "1", "0" and an empty
                // string, so those raise InvalidAppxManifestAttributeDataException.
                if (!Boolean.TryParse(XmlHelper.GetStringAttribute(clientConfigNode, "EmailEnabled", null), out emailEnabled)) throw new InvalidAppxManifestAttributeDataException("EmailEnabled");
                EmailClientEnabled = emailEnabled;
            }
        }

        internal void EncodeManifest(XmlNode package, XmlNamespaceManager manager)
        {
            // The element is written when the subsystem is disabled or when an email setting must
            // be kept; an enabled subsystem with no email setting writes nothing.
            if (!Enabled || EmailClientEnabled.HasValue)
            {
                //create main node
                XmlElement softwareClientsNode = GetPackage().AppendElement("SoftwareClients", null, GetPackage().GetNamespaceMap()["appv"], "appv");
                EncodeConfiguration(softwareClientsNode, manager);

                //for media player and browser client specific info
                XmlElement clientConfigNode = GetPackage().AppendElement("ClientConfiguration", softwareClientsNode, GetPackage().GetNamespaceMap()["appv"], "appv");
                // When EmailClientEnabled is null this writes "true", so a disabled subsystem
                // always carries an explicit EmailEnabled value.
                GetPackage().AppendAttribute("EmailEnabled", clientConfigNode).InnerText = EmailClientEnabled.HasValue ? (EmailClientEnabled.Value ? "true" : "false") : "true";

                XmlHelper.AppendChild(package, softwareClientsNode, null, true);
            }
        }

        /// <summary>
        /// Unlike EncodeManifest, this expects an existing SoftwareClients node and changes it
        /// in place.
        /// </summary>
        internal void EncodeDynamicConfiguration(XmlNode connectionGroupNode, XmlNamespaceManager manager)
        {
            XmlNode softwareClientsNode = connectionGroupNode.SelectSingleNode("appv:SoftwareClients", manager);

            //set configuration and whether this subsystem is enabled
            EncodeConfiguration(softwareClientsNode, manager);

            //for media player and browser client specific info
            if (EmailClientEnabled.HasValue)
            {
                // The element uses the manager's default namespace rather than the appv namespace
                // used in EncodeManifest.
                XmlElement clientConfigNode = GetPackage().AppendElement("ClientConfiguration", null, manager.LookupNamespace(String.Empty), String.Empty);
                GetPackage().AppendAttribute("EmailEnabled", clientConfigNode).InnerText = EmailClientEnabled.HasValue ? (EmailClientEnabled.Value ? "true" : "false") : "true";

                XmlHelper.AppendChild(softwareClientsNode, clientConfigNode, null, true);
            }
        }

        /// <summary>
        /// Adds a software client element to this subsystem.
        /// </summary>
        /// <param name="extension">Software client extension to add.</param>
        /// <exception cref="T:Lorvevo.LibV.Exceptions.IntegrationSubsystemException">Failed to add the extension.</exception>
        /// <returns>If extension with identical parameters already exists, it is returned, otherwise, the new extension is returned.</returns>
        public override SoftwareClientRegistrationExtension Add(SoftwareClientRegistrationExtension extension)
        {
            // A null extension is ignored and null is returned instead of throwing.
            if (extension == null)
                return null;

            // Dispatch is by runtime type; a client type not matched by any branch falls through
            // to the exception at the end.
            if (extension is BrowserRegistrationExtension)
            {
                // When the same instance is already present it is returned as is, and no clone is
                // made.
                if (Browsers.Contains((BrowserRegistrationExtension)extension)) return extension;

                // The clone is bound to this subsystem's configuration name, so the caller's
                // object is never stored.
                BrowserRegistrationExtension clone = ((BrowserRegistrationExtension)extension).Clone(ConfigurationName);

                // Browsers are deduplicated by GetPackage() while the other client kinds compare
                // ToXmlString output.
                string progId = clone.GetPackage();
                foreach (BrowserRegistrationExtension browser in Browsers)
                    if (browser.GetPackage().Equals(progId)) return browser;

                BrowserList.Add(clone);

                return clone;
            }
            else if (extension is EmailRegistrationExtension)
            {
                if (EmailClients.Contains((EmailRegistrationExtension)extension)) return extension;

                // Adding an email client implicitly turns the email setting on unless it was
                // already set, including when it was set to false.
                if (!EmailClientEnabled.HasValue) EmailClientEnabled = true;

                EmailRegistrationExtension clone = ((EmailRegistrationExtension)extension).Clone(ConfigurationName);

                // Two email clients that serialize to the same XML count as duplicates, and the
                // existing one is returned.
                string progId = clone.ToXmlString();
                foreach (EmailRegistrationExtension email in EmailClients)
                    if (email.ToXmlString().Equals(progId)) return email;

                EmailClientList.Add(clone);

                return clone;
            }
            else if (extension is MediaPlayerRegistrationExtension)
            {
                if (MediaPlayers.Contains((MediaPlayerRegistrationExtension)extension)) return extension;

                MediaPlayerRegistrationExtension clone = ((MediaPlayerRegistrationExtension)extension).Clone(ConfigurationName);

                string progId = clone.ToXmlString();
                foreach (MediaPlayerRegistrationExtension player in MediaPlayers)
                    if (player.ToXmlString().Equals(progId)) return player;

                MediaPlayerList.Add(clone);

                return clone;
            }
            else if (extension is InstantMessagingRegistrationExtension)
            {
                if (InstantMessengers.Contains((InstantMessagingRegistrationExtension)extension)) return extension;

                InstantMessagingRegistrationExtension clone = ((InstantMessagingRegistrationExtension)extension).Clone(ConfigurationName);

                string progId = clone.ToXmlString();
                foreach (InstantMessagingRegistrationExtension messenger in InstantMessengers)
                    if (messenger.ToXmlString().Equals(progId)) return messenger;

                InstantMessengerList.Add(clone);

                return clone;
            }
            else if (extension is JavaVMRegistrationExtension)
            {
                if (JavaVMs.Contains((JavaVMRegistrationExtension)extension)) return extension;

                JavaVMRegistrationExtension clone = ((JavaVMRegistrationExtension)extension).Clone(ConfigurationName);

                string localPath = clone.ToXmlString();
                foreach (JavaVMRegistrationExtension vm in JavaVMs)
                    if (vm.ToXmlString().Equals(localPath)) return vm;

                JavaVMList.Add(clone);

                return clone;
            }

            // Reached only for a SoftwareClientRegistrationExtension subclass that is not one of
            // the five handled kinds.
            throw new IntegrationSubsystemException("Unrecognized Software client extension");
        }

        /// <summary>
        /// Removes the given software client extension from the subsystem.
        /// </summary>
        /// <param name="extension">Extension to remove.</param>
        /// <exception cref="T:Lorvevo.LibV.Exceptions.IntegrationSubsystemException">Failed to remove the extension.</exception>
        public override void Remove(SoftwareClientRegistrationExtension extension)
        {
            // A null or absent extension is ignored, so Remove never throws for unknown items.
            if (extension == null) return;

            // Each branch removes the first entry that Equals the argument rather than the
            // argument itself, because the stored entry is a clone.
            if (extension is BrowserRegistrationExtension)
            {
                BrowserRegistrationExtension removeMe = null;
                foreach (BrowserRegistrationExtension browserExtension in Browsers)
                {
                    if (browserExtension.Equals(extension))
                    {
                        removeMe = browserExtension;
                        break;
                    }
                }

                if (removeMe == null) return;

                BrowserList.Remove(removeMe);
            }

            if (extension is EmailRegistrationExtension)
            {
                EmailRegistrationExtension removeMe = null;
                foreach (EmailRegistrationExtension emailExtension in EmailClients)
                {
                    if (emailExtension.Equals(extension))
                    {
                        removeMe = emailExtension;
                        break;
                    }
                }

                if (removeMe == null) return;

                EmailClientList.Remove(removeMe);
            }

            if (extension is MediaPlayerRegistrationExtension)
            {
                MediaPlayerRegistrationExtension removeMe = null;
                foreach (MediaPlayerRegistrationExtension mpExtension in MediaPlayers)
                {
                    if (mpExtension.Equals(extension))
                    {
                        removeMe = mpExtension;
                        break;
                    }
                }

                if (removeMe == null) return;

                MediaPlayerList.Remove(removeMe);
            }

            if (extension is InstantMessagingRegistrationExtension)
            {
                InstantMessagingRegistrationExtension removeMe = null;
                foreach (InstantMessagingRegistrationExtension imExtension in InstantMessengers)
                {
                    if (imExtension.Equals(extension))
                    {
                        removeMe = imExtension;
                        break;
                    }
                }

                if (removeMe == null) return;

                InstantMessengerList.Remove(removeMe);
            }

            if (extension is JavaVMRegistrationExtension)
            {
                JavaVMRegistrationExtension removeMe = null;
                foreach (JavaVMRegistrationExtension vmExtension in JavaVMs)
                {
                    if (vmExtension.Equals(extension))
                    {
                        removeMe = vmExtension;
                        break;
                    }
                }

                if (removeMe == null) return;

                JavaVMList.Remove(removeMe);
            }
        }

        /// <summary>
        /// Copies extension from internal subsystem to this subsystem. This works in one direction only (from internal subsystem to custom)
        /// as internal subsystem should contain everything this subsystem needs.
        /// </summary>
        /// <param name="replaceAll"><c>true</c> if all extensions should be removed before operation.
        /// Otherwise, the operation will merge internal and this subsystem's extensions.</param>
        /// <exception cref="T:System.InvalidOperationException">Invalid operation; internal subsystem cannot be the source or the destination
        /// of this operation.</exception>
        public void CopyExtensionsFromInternal(bool replaceAll = true)
        {
            // An empty configuration name marks the internal subsystem, which is the source of
            // this copy and cannot also be its target.
            if (String.IsNullOrEmpty(Configuration))
                throw new InvalidOperationException("Cannot copy extensions from internal subsystem to internal subsystem");

            if (replaceAll)
            {
                BrowserList.Clear();
                EmailClientList.Clear();
                InstantMessengerList.Clear();
                JavaVMList.Clear();
                MediaPlayerList.Clear();
                // With replaceAll the email setting is also taken from the internal subsystem;
                // when merging, the current setting is kept, although Add may still switch it on.
                EmailClientEnabled = GetPackage().IntegrationSubsystems.SoftwareClientsSubsystem.Internal.EmailClientEnabled;
            }

            // The snapshot is taken before anything is added, so items added by this call are not
            // in it; Add's own duplicate checks stop repeats.
            List<SoftwareClientRegistrationExtension> existing = new List<SoftwareClientRegistrationExtension>(5);

            foreach (SoftwareClientRegistrationExtension item in this.Browsers)
                if (!existing.Contains(item)) existing.Add(item);

            foreach (SoftwareClientRegistrationExtension item in this.EmailClients)
                if (!existing.Contains(item)) existing.Add(item);

            foreach (SoftwareClientRegistrationExtension item in this.InstantMessengers)
                if (!existing.Contains(item)) existing.Add(item);

            foreach (SoftwareClientRegistrationExtension item in this.JavaVMs)
                if (!existing.Contains(item)) existing.Add(item);

            foreach (SoftwareClientRegistrationExtension item in this.MediaPlayers)
                if (!existing.Contains(item)) existing.Add(item);

            // Add clones each internal item into this configuration rather than sharing the
            // instance.
            foreach (SoftwareClientRegistrationExtension item in GetPackage().IntegrationSubsystems.SoftwareClientsSubsystem.Internal.Browsers)
                if (!existing.Contains(item)) this.Add(item);

            foreach (SoftwareClientRegistrationExtension item in GetPackage().IntegrationSubsystems.SoftwareClientsSubsystem.Internal.EmailClients)
                if (!existing.Contains(item)) this.Add(item);

            foreach (SoftwareClientRegistrationExtension item in GetPackage().IntegrationSubsystems.SoftwareClientsSubsystem.Internal.InstantMessengers)
                if (!existing.Contains(item)) this.Add(item);

            foreach (SoftwareClientRegistrationExtension item in GetPackage().IntegrationSubsystems.SoftwareClientsSubsystem.Internal.MediaPlayers)
                if (!existing.Contains(item)) this.Add(item);

            foreach (SoftwareClientRegistrationExtension item in GetPackage().IntegrationSubsystems.SoftwareClientsSubsystem.Internal.JavaVMs)
                if (!existing.Contains(item)) this.Add(item);
        }
    }
}
