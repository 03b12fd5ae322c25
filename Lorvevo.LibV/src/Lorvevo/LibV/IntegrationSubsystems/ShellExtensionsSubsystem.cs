using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    ///     Represents a collection of shell extensions for the package.
    /// </summary>
    /// <remarks>
    ///     This class is always active. It cannot be enabled or disabled. If the package does not have any shell extensions
    ///     this subsystem will be empty.
    /// </remarks>
    public class ShellExtensionsSubsystem : PackageExtensionSubsystemsBase<ShellExtension>
    {
        /// <summary>
        /// Created for every configuration, including user-specific ones, unlike Services.
        /// </summary>
        internal IList<ShellExtension> shellExtensions;

        /// <summary>
        ///     Shell extensions subsystem cannot be disabled or enabled.
        /// </summary>
        /// <value><c>true</c> in all cases.</value>
        /// <exception cref="System.InvalidOperationException">Shell extensions subsystem cannot be enabled or disabled.</exception>
        public new bool Enabled
        {
            get { return true; }
            set { throw new InvalidOperationException("Shell extensions subsystem cannot be enabled or disabled."); }
        }

        /// <summary>
        ///     Returns collection of <see cref="ShellExtension" /> objects representing each shell extension in
        ///     the subsystem.
        /// </summary>
        /// <remarks>
        ///     You cannot add or remove shell extensions directly. To do that you need to use <see cref="Add" /> or
        ///     <see cref="Remove" /> methods of this class.
        /// </remarks>
        public ReadOnlyCollection<ShellExtension> ShellExtensions
        {
            // This is a live read-only view over the internal list, created on each access.
            get { return new ReadOnlyCollection<ShellExtension>(shellExtensions); }
        }

        /// <inheritdoc />
        internal ShellExtensionsSubsystem(AppVPackage package, string configuration) : base(package, configuration)
        {
            shellExtensions = new List<ShellExtension>(10);
        }

        internal void ReadConfiguration(XmlNode node, XmlNamespaceManager ns)
        {
            base.DecodeConfiguration(node, ns);
        }

        internal void EncodeManifest(XmlNode node, XmlNamespaceManager ns)
        {
            // Enabled here always returns true, so this branch never writes an element.
            if (!Enabled)
            {
                // The namespace URI comes from the "appvsp2" map entry, while the element is given
                // the "appv" prefix.
                var sub = GetPackage().AppendElement("ShellExtensions", null, GetPackage().GetNamespaceMap()["appvsp2"], "appv");
                base.EncodeConfiguration(sub, ns);
                XmlHelper.InsertAfter(node, sub, null, true);
            }
        }

        /// <inheritdoc />
        public override ShellExtension Add(ShellExtension extension)
        {
            if (extension == null)
                return null;

            // When an equal extension is already present, the caller's instance is returned rather
            // than the stored one. Callers should not assume the result is held by the subsystem.
            if (shellExtensions.Contains(extension))
                return extension;

            // A clone bound to this configuration name is stored, so edits made to the caller's
            // object do not reach the subsystem.
            var clone = extension.Clone(ConfigurationName);
            shellExtensions.Add(clone);

            return clone;
        }

        /// <inheritdoc />
        public override void Remove(ShellExtension extension)
        {
            if (extension == null)
                return;

            ShellExtension existing = null;
            // Removal matches by Equals, so any equal instance removes the stored clone.
            foreach (var shellExtension in ShellExtensions)
            {
                if (shellExtension.Equals(extension))
                {
                    existing = shellExtension;
                    break;
                }
            }

            if (existing == null)
                return;

            shellExtensions.Remove(existing);
        }
    }
}
