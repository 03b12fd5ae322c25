/*
 * Keeps the application capabilities extensions of one configuration and moves them between
 * package XML and memory. ReadConfiguration and the two encode methods hand the XML work to the
 * base class's DecodeConfiguration and EncodeConfiguration, while Add, Remove and
 * CopyExtensionsFromInternal edit the list in place. Add stores a clone rather than the caller's
 * object and routes each ProgId the clone carries through RegisterProgId. As a result,
 * associations point at entries in a ProgIdExtensions dictionary kept per configuration name.
 * CopyExtensionsFromInternal pulls entries from the internal subsystem, reached through the
 * package, into a named one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

using Lorvevo.LibV.Exceptions;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// Represents application capabilities subsystem and hosts list of extensions that specify what kind 
    /// of software this package represents (media player, instant messenger, email, etc...)
    /// </summary>
    public class ApplicationCapabilitiesSubsystem : PackageExtensionSubsystemsBase<ApplicationCapabilitiesExtension>
    {
        /// <summary>
        /// Backing store for ApplicationCapabilities. Add, Remove and CopyExtensionsFromInternal
        /// change it directly, and its entries are the clones Add made, not the objects callers
        /// passed in.
        /// </summary>
        internal IList<ApplicationCapabilitiesExtension> ApplicationCapabilityList;

        /// <summary>
        /// Gets the list of application capabilities in this capabilities subsystem.
        /// </summary>
        public ReadOnlyCollection<ApplicationCapabilitiesExtension> ApplicationCapabilities
        {
            // Wraps the live list rather than copying it, so a caller's collection reflects later
            // Add and Remove calls but cannot change the list itself.
            get { return new ReadOnlyCollection<ApplicationCapabilitiesExtension>(ApplicationCapabilityList); }
        }

        internal ApplicationCapabilitiesSubsystem(AppVPackage package, string configurationName)
            : base(package, configurationName)
        {
            ApplicationCapabilityList = new List<ApplicationCapabilitiesExtension>();
        }

        internal void ReadConfiguration(XmlNode appVNode, XmlNamespaceManager manager)
        {
            // Reading is left entirely to the base class; this subsystem parses no extra
            // attributes or child elements.
            DecodeConfiguration(appVNode, manager);
        }

        internal void EncodeManifest(XmlNode package, XmlNamespaceManager manager)
        {
            // The ApplicationCapabilities element is built and appended only when Enabled is
            // false; otherwise the manifest gets nothing from this subsystem.
            if (!Enabled)
            {
                //create main node
                XmlElement appCapNode = GetPackage().AppendElement("ApplicationCapabilities", null, GetPackage().GetNamespaceMap()["appv"], "appv");
                EncodeConfiguration(appCapNode, manager);

                XmlHelper.AppendChild(package, appCapNode, null, true);
            }
        }

        internal void EncodeDynamicConfiguration(XmlNode packageNode, XmlNamespaceManager manager)
        {
            // Reuses the element already under the package node rather than creating one as
            // EncodeManifest does.
            XmlNode appCapNode = packageNode.SelectSingleNode("appv:ApplicationCapabilities", manager);
            EncodeConfiguration(appCapNode, manager);
        }

        /// <summary>
        /// Adds an application capability subsystem extension.
        /// </summary>
        /// <param name="extension">Application capability extension to add.</param>
        /// <returns>If extension with identical parameters already exists in the subsystem, then existing instance is returned.
        /// Otherwise, a new instance is returned.</returns>
        /// <exception cref="T:Lorvevo.LibV.Exceptions.AppExtensionException">Invalid parameters.</exception>
        public override ApplicationCapabilitiesExtension Add(ApplicationCapabilitiesExtension extension)
        {
            // A null extension is not an error; the caller gets null back and the list is
            // unchanged.
            if (extension == null)
                return null;

            // Cloning under this configuration name comes first, so the comparison uses this
            // configuration's copy. On an exact match the stored instance is returned and the
            // clone is dropped.
            ApplicationCapabilitiesExtension clone = extension.Clone(ConfigurationName);
            foreach (ApplicationCapabilitiesExtension existingExtension in ApplicationCapabilities)
                if (existingExtension.EqualsExact(clone)) return existingExtension;

            // Any other Equal entry already present makes Add throw.
            if (ApplicationCapabilityList.Contains(extension))
                throw new AppExtensionException("Application capabilities extension already exists in the subsystem.");

            // The clone joins the list before its ProgIds are registered. The steps below then
            // replace each ProgId on the clone with the instance RegisterProgId returns.
            ApplicationCapabilityList.Add(clone);

            if (clone.ApplicationRegistration.ProgId != null)
            {
                clone.ApplicationRegistration.ProgId = RegisterProgId(clone.ApplicationRegistration.ProgId);
            }

            // Configuration and ConfigurationWow64 are treated the same way, each only when
            // non-null. Their file, MIME and URL association lists are walked in that order.
            if (clone.Configuration != null)
            {
                if (clone.Configuration.FileAssociations.Count > 0)
                {
                    for (int i = 0; i < clone.Configuration.FileAssociations.Count; i++)
                    {
                        clone.Configuration.FileAssociations[i].ProgId = RegisterProgId(clone.Configuration.FileAssociations[i].ProgId);
                    }
                }

                if (clone.Configuration.MimeAssociations.Count > 0)
                {
                    for (int i = 0; i < clone.Configuration.MimeAssociations.Count; i++)
                    {
                        clone.Configuration.MimeAssociations[i].ProgId = RegisterProgId(clone.Configuration.MimeAssociations[i].ProgId);
                    }
                }

                if (clone.Configuration.UrlAssociations.Count > 0)
                {
                    for (int i = 0; i < clone.Configuration.UrlAssociations.Count; i++)
                    {
                        clone.Configuration.UrlAssociations[i].ProgId = RegisterProgId(clone.Configuration.UrlAssociations[i].ProgId);
                    }
                }
            }

            if (clone.ConfigurationWow64 != null)
            {
                if (clone.ConfigurationWow64.FileAssociations.Count > 0)
                {
                    for (int i = 0; i < clone.ConfigurationWow64.FileAssociations.Count; i++)
                    {
                        clone.ConfigurationWow64.FileAssociations[i].ProgId = RegisterProgId(clone.ConfigurationWow64.FileAssociations[i].ProgId);
                    }
                }

                if (clone.ConfigurationWow64.MimeAssociations.Count > 0)
                {
                    for (int i = 0; i < clone.ConfigurationWow64.MimeAssociations.Count; i++)
                    {
                        clone.ConfigurationWow64.MimeAssociations[i].ProgId = RegisterProgId(clone.ConfigurationWow64.MimeAssociations[i].ProgId);
                    }
                }

                if (clone.ConfigurationWow64.UrlAssociations.Count > 0)
                {
                    for (int i = 0; i < clone.ConfigurationWow64.UrlAssociations.Count; i++)
                    {
                        clone.ConfigurationWow64.UrlAssociations[i].ProgId = RegisterProgId(clone.ConfigurationWow64.UrlAssociations[i].ProgId);
                    }
                }
            }

            return clone;
        }

        /// <summary>
        /// Removes the application capability extension from the subsystem.
        /// </summary>
        /// <param name="extension">Extension to remove.</param>
        public override void Remove(ApplicationCapabilitiesExtension extension)
        {
            if (extension == null) return;

            ApplicationCapabilitiesExtension removeMe = null;
            foreach (ApplicationCapabilitiesExtension existingExtension in ApplicationCapabilities)
            {
                // Matching uses Equals, not EqualsExact, so the stored clone is found even though
                // the caller usually holds a different object. Only the first match is removed,
                // and no match leaves the list unchanged.
                if (existingExtension.Equals(extension))
                {
                    removeMe = existingExtension;
                    break;
                }
            }

            if (removeMe == null) return;

            ApplicationCapabilityList.Remove(removeMe);
        }

        internal ProgrammaticIdentifier RegisterProgId(ProgrammaticIdentifier extension)
        {
            if (extension == null) return null;

            // The lower-cased name is the dictionary key, so names that differ only in case share
            // one entry. For example, Foo.Doc and FOO.DOC both key as foo.doc.
            ProgrammaticIdentifier newExtension = extension.Clone(ConfigurationName);

            if (GetPackage().IntegrationSubsystems.GetInternal()[ConfigurationName].ProgIdExtensions.ContainsKey(newExtension.Name.ToLowerInvariant()))
            {
                var existingExtension = GetPackage().IntegrationSubsystems.GetInternal()[ConfigurationName].ProgIdExtensions[newExtension.Name.ToLowerInvariant()];
                // When the name is already registered, the stored instance is updated from the new
                // clone and returned. This keeps every association with that name pointing at a
                // single object.
                existingExtension.CopyFrom(newExtension, false);
                newExtension = existingExtension;
            }
            else
                GetPackage().IntegrationSubsystems.GetInternal()[ConfigurationName].ProgIdExtensions.Add(newExtension.Name.ToLowerInvariant(), newExtension);

            return newExtension;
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
            // An empty Configuration marks the internal subsystem itself, which would be both
            // source and destination, so the call throws.
            if (String.IsNullOrEmpty(Configuration))
                throw new InvalidOperationException("Cannot copy extensions from internal subsystem to internal subsystem");

            if (replaceAll)
            {
                ApplicationCapabilityList.Clear();
            }

            // With replaceAll the list is already empty here, so every internal entry gets added.
            // Otherwise, internal entries Equal to one already present are skipped.
            List<ApplicationCapabilitiesExtension> existing = new List<ApplicationCapabilitiesExtension>(ApplicationCapabilities.Count);

            foreach (ApplicationCapabilitiesExtension item in this.ApplicationCapabilities)
                if (!existing.Contains(item)) existing.Add(item);

            // Each copied entry goes through Add, so it is cloned under this configuration name
            // and its ProgIds are registered in this configuration's dictionary.
            foreach (ApplicationCapabilitiesExtension item in GetPackage().IntegrationSubsystems.ApplicationCapabilitiesSubsystem.Internal.ApplicationCapabilities)
                if (!existing.Contains(item)) this.Add(item);
        }
    }
}
