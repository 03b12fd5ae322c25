using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    using System;
    using System.Xml;

    /// <summary>
    /// Represents a simple FileType association mapping entity
    /// </summary>
    public class FileAssociationMapping : AppVPackageObjectBase, IEquatable<FileAssociationMapping>, IComparable<FileAssociationMapping>
    {
        /// <summary>
        /// The name of the file extension to be mapped
        /// </summary>
        public string Extension { get; set; }

        /// <summary>
        /// The target locally managed program id
        /// </summary>
        public ProgrammaticIdentifier ProgId { get; set; }
        
        public FileAssociationMapping(AppVPackage package)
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
        
        /// <summary>
        /// Extension is written as an attribute before the ProgId check, so a null ProgId throws
        /// after the element has been built.
        /// </summary>
        internal XmlNode ToXmlNode(string appvns = "appv")
        {
            XmlElement newNode = base.GetPackage().AppendElement("FileAssociation", null,
                base.GetPackage().GetNamespaceMap()[appvns], "appv");

            base.GetPackage().AppendAttribute("Extension", newNode).InnerText = Extension;

            if (ProgId == null)
            {
                // Both attributes are required; a mapping whose ProgId is not yet resolved cannot
                // be written.
                throw new NullReferenceException("ProgID cannot be null");
            }

            base.GetPackage().AppendAttribute("ProgID", newNode).InnerText = ProgId.Name;

            return newNode;
        }
        
        /// <summary>
        /// Loads and parses an AppVFileTypeMapping from xml node
        /// </summary>
        /// <param name="package"></param>
        /// <param name="node"></param>
        /// <param name="manager"></param>
        internal FileAssociationMapping(AppVPackage package, XmlNode node, XmlNamespaceManager manager) : this(package)
        {
            // Both attributes must exist; an empty value passes, only a missing attribute is
            // rejected.
            if (!(node.Exists("Extension") && node.Exists("ProgID")))
            {
                throw new ArgumentException("appv:FileAssociation element does not have required attributes within", "fileAssociationNode");
            }
            Extension = node.GetAttributeValue("Extension", null);

            // Only the ProgID name is kept here, and ProgId stays null until the attached name is
            // resolved.
            StringHolder progId = new StringHolder();
            progId.Value = node.GetAttributeValue("ProgID", null);
            
            SetAttachedData(progId);
        }

        #region comparison and such

        /// <summary>
        /// Performs an absolute structural comparisson between two file type mapping
        /// </summary>
        /// <param name="other">the file type mapping to compare to</param>
        /// <returns>Returns > 0 for greater than, 0 for egal, < 0 for less than</returns>
        public int CompareToExact(FileAssociationMapping other)
        {
            // Calls the hidden GetPackage, so this compares the serialized XML, and it throws if
            // either ProgId is null.
            return String.Compare(GetPackage(), other.GetPackage(), StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Performs an absolute structural comparisson between two file type mapping
        /// </summary>
        /// <param name="other">the file type mapping to compare to</param>
        /// <returns><c>true</c> if equal <c>false</c> if not</returns>
        public bool EqualsExact(FileAssociationMapping other)
        {
            return (CompareToExact(other) == 0);
        }

        int IComparable<FileAssociationMapping>.CompareTo(FileAssociationMapping other)
        {
            // Case-sensitive comparison of the extension name only; ProgId does not take part in
            // equality.
            return String.Compare(Extension, other.Extension, StringComparison.InvariantCulture);
        }

        bool IEquatable<FileAssociationMapping>.Equals(FileAssociationMapping other)
        {
            return (this as IComparable<FileAssociationMapping>).CompareTo(other) == 0;
        }

        /// <summary>
        /// Overrides <see cref="Object.Equals(object)"/>
        /// </summary>
        /// <param name="obj">the file type mapping to compare to</param>
        /// <returns><c>true</c> if the extensions are equal</returns>
        public override bool Equals(object obj)
        {
            if (!(obj is FileAssociationMapping)) return false;
            return (this as IEquatable<FileAssociationMapping>).Equals((FileAssociationMapping)obj);
        }

        /// <summary>
        /// Returns the extension and its program id
        /// </summary>
        /// <returns>string of type i.e. ".txt -> progid"</returns>
        public override string ToString()
        {
            if (!String.IsNullOrEmpty(Extension) && ProgId != null)
            {
                // String concatenation uses the ProgId's ToString, not its Name as the MIME
                // mapping does.
                return Extension + " -> " + ProgId;
            }
            if (!String.IsNullOrEmpty(Extension))
            {
                return Extension;
            }

            return base.ToString();
        }
        #endregion
    }
}
