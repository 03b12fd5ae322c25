namespace LorveVo.LibV.Metadata.Sprj
{
    using System;
    using System.Xml;
    using LorveVo.LibV.Metadata.Exceptions;
    using LorveVo.LibV.Metadata.Structures;

    /// <summary>
    /// Contains information on a deleted ProgID-to-extension association.
    /// </summary>
    public class SprjDeletedFileExtension : SprjDeletedObjectElement
    {
        private string application;
        private string extension;

        /// <summary>
        /// Gets or sets the associated application's name.
        /// </summary>
        public string Application
        {
            get { return application; }
            set { application = value; }
        }

        /// <summary>
        /// Gets or sets the extension to use on the deleted object.
        /// </summary>
        public string Extension
        {
            get { return extension; }
            set { extension = value; }
        }

        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="SprjDeletedFileExtension"/> class.
        /// </summary>
        /// <param name="application">The name of the associated application.</param>
        /// <param name="ext">The extension to remove from the system.</param>
        public SprjDeletedFileExtension(string application, string ext) : base(SprjDeletedObjectType.FileExtension)
        {
            this.Application = application;
            this.Extension = ext;
        }

        #endregion

        #region Interface

        /// <summary>
        /// Builds a single DELETEDOBJECT element for this extension record; the caller is
        /// responsible for appending the returned element to the document.
        /// </summary>
        internal System.Xml.XmlElement ToXml(XmlDocument doc)
        {
            XmlElement retVal;

            // return structure:
            // <DELETEDOBJECT Type='FileExt' App='(application)' Ext='(extension)' />
            retVal = doc.CreateElement("DELETEDOBJECT");

            try {

                // The Type value for extensions is "FileExt", not "FileExtension"; this literal is
                // what distinguishes the record from FileType and Shortcut entries under the same
                // element name.
                XmlAttribute at = doc.CreateAttribute("Type");
                at.InnerText = "FileExt";
                retVal.Attributes.Append(at);

                at = doc.CreateAttribute("App");
                at.InnerText = this.Application;
                retVal.Attributes.Append(at);

                // The extension text is written verbatim, so whatever form it was given in (with
                // or without a leading dot) is what ends up in the file.
                at = doc.CreateAttribute("Ext");
                at.InnerText = this.Extension;
                retVal.Attributes.Append(at);

            } catch (Exception ex) {
                // Failures are rewrapped as a project-file error, keeping the original exception
                // as the inner exception.
                throw new SprjFileException("Cannot create XML from deleted item.", ex);
            }

            return retVal;
        }

        #endregion
    }
}
