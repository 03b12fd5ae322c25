using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Lorvevo.LibV.IntegrationSubsystems;
using Lorvevo.LibV.PackageFiles;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Xml;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// This class represents the description of a set of application capabilities that an application makes available to Windows. An application's capability offerings typically consist primarily of a collection of associations between data file extensions (or URI scheme names) and the ProgId (a Windows term for an application's class) of one of the applications likely to be able to handle those data files. Such information is important to Windows when a user double clicks on a data file because it enables Windows to quickly identify the application to launch to handle that data file. But, applications can also offer less common capabilities, such as email client services.
    /// </summary>
    public class ApplicationCapabilitiesConfiguration:AppVExtensionItem
    {
        #region Public Properties

        /// <summary>
        /// Get a text description of the application for which capabilities are being recorded.
        /// </summary>
        public ParseableString ApplicationDescription { get; internal set; }
            

        /// <summary>
        /// Gets or sets the application's display name as it is to appear when the capabilities are recorded and queried through the Application Information Services framework.
        /// </summary>
        public String ApplicationName { get; set; }

        /// <summary>
        /// Get a <see cref="Nullable{Boolean}"/> that indicates if the application being described by the information in this instance of <see cref="ApplicationCapabilitiesConfiguration"/> should be hidden by the Windows shell.
        /// </summary>
        /// <value><c>
        /// true
        /// </c> if application should be hidden, otherwise, <c>
        /// false
        /// </c>.</value>
        public Nullable<Boolean> IsHidden { get; set; }


        /// <summary>
        /// Gets or sets the subsystem extension that represents the description and definition of the inline registration of Email client for the current application.
        /// </summary>
        public EmailRegistrationExtension EmailClientRegistration { get; set; }

        /// <summary>
        /// Holds the raw EMailSoftwareClient text read from XML; AppendToXml writes
        /// EmailClientRegistration's CanonicalName instead, so this string is kept but never
        /// written back by the code shown.
        /// </summary>
        private String _EmailClientRegistrationCanonicalName;


        /// <summary>
        /// Hides the base GetPackage with the same signature, so inside this class
        /// base.GetPackage() must be used to reach the package, as AppendToXml does.
        /// </summary>
        internal new String GetPackage() { return _EmailClientRegistrationCanonicalName; }
        internal void SetInnerText(String v) { _EmailClientRegistrationCanonicalName = v; }

        /// <summary>
        /// Gets the list of file mappings associated with the item.
        /// </summary>
        public IList<FileAssociationMapping> FileAssociations { get; internal set; }

        /// <summary>
        /// Gets the list of URL mappings associated with the item.
        /// </summary>
        public IList<UrlAssociationMapping> UrlAssociations { get; internal set; }

        /// <summary>
        /// Gets the list of MIME mappings associated with the item.
        /// </summary>
        public IList<MimeAssociationMapping> MimeAssociations { get; internal set; }

        #endregion

        #region ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationCapabilitiesConfiguration"/> class.
        /// </summary>
        public ApplicationCapabilitiesConfiguration(AppVPackage package)
            : base()
        {
            // The package must be attached before ApplicationDescription is built, since that
            // string is bound to the same package for virtual filesystem parsing.
            this.SetPackage(package);

            this.ApplicationDescription = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
            // Lists start empty rather than null, so AppendToXml and cloning can read Count
            // without null checks.
            this.FileAssociations = new List<FileAssociationMapping>(2);
            this.UrlAssociations = new List<UrlAssociationMapping>(2);
            this.MimeAssociations = new List<MimeAssociationMapping>(2);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationCapabilitiesConfiguration"/> class.
        /// </summary>
        internal ApplicationCapabilitiesConfiguration(AppVPackage p, XmlNode subsystemNode, XmlNamespaceManager nsp, String targetConfig = null)
            : this(p)
        {
            // Every child item built below gets the same source configuration tag through
            // targetConfig.
            this.SourceConfiguration = targetConfig;

            foreach (XmlNode e in subsystemNode.ChildNodes)
            {

                // Elements are matched by local name only, so the namespace prefix on the children
                // is not checked; unknown elements are skipped silently.
                switch (e.LocalName)
                {
                    case "Description":
                        // The text is stored in encoded form; decoding is left to ParseableString.
                        this.ApplicationDescription.Encoded = e.InnerText;
                        break;

                    case "Name":
                        this.ApplicationName = e.InnerText;
                        break;

                    case "Hidden":
                        // Only the exact text "1" gives true; "true", "0", " 1" or an empty
                        // element all give false. If the element is absent, IsHidden stays null,
                        // and null means nothing is written back.
                        this.IsHidden = (e.InnerText.Equals("1")) ? true : false;
                        break;

                    case "FileAssociationList":
                        // The lookup needs the "appv" prefix to be registered in nsp, otherwise
                        // SelectNodes throws. Entries in other namespaces are ignored.
                        XmlNodeList fileAssociationNodes = e.SelectNodes("appv:FileAssociation", nsp);
                        if (fileAssociationNodes != null && fileAssociationNodes.Count > 0)
                        {
                            foreach (XmlNode associationNode in fileAssociationNodes)
                            {
                                this.FileAssociations.Add(new FileAssociationMapping(p, associationNode, nsp));
                            }
                        }
                        break;

                    case "URLAssociationList":
                        XmlNodeList urlAssociationNodes = e.SelectNodes("appv:URLAssociation", nsp);
                        if (urlAssociationNodes != null && urlAssociationNodes.Count > 0)
                        {
                            foreach (XmlNode associationNode in urlAssociationNodes)
                            {
                                this.UrlAssociations.Add(new UrlAssociationMapping(p, associationNode, nsp));
                            }
                        }
                        break;


                    case "MIMEAssociationList":
                        XmlNodeList mimeAssociationNodes = e.SelectNodes("appv:MIMEAssociation", nsp);
                        if (mimeAssociationNodes != null && mimeAssociationNodes.Count > 0)
                        {
                            foreach (XmlNode associationNode in mimeAssociationNodes)
                            {
                                this.MimeAssociations.Add(new MimeAssociationMapping(p, associationNode, nsp));
                            }
                        }
                        break;

                    case "EMailSoftwareClient":
                        // Only the canonical name is stored here; EmailClientRegistration is not
                        // resolved, so it stays null unless it is set elsewhere.
                        this.SetInnerText(e.InnerText);
                        break;

                }
            }
        }

        /// <summary>
        /// Appends the XML representation of this instance to the given element and returns that element.
        /// </summary>
        internal XmlNode AppendToXml(XmlElement root, String v="appv")
        {

            // Elements are written in a fixed order: Name, Description, Hidden,
            // EMailSoftwareClient, then the three lists. Each is omitted when null or empty, so an
            // unset instance produces an empty root.
            if (this.ApplicationName != null)
            {
                // Element names are always written with the literal "appv" prefix, whatever v
                // holds; v is only passed on to the child mappings.
                base.GetPackage().AppendElement("Name", root, null, "appv").InnerText = this.ApplicationName;
            }

            if (!String.IsNullOrEmpty(this.ApplicationDescription.Encoded))
            {
                base.GetPackage().AppendElement("Description", root, null, "appv").InnerText = this.ApplicationDescription.Encoded;
            }

            if (this.IsHidden != null)
            {
                // Serialises as "1" or "0", the inverse of the parse above; false survives a round
                // trip only because IsHidden is nullable.
                base.GetPackage().AppendElement("Hidden", root, null, "appv").InnerText = (this.IsHidden.Value == true) ? "1" : "0";
            }

            if (this.EmailClientRegistration != null)
            {
                base.GetPackage().AppendElement("EMailSoftwareClient", root, null, "appv").InnerText = this.EmailClientRegistration.CanonicalName;
            }


            // An empty list writes no wrapper element at all, rather than an empty
            // FileAssociationList.
            if (this.FileAssociations.Count > 0)
            {
                var fileAssociationList = base.GetPackage().AppendElement("FileAssociationList", root, null, "appv")
;
                foreach (var mapping in this.FileAssociations)
                {
                    fileAssociationList.AppendChild(mapping.ToXmlNode(v));
                }
            }

            if (this.UrlAssociations.Count > 0)
            {
                var urlAssociationList = base.GetPackage().AppendElement("URLAssociationList", root, null, "appv")
;
                foreach (var mapping in this.UrlAssociations)
                {
                    urlAssociationList.AppendChild(mapping.ToXmlNode(v));
                }
            }

            if (this.MimeAssociations.Count > 0)
            {
                var mimeAssociationList = base.GetPackage().AppendElement("MIMEAssociationList", root, null, "appv")
;
                foreach (var mapping in this.MimeAssociations)
                {
                    mimeAssociationList.AppendChild(mapping.ToXmlNode(v));
                }
            }

            // Returns the same element it was given, so callers can build the root and append it
            // in one expression.
            return root;
        }
        #endregion


    }
}
