using System;
using System.Collections.Generic;
using System.Xml;

using Lorvevo.LibV.Exceptions;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// Defines Objects subsystem that controls creation/management of objects in this application package.
    /// </summary>
    public class ObjectsSubsystem : PackageIntegrationSubsystemsBase
    {
        /// <summary>
        /// Object names kept out of isolation; a single "*" entry means no object is excluded.
        /// </summary>
        private IList<string> _nonIsolatedObjects;
        /// <summary>
        /// Gets the list of isolations rules. This overrides default virtualization behavior of App-V client
        /// that automatically tries to isolate every object created by the application. Isolation controls what processes
        /// are able to access the newly created object and where it is stored.
        /// </summary>
        /// <value>The list of isolations rules (a/k/a non-isolated objects).</value>
        public IList<String> NonIsolatedObjects
        {
            get { return _nonIsolatedObjects; }
            private set { _nonIsolatedObjects = value; }
        }

        private bool? _pscVirtualized = null;

        /// <summary>
        /// Stored value only; null means no setting has been given.
        /// </summary>
        internal bool? GetIsolationFlag()
        {
            return _pscVirtualized;
        }

        internal void SetIsolationFlag(bool? value)
        {
            _pscVirtualized = value;
        }

        private bool? _pscPublishingVirtualized = null;

        internal bool? GetAttachedData()
        {
            return _pscPublishingVirtualized;
        }

        internal void SetExclusionFlag(bool? value)
        {
            _pscPublishingVirtualized = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether application virtualization should not exclude any objects from virtual file system.
        /// App-V applications by default attempt to get isolated, meaning that the objects they create are not accessible to any other
        /// applications. Settings this property to <c>true</c> removes the isolation rules and exposes all newly created objects
        /// to any process on the system.
        /// </summary>
        /// <value><c>true</c> if no objects are excluded from the virtual file system; otherwise, <c>false</c>.</value>
        public bool DoNotExcludeAnyObjects
        {
            get
            {
                // Only a list holding exactly the single entry "*" counts; "*" among other names
                // returns false.
                if (NonIsolatedObjects.Count == 0 || NonIsolatedObjects.Count > 1)
                    return false;

                // The comparison is ordinal and case-sensitive.
                return NonIsolatedObjects[0].Equals("*");
            }
            set
            {
                if (value)
                {
                    // Setting true discards every specific name, and setting false removes only
                    // the "*" entry, so specific names are not brought back.
                    NonIsolatedObjects.Clear();
                    NonIsolatedObjects.Add("*");
                }
                else
                    NonIsolatedObjects.Remove("*");
            }
        }

        internal ObjectsSubsystem(AppVPackage package, string configurationName)
            : base(package, configurationName)
        {
            _nonIsolatedObjects = new List<string>(10);
        }

        internal void ReadConfiguration(XmlNode packageNode, XmlNamespaceManager manager)
        {
            DecodeConfiguration(packageNode, manager);
        }

        internal void EncodeManifest(XmlNode package, XmlNamespaceManager manager)
        {
            if (!Enabled)
            {
                //create main node
                XmlElement objectsNode = GetPackage().AppendElement("Objects", null, GetPackage().GetNamespaceMap()["appv"], "appv");
                EncodeConfiguration(objectsNode, manager);

                XmlHelper.AppendChild(package, objectsNode, null, true);
            }
        }

        internal void EncodeDynamicConfiguration(XmlNode packageNode, XmlNamespaceManager manager)
        {
            XmlNode objectsNode = packageNode.SelectSingleNode("appv:Objects", manager);
            EncodeConfiguration(objectsNode, manager);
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
                NonIsolatedObjects.Clear();
            }

            List<string> existing = new List<string>(this.NonIsolatedObjects.Count);

            // Names are compared lower-cased, so "Global\X" and "global\x" count as the same
            // object; the original spelling is kept when adding.
            foreach (string item in this.NonIsolatedObjects)
                if (!existing.Contains(item.ToLowerInvariant())) existing.Add(item.ToLowerInvariant());

            // Names are added directly without updating the snapshot, so duplicates inside the
            // internal list itself are all copied.
            foreach (string item in GetPackage().IntegrationSubsystems.ObjectsSubsystem.Internal.NonIsolatedObjects)
                if (!existing.Contains(item.ToLowerInvariant())) NonIsolatedObjects.Add(item);
        }
    }
}
