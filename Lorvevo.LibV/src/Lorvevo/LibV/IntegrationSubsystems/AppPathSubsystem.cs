/*
 * Keeps the application path extensions of one configuration and writes its Enabled flag into
 * manifest or dynamic configuration XML. An empty configuration name marks the package-level
 * internal subsystem. Named instances, created per dynamic configuration file, can pull its
 * extensions in with CopyExtensionsFromInternal. Add stores clones made for this configuration, so
 * the caller's objects are not held, and Remove matches by Equals. Reading and writing cover only
 * the base class's Enabled attribute; the extension list itself is not serialized here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Lorvevo.LibV.Data;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class AppPathSubsystem : PackageExtensionSubsystemsBase<ApplicationPathExtension>
    {
        /// <summary>
        /// Gets the Application Path Extensions within this Subsystem.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<ApplicationPathExtension> AppPaths
        {
            get
            {
                // Each call wraps the live list in a new read-only view: callers can't change the
                // list through it, but later Add or Remove calls show through it.
                return new System.Collections.ObjectModel.ReadOnlyCollection<ApplicationPathExtension>(appPathList);
            }
        }

        #region Private Fields

        /// <summary>
        /// Holds the clones stored by Add; being internal, other code in the assembly can also
        /// change it directly.
        /// </summary>
        internal IList<ApplicationPathExtension> appPathList;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="AppPathSubsystem"/> class.
        /// </summary>
        /// <param name="container">Subsystem's parent object.</param>
        internal AppPathSubsystem(AppVPackage container, string configurationName)
            : base(container, configurationName)
        {
            appPathList = new List<ApplicationPathExtension>(2);
        }

        #region Private/Internal Methods

        internal void ReadConfiguration(XmlNode subsystemNode, XmlNamespaceManager nsmgr)
        {
            // Reads only the Enabled attribute through the base class: a present but unparseable
            // value throws there, and an absent one leaves Enabled unchanged.
            this.DecodeConfiguration(subsystemNode, nsmgr);
        }

        internal void EncodeManifest(XmlNode packageNode, XmlNamespaceManager nsmgr)
        {
            // The AppPaths element is written only when the subsystem is disabled, so the default
            // enabled state set in the base constructor adds nothing to the manifest.
            if (!this.Enabled)
            {
                // The element is created through the package so it carries the package's appv
                // namespace; it then gets Enabled="false" before being attached under packageNode.
                XmlElement subsystemNode = GetPackage().AppendElement("AppPaths", null, GetPackage().GetNamespaceMap()["appv"], "appv");

                this.EncodeConfiguration(subsystemNode, nsmgr);
                XmlHelper.AppendChild(packageNode, subsystemNode, null, true);
            }
        }

        internal void EncodeDynamicConfiguration(XmlNode subsystemNode, XmlNamespaceManager nsmgr)
        {
            // Expects the caller's node to already hold an appv:AppPaths child that resolves
            // through nsmgr; only its Enabled attribute is set here.
            XmlNode appPathsNode = subsystemNode.SelectSingleNode("appv:AppPaths", nsmgr);
            this.EncodeConfiguration(appPathsNode, nsmgr);
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Adds the specified extension.
        /// </summary>
        /// <param name="extension">The extension.</param>
        /// <returns></returns>
        public override ApplicationPathExtension Add(ApplicationPathExtension extension)
        {
            // Add compares a clone made for this configuration against the stored items with
            // EqualsExact and returns the stored one on an exact match. It then rejects another
            // equal item with an exception. Only when neither matches is the clone stored, never
            // the caller's own object.
            if (extension == null)
            {
                // Null input is ignored rather than rejected, and the caller gets null back.
                return null;
            }
            ApplicationPathExtension cloned = extension.Clone(this.ConfigurationName);
            foreach (ApplicationPathExtension ext in AppPaths)
            {
                if (ext.EqualsExact(cloned))
                {
                    return ext;
                }
            }
            if (appPathList.Contains(extension))
            {
                throw new Exceptions.AppExtensionException("Application Path with the same name already exists in the subsystem.");
            }
            appPathList.Add(cloned);
            return cloned;
        }

        /// <summary>
        /// Removes the specified extension.
        /// </summary>
        /// <param name="extension">The extension.</param>
        /// <returns></returns>
        public override void Remove(ApplicationPathExtension extension)
        {
            if (extension == null)
            {
                return;
            }
            ApplicationPathExtension toRemove = null;
            // Searches the stored clones for one that Equals the argument, so a caller can remove
            // an entry with any equal object, not only the instance Add returned. Null or no match
            // just returns.
            foreach (ApplicationPathExtension ext in AppPaths)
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

            appPathList.Remove(toRemove);
        }

        public void CopyExtensionsFromInternal(bool replaceAll = true)
        {
            // A null or empty configuration name is the internal subsystem itself, which has no
            // internal source to copy from.
            if (string.IsNullOrEmpty(this.Configuration))
            {
                throw new InvalidOperationException("Cannot copy extensions from internal subsystem to internal subsystem");
            }
            if (replaceAll)
            {
                // With replaceAll, the list is emptied first, so every internal extension is added
                // anew. With false, current entries stay and only new ones are merged in.
                this.appPathList.Clear();
            }
            // dupesChecker snapshots the entries held before the merge; items added during the
            // loop below are not put into it.
            List<ApplicationPathExtension> dupesChecker = new List<ApplicationPathExtension>(appPathList.Count);
            foreach (ApplicationPathExtension ext in AppPaths)
            {
                if (!dupesChecker.Contains(ext))
                {
                    dupesChecker.Add(ext);
                }
            }
            // Example: this instance holds A, replaceAll is false, and the internal subsystem
            // holds A and B. A is skipped as equal, and only B goes to Add, which stores a clone
            // tagged with this configuration's name.
            foreach (ApplicationPathExtension item in GetPackage().IntegrationSubsystems.AppPathSubsystem.Internal.AppPaths)
            {
                if (!dupesChecker.Contains(item))
                {
                    Add(item);
                }
            }
        }
        #endregion

    }
}
