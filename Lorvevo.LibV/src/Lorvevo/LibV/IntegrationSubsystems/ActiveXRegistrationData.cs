/*
 * Holds the registration details of an ActiveX control for one bitness: a pre-approval flag, MIME
 * content types, file extensions and Internet Explorer settings. The XML constructor fills these
 * from an x86 or x64 element and hands each nested element to the matching item type's
 * constructor. The bitness comes from the caller rather than from the element. ToXmlNode reverses
 * this, naming the element from Bitness and writing each non-empty list by asking every item for
 * its own node.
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
    public class ActiveXRegistrationData : AppVPackageObjectBase
    {
        #region Properties
        /// <summary>
        /// False unless the element carries a PreApproved attribute whose text parses as true.
        /// </summary>
        private bool _isPreapproved;
        /// <summary>
        /// Determines if the ActiveX Control is preapproved
        /// </summary>
        public bool IsPreapproved
        {
            get
            {
                return _isPreapproved;
            }
            set
            {
                _isPreapproved = value;
            }
        }

        /// <summary>
        /// In ToXmlNode only Bitness32 becomes an x86 element; every other value is written as x64.
        /// </summary>
        private ActiveXBitness _bitness;
        /// <summary>
        /// The ActiveXBitness of this registration
        /// </summary>
        public ActiveXBitness Bitness
        {
            get
            {
                return _bitness;
            }
            set
            {
                _bitness = value;
            }
        }

        private IList<ActiveXMimeContentType> _contentTypes;
        /// <summary>
        /// The list of ActiveXMimeContentTypes that the ActiveX can handle
        /// </summary>
        public IList<ActiveXMimeContentType> MimeContentTypes
        {
            get
            {
                return _contentTypes;
            }
            private set
            {
                _contentTypes = value;
            }
        }

        private IList<FileExtension> _fileExtensions;
        /// <summary>
        /// The list of FileExtensions that the ActiveX can handle
        /// </summary>
        public IList<FileExtension> FileExtensions
        {
            get
            {
                return _fileExtensions;
            }
            private set
            {
                _fileExtensions = value;
            }
        }

        private IList<ActiveXInternetExplorerSettings> _ieSettings;
        /// <summary>
        /// A list of all of the ActiveX-deployed Internet Explorer settings
        /// </summary>
        public IList<ActiveXInternetExplorerSettings> InternetExplorerSettings
        {
            get
            {
                return _ieSettings;
            }
            private set
            {
                _ieSettings = value;
            }
        }
        #endregion Properties

        #region Public Constructors
        /// <summary>
        /// All three lists are created here and their setters are private, so they are never null
        /// and callers edit them in place; IsPreapproved keeps its default of false.
        /// </summary>
        public ActiveXRegistrationData(AppVPackage package, ActiveXBitness bitness)
        {
            SetPackage(package);

            this.Bitness = bitness;

            this.MimeContentTypes = new List<ActiveXMimeContentType>(2);
            this.FileExtensions = new List<FileExtension>(2);
            this.InternetExplorerSettings = new List<ActiveXInternetExplorerSettings>(2);
        }

        #endregion Public Constructors

        #region Internal Constructors
        internal ActiveXRegistrationData(AppVPackage package, XmlNode dataNode, XmlNamespaceManager nsManager, ActiveXBitness bitness)
            : this(package, bitness)
        {
            // Boolean.TryParse accepts "true" or "False" in any letter case, while a value such as
            // "1" or "yes" fails and raises InvalidAppxManifestAttributeDataException carrying the
            // raw attribute text.
            if (XmlHelper.HasAttribute(dataNode, "PreApproved"))
            {
                bool temp = false;
                if (!Boolean.TryParse(XmlHelper.GetAttribute(dataNode, "PreApproved", null), out temp))
                {
                    throw new InvalidAppxManifestAttributeDataException("PreApproved",XmlHelper.GetAttribute(dataNode, "PreApproved", null));
                }

                this.IsPreapproved = temp;
            }

            // Content types are found only at this three-level
            // MimeDatabase/ContentTypes/ContentType path; a ContentType element anywhere else is
            // not picked up.
            XmlNodeList contentNodes = dataNode.SelectNodes("appv1.1:MimeDatabase/appv1.1:ContentTypes/appv1.1:ContentType", nsManager);
                       
            if ((contentNodes != null) && (contentNodes.Count > 0))
            {
                foreach (XmlNode contentNode in contentNodes)
                {
                    ActiveXMimeContentType newContent = new ActiveXMimeContentType(package, contentNode, nsManager);
                    this.MimeContentTypes.Add(newContent);
                }
            }

            XmlNodeList fileExtNodes = dataNode.SelectNodes("appv1.1:FileExtensions/appv1.1:FileExtension", nsManager);
            if ((fileExtNodes != null) && (fileExtNodes.Count > 0))
            {
                foreach (XmlNode extNode in fileExtNodes)
                {
                    // The appv1.1 prefix used by the paths in this constructor is passed on to the
                    // FileExtension constructor along with the node and namespace manager.
                    FileExtension newExt = new FileExtension(package, extNode, nsManager, "appv1.1");
                    this.FileExtensions.Add(newExt);
                }
            }

            // Each InternetExplorer child becomes its own settings object, so several such
            // elements stay separate entries rather than being merged.
            XmlNodeList ieSettingsNodes = dataNode.SelectNodes("appv1.1:InternetExplorer", nsManager);
            if ((ieSettingsNodes != null) && (ieSettingsNodes.Count > 0))
            {
                foreach (XmlNode settingNode in ieSettingsNodes)
                {
                    ActiveXInternetExplorerSettings newIeSetting = new ActiveXInternetExplorerSettings(package, settingNode, nsManager);

                    this.InternetExplorerSettings.Add(newIeSetting);
                }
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
            // A Bitness32 object becomes x86 and anything else x64; ActiveXRegistration's parser
            // later uses this element name to assign the bitness back.
            XmlElement dataNode = GetPackage().AppendElement(this.Bitness == ActiveXBitness.Bitness32 ? "x86" : "x64", null, GetPackage().GetNamespaceMap()[appvExtNamespace], "appv");
            if (this.IsPreapproved)
            {
                // Only a true value is written, as the lowercase literal "true"; false omits the
                // attribute, which the constructor reads back as false.
                XmlHelper.WriteAttribute(dataNode, "PreApproved", "true", null);
            }

            // The MimeDatabase and ContentTypes wrappers are created only when there is at least
            // one content type, matching the three-level path the constructor reads.
            if (this.MimeContentTypes.Count > 0)
            {
                XmlElement mimeDbNode = GetPackage().AppendElement("MimeDatabase", dataNode, GetPackage().GetNamespaceMap()[appvExtNamespace], "appv");
                XmlElement contentTypesNode = GetPackage().AppendElement("ContentTypes", mimeDbNode, GetPackage().GetNamespaceMap()[appvExtNamespace], "appv");
                foreach (ActiveXMimeContentType contentType in this.MimeContentTypes)
                {
                    XmlHelper.CreateAndAppendChild(contentTypesNode, contentType.ToXmlNode(String.Empty), null, true);
                }
            }
            // The FileExtensions wrapper likewise appears only when the list is non-empty, and
            // each extension is appended under it.
            if (this.FileExtensions.Count > 0)
            {
                XmlElement extsNode = GetPackage().AppendElement("FileExtensions", dataNode, GetPackage().GetNamespaceMap()[appvExtNamespace], "appv");
                foreach (FileExtension ext in this.FileExtensions)
                {
                    XmlHelper.CreateAndAppendChild(extsNode, ext.ToXmlNode(String.Empty), null, true);
                }
            }
            // Settings nodes go directly under the data node with no wrapper, since the
            // constructor reads InternetExplorer as a direct child.
            if (this.InternetExplorerSettings.Count > 0)
            {
                foreach (ActiveXInternetExplorerSettings settings in this.InternetExplorerSettings)
                {
                    XmlHelper.CreateAndAppendChild(dataNode, settings.ToXmlNode(String.Empty), null, true);
                }
            }

            return dataNode;
        }
        #endregion manifest building
    }
}
