using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Lorvevo.LibV;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Lorvevo.LibV.IntegrationSubsystems;
using Helpers;

namespace Helpers
{
    /// <summary>
    /// Writes every service of the subsystem into the manifest as its own AppV.Service extension
    /// element.
    /// </summary>
    internal static class ServicesManifestWriter
    {
        internal static void WriteServices(XmlNode document, XmlNamespaceManager nsmgr, AppVPackage container, ServicesSubsystem servicesSubsystem, ApplicationsSubsystem applicationsSubsystem)
        {
            foreach (WindowsServiceExtension service in servicesSubsystem.Services)
            {
                // A fresh extension wrapper is created per service, so each service ends up in a
                // separate extension entry.
                var node = ManifestExtensionBase.CreateExtensionElement(nsmgr, container, "AppV.Service", AppVFormatVersion.Version50, "appv");
                var newNode = service.ToXmlNode("appv");
                // The service element is copied under the wrapper first, and only then the filled
                // wrapper is copied into the document.
                XmlHelper.CopyXmlNode(node, newNode, null, true);

                XmlHelper.CopyXmlNode(document, node, null, true);
            }
        }

        /// <summary>
        /// Removes the Services element only when the package has no services; the passed subsystem
        /// arguments are not used for that check.
        /// </summary>
        internal static void RemoveEmptyServices(XmlNode document, XmlNamespaceManager nsmgr, AppVPackage container, ServicesSubsystem servicesSubsystem, ApplicationsSubsystem applicationsSubsystem)
        {
            var servicesNode = document.SelectSingleNode("appv:Services", nsmgr);
            if (container.IntegrationSubsystems.ServicesSubsystem.Internal.Services.Count == 0)
            {
                //delete empty content
                if (servicesNode != null)
                {
                    document.RemoveChild(servicesNode);
                }
            }
        }
    }
}

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// Represents a store for Windows service information.
    /// </summary>
    /// <remarks>
    /// Added in App-V 5.0.
    /// </remarks>
    public class WindowsServiceExtension : AppVExtensionItem, IComparable<WindowsServiceExtension>, IEquatable<WindowsServiceExtension>, ICloneable
    {
        /// <summary>
        /// Gets the image path.
        /// </summary>
        /// <value>
        /// The image path.
        /// </value>
        public ParseableString ImagePath { get; private set; }

        /// <summary>
        /// Gets or sets the service name.
        /// </summary>
        /// <value>
        /// The service name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the service display name.
        /// </summary>
        /// <value>
        /// The service display name.
        /// </value>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the service description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the service load order group.
        /// </summary>
        /// <value>
        /// The group.
        /// </value>
        public string Group { get; set; }

        /// <summary>
        /// Gets or sets the service logon account.
        /// </summary>
        /// <value>
        /// The logon account.
        /// </value>
        public string LogonAccount { get; set; }

        /// <summary>
        /// Gets or sets the service startup type.
        /// </summary>
        /// <value>
        /// The type of the startup.
        /// </value>
        public ServiceStartupType StartupType { get; set; }

        /// <summary>
        /// Gets or sets the type of the service.
        /// </summary>
        /// <value>
        /// The type of the service.
        /// </value>
        public ServiceType ServiceType { get; set; }

        /// <summary>
        /// Gets the dependent services names.
        /// </summary>
        /// <value>
        /// The dependent services names.
        /// </value>
        public IList<string> DependentServicesNames { get; private set; }

        /// <summary>
        /// Gets the dependent groups names.
        /// </summary>
        /// <value>
        /// The dependent groups names.
        /// </value>
        public IList<string> DependentGroupsNames { get; private set; }

        /// <summary>
        /// Gets or sets the service security descriptor, stored in Base64.
        /// </summary>
        /// <value>
        /// The security.
        /// </value>
        public byte[] Security { get; set; }

        /// <summary>
        /// Returns the serialized XML text of the service, not a package; it hides the inherited
        /// GetPackage, so the package itself is reached through base.GetPackage().
        /// </summary>
        internal new string GetPackage
        {
            get
            {
                return ToXmlNode().OuterXml;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WindowsServiceExtension"/> class.
        /// </summary>
        /// <param name="package">The package.</param>
        /// <remarks>Initializes package-dependant collections</remarks>
        public WindowsServiceExtension(AppVPackage package)
        {
            // The package must be set first, because ImagePath parsing below is bound to it.
            this.SetPackage(package);

            this.ImagePath = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);

            this.DependentServicesNames = new List<string>( 1 );

            this.DependentGroupsNames = new List<string>( 1 );
        }

        /// <summary>
        /// Name, display name, description, image path, start type, service type and logon account
        /// are always written as attributes, even when null; Security and Group appear only when
        /// set.
        /// </summary>
        internal XmlNode ToXmlNode(string prefix = "appv")
        {
            var rootnode = base.GetPackage().AppendElement("Service", null, base.GetPackage().GetNamespaceMap()[prefix], "appv");

            var attribute = base.GetPackage().AppendAttribute("Name", rootnode);
            attribute.InnerText = Name;

            attribute = base.GetPackage().AppendAttribute("DisplayName", rootnode);
            attribute.InnerText = DisplayName;

            attribute = base.GetPackage().AppendAttribute("Description", rootnode);
            attribute.InnerText = Description;

            attribute = base.GetPackage().AppendAttribute("ImagePath", rootnode);
            attribute.InnerText = ImagePath.Encoded;

            attribute = base.GetPackage().AppendAttribute("StartType", rootnode);
            // The start type is written by enum name and read back with Enum.Parse, while the
            // service type is written as its number.
            attribute.InnerText = StartupType.ToString();

            attribute = base.GetPackage().AppendAttribute("ServiceType", rootnode);
            attribute.InnerText = (( uint )ServiceType).ToString( CultureInfo.InvariantCulture );

            attribute = base.GetPackage().AppendAttribute("ObjectName", rootnode);
            attribute.InnerText = LogonAccount;

            if (Security != null)
            {
                // The security descriptor is stored as Base64 text in an attribute and decoded
                // again on read.
                var security = Convert.ToBase64String(Security);

                attribute = base.GetPackage().AppendAttribute("Security", rootnode);
                attribute.InnerText = security;
            }

            if (Group != null)
            {
                attribute = base.GetPackage().AppendAttribute("Group", rootnode);
                attribute.InnerText = Group;
            }

            // Wrapper elements are emitted only when a list has entries, so an empty list leaves
            // no DependentServices or DependentGroups element.
            if (DependentServicesNames.Count > 0)
            {
                var parent = base.GetPackage().AppendElement("DependentServices", rootnode, null, "appv");

                foreach (var dependentServicesName in DependentServicesNames)
                {
                    var node = base.GetPackage().AppendElement("DependentService", parent, null, "appv");

                    attribute = base.GetPackage().AppendAttribute("Name", node);
                    attribute.InnerText = dependentServicesName;
                }
            }

            if (DependentGroupsNames.Count > 0)
            {
                var parent = base.GetPackage().AppendElement("DependentGroups", rootnode, null, "appv");

                foreach (var dependentGroupName in DependentGroupsNames)
                {
                    var node = base.GetPackage().AppendElement("DependentGroup", parent, null, "appv");

                    attribute = base.GetPackage().AppendAttribute("Name", node);
                    attribute.InnerText = dependentGroupName;
                }
            }

            return rootnode;
        }

        private void InitializeDependentServicesNames(XmlNode node, XmlNamespaceManager nsmgr)
        {
            var dependentNodes = node.SelectNodes("appv:DependentService", nsmgr);
            // A wrapper with no children leaves the list unchanged.
            if (dependentNodes == null || dependentNodes.Count == 0)
            {
                return;
            }

            foreach (XmlNode dependentNode in dependentNodes)
            {
                if (!XmlHelper.HasAttribute(dependentNode, "Name"))
                {
                    // Each dependent entry must carry a Name attribute; one missing name rejects
                    // the whole service.
                    throw new MissingAppxManifestAttributeException("Name");
                }

                var name = XmlHelper.GetStringAttribute(dependentNode, "Name", null);
                this.DependentServicesNames.Add(name);
            }
        }

        private void InitializeDependentGroupsNames(XmlNode node, XmlNamespaceManager nsmgr)
        {
            var dependentNodes = node.SelectNodes("appv:DependentGroup", nsmgr);
            if (dependentNodes == null || dependentNodes.Count == 0)
            {
                return;
            }

            foreach (XmlNode dependentNode in dependentNodes)
            {
                if (!XmlHelper.HasAttribute(dependentNode, "Name"))
                {
                    throw new MissingAppxManifestAttributeException("Name");
                }

                var name = XmlHelper.GetStringAttribute(dependentNode, "Name", null);
                this.DependentGroupsNames.Add(name);
            }
        }

        /// <summary>
        /// Reads a Service element; the constructor chained first creates the empty lists and
        /// ImagePath this one fills.
        /// </summary>
        internal WindowsServiceExtension(AppVPackage package, XmlNode node, XmlNamespaceManager nsmgr, string targetConfiguration = null)
            : this(package)
        {
            this.SourceConfiguration = targetConfiguration;

            this.Name = XmlHelper.GetStringAttribute(node, "Name", null);
            this.DisplayName = XmlHelper.GetStringAttribute(node, "DisplayName", null);
            this.Description = XmlHelper.GetStringAttribute(node, "Description", null);
            this.ImagePath.Encoded = XmlHelper.GetStringAttribute(node, "ImagePath", null);

            if (XmlHelper.HasAttribute(node, "Security"))
            {
                var security = XmlHelper.GetStringAttribute(node, "Security", null);
                // An empty Security attribute is treated like a missing one and leaves Security
                // null.
                if (!String.IsNullOrEmpty(security))
                {
                    try
                    {
                        this.Security = Convert.FromBase64String(security);
                    }
                    catch (Exception ex)
                    {
                        // The Base64 error is logged and replaced by a manifest error naming the
                        // attribute.
                        InternalLogStore.Record(ex);
                        throw new InvalidAppxManifestAttributeDataException("Security");
                    }
                }
            }

            if (XmlHelper.HasAttribute(node, "Group"))
            {
                this.Group = XmlHelper.GetStringAttribute(node, "Group", null);
            }

            var startType = XmlHelper.GetStringAttribute(node, "StartType", null);
            // StartType must match an enum name by exact case; a missing or unknown value throws
            // from Enum.Parse.
            this.StartupType = (ServiceStartupType)Enum.Parse(typeof(ServiceStartupType), startType);

            int serviceType = 0;
            // A missing or non-numeric ServiceType is rejected rather than taken as zero.
            if ( !int.TryParse( XmlHelper.GetStringAttribute( node, "ServiceType", null ), out serviceType ) )
            {
                throw new InvalidAppxManifestAttributeDataException( "ServiceType" );
            }

            this.ServiceType = ( ServiceType )serviceType;

            this.LogonAccount = XmlHelper.GetStringAttribute(node, "ObjectName", null);

            var dependentServicesNode = node.SelectSingleNode("appv:DependentServices", nsmgr);
            if (dependentServicesNode != null)
            {
                this.InitializeDependentServicesNames(dependentServicesNode, nsmgr);
            }

            var dependentGroupsNode = node.SelectSingleNode("appv:DependentGroups", nsmgr);
            if (dependentGroupsNode != null)
            {
                this.InitializeDependentGroupsNames(dependentGroupsNode, nsmgr);
            }

        }

        internal static void RegisterFromNode(XmlNode document, XmlNamespaceManager nsmgr, AppVPackage package, ServicesSubsystem servicesSubsystem, string targetConfiguration = null)
        {
            // Only the first Service element under the node is read; any further ones are ignored.
            var serviceNode = document.SelectSingleNode("appv:Service", nsmgr);
            if (serviceNode == null)
            {
                throw new MissingAppxManifestElementException("appv:Service");
            }

            var service = new WindowsServiceExtension(package, serviceNode, nsmgr, targetConfiguration);
            servicesSubsystem.services.Add(service);
        }

        #region IComparable<WindowsServiceExtension> Members

        int IComparable<WindowsServiceExtension>.CompareTo(WindowsServiceExtension other)
        {
            // Ordering and equality here use only the service name, while GetHashCode uses the
            // full XML, so two services can be equal yet hash differently.
            return string.Compare(this.Name, other.Name, StringComparison.InvariantCulture);
        }

        #endregion

        #region IEquatable<WindowsServiceExtension> Members

        bool IEquatable<WindowsServiceExtension>.Equals(WindowsServiceExtension other)
        {
            return ((IComparable<WindowsServiceExtension>)this).CompareTo(other) == 0;
        }

        #endregion

        /// <summary>
        /// Compares the exact.
        /// </summary>
        /// <param name="other">The other.</param>
        /// <returns></returns>
        public int CompareToExact(WindowsServiceExtension other)
        {
            // Compares the full serialized XML, so every attribute and dependency must match,
            // unlike the name-only comparison.
            return string.Compare(this.GetPackage, other.GetPackage, StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Equalses the exact.
        /// </summary>
        /// <param name="other">The other.</param>
        /// <returns></returns>
        public bool EqualsExact(WindowsServiceExtension other)
        {
            return this.CompareToExact(other) == 0;
        }

        #region ICloneable Members

        /// <summary>
        /// Clones the extension item to specified configuration, preserving the contained data. This may not be possible in all the cases.
        /// </summary>
        /// <param name="targetConfiguration">The target configuration name.</param>
        /// <returns>Cloned item.</returns>
        public WindowsServiceExtension Clone(string targetConfiguration)
        {
            var node = this.ToXmlNode();
            // The copy is rebuilt from XML, so its lists and ImagePath are new objects, and it is
            // tagged with the given configuration as its source.
            return new WindowsServiceExtension(base.GetPackage(), node, base.GetPackage().GetAttachedData(), targetConfiguration);
        }

        object ICloneable.Clone()
        {
            return Clone(null);
        }

        #endregion

        /// <summary>
        /// Serves as a hash function for a particular type. <see cref="M:System.Object.GetHashCode"/> is suitable for use in hashing algorithms and data structures like a hash table.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            return this.GetPackage.GetHashCode();
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (!(obj is WindowsServiceExtension))
            {
                return false;
            }

            return ((IComparable<WindowsServiceExtension>)this).CompareTo((WindowsServiceExtension)obj) == 0;
        }
    }
}
