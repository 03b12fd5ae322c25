using Lorvevo.LibV.Data;
using Lorvevo.LibV.IntegrationSubsystems;
using Lorvevo.LibV.PackageFiles;
using Helpers;
using System;
using System.Xml;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// This class represents the definition of the application configuration in combination with application registration mappings.
    /// </summary>
    public class ApplicationCapabilitiesExtension:AppVExtensionItem, IComparable<ApplicationCapabilitiesExtension>, IEquatable<ApplicationCapabilitiesExtension>, ICloneable
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the application description configuration.
        /// </summary>
        public ApplicationCapabilitiesConfiguration Configuration { get; set; }

        /// <summary>
        /// Gets or sets the application description configuration for the WoW64 architecture.
        /// </summary>
        public ApplicationCapabilitiesConfiguration ConfigurationWow64 { get; set; }

        /// <summary>
        /// Gets or sets the registration data for the application.
        /// </summary>
        public RegisteredApplicationsInformation ApplicationRegistration { get; internal set; }

        #endregion

        #region ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationCapabilitiesExtension"/> class.
        /// </summary>
        public ApplicationCapabilitiesExtension(AppVPackage package)
            : base()
        {
            // ApplicationRegistration is never null after construction; the XML constructor may
            // replace it but does not clear it.
            this.SetPackage(package);
            this.ApplicationRegistration = new RegisteredApplicationsInformation();
        }

        /// <summary>
        /// Returns the XML representation of the object instance represented by this wrapper.
        /// </summary>
        internal new String GetAttachedData() { return this.BuildXmlNode().OuterXml; }

        /// <summary>
        /// Returns the XML representation of the object instance represented by this wrapper.
        /// </summary>
        internal XmlNode BuildXmlNode(String v = "appv") 
        {
            // The root is created detached, with no parent, in the namespace that the map resolves
            // for prefix v. An unknown v fails at the map lookup.
            var root = GetPackage().AppendElement("ApplicationCapabilities", null, GetPackage().GetNamespaceMap()[v], "appv");


            if (this.ApplicationRegistration != null)
            {
                var refNode = GetPackage().AppendElement("Reference", root, null, "appv");


                if (this.ApplicationRegistration.ProgId != null)
                {
                    GetPackage().AppendElement("Name", refNode, null, "appv").InnerText = this.ApplicationRegistration.ProgId.Name;
                }

                // Path is always written when a registration exists, even if RegistryPath is null,
                // while Name depends on ProgId.
                GetPackage().AppendElement("Path", refNode, null, "appv").InnerText = this.ApplicationRegistration.RegistryPath;
            }


            // CapabilityGroup is emitted even when both configurations are null, leaving it empty.
            var cgNode = GetPackage().AppendElement("CapabilityGroup", root, null, "appv");

            if (this.Configuration != null)
            {

                // Capabilities must be created detached and then appended, because AppendToXml
                // fills the element it is given and returns that same element.
                XmlHelper.AppendNode(cgNode, this.Configuration.AppendToXml(GetPackage().AppendElement("Capabilities", null, GetPackage().GetNamespaceMap()[v], "appv"), "appv"), null, true);

            }

            if (this.ConfigurationWow64 != null)
            {

                XmlHelper.AppendNode(cgNode, this.ConfigurationWow64.AppendToXml(GetPackage().AppendElement("CapabilitiesWow64", null, GetPackage().GetNamespaceMap()[v], "appv"), "appv"), null, true);

            }

            return root;
        }



        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationCapabilitiesExtension"/> class.
        /// </summary>
        internal ApplicationCapabilitiesExtension(AppVPackage pkg, XmlNode root, XmlNamespaceManager nspMgr, String targetConfig = null) : this(pkg)
        {
            this.SourceConfiguration = targetConfig; // record source config

            // These XPath lookups are relative to root and need "appv" mapped in nspMgr. A missing
            // Reference keeps the default registration from the chained constructor.
            var nRefNode = root.SelectSingleNode("appv:Reference", nspMgr);
            if (nRefNode != null)
            {
                this.ApplicationRegistration = new RegisteredApplicationsInformation(nRefNode, nspMgr);
            }

            // When a section is absent, the matching configuration stays null, and null in turn
            // means nothing is written by BuildXmlNode.
            var nCapsNode = root.SelectSingleNode("appv:CapabilityGroup/appv:Capabilities", nspMgr);
            if (nCapsNode != null)
            {
                Configuration = new ApplicationCapabilitiesConfiguration(pkg, nCapsNode, nspMgr, targetConfig);
            }

            var nCapsNodeWow = root.SelectSingleNode("appv:CapabilityGroup/appv:CapabilitiesWow64", nspMgr);
            if (nCapsNodeWow != null)
            {
                ConfigurationWow64 = new ApplicationCapabilitiesConfiguration(pkg, nCapsNodeWow, nspMgr, targetConfig);
            }

        }
        #endregion

        #region Static Core Methods
        /// <summary>
        /// Gets all application capabilities elements from an XmlNode and adds them to the subsystem.
        /// </summary>
        /// <param name="extensionsNode">The 
        /// <c>
        /// Extensions
        /// </c> node.</param>
        /// <param name="nsMgr">The namespace provider.</param>
        /// <param name="package">The source package.</param>
        /// <param name="subsystem">The subsystem type in which the applications is stored.</param>
        /// <param name="targetConfig">The configuration the items are recorded as coming from.</param>
        internal static void LoadExtensions(XmlNode extensionsNode, XmlNamespaceManager nsMgr, AppVPackage package, ApplicationCapabilitiesSubsystem subsystem, String targetConfig = null)
        {
            var desNodes = extensionsNode.SelectNodes("appv:ApplicationCapabilities", nsMgr);
            // A missing or empty list adds nothing and leaves the subsystem unchanged.
            if (desNodes == null || desNodes.Count == 0) { return; }

            foreach (XmlNode i in desNodes)
            {
                var d = new ApplicationCapabilitiesExtension(package, i, nsMgr, targetConfig);
                subsystem.ApplicationCapabilityList.Add(d);
            }
        }

        #endregion


        #region IComparable<ApplicationCapabilitiesExtension> Members
        /// <summary>
        /// Compares the value of this instance to a specified 
        /// <see cref="ApplicationCapabilitiesExtension"/> object and returns an 
        /// integer that indicates whether this instance precedes, follows, or 
        /// appears in the same position as the specified 
        /// <see cref="ApplicationCapabilitiesExtension"/> in the sort order.
        /// </summary>
        public int CompareToExact(ApplicationCapabilitiesExtension other)
        {
            // Compares the full serialised XML with invariant culture, so element order and
            // formatting both count. other must not be null.
            return String.Compare(GetAttachedData(), other.GetAttachedData(), StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Determines whether the value of this instance is equal to the value of a 
        /// specified <see cref="ApplicationCapabilitiesExtension"/> object.
        /// </summary>
        public bool EqualsExact(ApplicationCapabilitiesExtension other)
        {
            return CompareToExact(other) == 0;
        }
        #endregion

        
        #region IComparable<ApplicationCapabilitiesExtension> Members
        /// <summary>
        /// Orders by ProgId name only. A null ProgId sorts before any name, and two
        /// instances that differ only in content compare equal.
        /// </summary>
        int IComparable<ApplicationCapabilitiesExtension>.CompareTo(ApplicationCapabilitiesExtension other)
        {
            if (other == null)
            {
                return 1;
            }

            return String.Compare(
                ApplicationRegistration.ProgId == null ? null : ApplicationRegistration.ProgId.Name,
                other.ApplicationRegistration.ProgId == null ? null : other.ApplicationRegistration.ProgId.Name, StringComparison.InvariantCulture);
        }
        #endregion

        #region IEquatable<ApplicationCapabilitiesExtension> Members
        bool IEquatable<ApplicationCapabilitiesExtension>.Equals(
            ApplicationCapabilitiesExtension other)
        {
            // Equality rests on the ProgId name alone, and GetHashCode hashes that same name, so
            // instances that are equal here have the same hash code.
            return ((IComparable<ApplicationCapabilitiesExtension>)this)
                .CompareTo(other) == 0;
        }
        #endregion

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <param name="targetConfiguration">When specified, reconstitutes into this configuration. Specify <c>null</c> if you wish the subcomponenets to reconstitute as per the original instance itself.</param>
        /// <returns></returns>
        public ApplicationCapabilitiesExtension Clone(String targetConfiguration)
        {
            // A null or empty target skips validation, and the clone keeps the original instance's
            // source as passed down to the subcomponents.
            if (!String.IsNullOrEmpty(targetConfiguration))
            {
                if (!this.GetPackage().Sources.HasLoadedConfiguration(targetConfiguration))
                {
                    throw new ArgumentException("Specified configuration is not loaded", "targetConfiguration");
                }
                else
                {
                    // User configuration files are rejected; only dynamic deployment
                    // configurations are accepted as a target.
                    if (this.GetPackage().Sources[targetConfiguration].ConfigurationType == DynamicConfigurationFileType.User)
                    {
                        throw new ArgumentException("Specified configuration is for user configuration file, application capabilities extensions are only applicable to dynamic deployment configuration files.", "targetConfiguration");
                    }
                }
            }

            // The clone is built by round-tripping through XML; the mappings are then rebuilt
            // below so each ProgId is cloned into the target configuration.
            var xmlNode = this.BuildXmlNode();
            var clone = new ApplicationCapabilitiesExtension(GetPackage(), xmlNode, GetPackage().GetAttachedData(), targetConfiguration);

            // The ProgId produced by the XML round trip is replaced by one cloned from the
            // original, because the XML holds only the name.
            if (this.ApplicationRegistration.ProgId != null)
            {
                clone.ApplicationRegistration.ProgId = this.ApplicationRegistration.ProgId.Clone(targetConfiguration);
            }

            if (this.Configuration != null)
            {
                if (this.Configuration.FileAssociations.Count > 0)
                {
                    // Only mappings whose ProgId is not null are carried over; the others are
                    // dropped from the clone.
                    clone.Configuration.FileAssociations.Clear();
                    foreach (var m in this.Configuration.FileAssociations)
                    {
                        if (m.ProgId != null)
                        {
                            var nm = new FileAssociationMapping(this.GetPackage())
                            {
                                Extension = m.Extension,
                                ProgId = m.ProgId.Clone(targetConfiguration)
                            };

                            clone.Configuration.FileAssociations.Add(nm);
                        }
                    }
                }


                if (this.Configuration.MimeAssociations.Count > 0)
                {
                    // MIME mappings are rebuilt the same way, into MimeAssociations.
                    clone.Configuration.MimeAssociations.Clear();
                    foreach (var m in this.Configuration.MimeAssociations)
                    {
                        if (m.ProgId != null)
                        {
                            var nm = new MimeAssociationMapping(this.GetPackage())
                            {
                                Type = m.Type,
                                ProgId = m.ProgId.Clone(targetConfiguration)
                            };

                            clone.Configuration.MimeAssociations.Add(nm);
                        }
                    }
                }

                if (this.Configuration.UrlAssociations.Count > 0)
                {
                    // URL mappings are likewise rebuilt into UrlAssociations.
                    clone.Configuration.UrlAssociations.Clear();
                    foreach (var m in this.Configuration.UrlAssociations)
                    {
                        if (m.ProgId != null)
                        {
                            var nm = new UrlAssociationMapping(this.GetPackage())
                            {
                                Scheme = m.Scheme,
                                ProgId = m.ProgId.Clone(targetConfiguration)
                            };

                            clone.Configuration.UrlAssociations.Add(nm);
                        }
                    }
                }

            }


            // The Wow64 path repeats the same steps against ConfigurationWow64. It relies on the
            // round trip having created clone.ConfigurationWow64 whenever the original is not null.
            if (this.ConfigurationWow64 != null)
            {
                if (this.ConfigurationWow64.FileAssociations.Count > 0)
                {
                    clone.ConfigurationWow64.FileAssociations.Clear();
                    foreach (var m in this.ConfigurationWow64.FileAssociations)
                    {
                        if (m.ProgId != null)
                        {
                            var nm = new FileAssociationMapping(this.GetPackage())
                            {
                                Extension = m.Extension,
                                ProgId = m.ProgId.Clone(targetConfiguration)
                            };

                            clone.ConfigurationWow64.FileAssociations.Add(nm);
                        }
                    }
                }


                if (this.ConfigurationWow64.MimeAssociations.Count > 0)
                {
                    clone.ConfigurationWow64.MimeAssociations.Clear();
                    foreach (var m in this.ConfigurationWow64.MimeAssociations)
                    {
                        if (m.ProgId != null)
                        {
                            var nm = new MimeAssociationMapping(this.GetPackage())
                            {
                                Type = m.Type,
                                ProgId = m.ProgId.Clone(targetConfiguration)
                            };

                            clone.ConfigurationWow64.MimeAssociations.Add(nm);
                        }
                    }
                }

                if (this.ConfigurationWow64.UrlAssociations.Count > 0)
                {
                    clone.ConfigurationWow64.UrlAssociations.Clear();
                    foreach (var m in this.ConfigurationWow64.UrlAssociations)
                    {
                        if (m.ProgId != null)
                        {
                            var nm = new UrlAssociationMapping(this.GetPackage())
                            {
                                Scheme = m.Scheme,
                                ProgId = m.ProgId.Clone(targetConfiguration)
                            };

                            clone.ConfigurationWow64.UrlAssociations.Add(nm);
                        }
                    }
                }

            }

            return clone;
        }


        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public Object Clone()
        {
            return Clone(null);
        }


        /// <summary>
        /// Retrieves the hash code of the ProgId name of this instance.
        /// </summary>
        /// <returns>A <see cref="T:System.Int32" /> containing the hash code of this object.</returns>
        public override int GetHashCode()
        {
            // Hashes the ProgId name, matching Equals; a changed name on an instance stored in a
            // hashed collection may make it unreachable.
            var name = this.ApplicationRegistration.ProgId == null ? null : this.ApplicationRegistration.ProgId.Name;
            return name == null ? 0 : StringComparer.InvariantCulture.GetHashCode(name);
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object" /> is equal to the current <see cref="T:System.Object" />.
        /// </summary>
        /// <param name="obj">The object to compare.</param>
        /// <returns>
        /// true if the specified object is equal to the current object; otherwise, false.
        /// </returns>
        public override bool Equals(Object obj)
        {
            // Returns false for null or any other type before the ProgId comparison can run.
            if (!(obj is ApplicationCapabilitiesExtension) )
            {
                return false;
            }

            return ((IEquatable<ApplicationCapabilitiesExtension>)this).Equals((ApplicationCapabilitiesExtension)obj);
        }

    }
}
