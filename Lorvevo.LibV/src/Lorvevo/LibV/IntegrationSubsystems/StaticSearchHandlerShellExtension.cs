namespace Lorvevo.LibV.IntegrationSubsystems
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Contracts;
    using System.Xml;

    using Lorvevo.LibV.Data;
    using Lorvevo.LibV.Exceptions;

    using Helpers;

    /// <summary>
    /// Represents a static search handler shell extension
    /// </summary>
    [ContractVerification(true)]
    public class StaticSearchHandlerShellExtension
        : ShellExtension, IComparable<StaticSearchHandlerShellExtension>, IEquatable<StaticSearchHandlerShellExtension>, ICloneable
    {
        #region Private Properties
        
        private string _name;
        
        private IList<StaticSearchHandlerIndexEntry> _indexEntries;

        private ShellExtensionBitness? _bitness;

        #endregion
        #region Public Properties

        /// <summary>
        /// Gets or sets a collection of handler index entries.
        /// </summary>
        public IList<StaticSearchHandlerIndexEntry> IndexEntries
        {
            get
            {
                return this._indexEntries;
            }

            private set
            {
                this._indexEntries = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the handler.
        /// </summary>
        public string Name
        {
            get
            {
                return this._name;
            }

            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("Handler name cannot be empty or null", "value");
                }

                this._name = value;
            }
        }

        /// <summary>
        /// Gets or sets the bitness of the shell extension target.
        /// </summary>
        public ShellExtensionBitness? Bitness
        {
            get
            {
                return this._bitness;
            }

            set
            {                
                this._bitness = value;
            }
        }

        #endregion

        #region Public and Internal Methods
        
        /// <summary>
        /// Convert object to string.
        /// </summary>
        /// <returns>The current object converted to a string</returns>
        [Pure]
        internal string ToXmlString()
        {
            Contract.Ensures(Contract.Result<string>().Length > 0);

            return this.ToXml(string.Empty).OuterXml;
        }

        /// <summary>
        /// Serializes the current instance to an XML node.
        /// </summary>
        /// <param name="appxPackageNamespace">Namespace in which to create the element.</param>
        /// <returns>The serialized XML node.</returns>
        /// <exception cref="System.ArgumentNullException">If required parameters are null</exception>
        /// <exception cref="System.ArgumentException">If required parameters are invalid; if both 32-bit and 64-bit settings are null</exception>
        internal override XmlNode ToXml(string appxPackageNamespace = "appvsp2")
        {            
            var root = (XmlElement)base.ToXml(appxPackageNamespace);

            var registration = root.SelectSingleNode("appvsp2:Registration", this.GetPackage().GetAttachedData());

            // Create a required node
            var shellExtNode = this.GetPackage().AppendElement("StaticSearchHandler", registration, null, "appv");

            if (this.Bitness != null)
            {
                shellExtNode.SetAttribute("Bitness", (this.Bitness == ShellExtensionBitness.Bitness32) ? "32" : "64");
            }

            // Create a required node
            var classIdNode = this.GetPackage().AppendElement("ClassId", shellExtNode, null, "appv");
            classIdNode.InnerText = (this.ImplementingClass32 != null) ? this.ImplementingClass32.Id.ToString() : (this.ImplementingClass64 != null) ? this.ImplementingClass64.Id.ToString() : string.Empty;

            // Create a required node
            var nameNode = this.GetPackage().AppendElement("Name", shellExtNode, null, "appv");
            nameNode.InnerText = this.Name;

            // Create a required node
            var indexesNode = this.GetPackage().AppendElement("Indexes", shellExtNode, null, "appv");

            foreach (var indexEntry in this.IndexEntries)
            {
                // Append the index entry node as a child of the indexes node
                XmlHelper.AppendChild(indexesNode, indexEntry.BuildXmlNode(appxPackageNamespace), null, true);
            }

            return root;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="StaticSearchHandlerShellExtension"/> class.
        /// </summary>
        /// <param name="package">A reference to the <see cref="AppVPackage"/>.</param>
        /// <exception cref="System.ArgumentNullException">If the parent package is null</exception>
        public StaticSearchHandlerShellExtension(AppVPackage package) : base(package, ShellExtensionHandlerType.StaticSearch)
        {
            this.IndexEntries = new List<StaticSearchHandlerIndexEntry>(1);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StaticSearchHandlerShellExtension"/> class.
        /// </summary>
        /// <param name="extensionNode">Node that provides the element to parse.</param>
        /// <param name="nsmgr">Namespace manager.</param>
        /// <param name="package">A reference to the <see cref="AppVPackage"/>.</param>
        /// <param name="sourceConfiguration">Name of the source configuration.</param>
        /// <exception cref="System.ArgumentNullException">If required parameters are null</exception>
        /// <exception cref="MissingAppxManifestElementException">If required elements are missing</exception>
        /// <exception cref="InvalidAppxManifestElementDataException">If required elements or element data are invalid</exception>
        /// <exception cref="System.ArgumentException">If the parent package is null</exception>
        internal StaticSearchHandlerShellExtension(XmlNode extensionNode, XmlNamespaceManager nsmgr, AppVPackage package, string sourceConfiguration = null) : base(extensionNode, nsmgr, package, ShellExtensionHandlerType.StaticSearch, sourceConfiguration)
        {
            this.IndexEntries = new List<StaticSearchHandlerIndexEntry>(1);

            Contract.Assume(extensionNode.Name.Equals("Extension", StringComparison.OrdinalIgnoreCase));

            // Parse required elements
            var registrationNode = extensionNode.SelectSingleNode("appv1.1:Registration", nsmgr);
            if (registrationNode == null)
            {
                throw new MissingAppxManifestElementException("Registration");
            }

            var shellExtNode = registrationNode.SelectSingleNode("appv1.1:StaticSearchHandler", nsmgr);
            if (shellExtNode == null)
            {
                throw new MissingAppxManifestElementException("StaticSearchHandler");
            }
            
            if (XmlHelper.HasAttribute(shellExtNode, "Bitness"))
            {
                var bitness = XmlHelper.GetAttributeValue(shellExtNode, "Bitness", null);
                if (bitness != null)
                {
                    switch (bitness)
                    {
                        case "32":
                            this.Bitness = ShellExtensionBitness.Bitness32;
                            break;

                        case "64":
                            this.Bitness = ShellExtensionBitness.Bitness64;
                            break;
                    }
                }
            }

            var classIdNode = shellExtNode.SelectSingleNode("appv1.1:ClassId", nsmgr);
            if (classIdNode != null)
            {
                ((ClassIdHolder)this.GetAttachedData()).ClassId = new ComGuid(classIdNode.InnerText);
            }

            var nameNode = shellExtNode.SelectSingleNode("appv1.1:Name", nsmgr);
            if (nameNode == null)
            {
                throw new MissingAppxManifestElementException("Name");
            }

            this.Name = nameNode.InnerText;

            var indexesEntryNodes = shellExtNode.SelectNodes("appv1.1:Indexes/appv1.1:Index", nsmgr);
            if ((indexesEntryNodes != null) && (indexesEntryNodes.Count > 0))
            {
                foreach(XmlNode indexEntryNode in indexesEntryNodes)
                {
                    this.IndexEntries.Add(new StaticSearchHandlerIndexEntry(indexEntryNode, nsmgr, package));
                }
            }
        }

        #endregion

        #region IEquatable & IComparable Implementation

        /// <summary>
        /// Compares the current object with another object of the same type.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns><c>true</c> if the current object is equal to the <paramref name="other"/> parameter; otherwise, <c>false</c>.</returns>
        public bool Equals(StaticSearchHandlerShellExtension other)
        {
            return this.CompareTo(other) == 0;
        }

        #endregion

        #region IComparable<StaticSearchHandlerShellExtension> implementation

        /// <summary>
        /// Compares the current instance with another object of the same type.
        /// </summary>
        /// <param name="other">An object to compare with this instance.</param>
        /// <returns>A 32-bit signed integer that indicates the relative order of the objects being compared.</returns>
        public int CompareTo(StaticSearchHandlerShellExtension other)
        {
            return string.Compare(this.ToXmlString(), other.ToXmlString(), StringComparison.InvariantCulture);
        }

        #endregion

        #region ICloneable

        /// <summary>
        /// Clones the current object to a new target configuration
        /// </summary>
        /// <param name="targetConfiguration">The name of the target configuration layer</param>
        /// <returns>A cloned instance of the handler</returns>
        /// <exception cref="System.ArgumentException">If the target configuration is not loaded</exception>
        public StaticSearchHandlerShellExtension Clone(string targetConfiguration)
        {
            if (!string.IsNullOrEmpty(targetConfiguration) && !this.GetPackage().Sources.HasLoadedConfiguration(targetConfiguration))
            {
                throw new ArgumentException("Specified configuration is not loaded", "targetConfiguration");
            }

            StaticSearchHandlerShellExtension newSeh = (this as ICloneable).Clone() as StaticSearchHandlerShellExtension;
            newSeh.SourceConfiguration = targetConfiguration;

            return newSeh;
        }

        /// <summary>
        /// Returns a new <see cref="object"/> that is a copy of the current instance.
        /// </summary>
        /// <returns>A new object that is a copy of this instance.</returns>
        [Pure]
        object ICloneable.Clone()
        {
            // Create a new clone of the ShellExtension from its serialized XML node
            var extNode = this.ToXml(string.Empty);

            return new StaticSearchHandlerShellExtension(extNode, this.GetPackage().GetAttachedData(), this.GetPackage(), this.SourceConfiguration);
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>A hash code for the current object.</returns>
        public override int GetHashCode()
        {
            return this.ToXmlString().GetHashCode();
        }

        /// <summary>
        /// Determines whether the specified <see cref="object" /> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="object"/> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="object" /> is an instance type and is equal; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (!(obj is StaticSearchHandlerShellExtension))
            {
                return false;
            }

            return ((IEquatable<StaticSearchHandlerShellExtension>)this).Equals((StaticSearchHandlerShellExtension)obj);
        }

        #endregion
    }
}
