namespace LorveVo.LibV.Metadata.Sprj
{
    using System;
    using System.Xml;
    using LorveVo.LibV.Metadata.Exceptions;
    using LorveVo.LibV.Metadata.Structures;

    /// <summary>
    /// Contains information on a a deleted shortcut on the system.
    /// </summary>
    public class SprjDeletedShortcut : SprjDeletedObjectElement
    {
        private string filename;

        /// <summary>
        /// Gets or sets the filename of the shortcut that was deleted.
        /// </summary>
        public string Filename
        {
            get { return filename; }
            set { filename = value; }
        }

        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="SprjDeletedShortcut"/> class.
        /// </summary>
        /// <param name="filename">The location of the shortcut.</param>
        public SprjDeletedShortcut(string filename)
            : base(SprjDeletedObjectType.Shortcut)
        {
            this.Filename = filename;
        }

        #endregion

        #region Interface

        /// <summary>
        /// Builds a DELETEDOBJECT element carrying only the shortcut's file name; the element is
        /// returned detached from the document.
        /// </summary>
        internal System.Xml.XmlElement ToXml(XmlDocument doc)
        {
            XmlElement retVal;

            // return structure:
            // <DELETEDOBJECT Type='Shortcut' FileName='(filename)' />
            retVal = doc.CreateElement("DELETEDOBJECT");

            try {

                // "Shortcut" marks the record kind; it is the only Type among the deleted objects
                // that carries FileName instead of App.
                XmlAttribute at = doc.CreateAttribute("Type");
                at.InnerText = "Shortcut";
                retVal.Attributes.Append(at);

                at = doc.CreateAttribute("FileName");
                // The file name is stored as given; no path normalisation or existence check takes
                // place here.
                at.InnerText = this.Filename;
                retVal.Attributes.Append(at);

            } catch (Exception ex) {
                // Errors are rewrapped as a project-file error with the cause kept as the inner
                // exception.
                throw new SprjFileException("Cannot create XML from deleted item.", ex);
            }

            return retVal;
        }

        #endregion
    }
}
