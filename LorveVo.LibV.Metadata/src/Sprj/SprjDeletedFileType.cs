namespace LorveVo.LibV.Metadata.Sprj
{
    using System;
    using System.Xml;
    using LorveVo.LibV.Metadata.Exceptions;
    using LorveVo.LibV.Metadata.Structures;

    /// <summary>
    /// Contains information on a deleted ProgID-to-extension association.
    /// </summary>
    public class SprjDeletedFileType : SprjDeletedObjectElement
    {
        private string application;
        private string progid;

        /// <summary>
        /// Gets or sets the associated application's name.
        /// </summary>
        public string Application
        {
            get { return application; }
            set { application = value; }
        }

        /// <summary>
        /// Gets or sets the ProgId of the deleted association.
        /// </summary>
        public string ProgId
        {
            get { return progid; }
            set { progid = value; }
        }

        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="SprjDeletedFileType"/> class.
        /// </summary>
        /// <param name="application">The name of the associated application.</param>
        /// <param name="progId">The program Id of the association.</param>
        public SprjDeletedFileType(string application, string progId) : base(SprjDeletedObjectType.FileType)
        {
            Application = application;
            ProgId = progId;
        }

        #endregion

        #region Interface

        /// <summary>
        /// Builds a single DELETEDOBJECT element for this association; the element is created but
        /// not attached, so the caller must append it to the document tree.
        /// </summary>
        internal System.Xml.XmlElement ToXml(XmlDocument doc)
        {
            XmlElement retVal;

            // return structure:
            // <DELETEDOBJECT Type='FileType' App='(application)' ProgID='(progid)' />
            retVal = doc.CreateElement("DELETEDOBJECT");

            try {

                // Type is written first and fixed as "FileType"; it is the only attribute that
                // tells this record apart from the other DELETEDOBJECT kinds sharing the same
                // element name.
                XmlAttribute at = doc.CreateAttribute("Type");
                at.InnerText = "FileType";
                retVal.Attributes.Append(at);

                // App and ProgID are copied as they stand; no check is made for null or empty
                // values here.
                at = doc.CreateAttribute("App");
                at.InnerText = this.Application;
                retVal.Attributes.Append(at);

                at = doc.CreateAttribute("ProgID");
                at.InnerText = this.ProgId;
                retVal.Attributes.Append(at);

            } catch (Exception ex) {
                // Any failure while building attributes is rewrapped so callers see one
                // project-file error type, with the original exception kept as the inner
                // exception.
                throw new SprjFileException("Cannot create XML from deleted item.", ex);
            }

            return retVal;
        }

        #endregion
    }
}
