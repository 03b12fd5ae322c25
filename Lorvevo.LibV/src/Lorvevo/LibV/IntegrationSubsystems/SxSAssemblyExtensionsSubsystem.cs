using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class SxSAssemblyExtensionsSubsystem : PackageExtensionSubsystemsBase<SxSAssemblyExtension> {
        /// <summary>
        /// This list exists for every configuration. Entries are clones owned by this subsystem.
        /// </summary>
        internal IList<SxSAssemblyExtension> sxsAssemblies;

        /// <summary>
        /// SxS Assemblies subsystem cannot be disabled or enabled.
        /// </summary>
        /// <value><c>true</c> in all cases.</value>
        /// <exception cref="System.InvalidOperationException">SxS Assemblies subsystem cannot be enabled or disabled.</exception>
        public new bool Enabled
        {
            get { return true; }
            set { throw new InvalidOperationException("SxS Assemblies subsystem cannot be enabled or disabled."); }
        }

        /// <summary>
        /// Returns collection of <see cref="SxSAssemblyExtension" /> objects representing each SxS assembly in
        /// the subsystem.
        /// </summary>
        /// <remarks>
        /// You cannot add or remove SxS assemblies directly. To do that you need to use <see cref="Add" /> or <see cref="Remove" /> methods
        /// of this class.
        /// </remarks>
        public ReadOnlyCollection<SxSAssemblyExtension> SxSAssemblies { get { return new ReadOnlyCollection<SxSAssemblyExtension>(sxsAssemblies); } }

        /// <inheritdoc />
        internal SxSAssemblyExtensionsSubsystem(AppVPackage package, string configuration) : base(package, configuration) {
            sxsAssemblies = new List<SxSAssemblyExtension>(10);
        }

        internal void EncodeManifest(XmlNode node, XmlNamespaceManager ns) {
            // Enabled is fixed at true, so no SxSAssemblies element is written through this path.
            if (!Enabled)
            {
                // Both the namespace and the prefix come from the "appv1.1" entry, unlike the
                // appvsp2-based subsystems.
                var sub = GetPackage().AppendElement("SxSAssemblies", null, GetPackage().GetNamespaceMap()["appv1.1"], "appv1.1");
                base.EncodeConfiguration(sub, ns);
                XmlHelper.InsertAfter(node, sub, null, true);
            }
        }

        /// <inheritdoc />
        public override SxSAssemblyExtension Add(SxSAssemblyExtension extension) {
            if (extension == null)
                return null;

            // When a match is found, the argument is returned, not the stored clone.
            if (sxsAssemblies.Contains(extension))
                return extension;

            // The clone carries this subsystem's configuration name.
            var clone = extension.Clone(ConfigurationName);
            sxsAssemblies.Add(clone);

            return clone;
        }

        /// <inheritdoc />
        public override void Remove(SxSAssemblyExtension extension) {
            if (extension == null)
                return;

            SxSAssemblyExtension existing = null;
            // The loop searches the read-only view, and the stored instance that Equals matches is
            // the one removed.
            foreach (var sxsAssembly in SxSAssemblies)
            {
                if (sxsAssembly.Equals(extension))
                {
                    existing = sxsAssembly;
                    break;
                }
            }

            if (existing == null)
                return;

            sxsAssemblies.Remove(existing);
        }
    }
}
