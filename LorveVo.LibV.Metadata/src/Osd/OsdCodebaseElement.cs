using System;
using System.Xml;
using LorveVo.LibV.Metadata.Exceptions;

namespace LorveVo.LibV.Metadata.Osd
{
    /// <summary>
    /// CODEBASE element. FILENAME and PARAMETERS are optional here, unlike in other OSD elements.
    /// </summary>
    public class OsdCodebaseElement : OsdElementBase
    {
        #region Fields

        protected OsdCodebaseHref _href;
        protected Guid _packageGuid;
        protected string _filename;
        protected string _parameters;
        protected string _sysguardFile;
        protected long _size;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the CODEBASE HREF attribute value.
        /// </summary>
        public OsdCodebaseHref Href
        {
            get { return _href; }
            set { _href = value; }
        }

        /// <summary>
        /// Gets or sets the CODEBASE GUID attribute parsed from string value into individual pieces.
        /// </summary>
        public Guid PackageGuid
        {
            get { return _packageGuid; }
            set { _packageGuid = value; }
        }

        /// <summary>
        /// Gets or sets the CODEBASE FILENAME attribute value.
        /// </summary>
        public string Filename
        {
            get { return _filename; }
            set { _filename = value; }
        }

        /// <summary>
        /// Gets or sets the CODEBASE PARAMETERS attribute value.
        /// </summary>
        public string Parameters
        {
            get { return _parameters; }
            set { _parameters = value; }
        }

        /// <summary>
        /// Gets or sets the CODEBASE SYSGUARDFILE attribute value.
        /// </summary>
        public string SysguardFile
        {
            get { return _sysguardFile; }
            set { _sysguardFile = value; }
        }

        /// <summary>
        /// Gets or sets the CODEBASE SIZE attribute value.
        /// </summary>
        public long Size
        {
            get { return _size; }
            set { _size = value; }
        }

        #endregion

        #region Protected implementation

        /// <summary>
        /// Protected constructor. This is here just to match the OSD design concept discipline.
        /// </summary>
        protected OsdCodebaseElement() { }

        /// <summary>
        /// Creates a new instance of the <see cref="OsdCodebaseElement"/>.
        /// </summary>
        /// <param name="streamingUrl">Custom Base Uri that will be used for streaming purposes.</param>
        /// <param name="packageGuid">GUID of the resources.rdf that is being delivered in this package.</param>
        /// <param name="processFilename">Path and filename of the binary executable to start or null when not to start anything.</param>
        /// <param name="processParameters">Command line arguments for the binary executable to start or null when not to define any.</param>
        /// <param name="sysguardFile">Name of the packages catalogue that does not start with the GUID. Used only for the PackageBuilder purposes so do not use this one.</param>
        public OsdCodebaseElement(string streamingUrl, Guid packageGuid, string processFilename, string processParameters, string sysguardFile, long size)
        {
            // The streaming URL is wrapped only when present, so a source without HREF keeps a
            // null Href.
            _href = streamingUrl == null ? null : new OsdCodebaseHref(streamingUrl);
            _packageGuid = packageGuid;
            _filename = processFilename;
            _parameters = processParameters;
            _sysguardFile = sysguardFile;
            _size = size;
        }

        /// <summary>
        /// Serialize the object into Xml Node.
        /// </summary>
        /// <returns>Xml Node representing the object.</returns>
        internal XmlElement Serialise(XmlDocument transferDocument)
        {
            // New empty tag
            XmlElement codebaseTag = transferDocument.CreateElement("CODEBASE");

            // Attributes are written in a fixed order, whatever their order in the source file.
            if (_href != null)
            {
                XmlAttribute hrefTag = transferDocument.CreateAttribute("HREF");
                hrefTag.InnerText = _href.ToString();
                codebaseTag.Attributes.Append(hrefTag);
            }

            // Guid.Empty means no GUID, so an all-zero GUID is never written.
            if (_packageGuid != Guid.Empty)
            {
                XmlAttribute guidTag = transferDocument.CreateAttribute("GUID");
                // Upper case with hyphens, e.g. "0F8FAD5B-D9CB-469F-A165-70867728950E".
                guidTag.InnerText = _packageGuid.ToString().ToUpper();
                codebaseTag.Attributes.Append(guidTag);
            }

            // Null omits the attribute, but an empty string is written as an empty attribute, so
            // an empty FILENAME survives a round trip.
            if (_filename != null)
            {
                XmlAttribute filenameTag = transferDocument.CreateAttribute("FILENAME");
                filenameTag.InnerText = _filename;
                codebaseTag.Attributes.Append(filenameTag);
            }

            if (_parameters != null)
            {
                XmlAttribute parametersTag = transferDocument.CreateAttribute("PARAMETERS");
                parametersTag.InnerText = _parameters;
                codebaseTag.Attributes.Append(parametersTag);
            }

            if (_sysguardFile != null)
            {
                XmlAttribute sysguardfileTag = transferDocument.CreateAttribute("SYSGUARDFILE");
                sysguardfileTag.InnerText = _sysguardFile;
                codebaseTag.Attributes.Append(sysguardfileTag);
            }

            // Parse stores -1 for a missing SIZE. Both that and 0 are left out here, so an
            // explicit SIZE="0" is not written back.
            if (_size > 0)
            {
                XmlAttribute sizeTag = transferDocument.CreateAttribute("SIZE");
                sizeTag.InnerText = _size.ToString();
                codebaseTag.Attributes.Append(sizeTag);
            }

            // Restore unrecognized contents back into the generated element.
            AddUnrecognizedElementsBack(codebaseTag);
            return codebaseTag;
        }

        /// <summary>
        /// Parses the XML node and returns the initialized object back.
        /// </summary>
        internal static OsdCodebaseElement Parse(XmlNode node)
        {
            // Assumes an element node. Attributes is used without a null check below.
            if (node == null)
                return null;

            string hrefString;
            XmlAttribute hrefAttribute = node.Attributes["HREF"];
            if (hrefAttribute == null)
            {
                hrefString = null;
            }
            else
            {
                hrefString = hrefAttribute.InnerText;
            }

            XmlAttribute guidAttribute = node.Attributes["GUID"];
            Guid packageGuid = Guid.Empty;
            if (guidAttribute != null)
            {
                try
                {
                    // new Guid accepts the usual formats, with or without braces or hyphens. A
                    // FormatException is wrapped as OsdFileException.
                    packageGuid = new Guid(guidAttribute.InnerText);
                }
                catch (Exception ex)
                {
                    throw new OsdFileException("Cannot parse CODEBASE GUID attribute as being valid GUID.", ex);
                }
            }

            XmlAttribute sysguardfileAttribute = node.Attributes["SYSGUARDFILE"];
            string sysguardFileString;
            if (sysguardfileAttribute == null)
            {
                sysguardFileString = null;
            }
            else
            {
                sysguardFileString = sysguardfileAttribute.InnerText;
            }

            XmlAttribute sizeAttribute = node.Attributes["SIZE"];
            // -1 marks a missing SIZE. Serialise drops any value not above 0.
            long size = -1;
            if (sizeAttribute != null)
            {
                try
                {
                    // TryParse allows surrounding whitespace and a sign but no thousands
                    // separators, so "1,024" fails and aborts the parse.
                    if (!long.TryParse(sizeAttribute.InnerText, out size))
                    {
                        throw new OsdFileException("Cannot parse CODEBASE SIZE attribute as being valid numeric value.");
                    }
                }
                catch (Exception ex)
                {
                    throw new OsdFileException("Cannot parse CODEBASE SIZE attribute as being valid numeric value.", ex);
                }
            }

            // CODEBASE is a special case where FILENAME and PARAMETERS tag are optional! This is the only OSD element like that at all!
            // Otherwise it is very IMPORTANT to keep in mind that currently delivered OSD pieces use the variant CODEBASE with filename & parameters
            // and only very NEW delivery formats will use HREF/GUID only because this is ibc2.dll-like solution.
            OsdCodebaseElement result = null;
            XmlAttribute filenameAttribute = node.Attributes["FILENAME"];
            XmlAttribute parametersAttribute = node.Attributes["PARAMETERS"];
            string fileNameString;
            if (filenameAttribute == null)
            {
                // OK, this is the OSD XSD metamodel, not a logical condition.
                fileNameString = null;
            }
            else
            {
                fileNameString = filenameAttribute.InnerText;
            }
            string parametersString;
            if (parametersAttribute == null)
            {
                // OK, this is the OSD XSD metamodel, not a logical condition.
                parametersString = null;
            }
            else
            {
                parametersString = parametersAttribute.InnerText;
            }
            // Missing optional attributes go to the constructor as null, -1 or Guid.Empty, so they
            // are not written back.
            result = new OsdCodebaseElement(hrefString, packageGuid, fileNameString, parametersString, sysguardFileString, size);

            // All OSD compatible elements must implement a standard method to store/query unrecognized child nodes.
            // We will temporarily store each unrecognized child node in a external list and remove some well-known ones from
            // this collection durin Parse method processing. At the end the unrecognized children are added back into the output XmlDocument
            // during call to a same AddUnrecognizedElementsBackMethod(...) that useses this list.

            // INIT phase
            result.BeginElementParsing(node);

            // PROCESS phase
            result.ProcessedAttribute(hrefAttribute);
            // Each attribute read above must be marked here. Otherwise it is also kept as
            // unrecognized and appended again on output. A null value is ignored for attributes
            // that were missing.
            result.ProcessedAttribute(guidAttribute);
            result.ProcessedAttribute(sysguardfileAttribute);
            result.ProcessedAttribute(sizeAttribute);
            result.ProcessedAttribute(filenameAttribute);
            result.ProcessedAttribute(parametersAttribute);

            // PREDONE phase
            result.EndElementParsing();

            return result;
        }

        #endregion
    }
}
