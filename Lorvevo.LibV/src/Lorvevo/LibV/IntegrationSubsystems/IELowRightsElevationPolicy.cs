/*
 * Describes one Internet Explorer low-rights elevation policy: an integer launch mode, an
 * application path, an application name and an optional COM class id. The XML constructor walks
 * the policy element's children by local name and fills whichever of these it finds. ToXmlNode
 * writes them back under a LowRightsElevationPolicy element, always including Policy but omitting
 * a null path, name or class id.
 */
using System;

using System.Xml;

using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Lorvevo.LibV.Properties;
using System.Globalization;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class IELowRightsElevationPolicy : AppVPackageObjectBase
    {
        #region Properties
        private IELowRightsElevationLaunchMode _policy;
        public IELowRightsElevationLaunchMode Policy
        {
            get
            {
                return _policy;
            }
            set
            {
                _policy = value;
            }
        }

        /// <summary>
        /// The path object is created once in the constructor and its setter is private, so the
        /// value is changed through its Encoded property rather than by replacing the object.
        /// </summary>
        private ParseableString _path;
        public ParseableString Path
        {
            get
            {
                return _path;
            }
            private set
            {
                _path = value;
            }
        }

        private string _name;
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        private ComGuid? _classId;
        public ComGuid? ClassId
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
        #endregion Properties

        #region Internal Constructors
        public IELowRightsElevationPolicy(AppVPackage package)
        {
            SetPackage(package);

            // Path must exist before the XML constructor's loop runs, because the AppPath case
            // writes into Path.Encoded.
            this.Path = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
        }

        internal IELowRightsElevationPolicy(AppVPackage package, XmlNode policyNode, XmlNamespaceManager nsManager)
            : this(package)
        {
            // Children are matched on LocalName alone, so any prefix is accepted. Unknown children
            // are ignored, and a repeated child overwrites the value taken from the earlier one.
            foreach (XmlNode childChunk in policyNode.ChildNodes)
            {
                switch (childChunk.LocalName)
                {
                    case "Policy":
                        int temp = -1;
                        // Text such as "2" becomes launch mode 2 and is written back as "2";
                        // non-numeric text raises InvalidAppxManifestElementDataException with the
                        // raw text.
                        if (!Int32.TryParse(childChunk.InnerText, out temp))
                        {
                            throw new InvalidAppxManifestElementDataException("appv:Policy",childChunk.InnerText);
                        }

                        this.Policy = (IELowRightsElevationLaunchMode)temp;
                        break;

                    case "AppPath":
                        this.Path.Encoded = childChunk.InnerText;
                        break;

                    case "AppName":
                        this.Name = childChunk.InnerText;
                        break;

                    case "COMCLSID":
                        this.ClassId = new ComGuid(childChunk.InnerText);
                        break;
                }
            }
        }
        #endregion Internal Constructors

        #region manifest build
        /// <summary>
        /// Generates the Xml that this object represents for inclusion in the AppxManifest
        /// </summary>
        /// <param name="appvExtNamespace">The prefix asssigned internally to the AppV extension namespace</param>
        /// <returns>The node (and it's children) that represent this object</returns>
        internal XmlNode ToXmlNode(string appvExtNamespace = "appvsp2")
        {
            XmlElement policyNode = GetPackage().AppendElement("LowRightsElevationPolicy", null, GetPackage().GetNamespaceMap()[appvExtNamespace], "appv");

            // Policy is always written, so a policy read without a Policy child comes back out
            // with the enum's zero value.
            GetPackage().AppendElement("Policy", policyNode, null, "appv").InnerText = ((int)this.Policy).ToString(CultureInfo.InvariantCulture);
            // The path is written in its encoded form, the same form the constructor stored into
            // Encoded.
            if (!this.Path.IsNull)
            {
                GetPackage().AppendElement("AppPath", policyNode, null, "appv").InnerText = this.Path.Encoded;
            }
            if (this.Name != null)
            {
                GetPackage().AppendElement("AppName", policyNode, null, "appv").InnerText = this.Name;
            }
            if (this.ClassId != null)
            {
                GetPackage().AppendElement("COMCLSID", policyNode, null, "appv").InnerText = this.ClassId.Value.ToString();
            }

            return policyNode;
        }
        #endregion manifest build
    }
}
