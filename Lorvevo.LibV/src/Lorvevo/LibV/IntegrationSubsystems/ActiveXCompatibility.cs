/*
 * Holds one ActiveX compatibility entry of an App-V manifest: a required class id, an optional
 * alternate class id and optional integer flags. The XML constructor reads these from a Class
 * element using appv1.1-prefixed paths. ToXmlNode writes them back as a Class element with
 * ClassId, AlternateClassId and CompatibilityFlags children, leaving out whichever optional values
 * are null. Both paths depend on the package set in the public constructor, which the XML
 * constructor chains to.
 */
using System;

using System.Xml;

using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Lorvevo.LibV.Properties;
using System.Globalization;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class ActiveXCompatibility : AppVPackageObjectBase
    {
        #region Properties
        /// <summary>
        /// ComGuid is a value type, since it is used as ComGuid? below, so an object built with
        /// only the public constructor holds the default ComGuid until ClassId is assigned, and
        /// ToXmlNode writes that value regardless.
        /// </summary>
        private ComGuid _classId;
        public ComGuid ClassId 
        {
            get
            {
                return _classId;
            }
            set
            {
                _classId = value;
            }
        }

        private ComGuid? _altClassId;
        public ComGuid? AlternateClassId
        {
            get
            {
                return _altClassId;
            }
            // Only the XML constructor sets this, so other callers can read an alternate id but
            // cannot supply one.
            private set
            {
                _altClassId = value;
            }
        }

        private ActiveXCompatibilityFlags? _flags;
        public ActiveXCompatibilityFlags? CompatibilityFlags
        {
            get
            {
                return _flags;
            }
            set
            {
                _flags = value;
            }
        }

        #endregion Properties

        #region Internal Constructors
        public ActiveXCompatibility(AppVPackage package)
        {
            SetPackage(package);
        }

        /// <summary>
        /// Chains to the public constructor so the package is set before any GetPackage call. A
        /// missing ClassId element stops construction with MissingAppxManifestElementException,
        /// while AlternateClassId and CompatibilityFlags are optional and stay null when absent.
        /// </summary>
        internal ActiveXCompatibility(AppVPackage package, XmlNode compatNode, XmlNamespaceManager nsManager)
            : this(package)
        {
            if (!XmlHelper.IsNodeElementPresent(compatNode, "appv1.1:ClassId", nsManager))
            {
                throw new MissingAppxManifestElementException("ClassId");
            }

            XmlNode classIdNode = compatNode.SelectSingleNode("appv1.1:ClassId", nsManager);
            this.ClassId = new ComGuid(classIdNode.InnerText);

            XmlNode altClassIdNode = compatNode.SelectSingleNode("appv1.1:AlternateClassId", nsManager);
            if (altClassIdNode != null)
            {
                this.AlternateClassId = new ComGuid(altClassIdNode.InnerText);
            }

            XmlNode flagsNode = compatNode.SelectSingleNode("appv1.1:CompatibilityFlags", nsManager);
            if (flagsNode != null)
            {
                int temp = -1;
                // Non-numeric text such as "abc" raises InvalidAppxManifestElementDataException;
                // any integer that parses, e.g. "5", is cast to the enum without further checks,
                // so ToXmlNode later writes "5" back.
                if (!Int32.TryParse(flagsNode.InnerText, out temp))
                {
                    throw new InvalidAppxManifestElementDataException("appv:CompatibilityFlags",flagsNode.InnerText);
                }

                this.CompatibilityFlags = (ActiveXCompatibilityFlags)temp;
            }
        }
        #endregion Internal Constructors

        #region manifest building
        /// <summary>
        /// Generates the Xml that this object represents for inclusion in the AppxManifest
        /// </summary>
        /// <param name="appvExtNamespace">The prefix asssigned internally to the AppV extension namespace</param>
        /// <returns>The node (and it's children) that represent this object</returns>
        internal XmlNode ToXmlNode(string appvExtNamespace = "appvsp2")
        {
            XmlElement compatNode = GetPackage().AppendElement("Class", null, GetPackage().GetNamespaceMap()[appvExtNamespace], "appv");

            GetPackage().AppendElement("ClassId", compatNode, null, "appv").InnerText = ClassId.ToString();
            if (this.AlternateClassId != null)
            {
                GetPackage().AppendElement("AlternateClassId", compatNode, null, "appv").InnerText = this.AlternateClassId.Value.ToString();
            }
            if (this.CompatibilityFlags != null)
            {
                // The flags go out as their integer value formatted in invariant culture, the same
                // numeric form the constructor reads.
                GetPackage().AppendElement("CompatibilityFlags", compatNode, null, "appv").InnerText = ((int)this.CompatibilityFlags.Value).ToString(CultureInfo.InvariantCulture);
            }

            return compatNode;
        }
        #endregion manifest building
    }
}
