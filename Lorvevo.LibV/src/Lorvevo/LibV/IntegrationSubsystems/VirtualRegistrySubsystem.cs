using System;
using System.Xml;

using Lorvevo.LibV.Data;
using Lorvevo.LibV.PackageFiles;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// Defines virtual registry subsystem that can add keys to user or machine virtual registry.
    /// </summary>
    /// <remarks>For more information on virtual registry, please refer to Microsoft App-V documentation.</remarks>
    public class VirtualRegistrySubsystem : PackageIntegrationSubsystemsBase
    {
        /// <summary>
        /// Both roots stay null in the internal subsystem; the machine root is also null in a
        /// user-context configuration.
        /// </summary>
        private VirtualizedRegistryKey _hkcu;
        private VirtualizedRegistryKey _hklm;

        /// <summary>
        /// Gets or sets a value indicating whether to write keys from this subsystem into virtual registry.
        /// </summary>
        /// <value><c>true</c> if keys should be written to virtual registry; otherwise, <c>false</c>.</value>
        public bool Enabled
        {
            get { return base.Enabled; }
            set
            {
                //because this manager is used for both machine and user virtual registry, the enabled property is only valid for the manager as a whole
                if (String.IsNullOrEmpty(ConfigurationName))
                    throw new InvalidOperationException("Virtual registry cannot be enabled/disabled in internal subsystem.");

                base.Enabled = value;
            }
        }

        /// <summary>
        /// Gets the virtual registry HKEY_CURRENT_USER key that holds all custom and App-V keys.
        /// </summary>
        /// <value>An instance of virtual registry HKEY_CURRENT_USER key.</value>
        /// <exception cref="T:System.InvalidOperationException">Internal virtual registry subsystem does not allow adding virtual registry keys.</exception>
        public VirtualizedRegistryKey UserRoot
        {
            get
            {
                // No configuration context means this is the internal subsystem, which holds no
                // custom keys.
                if (!_configurationContext.HasValue)
                    throw new InvalidOperationException("Interal virtual registry subsystem cannot contain customized keys");

                return _hkcu;        
            }
        }

        /// <summary>
        /// Gets the virtual registry HKEY_LOCAL_MACHINE key that holds all custom and App-V keys. This would only be intialized if the configuration
        /// scope was not user.
        /// </summary>
        /// <value>An instance of virtual registry HKEY_LOCAL_MACHINE key.</value>
        /// <exception cref="T:System.InvalidOperationException">Internal virtual registry subsystem does not allow adding virtual registry keys.</exception>
        /// <exception cref="T:System.InvalidOperationException">The context of this configuration was set to user.</exception>
        public VirtualizedRegistryKey MachineRoot
        {
            get
            {
                if (!_configurationContext.HasValue)
                    throw new InvalidOperationException("Interal virtual registry subsystem cannot contain customized keys");

                // A user-context configuration has no machine root, so this throws instead of
                // returning null.
                if (_configurationContext.Value == DynamicConfigurationFileType.User)
                    throw new InvalidOperationException("Dynamic user configuration cannot contain registry keys in machine context");

                return _hklm;
            }
        }

        private DynamicConfigurationFileType? _configurationContext = null;

        internal VirtualRegistrySubsystem(AppVPackage package, string configurationName, DynamicConfigurationFileType? type = null)
            : base(package, configurationName)
        {
            // The subsystem starts enabled, so nothing is written out until it is disabled.
            base.Enabled = true;
            _configurationContext = type;

            if (type.HasValue)
            {
                _hkcu = new VirtualizedRegistryKey(package);
                _hkcu.Name = new ReadOnlyParseableString("USER", true, package, ParseContext.VirtualRegistry);

                // The machine root exists only for machine-context configurations, while the user
                // root exists for any context.
                if (type.Value == DynamicConfigurationFileType.Machine)
                {
                    _hklm = new VirtualizedRegistryKey(package);
                    _hklm.Name = new ReadOnlyParseableString("MACHINE", true, package, ParseContext.VirtualRegistry);
                }
                else
                    _hklm = null;
            }
            else
            {
                _hkcu = null;
                _hklm = null;
            }
        }

        internal void ReadConfiguration(XmlNode packageNode, XmlNamespaceManager manager, DynamicConfigurationContext? context = null)
        {
            // The internal subsystem has no context, so nothing is parsed for it.
            if (_configurationContext == null) return;

            DecodeConfiguration(packageNode, manager);
        }

        internal void EncodeManifest(XmlNode package, XmlNamespaceManager manager)
        {
            if (!Enabled)
            {
                //create main node
                XmlElement registryNode = GetPackage().AppendElement("Registry", null, GetPackage().GetNamespaceMap()["appv"], "appv");
                // Inside this branch Enabled is always false, so the attribute always reads
                // "false".
                XmlHelper.SetStringAttribute(registryNode, "Enabled", Enabled ? "true" : "false", null);

                XmlHelper.AppendChild(package, registryNode, null, true);
            }
        }

        internal void EncodeDynamicConfiguration(XmlNode package, XmlNamespaceManager manager, DynamicConfigurationContext context)
        {
            XmlNode registryNode = package.SelectSingleNode("appv:Registry", manager);

            // Registry settings are encoded only for the user context; other contexts leave the
            // node as it is.
            if (context == DynamicConfigurationContext.User)
                EncodeConfiguration(registryNode, manager);
        }
    }
}
