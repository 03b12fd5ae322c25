namespace LorveVo.LibV.Metadata.Sprj {
    using Structures = LorveVo.LibV.Metadata.Structures;
    using Exceptions = LorveVo.LibV.Metadata.Exceptions;
    using System.Xml;

    /// <summary>
    ///   Represents a SPRJ 'DELETEDOBJECT' element, used to specify deleted objects.
    /// </summary>
    public abstract class SprjDeletedObjectElement {
        private Structures::SprjDeletedObjectType type;

        /// <summary>
        /// Gets the deleted object type.
        /// </summary>
        public Structures::SprjDeletedObjectType Type {
            get {
                return type;
            }
            protected set {
                type = value;
            }
        }

        /// <summary>
        /// Each subclass fixes Type here, and it must match that subclass because ToXmlElement
        /// casts on it.
        /// </summary>
        protected SprjDeletedObjectElement(Structures::SprjDeletedObjectType type) {
          Type = type;
        }

        /// <summary>
        ///   Creates a new instance of the <see cref="SprjDeletedObjectElement" /> class from a given XML document fragment.
        /// </summary>
        /// <param name="deletedObjectElement">The main XML document fragment containing the deleted object element.</param>
        /// <returns>A new instance of the <see cref="SprjDeletedObjectElement" /> class, or null if the type is unknown.</returns>
        protected internal static SprjDeletedObjectElement CreateInstance(System.Xml.XmlNode deletedObjectElement) {
            string progId;
            string fileTypeApp;
            string extension;
            string extensionApp;
            SprjDeletedObjectElement result;
            string fileName;

            // If the deleted object element is null, exit the method.
            if (deletedObjectElement == null) return null;

            result = null;

            try {

                // A missing attribute makes the indexer return null. The resulting exception is
                // wrapped below as SprjFileException, so an absent required attribute throws
                // rather than returning null.
                var typeName = deletedObjectElement.Attributes["Type"].InnerText;

                // Matching is ordinal and case-sensitive, so "fileType" falls to the default
                // branch.
                switch (typeName) {

                    case "FileType":

                        progId = deletedObjectElement.Attributes["ProgID"].InnerText;
                        fileTypeApp = deletedObjectElement.Attributes["App"].InnerText;
                        // The App value is passed before the ProgID, the reverse of the order they
                        // are read in.
                        result = new SprjDeletedFileType(fileTypeApp, progId);
                        break;

                    case "FileExt":

                        extension = deletedObjectElement.Attributes["Ext"].InnerText;
                        extensionApp = deletedObjectElement.Attributes["App"].InnerText;
                        result = new SprjDeletedFileExtension(extensionApp, extension);
                        break;

                    case "Shortcut":

                        fileName = deletedObjectElement.Attributes["FileName"].InnerText;
                        result = new SprjDeletedShortcut(fileName);
                        break;

                    default:

                        // Unknown types yield null instead of an exception, so callers must expect
                        // null for elements with no matching subclass.
                        return null;
                }

                // End this method.
                return result;
            }
            catch (System.Exception ex) {

                // Throw exception.
                throw new Exceptions::SprjFileException("Could not parse SPRJ DELETEDOBJECT element.", ex);
            }
        }

        /// <summary>
        ///   Converts the <see cref="SprjDeletedObjectElement"/> instance to its equivalent XML representation.
        /// </summary>
        /// <param name="doc">The original XML document.</param>
        /// <returns>The XML representation of the instance as an <seealso cref="XmlElement"/>.</returns>
        internal XmlElement ToXmlElement(XmlDocument doc) {

            // Each cast relies on Type matching the runtime subclass, as set by its constructor.
            switch (Type) {

                // File type
                case LorveVo.LibV.Metadata.Structures.SprjDeletedObjectType.FileType:
                    return (this as SprjDeletedFileType).Ⴀ(doc);

                // File extension
                case LorveVo.LibV.Metadata.Structures.SprjDeletedObjectType.FileExtension:
                    return (this as SprjDeletedFileExtension).Ⴃ(doc);

                // Shortcut
                case LorveVo.LibV.Metadata.Structures.SprjDeletedObjectType.Shortcut:
                    return (this as SprjDeletedShortcut).Ⴅ(doc);

                default:
                    // Reached for enum values with no case here, including undefined values cast
                    // into the enum.
                    throw new Exceptions::SprjFileException("Unknown deleted object type.");
            }
        }


    }
}
