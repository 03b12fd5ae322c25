/*
 * Keeps shortcut extensions for one configuration in the same way the application path subsystem
 * keeps its own. Add stores clones, Remove matches by Equals, and only the Enabled flag is written
 * to XML. The instance with an empty configuration name is the package-level internal one. Named
 * instances can merge its shortcuts in with CopyExtensionsFromInternal, which relies on Add to
 * clone each item for this configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class ShortcutsSubsystem : PackageExtensionSubsystemsBase<ShortcutExtension>
    {
        /// <summary>
        /// Gets the shortcut extensions within this subsystem.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<ShortcutExtension> Shortcuts
        {
            get
            {
                // Each call returns a fresh read-only wrapper over the live list; it reflects
                // later changes but can't be used to make them.
                return new System.Collections.ObjectModel.ReadOnlyCollection<ShortcutExtension>(shortcutList);
            }
        }

        #region Private Fields

        /// <summary>
        /// Holds the clones stored by Add; being internal, other code in the assembly may also
        /// change it.
        /// </summary>
        internal IList<ShortcutExtension> shortcutList;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ShortcutsSubsystem"/> class.
        /// </summary>
        /// <param name="container">Subsystem's parent object.</param>
        internal ShortcutsSubsystem(AppVPackage container, string configurationName)
            : base(container, configurationName)
        {
            shortcutList = new List<ShortcutExtension>(10);
        }

        /// <summary>
        /// Adds the specified extension.
        /// </summary>
        /// <param name="extension">The extension.</param>
        /// <returns></returns>
        public override ShortcutExtension Add(ShortcutExtension extension)
        {
            if (extension == null)
            {
                // Null gives null back without touching the list.
                return null;
            }
            // An exact match of the clone returns the stored shortcut; another equal shortcut
            // throws an exception; otherwise the clone made for this configuration is stored.
            ShortcutExtension cloned = extension.Clone(this.ConfigurationName);
            foreach (ShortcutExtension ext in shortcutList)
            {
                if (ext.EqualsExact(cloned))
                {
                    return ext;
                }
            }
            if (shortcutList.Contains(extension))
            {
                throw new Exceptions.AppExtensionException("Shortcut with the same name already exists in the subsystem.");
            }
            shortcutList.Add(cloned);
            return cloned;
        }

        /// <summary>
        /// Removes the specified extension.
        /// </summary>
        /// <param name="extension">The extension.</param>
        /// <returns></returns>
        public override void Remove(ShortcutExtension extension)
        {
            if (extension == null)
            {
                return;
            }
            ShortcutExtension toRemove = null;
            // Locates the stored instance equal to the argument, so the caller need not pass the
            // clone Add returned. Null or no match leaves the list as it is.
            foreach (ShortcutExtension ext in Shortcuts)
            {
                if (ext.Equals(extension))
                {
                    toRemove = ext;
                    break;
                }
            }
            if (toRemove == null)
            {
                return;
            }
            shortcutList.Remove(toRemove);
        }

        internal void ReadConfiguration(XmlNode subsystemNode, XmlNamespaceManager nsmgr)
        {
            // Applies only the Enabled attribute: an unparseable value throws in the base class,
            // and an absent one keeps the current value.
            this.DecodeConfiguration(subsystemNode, nsmgr);
        }

        internal void EncodeManifest(XmlNode packageNode, XmlNamespaceManager nsmgr)
        {
            // Only a disabled subsystem produces a Shortcuts element, carrying Enabled="false";
            // the enabled default writes nothing.
            if (!this.Enabled)
            {
                XmlElement subsystemNode = GetPackage().AppendElement("Shortcuts", null, GetPackage().GetNamespaceMap()["appv"], "appv");

                this.EncodeConfiguration(subsystemNode, nsmgr);
                XmlHelper.AppendChild(packageNode, subsystemNode, null, true);
            }
        }

        internal void EncodeDynamicConfiguration(XmlNode subsystemNode, XmlNamespaceManager nsmgr)
        {
            // The caller's node must already contain an appv:Shortcuts child that resolves through
            // nsmgr; this only stamps its Enabled attribute.
            XmlNode shortcutsNode = subsystemNode.SelectSingleNode("appv:Shortcuts", nsmgr);
            this.EncodeConfiguration(shortcutsNode, nsmgr);
        }

        public void CopyExtensionsFromInternal(bool replaceAll = true)
        {
            // An empty name denotes the internal subsystem, which cannot copy from itself.
            if (string.IsNullOrEmpty(this.Configuration))
            {
                throw new InvalidOperationException("Cannot copy extensions from internal subsystem to internal subsystem");
            }
            if (replaceAll)
            {
                this.shortcutList.Clear();
            }
            // Snapshot of the shortcuts held before merging. After a replaceAll clear it is empty,
            // so then every internal shortcut reaches Add.
            List<ShortcutExtension> dupesChecker = new List<ShortcutExtension>(shortcutList.Count);
            foreach (ShortcutExtension ext in Shortcuts)
            {
                if (!dupesChecker.Contains(ext))
                {
                    dupesChecker.Add(ext);
                }
            }
            // Internal shortcuts equal to one already held are skipped; the rest pass to Add and
            // are stored as clones for this configuration.
            foreach (ShortcutExtension item in GetPackage().IntegrationSubsystems.ShortcutsSubsystem.Internal.Shortcuts)
            {
                if (!dupesChecker.Contains(item))
                {
                    Add(item);
                }
            }
        }
    }
}
