using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    using System;
    using System.Xml;

    /// <summary>
    /// Represents a simple URLAssociation mapping entity
    /// </summary>
    public class UrlAssociationMapping : AppVPackageObjectBase, IEquatable<UrlAssociationMapping>, IComparable<UrlAssociationMapping>
    {
        /// <summary>
        /// The the url scheme to be mapped
        /// </summary>
        public string Scheme { get; set; }
        
        /// <summary>
        /// The target locally managed program id
        /// </summary>
        public ProgrammaticIdentifier ProgId { get; set; }
        
        public UrlAssociationMapping(AppVPackage package)
        {
            SetPackage(package);
        }

        internal string GetOuterXml()
        {
            return this.ToXmlNode("appv").OuterXml;
        }
        
        /// <summary>
        /// Scheme is written as an attribute before the ProgId check, so a null ProgId throws after
        /// the element has been built.
        /// </summary>
        internal XmlNode ToXmlNode(string appvns = "appv")
        {
            XmlElement newNode = GetPackage().AppendElement("URLAssociation", null,
                GetPackage().GetNamespaceMap()[appvns], "appv");

            GetPackage().AppendAttribute("Scheme", newNode).InnerText = Scheme;
            if (ProgId == null)
            {
                throw new NullReferenceException("ProgID cannot be null");
            }
            GetPackage().AppendAttribute("ProgID", newNode).InnerText = ProgId.Name;

            return newNode;
        }

        /// <summary>
        /// Loads and parses an AppVUrlSchemeMapping from xml node
        /// </summary>
        /// <param name="package"></param>
        /// <param name="node"></param>
        /// <param name="manager"></param>
        internal UrlAssociationMapping(AppVPackage package, XmlNode node, XmlNamespaceManager manager) : this(package)
        {
            // Both attributes must exist; an empty value passes, only a missing attribute is
            // rejected.
            if (!(node.Exists("Scheme") && node.Exists("ProgID")))
            {
                throw new ArgumentException("appv:URLAssociation element does not have required attributes within", "urlAssociationNode");
            }

            Scheme = node.GetAttributeValue("Scheme", null);

            // Only the ProgID name is kept, and ProgId stays null until the attached name is
            // resolved.
            StringHolder progId = new StringHolder();
            progId.Value = node.GetAttributeValue("ProgID", null);

            SetAttachedData(progId);
        }

        #region comparison and such

        /// <summary>
        /// Performs an absolute structural comparisson between two url association mappings
        /// </summary>
        /// <param name="other">the url association mapping to compare to</param>
        /// <returns>Returns > 0 for greater than, 0 for egal, < 0 for less than</returns>
        public int CompareToExact(UrlAssociationMapping other)
        {
            // Compares the serialized XML, so it throws if either ProgId is null.
            return String.Compare(this.GetOuterXml(), other.GetOuterXml(), StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Performs an absolute structural comparisson between two url association mappings
        /// </summary>
        /// <param name="other">the url association mapping to compare to</param>
        /// <returns><c>true</c> if equal <c>false</c> if not</returns>
        public bool EqualsExact(UrlAssociationMapping other)
        {
            return (CompareToExact(other) == 0);
        }

        int IComparable<UrlAssociationMapping>.CompareTo(UrlAssociationMapping other)
        {
            // Case-sensitive comparison of the scheme only; ProgId does not take part in equality.
            return String.Compare(Scheme, other.Scheme, StringComparison.InvariantCulture);
        }

        bool IEquatable<UrlAssociationMapping>.Equals(UrlAssociationMapping other)
        {
            return (this as IComparable<UrlAssociationMapping>).CompareTo(other) == 0;
        }

        /// <summary>
        /// Compares this value to another by scheme
        /// </summary>
        /// <param name="obj">the url association mapping to compare to</param>
        /// <returns><c>true</c> if the schemes are equal</returns>
        public override bool Equals(object obj)
        {
            if (!(obj is UrlAssociationMapping)) return false;
            return (this as IEquatable<UrlAssociationMapping>).Equals((UrlAssociationMapping)obj);
        }

        /// <summary>
        /// Returns a hash code based on the scheme, consistent with Equals
        /// </summary>
        /// <returns>the hash code of the scheme</returns>
        public override int GetHashCode()
        {
            return Scheme == null ? 0 : StringComparer.InvariantCulture.GetHashCode(Scheme);
        }

        /// <summary>
        /// Returns the scheme and its program id
        /// </summary>
        /// <returns>string of type i.e. "mailto -> progid"</returns>
        public override string ToString()
        {
            if (!String.IsNullOrEmpty(Scheme) && ProgId!=null)
            {
                return Scheme + " -> " + ProgId;
            }
            if (!String.IsNullOrEmpty(Scheme))
            {
                return Scheme;
            }

            return base.ToString();
        }
        #endregion
    }
}
