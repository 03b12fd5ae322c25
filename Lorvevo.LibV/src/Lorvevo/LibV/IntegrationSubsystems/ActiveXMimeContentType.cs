using System;

using System.Xml;

using Microsoft.Win32;

using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Lorvevo.LibV.Properties;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// Describes a common MIME content-type that would be associated with an extension via the AppV manifest
    /// </summary>
    public class ActiveXMimeContentType : AppVPackageObjectBase, IEquatable<ActiveXMimeContentType>, IComparable<ActiveXMimeContentType>
    {
        #region Fields
        private string fileExt;
        #endregion Fields

        #region Properties
        private string mediaType;
        /// <summary>
        /// The mediatype portion of the content-type (as defined by the IANA), e.g. "text" in text/plain
        /// </summary>
        public string MediaType
        {
            get
            {
                return mediaType;
            }
            set
            {
                mediaType = value;
            }
        }

        /// <summary>
        /// The file extension associated with this content-type
        /// </summary>
        public string FileExtension
        {
            get
            {
                return fileExt;
            }
            set
            {
                fileExt = value;
            }
        }

        private ComGuid? _classId;
        /// <summary>
        /// The ActiveX Control Class ID
        /// </summary>
        public ComGuid? ClassId
        {
            get
            {
                return _classId;
            }
            set
            {
                this._classId = value;
            }
        }
        #endregion Properties

        #region Constructors
        public ActiveXMimeContentType(AppVPackage package)
        {
            SetPackage(package);
        }
        #endregion Constructors

        #region Internal CTOR
        internal ActiveXMimeContentType(AppVPackage package, XmlNode contentTypeNode, XmlNamespaceManager nsManager)
            : this(package)
        {
            foreach (XmlNode childChunk in contentTypeNode.ChildNodes)
            {
                switch (childChunk.LocalName)
                {
                    case "Name":
                        this.MediaType = childChunk.InnerText;
                        break;

                    case "Extension":
                        this.FileExtension = childChunk.InnerText;
                        break;

                    case "ClassId":
                        this.ClassId = new ComGuid(childChunk.InnerText);
                        break;
                }
            }
        }
        #endregion Internal CTOR

        #region exact compare
        [System.Runtime.CompilerServices.SpecialName]
        internal new string GetAttachedData()
        {
            return this.ToXmlNode(String.Empty).OuterXml;
        }
        #endregion Exact Compare

        #region manifest
        /// <summary>
        /// Generates the Xml that this object represents for inclusion in the AppxManifest
        /// </summary>
        /// <param name="appvExtNamespace">The prefix asssigned internally to the AppV extension namespace</param>
        /// <returns>The node (and it's children) that represent this object</returns>
        internal XmlNode ToXmlNode(string appvExtNamespace = "appvsp2")
        {
            XmlElement contentTypeNode = GetPackage().AppendElement("ContentType", null, GetPackage().GetNamespaceMap()[appvExtNamespace], "appv");

            if (this.MediaType != null)
            {
                GetPackage().AppendElement("Name", contentTypeNode, null, "appv").InnerText = this.MediaType;
            }
            if (this.FileExtension != null)
            {
                GetPackage().AppendElement("Extension", contentTypeNode, null, "appv").InnerText = this.FileExtension;
            }

            if (this.ClassId != null)
            {
                GetPackage().AppendElement("ClassId", contentTypeNode, null, "appv").InnerText = this.ClassId.Value.ToString();
            }

            return contentTypeNode;
        }
        #endregion manifest

        #region IComparable

        /// <summary>
        /// Compares exact value and ordering
        /// </summary>
        /// <returns>0 if EXACTLY equal, and 1 or -1 based on the comparison</returns>
        public int CompareToExact(ActiveXMimeContentType other)
        {
            return String.Compare(this.GetAttachedData(), other.GetAttachedData(), StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Determines if this object is exactly equal to another
        /// </summary>
        /// <param name="other">The object to compare to</param>
        /// <returns>True if they are EXACTLY equal, false if any difference exists.</returns>
        public bool EqualsExact(ActiveXMimeContentType other)
        {
            return this.CompareToExact(other) == 0;
        }

        int IComparable<Lorvevo.LibV.IntegrationSubsystems.ActiveXMimeContentType>.CompareTo(ActiveXMimeContentType other)
        {
            return String.Compare(this.MediaType, other.MediaType, StringComparison.InvariantCulture);
        }
        #endregion IComparable
        #region IEquatable
        bool IEquatable<Lorvevo.LibV.IntegrationSubsystems.ActiveXMimeContentType>.Equals(ActiveXMimeContentType other)
        {
            return (((IComparable<ActiveXMimeContentType>)this).CompareTo(other) == 0);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ActiveXMimeContentType))
            {
                return false;
            }

            return ((IEquatable<ActiveXMimeContentType>)this).Equals((ActiveXMimeContentType)obj);
        }
        #endregion IEquatable

        public override string ToString()
        {
            if (!String.IsNullOrEmpty(this.MediaType))
            {
                return this.MediaType;
            }

            return base.ToString();
        }
    }
}
