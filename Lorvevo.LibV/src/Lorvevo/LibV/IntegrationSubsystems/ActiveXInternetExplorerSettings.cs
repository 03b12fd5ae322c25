/*
 * Groups the Internet Explorer settings of one ActiveX registration: a list of compatibility
 * classes and a list of low-rights elevation policies. The XML constructor builds an
 * ActiveXCompatibility for each Class under ActiveXCompatibility and an IELowRightsElevationPolicy
 * for each LowRightsElevationPolicy child. ToXmlNode rebuilds the same shape under an
 * InternetExplorer element by asking each item for its own node. Items read from XML and items
 * added later through the list properties are written alike.
 */
using System;
using System.Collections.Generic;

using System.Xml;

using Lorvevo.LibV.Exceptions;
using Lorvevo.LibV.Properties;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class ActiveXInternetExplorerSettings : AppVPackageObjectBase
    {
        #region Properties

        private IList<IELowRightsElevationPolicy> _lowRightsElevationPolicies;
        public IList<IELowRightsElevationPolicy> LowRightsElevationPolicies
        {
            get
            {
                return _lowRightsElevationPolicies;
            }
            private set
            {
                _lowRightsElevationPolicies = value;
            }
        }

        private IList<ActiveXCompatibility> _activeXCompatibilities;
        public IList<ActiveXCompatibility> ActiveXCompatibilities
        {
            get
            {
                return _activeXCompatibilities;
            }
            private set
            {
                _activeXCompatibilities = value;
            }
        }
        #endregion Properties

        #region Internal Constructors
        /// <summary>
        /// Both lists are created here and their setters are private, so callers add or remove
        /// items in place and ToXmlNode can read Count without a null check.
        /// </summary>
        public ActiveXInternetExplorerSettings(AppVPackage package)
        {
            SetPackage(package);

            this.ActiveXCompatibilities = new List<ActiveXCompatibility>(2);
            this.LowRightsElevationPolicies = new List<IELowRightsElevationPolicy>(2);
        }

        internal ActiveXInternetExplorerSettings(AppVPackage package, XmlNode settingsNode, XmlNamespaceManager nsManager)
            : this(package)
        {
            // A Class element that lacks a ClassId makes the ActiveXCompatibility constructor
            // throw, which aborts building this whole settings object.
            XmlNodeList compatNodes = settingsNode.SelectNodes("appv1.1:ActiveXCompatibility/appv1.1:Class", nsManager);
            if ((compatNodes != null) && (compatNodes.Count > 0))
            {
                foreach (XmlNode compatNode in compatNodes)
                {
                    ActiveXCompatibility newComp = new ActiveXCompatibility(package, compatNode, nsManager);
                    this.ActiveXCompatibilities.Add(newComp);
                }
            }

            // Only direct LowRightsElevationPolicy children are read; unlike the compatibility
            // classes they have no wrapping element.
            XmlNodeList policyNodes = settingsNode.SelectNodes("appv1.1:LowRightsElevationPolicy", nsManager);
            if ((policyNodes != null) && (policyNodes.Count > 0))
            {
                foreach (XmlNode policyNode in policyNodes)
                {
                    IELowRightsElevationPolicy newPolicy = new IELowRightsElevationPolicy(package, policyNode, nsManager);
                    this.LowRightsElevationPolicies.Add(newPolicy);
                }
            }
        }
        #endregion Internal Constructors

        #region xml
        /// <summary>
        /// Generates the Xml that this object represents for inclusion in the AppxManifest
        /// </summary>
        /// <param name="appvExtNamespace">The prefix asssigned internally to the AppV extension namespace</param>
        /// <returns>The node (and it's children) that represent this object</returns>
        internal XmlNode ToXmlNode(string appvExtNamespace = "appvsp2")
        {
            XmlElement iesettingsNode = GetPackage().AppendElement("InternetExplorer", null, GetPackage().GetNamespaceMap()[appvExtNamespace], "appv");

            // The ActiveXCompatibility wrapper is written only when there is at least one class,
            // so an empty list leaves no empty wrapper element behind.
            if (this.ActiveXCompatibilities.Count > 0)
            {
                XmlElement compatsNode = GetPackage().AppendElement("ActiveXCompatibility", iesettingsNode, null, "appv");

                foreach (ActiveXCompatibility compat in this.ActiveXCompatibilities)
                {
                    // Each child is built with String.Empty as its namespace key, so its namespace
                    // is looked up in the map under that key, not under the appvExtNamespace
                    // passed to this method.
                    XmlHelper.CreateAndAppendChild(compatsNode, compat.ToXmlNode(String.Empty), null, true);
                }
            }

            if (this.LowRightsElevationPolicies.Count > 0)
            {
                foreach (IELowRightsElevationPolicy policy in this.LowRightsElevationPolicies)
                {
                    // Policies go directly under InternetExplorer after the compatibility wrapper,
                    // mirroring the paths the XML constructor reads.
                    XmlHelper.CreateAndAppendChild(iesettingsNode, policy.ToXmlNode(String.Empty), null, true);
                }
            }

            return iesettingsNode;
        }
        #endregion xml
    }
}
