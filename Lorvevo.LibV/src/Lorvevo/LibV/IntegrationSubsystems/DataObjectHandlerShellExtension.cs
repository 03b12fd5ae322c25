namespace Lorvevo.LibV.IntegrationSubsystems
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Diagnostics.Contracts;
    using System.Xml;

    /// <summary>
    /// Represents a DSH/handler for the DataObject handler extension
    /// </summary>
    [ContractVerification(true)]
    public class DataObjectHandlerShellExtension : ShellExtensionHandler, IComparable<DataObjectHandlerShellExtension>, IEquatable<DataObjectHandlerShellExtension>, ICloneable
    {
        #region Methods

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
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Inherited instance method")]
        internal override XmlNode ToXml(string appxPackageNamespace = "appvsp2")
        {
            var root = (XmlElement)base.ToXml(appxPackageNamespace);
            
            return root;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DataObjectHandlerShellExtension"/> class.
        /// </summary>
        /// <param name="package">A reference to the <see cref="AppVPackage"/>.</param>
        /// <exception cref="System.ArgumentNullException">If the parent package is null</exception>
        public DataObjectHandlerShellExtension(AppVPackage package) : base(package, ShellExtensionHandlerType.DataObject)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataObjectHandlerShellExtension"/> class.
        /// </summary>
        /// <param name="extensionNode">Node that provides the element to parse.</param>
        /// <param name="nsmgr">Namespace manager.</param>
        /// <param name="package">A reference to the <see cref="AppVPackage"/>.</param>
        /// <param name="sourceConfiguration">Name of the source configuration.</param>
        /// <exception cref="System.ArgumentNullException">If required parameters are null</exception>
        /// <exception cref="MissingAppxManifestElementException">If required elements are missing</exception>
        /// <exception cref="InvalidAppxManifestElementDataException">If required elements or element data are invalid</exception>
        /// <exception cref="System.ArgumentException">If the parent package is null</exception>
        internal DataObjectHandlerShellExtension(XmlNode extensionNode, XmlNamespaceManager nsmgr, AppVPackage package, string sourceConfiguration = null) : base(ShellExtensionHandlerType.DataObject, extensionNode, nsmgr, package, sourceConfiguration)
        {
        }

        #endregion

        #region IEquatable & IComparable Implementation

        /// <summary>
        /// Compares the current object with another object of the same type.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns><c>true</c> if the current object is equal to the <paramref name="other"/> parameter; otherwise, <c>false</c>.</returns>
        public bool Equals(DataObjectHandlerShellExtension other)
        {
            return this.CompareTo(other) == 0;
        }

        #endregion

        #region IComparable<DataObjectHandlerShellExtension> implementation

        /// <summary>
        /// Compares the current instance with another object of the same type.
        /// </summary>
        /// <param name="other">An object to compare with this instance.</param>
        /// <returns>A 32-bit signed integer that indicates the relative order of the objects being compared.</returns>
        public int CompareTo(DataObjectHandlerShellExtension other)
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
        public DataObjectHandlerShellExtension Clone(string targetConfiguration)
        {
            if (!string.IsNullOrEmpty(targetConfiguration) && !this.GetPackage().Sources.HasLoadedConfiguration(targetConfiguration))
            {
                throw new ArgumentException("Specified configuration is not loaded", "targetConfiguration");
            }

            DataObjectHandlerShellExtension newExtenderPropHandler = (this as ICloneable).Clone() as DataObjectHandlerShellExtension;
            newExtenderPropHandler.SourceConfiguration = targetConfiguration;

            return newExtenderPropHandler;
        }

        /// <summary>
        /// Returns a new <see cref="object"/> that is a copy of the current instance.
        /// </summary>
        /// <returns>A new object that is a copy of this instance.</returns>
        [Pure]
        object ICloneable.Clone()
        {
            // Create the XML node
            var extNode = this.ToXml(string.Empty);

            return new DataObjectHandlerShellExtension(extNode, this.GetPackage().GetAttachedData(), this.GetPackage(), this.SourceConfiguration);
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
            if (!(obj is DataObjectHandlerShellExtension))
            {
                return false;
            }

            return ((IEquatable<DataObjectHandlerShellExtension>)this).Equals((DataObjectHandlerShellExtension)obj);
        }

        #endregion
    }
}
