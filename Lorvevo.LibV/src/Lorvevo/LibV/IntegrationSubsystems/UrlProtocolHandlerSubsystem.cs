using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

using Lorvevo.LibV.Exceptions;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// Represents URL protocol handler subsystem and hosts list of extensions that provide URL namespace resolution (mapping
    /// a unique URL such as http:// to App-V application loaded from the package).
    /// </summary>
    public class UrlProtocolHandlerSubsystem : PackageExtensionSubsystemsBase<UrlProtocolExtension>
    {
        /// <summary>
        /// Mutable backing list; UrlProtocols wraps it read-only.
        /// </summary>
        internal IList<UrlProtocolExtension> UrlProtocolList;

        /// <summary>
        /// Gets the list of URL protocols in this subsystem.
        /// </summary>
        public ReadOnlyCollection<UrlProtocolExtension> UrlProtocols
        {
            get { return new ReadOnlyCollection<UrlProtocolExtension>(UrlProtocolList); }
        }

        internal UrlProtocolHandlerSubsystem(AppVPackage package, string configurationName)
            : base(package, configurationName)
        {
            // Starts with capacity 4; it grows as needed.
            UrlProtocolList = new List<UrlProtocolExtension>(4);
        }

        internal void ReadConfiguration(XmlNode appVNode, XmlNamespaceManager manager)
        {
            DecodeConfiguration(appVNode, manager);
        }

        internal void EncodeManifest(XmlNode package, XmlNamespaceManager manager)
        {
            if (!Enabled)
            {
                //create main node
                XmlElement urlProtoNode = GetPackage().AppendElement("URLProtocols", null, GetPackage().GetNamespaceMap()["appv"], "appv");
                EncodeConfiguration(urlProtoNode, manager);

                XmlHelper.AppendChild(package, urlProtoNode, null, true);
            }
        }

        internal void EncodeDynamicConfiguration(XmlNode appVNode, XmlNamespaceManager manager)
        {
            XmlNode urlProtoNode = appVNode.SelectSingleNode("appv:URLProtocols", manager);
            EncodeConfiguration(urlProtoNode, manager);
        }

        /// <summary>
        /// Adds a URL Protocol extension.
        /// </summary>
        /// <param name="extension">URL Protocol extension to add.</param>
        /// <returns>If extension with identical parameters already exists in the subsystem, then existing instance is returned.
        /// Otherwise, a new instance is returned.</returns>
        /// <exception cref="T:Lorvevo.LibV.Exceptions.AppExtensionException">Invalid parameters.</exception>
        public override UrlProtocolExtension Add(UrlProtocolExtension extension)
        {
            if (extension == null)
                return null;

            // The clone is bound to this configuration and is what gets stored, never the caller's
            // instance.
            UrlProtocolExtension clone = extension.Clone(ConfigurationName);

            foreach (UrlProtocolExtension existingExtension in UrlProtocols)
                if (existingExtension.EqualsExact(clone)) return existingExtension;

            // An exact match is reused above; any other Equal protocol already present makes Add throw.
            if (UrlProtocolList.Contains(extension))
                throw new AppExtensionException("URL Protocol with the same name already exists in the subsystem.");

            UrlProtocolList.Add(clone);

            return clone;
        }

        /// <summary>
        /// Removes the URL protocol extension from the subsystem.
        /// </summary>
        /// <param name="extension">Extension to remove.</param>
        public override void Remove(UrlProtocolExtension extension)
        {
            if (extension == null) return;

            UrlProtocolExtension removeMe = null;
            foreach (UrlProtocolExtension existingExtension in UrlProtocols)
            {
                // The stored entry that Equals the argument is removed, because stored entries are
                // clones and not the caller's object.
                if (existingExtension.Equals(extension))
                {
                    removeMe = existingExtension;
                    break;
                }
            }

            if (removeMe == null) return;

            UrlProtocolList.Remove(removeMe);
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
            // An empty configuration name marks the internal subsystem, which cannot copy into
            // itself.
            if (String.IsNullOrEmpty(Configuration))
                throw new InvalidOperationException("Cannot copy extensions from internal subsystem to internal subsystem");

            if (replaceAll)
            {
                UrlProtocolList.Clear();
            }

            // Protocols already here are skipped, so Add does not throw its duplicate exception
            // during a merge.
            List<UrlProtocolExtension> existing = new List<UrlProtocolExtension>(this.UrlProtocolList.Count);

            foreach (UrlProtocolExtension item in this.UrlProtocols)
                if (!existing.Contains(item)) existing.Add(item);

            foreach (UrlProtocolExtension item in GetPackage().IntegrationSubsystems.UrlProtocolHandlerSubsystem.Internal.UrlProtocols)
                if (!existing.Contains(item)) this.Add(item);
        }
    }
}
