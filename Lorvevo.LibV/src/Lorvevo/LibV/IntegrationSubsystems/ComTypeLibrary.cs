namespace Lorvevo.LibV.IntegrationSubsystems
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using System.Linq;
    using Exceptions;
    using Data;

    /// <summary>
    /// Wrapper around a COM type library
    /// </summary>
    public class ComTypeLibrary
        : ComExtensionObjectBase
        , IComparable<ComTypeLibrary>
        , IEquatable<ComTypeLibrary>
        , ICloneable
    {
        /// <summary>
        /// Gets or sets the type library id
        /// </summary>
        public ComGuid Id
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the collection of type library versions that should be associated with this type library.
        /// </summary>
        /// <remarks>
        /// IMPORTANT: This property is required by the schema and must contain at least one type library version.  If no type libraryu versions are
        /// provided then invalid XML will be generated for writing out the the AppX manifest.
        /// </remarks>
        public IList<ComTypeLibraryVersion> Versions
        {
            get;
            internal set;
        }

        /// <summary>
        /// Gets or sets a flag that indicates if this type library comes from within the package but exists outside
        /// of one of the integration subsystem blocks.  This is in the case where we have a type library declared in the Package\VFS but
        /// it is not referenced directly by a COM extension in the package.  This information might useful in
        /// being able to persist type libraries even when they are not directly linked to a COM subsystem extension.
        /// </summary>
        public bool IsExternalToAppVPackage
        {
            get;
            set;
        }

        /// <summary>
        /// The serialized XML is the basis for exact comparison. Any change to ToXml
        /// output therefore changes equality results.
        /// </summary>
        internal string ToXmlString()
        {
            return ToXml().OuterXml;
        }

        internal XmlNode ToXmlNode(string targetNamespacePrefix = "appv")
        {
            return ToXml(targetNamespacePrefix);
        }

        internal XmlNode ToXml(string targetNamespacePrefix = "appv")
        {
            XmlElement typeLibraryNode = GetPackage().AppendElement("TypeLibrary", null, GetPackage().GetNamespaceMap()[targetNamespacePrefix], "appv");

            GetPackage().AppendElement("TypeLibraryId", typeLibraryNode, null, "appv").InnerText = String.Format("{0}", Id);

            // If Versions is empty, no Versions element is written. The resulting TypeLibrary
            // element then lacks a version, which the schema requires.
            if (Versions.Count > 0)
            {
                // Create the Versions node and add each version as a child
                XmlElement versionsNode = GetPackage().AppendElement("Versions", typeLibraryNode, null, "appv");

                foreach (ComTypeLibraryVersion version in Versions)
                {
                    versionsNode.AppendChild(version.ToXml(targetNamespacePrefix));                
                }
            }

            return typeLibraryNode;
        }

        /// <summary>
        /// Constructs a new ComTypeLibrary object
        /// </summary> 
        public ComTypeLibrary(AppVPackage package)
        {
            SetPackage(package);
            Versions = new List<ComTypeLibraryVersion>(2);
        }

        /// <summary>
        /// TypeLibraryId is mandatory here. If the node is missing, idNode is null and reading
        /// InnerText throws.
        /// </summary>
        internal ComTypeLibrary(XmlNode manifestNode, XmlNamespaceManager nsMgr, AppVPackage package)
            : this(package)
        {
            XmlNode idNode = manifestNode.SelectSingleNode("appv:TypeLibraryId", nsMgr);
            Id = new ComGuid(idNode.InnerText);

            XmlNodeList versionNodes = manifestNode.SelectNodes("appv:Versions/appv:Version", nsMgr);
            // If there are no Version nodes, the library is left with an empty Versions list.
            if (versionNodes == null || versionNodes.Count == 0)
            {
                return;
            }

            foreach (XmlNode versionNode in versionNodes)
            {
                var version = new ComTypeLibraryVersion(versionNode, nsMgr, package);
                Versions.Add(version);
            }
        }

        #region IComparable<ComTypeLibrary> Members

        /// <summary>
        /// Orders libraries by the string form of Id only. Two libraries with the same Id compare
        /// equal even when their versions differ.
        /// </summary>
        int IComparable<ComTypeLibrary>.CompareTo(ComTypeLibrary other)
        {
            // comparison is based on the peristed IDs
            return String.Compare(Id.ToString(), other.Id.ToString(), StringComparison.InvariantCulture);
        }

        #endregion

        #region IEquatable<ComTypeLibrary>

        /// <summary>
        /// Compares the provided type library to the current type library
        /// </summary>
        /// <param name="other">Other type library</param>
        /// <returns>True if these type libraries are the same, false if they are not</returns>
        bool IEquatable<ComTypeLibrary>.Equals(ComTypeLibrary other)
        {
            // Equals, CompareTo and GetHashCode all look only at Id, so two libraries that are
            // equal here return the same hash code.
            return ((IComparable<ComTypeLibrary>)this).CompareTo(other) == 0;
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Compares one TypeLibrary to another by their Xml content.
        /// </summary>
        /// <param name="other">TypeLibrary to compare to</param>
        /// <returns>Sort order</returns>
        /// <remarks>This is useful to determine if something with the selected ID has exactly the same content versus whether it just has the same ID.</remarks>
        public int CompareToExact(ComTypeLibrary other)
        {
            // comparison is based on the peristed XML
            return String.Compare(ToXmlString(), other.ToXmlString(), StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Compares two TypeLibraries and see whether their xml is identical
        /// </summary>
        /// <param name="other">TypeLibrary to compare to</param>
        /// <returns>True if they are identical in their xml</returns>
        /// <remarks>This is useful to determine if something with the selected ID has exact the same content versus whether it just has the same ID.</remarks>
        public bool EqualsExact(ComTypeLibrary other)
        {
            return CompareToExact(other) == 0;
        }

        /// <summary>
        /// Deep clones the type library
        /// </summary>
        /// <param name="targetConfiguration">The source target configuration.</param>
        /// <returns>The type library clone</returns>
        public ComTypeLibrary Clone(string targetConfiguration)
        {
            // The clone is a deep copy made by serializing to XML and parsing it back. Any
            // property that ToXml does not write, such as IsExternalToAppVPackage, is not carried
            // over.
            XmlNode clonedNodes = ToXml();
            var clonedTypelib = new ComTypeLibrary(clonedNodes, GetPackage().GetAttachedData(), GetPackage());
            clonedTypelib.SourceConfiguration = targetConfiguration;

            return clonedTypelib;
        }

        #endregion

        #region ICloneable Members

        object ICloneable.Clone()
        {
            // The ICloneable path leaves SourceConfiguration as null.
            return Clone(null);
        }

        #endregion

        /// <summary>
        /// Gets the hash code for this type library based on its Id.
        /// </summary>
        /// <returns>The hash code</returns>
        public override int GetHashCode()
        {
            return String.Format("{0}", Id).GetHashCode();
        }

        /// <summary>
        /// Tests equality between the current ComTypeLibrary and the provided object
        /// </summary>
        /// <param name="obj">The object to test equality with</param>
        /// <returns>True if both objects are equal, false if they are not</returns>
        public override bool Equals(object obj)
        {
            if ((obj is ComTypeLibrary) == false)
            {
                return false;
            }

            return ((IComparable<ComTypeLibrary>)this).CompareTo((ComTypeLibrary)obj) == 0;
        }
    }
}
