#region Using directives

using System;
using System.Xml;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.IntegrationSubsystems;

#endregion

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// Wrapper class for the AppId element.
    /// 
    /// The <see cref="AppId"/> node represents a COM AppID registered by the package.
    /// </summary>
    public class AppId : AppVPackageObjectBase, IComparable<AppId>, IEquatable<AppId>
    {
        #region Properties

        private bool _isExternalToAppVPackage;
        private Nullable<ComGuid> _id;
        private string _name;
        private string _runAs;

        /// <summary>
        /// Gets/sets whether this AppID is defined outside of the package.
        /// </summary>
        public bool IsExternalToAppVPackage
        {
            get { return _isExternalToAppVPackage; }
            set { _isExternalToAppVPackage = value; }
        }

        /// <summary>
        /// Gets/sets the ComGuid of the AppId.
        /// </summary>
        public Nullable<ComGuid> Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// Gets/sets the name of the AppId.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Gets/sets the RunAs property of the AppId.
        /// </summary>
        public string RunAs
        {
            get { return _runAs; }
            set { _runAs = value; }
        }

        /// <summary>
        /// Returns the alternate identifier of the AppID for itemization in collections.
        /// </summary>
        internal string GetAttachedData()
        {
            // The name wins over the ID, so two AppIDs with the same name but different GUIDs
            // share one key and collapse to one entry in the per-package map.
            string toReturn = this.Name;
            if (string.IsNullOrEmpty(toReturn))
            {
                // With no name, the key falls back to the upper-cased GUID text so AppIDs that
                // only carry an ID still get a stable key; a null Id makes this an empty string,
                // not an exception.
                toReturn = this.Id.ToString().ToUpperInvariant();
            }
            return toReturn;
        }

        // the same key under the names the manifest writers use
        internal string GetManifestId() { return GetAttachedData(); }
        internal string GetNormalizedId() { return GetAttachedData(); }
        internal string GetName() { return GetAttachedData(); }

        #endregion


        #region Constructors

        /// <summary>
        /// Creates a new instance of the <see cref="AppId"/> class.
        /// </summary>
        /// <param name="package"></param>
        public AppId(AppVPackage package)
        {
            SetPackage(package);
        }

        #endregion


        #region Public and Internal Methods

        /// <summary>
        /// Returns a representative XmlNode for the object.
        /// </summary>
        /// <param name="prefix">The prefix whose namespace is used for the AppId element (default value is "appv").</param>
        /// <returns>A representative XmlNode of the object.</returns>
        internal XmlNode ToXmlNode(string prefix = "appv")
        {
            // The element is created with the namespace looked up for the given prefix but is
            // always written with the "appv" prefix; the prefix must exist in the namespace map or
            // the indexer lookup fails.
            XmlElement appIdElement = this.GetPackage().AppendElement("AppId", null, this.GetPackage().GetNamespaceMap()[prefix], "appv");

            if (!string.IsNullOrEmpty(this.Name))
            {
                this.GetPackage().AppendElement("Name", appIdElement, null, "appv").InnerText = this.Name;
                if (this.Id != null)
                {
                    this.GetPackage().AppendElement("AppId", appIdElement, null, "appv").InnerText = string.Format("{0}", this.Id.Value.ToString().ToUpperInvariant());
                }
            }
            else
            {
                // With neither a name nor an ID, the element is written empty apart from any
                // RunAs.
                if (this.Id != null)
                {
                    this.GetPackage().AppendElement("Name", appIdElement, null, "appv").InnerText = string.Format("{0}", this.Id.Value.ToString().ToUpperInvariant());
                }
            }

            if (!string.IsNullOrEmpty(this.RunAs))
            {
                this.GetPackage().AppendElement("RunAs", appIdElement, null, "appv").InnerText = this.RunAs;
            }
            return appIdElement;
        }

        /// <summary>
        /// Return representative XML fragment of the object.
        /// </summary>
        /// <returns>String XML representation of the object.</returns>
        internal string ToXmlString()
        {
            return this.ToXmlNode().OuterXml;
        }

        /// <summary>
        /// Creates a new instance of the <see cref="AppId"/> class
        /// </summary>
        /// <param name="package">The package that owns the AppID.</param>
        /// <param name="xmlNode">The XML node that contains the information about the AppID.</param>
        /// <param name="xmlNamespaceManager">The System.Xml.XmlNamespaceManager that contains the namespaces used in the xpath query.</param>
        internal AppId(AppVPackage package, XmlNode xmlNode, XmlNamespaceManager xmlNamespaceManager)
            : this(package)
        {
            foreach (XmlNode childNode in xmlNode.ChildNodes)
            {
                switch (childNode.LocalName)
                {
                    case "AppId":
                        // A malformed GUID here throws from the ComGuid constructor; there is no
                        // skip path like the type library and class parsers have.
                        this.Id = new ComGuid(childNode.InnerText);
                        break;
                    case "Name":
                        // A Name that looks like a braced GUID, for example "{0A1B...-...}", is
                        // read as the ID rather than a name; this mirrors ToXmlNode, so a round
                        // trip keeps Name empty and Id set.
                        if (childNode.InnerText.StartsWith("{") && childNode.InnerText.EndsWith("}") && childNode.InnerText.Contains("-"))
                        {
                            this.Id = new ComGuid(childNode.InnerText);
                        }
                        else
                        {
                            this.Name = childNode.InnerText;
                        }
                        break;
                    case "RunAs":
                        this.RunAs = childNode.InnerText;
                        break;
                }
            }
        }

        /// <summary>
        /// Clones the <see cref="AppId"/> object.
        /// </summary>
        /// <returns>A new instance of the <see cref="AppId"/> class.</returns>
        public AppId Clone()
        {
            // Cloning goes through serialisation, so only Name, Id and RunAs survive;
            // IsExternalToAppVPackage is reset to false on the copy.
            XmlNode clonedObject = this.ToXmlNode();

            return new AppId(GetPackage(), clonedObject, GetPackage().GetAttachedData());
        }

        /// <summary>
        /// Compares the exactness of the current object to another object of the same type.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns>Returns a value that indicates the relative exactness of the objects being compared.</returns>
        public int CompareToExact(AppId other)
        {
            // Exact comparison uses the full serialised XML, so RunAs and the ID participate,
            // unlike CompareTo, which only looks at the collection key.
            return string.Compare(this.ToXmlString(), other.ToXmlString(), StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Indicates if the passed in AppID is an exact match of the AppID.
        /// </summary>
        /// <param name="other">The AppId to compare to this instance of an AppId.</param>
        /// <returns>True if the passed in AppID is an exact match of the AppId, otherwise false.</returns>
        public bool EqualsExact(AppId other)
        {
            return this.CompareToExact(other) == 0;
        }

        #endregion

        #region IComparable Members

        /// <summary>
        /// Compares the current object to another object of the same type.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns>Returns a value that indicates the relative order of the objects being compared.</returns>
        int IComparable<AppId>.CompareTo(AppId other)
        {
            // Ordering and equality use only the collection key, so a named AppID equals another
            // with the same name even when their IDs or RunAs differ.
            return string.Compare(this.GetAttachedData(), other.GetAttachedData(), StringComparison.InvariantCulture);
        }
        #endregion

        #region IEquatable<AppId> Members

        /// <summary>
        /// Indicates whether the current object is equal to a specified object.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns>True if the current object is equal to the other parameter, otherwise false.</returns>
        bool IEquatable<AppId>.Equals(AppId other)
        {
            return ((IComparable<AppId>)this).CompareTo(other) == 0;
        }

        #endregion

        #region Object Overrides

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>A hash code for the current System.Object.</returns>
        public override int GetHashCode()
        {
            // The hash uses the same key and comparison as Equals, so equal objects hash alike.
            return StringComparer.InvariantCulture.GetHashCode(this.GetAttachedData());
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="obj">The System.Object to compare with the current System.Object.</param>
        /// <returns>True if the specified System.Object is equal to the current System.Object, otherwise false.</returns>
        public override bool Equals(object obj)
        {
            if (!(obj is AppId))
            {
                return false;
            }
            return ((IComparable<AppId>)this).CompareTo((AppId)obj) == 0;
        }

        #endregion
    }
}
