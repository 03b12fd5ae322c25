using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    using System;
    using System.Xml;

    /// <summary>
    /// Represents a Mime Association Mapping object in Xml of format
    /// <code>
    /// <appv:MimeAssociation Type="application/pdf" ProgID="AppV.(46e26c57-f29b-4ce8-8d38-4aa7da74d8db).pdf"/>
    /// </code>
    /// </summary>
    public class MimeAssociationMapping : AppVPackageObjectBase, IEquatable<MimeAssociationMapping>, IComparable<MimeAssociationMapping>
    {
        /// <summary>
        /// The type of the mime association i.e "application/pdf"
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// The target locally managed program id
        /// </summary>
        public ProgrammaticIdentifier ProgId { get; set; }
        
        public MimeAssociationMapping(AppVPackage package)
        {
            SetPackage(package);
        }

        /// <summary>
        /// Hides the base GetPackage and returns this mapping's outer XML, so inside this class the
        /// package must be reached through base.GetPackage.
        /// </summary>
        internal new string GetPackage()
        {
            return this.ToXmlNode("appv").OuterXml;
        }


        internal XmlNode ToXmlNode(string appvns = "appv")
        {
            // Writes the element name as "MIMEAssociation", upper case, unlike the
            // "MimeAssociation" in the summary.
            XmlElement newNode = base.GetPackage().AppendElement("MIMEAssociation", null,
                base.GetPackage().GetNamespaceMap()[appvns], "appv");

            base.GetPackage().AppendAttribute("Type", newNode).InnerText = Type;

            // Type is written as an attribute before this check, so a null ProgId throws after the
            // element has been built.
            if (ProgId == null)
            {
                throw new NullReferenceException("ProgID cannot be null");
            }

            base.GetPackage().AppendAttribute("ProgID", newNode).InnerText = ProgId.Name;

            return newNode;
        }


        /// <summary>
        /// Loads and parses an AppVMimeTypeMapping from xml node
        /// <code>
        /// <appv:MimeAssociation Type="application/pdf" ProgID="AppV.(46e26c57-f29b-4ce8-8d38-4aa7da74d8db).pdf"/>
        /// </code>
        /// </summary>
        /// <param name="package"></param>
        /// <param name="node"></param>
        /// <param name="manager"></param>
        internal MimeAssociationMapping(AppVPackage package, XmlNode node, XmlNamespaceManager manager) : this(package)
        {
            // Both attributes must exist; an empty value passes, only a missing attribute is
            // rejected.
            if (!(node.Exists("Type") && node.Exists("ProgID")))
            {
                throw new ArgumentException("appv:MimeAssociation element does not have required attributes within", "mimeAssociationNode");
            }

            Type = node.GetAttributeValue("Type", null);

            // Only the ProgID name is kept, and ProgId stays null until the attached name is
            // resolved.
            StringHolder progId = new StringHolder();
            progId.Value = node.GetAttributeValue("ProgID", null);

            SetAttachedData(progId);
        }

        #region comparison and such

        /// <summary>
        /// Performs an absolute structural comparisson between two mime type mapping
        /// </summary>
        /// <param name="other">the mime type mapping to compare to</param>
        /// <returns>Returns > 0 for greater than, 0 for egal, < 0 for less than</returns>
        public int CompareToExact(MimeAssociationMapping other)
        {
            // Calls the hidden GetPackage, so this compares the serialized XML, and it throws if
            // either ProgId is null.
            return String.Compare(GetPackage(), other.GetPackage(), StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Performs an absolute structural comparisson between two mime type mapping
        /// </summary>
        /// <param name="other">the mime type mapping to compare to</param>
        /// <returns><c>true</c> if equal <c>false</c> if not</returns>
        public bool EqualsExact(MimeAssociationMapping other)
        {
            return (CompareToExact(other) == 0);
        }

        int IComparable<MimeAssociationMapping>.CompareTo(MimeAssociationMapping other)
        {
            // Case-sensitive comparison of the mime type only; ProgId does not take part in
            // equality.
            return String.Compare(Type, other.Type, StringComparison.InvariantCulture);
        }

        bool IEquatable<MimeAssociationMapping>.Equals(MimeAssociationMapping other)
        {
            return (this as IComparable<MimeAssociationMapping>).CompareTo(other)==0;
        }

        /// <summary>
        /// Compares this value to another by mime type
        /// </summary>
        /// <param name="obj">the mime type mapping to compare to</param>
        /// <returns><c>true</c> if the types are equal</returns>
        public override bool Equals(object obj)
        {
            if (!(obj is MimeAssociationMapping)) return false;
            return (this as IEquatable<MimeAssociationMapping>).Equals((MimeAssociationMapping) obj);
        }

        /// <summary>
        /// Returns the mime type and its program id name
        /// </summary>
        /// <returns>string of type i.e. "application/pdf -> progid"</returns>
        public override string ToString()
        {
            if (!String.IsNullOrEmpty(Type) && ProgId != null)
            {
                return Type + " -> " + ProgId.Name;
            }
            if (!String.IsNullOrEmpty(Type))
            {
                return Type;
            }

            return base.ToString();
        }
        #endregion
    }
}
