namespace Lorvevo.LibV.IntegrationSubsystems
{
	using System;
	using System.Xml;
	using System.Linq;
	using System.Globalization;
	using Exceptions;
	using Data;

    /// <summary>
    /// Wrapper around a COM interface
    /// </summary>
    public class ComInterface
        : ComExtensionObjectBase
        , IComparable<ComInterface>
        , IEquatable<ComInterface>
        , ICloneable
    {
        /// <summary>
        /// Gets or sets the interface id
        /// </summary>
        public ComGuid Id
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the platform (x32 or x64) that should have this interface registered
        /// </summary>
        public ComPlatform Platform
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the interface description
        /// </summary>
        public string Description
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the number of methods supported by this COM interface
        /// </summary>
        public uint? NumMethods
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the ID of the COM proxy class that acts as the proxy for this interface.
        /// </summary>
        public ComGuid? ProxyStubClassId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the ID of the type library that defines this interface
        /// </summary>
        public ComTypeLibrary TypeLibrary
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the interface id of the base interface this interface derives from
        /// </summary>
        public string BaseInterface
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the type library version in which this interface exists
        /// </summary>
        public string TypeLibraryVersionNumber
        {
            get;
            set;
        }

        /// <summary>
        /// This hides the base GetPackage. Inside this class it returns the serialized XML string,
        /// not the package, so code here must call base.GetPackage() to reach the package.
        /// </summary>
        internal new string GetPackage()
        {
            return ToXml().OuterXml;
        }

        /// <summary>
        /// The sort key joins Id and Platform with a comma, for example an Id followed by ",x64".
        /// The same interface Id on two platforms therefore gives distinct keys.
        /// </summary>
        internal string GetSortKey()
        {
            return String.Join(",", Id.ToString(), Platform.ToString());
        }

        /// <summary>
        /// Only the TypeLibrary Id and the version number are written under TypeLibrary, not the
        /// full library. Platform is not written at all.
        /// </summary>
        internal XmlNode ToXml(string targetNamespacePrefix = "appv")
        {
                XmlElement comInterfaceNode = base.GetPackage().AppendElement("Interface", null, base.GetPackage().GetNamespaceMap()[targetNamespacePrefix], "appv");

                base.GetPackage().AppendElement("InterfaceId", comInterfaceNode, null, "appv").InnerText = String.Format("{0}", Id);

                if (Description != null)
                {
                    base.GetPackage().AppendElement("Description", comInterfaceNode, null, "appv").InnerText = Description;
                }

                if (BaseInterface != null)
                {
                    base.GetPackage().AppendElement("BaseInterface", comInterfaceNode, null, "appv").InnerText = BaseInterface;
                }

                if (NumMethods.HasValue)
                {
                    base.GetPackage().AppendElement("NumMethods", comInterfaceNode, null, "appv").InnerText = NumMethods.Value.ToString(CultureInfo.InvariantCulture);
                }

                if (ProxyStubClassId.HasValue)
                {
                    base.GetPackage().AppendElement("ProxyStubClassId", comInterfaceNode, null, "appv").InnerText = String.Format("{0}", ProxyStubClassId.Value);
                }

                if (this.TypeLibrary != null)
                {
                    XmlElement typeLibNode = base.GetPackage().AppendElement("TypeLibrary", comInterfaceNode, null, "appv");

                    base.GetPackage().AppendElement("TypeLibraryId", typeLibNode, null, "appv").InnerText = String.Format("{0}", this.TypeLibrary.Id);

                    if (!String.IsNullOrEmpty(TypeLibraryVersionNumber))
                    {
                        base.GetPackage().AppendElement("VersionNumber", typeLibNode, null, "appv").InnerText = TypeLibraryVersionNumber;
                    }
                }

                return comInterfaceNode;
        }

        /// <summary>
        /// Constructs a new COM interface manifest wrapper
        /// </summary>
        public ComInterface(AppVPackage package)
        {
            SetPackage(package);
        }
        
        /// <summary>
        /// Unknown child elements are ignored. A NumMethods value that is not a valid unsigned
        /// integer throws.
        /// </summary>
        internal ComInterface(XmlNode manifestNode, XmlNamespaceManager nsMgr, AppVPackage package)
            : this(package)
        {
            foreach (XmlNode node in manifestNode.ChildNodes)
            {
                switch (node.LocalName)
                {
                    case "InterfaceId":
                        Id = new ComGuid(node.InnerText);
                        break;
                    case "Description":
                        Description = node.InnerText;
                        break;
                    case "NumMethods":
                        uint numMethods = 0;
                        if (!UInt32.TryParse(node.InnerText, out numMethods))
                        {
                            throw new InvalidAppxManifestElementDataException("appv:NumMethods");
                        }

                        NumMethods = numMethods; 
                        break;
                    case "ProxyStubClassId":
                        if (String.IsNullOrEmpty(node.InnerText))
                        {
                            // An empty ProxyStubClassId leaves the property null rather than
                            // holding an empty guid.
                            continue;
                        }

                        ProxyStubClassId = new ComGuid(node.InnerText);
                        break;
                    case "BaseInterface":
                        BaseInterface = node.InnerText;
                        break;
                }
            }

            // The TypeLibrary property is not set here. Only the referenced library Id is stored,
            // as attached data, and resolving it to an object is left to other code.
            XmlNodeList typeLibNodes = manifestNode.SelectNodes("appv:TypeLibrary/*", nsMgr);
            if (typeLibNodes == null || typeLibNodes.Count == 0)
            {
                return;
            }

            var typeLibraryIdHolder = new global::Helpers.TypeLibraryIdHolder();

            foreach (XmlNode node in typeLibNodes)
            {
                switch (node.LocalName)
                {
                    case "TypeLibraryId":
                        typeLibraryIdHolder.TypeLibraryId = new ComGuid(node.InnerText);
                        break;
                    case "VersionNumber":
                        TypeLibraryVersionNumber = node.InnerText;
                        break;
                }
            }

            // An all-default Id is treated as "no library", and nothing is attached.
            if (typeLibraryIdHolder.TypeLibraryId.IsEmptyGuid)
            {
                return;
            }

            SetAttachedData(typeLibraryIdHolder);
        }

        #region IComparable<ComInterface> Members

        /// <summary>
        /// Compares by Id plus Platform and ignores every other field.
        /// </summary>
        int IComparable<ComInterface>.CompareTo(ComInterface other)
        {
            // comparison is based on the write or peristed ID (SortableID) for performance
            return String.Compare(GetSortKey(), other.GetSortKey(), StringComparison.InvariantCulture);
        }

        #endregion

        #region IEquatable<ComInterface>

        /// <summary>
        /// Compares the provided interface to the current interface
        /// </summary>
        /// <param name="other">Other interface</param>
        /// <returns>True if these interfaces are the same, false if they are not</returns>
        bool IEquatable<ComInterface>.Equals(ComInterface other)
        {
            return ((IComparable<ComInterface>)this).CompareTo(other) == 0;
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Compares one Interface to another by their Xml content.
        /// </summary>
        /// <param name="other">Interface to compare to</param>
        /// <returns>Sort order</returns>
        /// <remarks>This is useful to determine if something with the selected ID has exactly the same content versus whether it just has the same ID.</remarks>
        public int CompareToExact(ComInterface other)
        {
            // comparison is based on the write or peristed XML
            return String.Compare(GetPackage(), other.GetPackage(), StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Compares two Interfaces and see whether their xml is identical
        /// </summary>
        /// <param name="other">Interface to compare to</param>
        /// <returns>True if they are identical in their xml</returns>
        /// <remarks>This is useful to determine if something with the selected ID has exact the same content versus whether it just has the same ID.</remarks>
        public bool EqualsExact(ComInterface other)
        {
            return CompareToExact(other) == 0;
        }

        /// <summary>
        /// Clones the interface and its type library
        /// </summary>
        /// <param name="targetConfiguration">The source target configuration.</param>
        /// <returns>The interface clone</returns>
        public ComInterface Clone(string targetConfiguration)
        {
            // Clone the interface
            XmlNode clonedNodes = ToXml();
            // Reparses the serialized XML. Platform is not serialized, so it is copied across
            // after parsing.
            var clonedComInterface = new ComInterface(clonedNodes, base.GetPackage().GetAttachedData(), base.GetPackage());
            clonedComInterface.Platform = this.Platform;
            clonedComInterface.SourceConfiguration = targetConfiguration;

            ComSubsystem subSystem = base.GetPackage().IntegrationSubsystems.ComSubsystem.Internal;

            if (this.TypeLibrary != null)
            {
                ComTypeLibrary clonedTypeLibrary = null;

                // Reuses the library the package's COM subsystem already holds under the same Id,
                // so the subsystem never receives a duplicate key.
                if (subSystem != null && subSystem.TypeLibraries.ContainsKey(this.TypeLibrary.Id))
                {
                    clonedTypeLibrary = base.GetPackage().IntegrationSubsystems.ComSubsystem.Internal.TypeLibraries[this.TypeLibrary.Id];
                }

                if (clonedTypeLibrary == null)
                {
                    // If this type library doesn't exist in this package
                    // then we need to clone it from the current one
                    clonedTypeLibrary = this.TypeLibrary.Clone(targetConfiguration); 

                    // When the subsystem is null, the cloned library is still attached to the
                    // interface but is registered nowhere.
                    if (subSystem != null)
                    {
                        // First write out this type library to the COM subsystem
                        subSystem.TypeLibraries.Add(clonedTypeLibrary.Id, clonedTypeLibrary);
                    }
                }

                clonedComInterface.TypeLibrary = clonedTypeLibrary;
            }

            return clonedComInterface;
        }

        #endregion
        #region ICloneable Members

        object ICloneable.Clone()
        {
            return Clone(null);
        }

        #endregion

        /// <summary>
        /// Gets the hash code for this interface based on its Id and Platform.
        /// </summary>
        /// <returns>The hash code</returns>
        public override int GetHashCode()
        {
            // The hash comes from the same Id and Platform key that Equals uses.
            return GetSortKey().GetHashCode();
        }

        /// <summary>
        /// Tests equality between the current ComInterface and the provided object
        /// </summary>
        /// <param name="obj">The object to test equality with</param>
        /// <returns>True if both objects are equal, false if they are not</returns>
        public override bool Equals(object obj)
        {
            if ((obj is ComInterface) == false)
            {
                return false;
            }

            return ((IComparable<ComInterface>)this).CompareTo((ComInterface)obj) == 0;
        }
    }
}
