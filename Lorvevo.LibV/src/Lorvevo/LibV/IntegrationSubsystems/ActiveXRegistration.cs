/*
 * Represents one ActiveX control registration: a class id plus a list of per-bitness registration
 * data. The XML constructor requires a ClassId element. It then builds an ActiveXRegistrationData
 * for each x86 child tagged Bitness32 and for each x64 child tagged Bitness64. ToXmlNode writes a
 * Registration element holding the ClassId followed by the data nodes, with all x86 ones placed
 * before all x64 ones, so the output order need not match the list order.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Lorvevo.LibV.Data;

using Lorvevo.LibV.Exceptions;

using Lorvevo.LibV.Properties;
using Helpers;


namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class ActiveXRegistration : AppVPackageObjectBase
    {
        #region Properties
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

        private IList<ActiveXRegistrationData> _regdata;
        public IList<ActiveXRegistrationData> RegistrationData
        {
            get
            {
                return _regdata;
            }
            private set
            {
                _regdata = value;
            }
        }

#endregion Properties

        #region Internal Constructors
        /// <summary>
        /// ClassId starts as ComGuid.Empty and the data list is created here; RegistrationData has
        /// a private setter, so callers change its contents but never replace the list.
        /// </summary>
        public ActiveXRegistration(AppVPackage package)
        {
            SetPackage(package);

            this.ClassId = ComGuid.Empty;
            this.RegistrationData = new List<ActiveXRegistrationData>(2);
        }

        internal ActiveXRegistration(AppVPackage package, XmlNode regNode, XmlNamespaceManager nsManager)
            : this(package)
        {
            // A Registration element without a ClassId child aborts construction with
            // MissingAppxManifestElementException before any data is read.
            if (!XmlHelper.IsNodeElementPresent(regNode, "appv1.1:ClassId", nsManager))
            {
                throw new MissingAppxManifestElementException("ClassId");
            }

            XmlNode classIdNode = regNode.SelectSingleNode("appv1.1:ClassId", nsManager);
            if (classIdNode != null)
            {
                this.ClassId = new ComGuid(classIdNode.InnerText);
            }
            
            // All x86 children are read before any x64 child, so the list holds the 32-bit entries
            // first whatever their order in the document.
            XmlNodeList x86DataNodes = regNode.SelectNodes("appv1.1:x86", nsManager);
            if ((x86DataNodes != null) && (x86DataNodes.Count > 0))
            {
                foreach (XmlNode x86Node in x86DataNodes)
                {
                    ActiveXRegistrationData newRegData = new ActiveXRegistrationData(package, x86Node, nsManager, ActiveXBitness.Bitness32);
                    this.RegistrationData.Add(newRegData);
                }
            }
            XmlNodeList x64DataNodes = regNode.SelectNodes("appv1.1:x64", nsManager);
            if ((x64DataNodes != null) && (x64DataNodes.Count > 0))
            {
                foreach (XmlNode x64Node in x64DataNodes)
                {
                    ActiveXRegistrationData newRegData = new ActiveXRegistrationData(package, x64Node, nsManager, ActiveXBitness.Bitness64);
                    this.RegistrationData.Add(newRegData);
                }
            }
        }
        #endregion Internal Constructors

        #region manifest generation
        /// <summary>
        /// Generates the Xml that this object represents for inclusion in the AppxManifest
        /// </summary>
        /// <param name="appvExtNamespace">The prefix asssigned internally to the AppV extension namespace</param>
        /// <returns>The node (and it's children) that represent this object</returns>
        internal XmlNode ToXmlNode(string appvExtNamespace = "appvsp2")
        {
            XmlElement registrationNode = GetPackage().AppendElement("Registration", null, GetPackage().GetNamespaceMap()[appvExtNamespace], "appv");

            // ClassId is appended with the namespace looked up under appvExtNamespace and set
            // through XmlHelper.SetInnerText, while the data children are built with String.Empty
            // as their key.
            XmlHelper.SetInnerText(GetPackage().AppendElement("ClassId", registrationNode, GetPackage().GetNamespaceMap()[appvExtNamespace], "appv"), this.ClassId.ToString());

            if (this.RegistrationData.Count > 0)
            {
                // Both lists get the full count as their capacity, since either one may receive
                // every entry.
                List<XmlNode> x86Datas = new List<XmlNode>(this.RegistrationData.Count);
                List<XmlNode> x64Datas = new List<XmlNode>(this.RegistrationData.Count);
                foreach(ActiveXRegistrationData regData in this.RegistrationData)
                {
                    // Entries are sorted into two buckets that are appended in turn: for a list of
                    // x64 A, x86 B, x64 C the output is B, A, C. A Bitness value other than
                    // Bitness32 or Bitness64 matches no case and is left out of the output.
                    switch (regData.Bitness)
                    {
                        case ActiveXBitness.Bitness32:
                            x86Datas.Add(regData.ToXmlNode(String.Empty));
                            break;
                        case ActiveXBitness.Bitness64:
                            x64Datas.Add(regData.ToXmlNode(String.Empty));
                            break;
                    }
                }

                foreach(XmlNode x86 in x86Datas)
                {
                    XmlHelper.CreateAndAppendChild(registrationNode, x86, null, true);
                }
                foreach(XmlNode x64 in x64Datas)
                {
                    XmlHelper.CreateAndAppendChild(registrationNode, x64, null, true);
                }
            }


            return registrationNode;
        }
        #endregion manifest generation

    }
}
