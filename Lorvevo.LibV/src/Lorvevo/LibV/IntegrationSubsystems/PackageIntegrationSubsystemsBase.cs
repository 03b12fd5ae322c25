using System.Xml;
using Lorvevo.LibV.Exceptions;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// Common base for one integration area in one configuration. It starts out enabled and carries
    /// the name of the configuration it belongs to.
    /// </summary>
    public abstract class PackageIntegrationSubsystemsBase : AppVPackageObjectBase
    {

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="PackageIntegrationSubsystemsBase"/> is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        /// <summary>
        /// Gets the configuration.
        /// </summary>
        /// <value>The configuration name.</value>
        public string Configuration
        {
            // An empty or null name marks the internal subsystem; the CopyExtensionsFromInternal
            // methods refuse to run in that case.
            get { return this.ConfigurationName; }
        }

        protected string ConfigurationName
        {
            get { return _configurationName; }
            set { _configurationName = value; }
        }

        #region Private Fields

        bool _enabled;
        string _configurationName;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="PackageIntegrationSubsystemsBase"/> class.
        /// </summary>
        /// <param name="container">Subsystems's parent object.</param>
        protected PackageIntegrationSubsystemsBase(AppVPackage container, string configurationName)
        {

            this.Enabled = true;
            this.SetPackage(container);
            this.ConfigurationName = configurationName;
        }

        protected virtual void DecodeConfiguration(XmlNode subsystemNode, XmlNamespaceManager nsmgr)
        {
            // A missing Enabled attribute leaves the current value as it is, which is true after
            // construction.
            if (XmlHelper.HasAttribute(subsystemNode, "Enabled"))
            {
                bool enabled = false;
                // Only text that bool.TryParse accepts, such as "true" or "False", is allowed.
                // Anything else, including an empty value, throws instead of silently disabling
                // the subsystem.
                if (!bool.TryParse(XmlHelper.GetAttributeValue(subsystemNode, "Enabled", null), out enabled))
                {
                    throw new InvalidAppxManifestAttributeDataException("Enabled");
                }
                this.Enabled = enabled;
            }
        }

        protected virtual void EncodeConfiguration(XmlNode subsystemNode, XmlNamespaceManager nsmgr)
        {
            // The flag is always written in lowercase so that the output is stable.
            XmlHelper.AddAttribute(subsystemNode, "Enabled", Enabled ? "true" : "false", null);
        }
    }
}
