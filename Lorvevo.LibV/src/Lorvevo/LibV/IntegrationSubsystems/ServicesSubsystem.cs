/*
 * Keeps the Windows service extensions of a package, and only an instance built with a null or
 * empty configuration gets a list. Instances with a configuration name return null from Services,
 * and their Add and Remove throw AppExtensionException before reaching the list. Add stores a
 * clone, refuses a service equal to one already held, and returns an already stored item that
 * exactly equals the clone instead of adding it. The XML methods hand a node to the base class's
 * decode and encode steps.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    ///     Represents collection of Virtual Windows services to be published when a package is published.
    /// </summary>
    public class ServicesSubsystem : PackageExtensionSubsystemsBase<WindowsServiceExtension>
    {
        /// <summary>
        /// Null for configuration-specific instances, since the constructor creates it only when
        /// configuration is null or empty.
        /// </summary>
        internal IList<WindowsServiceExtension> services;

        /// <summary>
        ///     Returns collection of <see cref="WindowsServiceExtension" /> objects describing each service.
        /// </summary>
        /// <remarks>
        ///     You cannot add or remove services directly. To do that you need to use <see cref="M:Add" /> or
        ///     <see cref="M:Remove" /> methods of this class. Configuration-specific subsystems return <c>null</c>.
        /// </remarks>
        public ReadOnlyCollection<WindowsServiceExtension> Services
        {
            get
            {
                // A fresh read-only view over the list on each get, or null when ConfigurationName
                // is set.
                return string.IsNullOrEmpty(ConfigurationName) ? new ReadOnlyCollection<WindowsServiceExtension>(services) : null;
            }
        }

        /// <inheritdoc />
        internal ServicesSubsystem(AppVPackage package, string configuration) : base(package, configuration)
        {
            if (string.IsNullOrEmpty(configuration))
                services = new List<WindowsServiceExtension>(4);
        }

        internal void ReadConfiguration(XmlNode node, XmlNamespaceManager ns)
        {
            base.DecodeConfiguration(node, ns);
        }

        internal void EncodeManifest(XmlNode node, XmlNamespaceManager ns)
        {
            if (!Enabled)
            {
                var sub = GetPackage().AppendElement("Services", null, GetPackage().GetNamespaceMap()["appv"], "appv");
                base.EncodeConfiguration(sub, ns);
                XmlHelper.InsertAfter(node, sub, null, true);
            }
        }

        internal void EncodeDynamicConfiguration(XmlNode packageTemplateNode, XmlNamespaceManager ns)
        {
            // Reuses an existing appv:Services child of the template instead of creating one; if
            // none exists the base encoder receives null.
            var node = packageTemplateNode.SelectSingleNode("appv:Services", ns);
            base.EncodeConfiguration(node, ns);
        }

        /// <inheritdoc />
        public override WindowsServiceExtension Add(WindowsServiceExtension extension)
        {
            if (!string.IsNullOrEmpty(ConfigurationName))
                throw new Exceptions.AppExtensionException("Configuration file based subsystems do not support custom virtual services.");

            if (extension == null)
                return null;

            // Here an equal service is an error, whereas the other extension subsystems return the
            // existing item.
            if (services.Contains(extension))
                throw new Exceptions.AppExtensionException("Windows service with the same name already exists in the subsystem.");

            var clone = extension.Clone(ConfigurationName);
            foreach (var windowsServiceExtension in services)
            {
                // A stored service that EqualsExact the clone is returned as is, and nothing is
                // added.
                if (windowsServiceExtension.EqualsExact(clone))
                    return windowsServiceExtension;
            }

            services.Add(clone);
            return clone;
        }

        /// <inheritdoc />
        public override void Remove(WindowsServiceExtension extension)
        {
            if (!string.IsNullOrEmpty(ConfigurationName))
                throw new Exceptions.AppExtensionException("Configuration file based subsystems do not support custom virtual services.");

            if (extension == null)
                return;

            WindowsServiceExtension existing = null;
            foreach (var windowsServiceExtension in Services)
            {
                if (windowsServiceExtension.Equals(extension))
                {
                    existing = windowsServiceExtension;
                    break;
                }
            }

            // Removing a service that is not held is a no-op.
            if (existing == null)
                return;

            services.Remove(existing);
        }
    }
}
