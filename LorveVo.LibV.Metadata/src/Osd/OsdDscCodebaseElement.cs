using System;
using System.Xml;
using LorveVo.LibV.Metadata.Exceptions;


namespace LorveVo.LibV.Metadata.Osd
{
    /// <summary>
    /// Describes the CODEBASE element within OSD file that is
    /// dedicated to supporting Dynamic Suiting (Dynamic
    /// Suite composition phase). 
    /// </summary>
    public class OsdDscCodebaseElement : OsdCodebaseElement
    {
		private bool _mandatoryForDynamicSuiting;
		/// <summary>
		/// Gets or sets flag that specifies whether the corresponding software
		/// distribution package is required for suite resolution. If such package
		/// could not be downloaded agent should try to resolve dynamic suite in
		/// the context of its absence otherwise dynamic suiting will fail.
		/// Thus setting this info to true just indicates the agent about more specific
		/// requirement. NOT specifing this info (leaving it false by default) means
		/// that this package is NOT critical for dynamic suite resolution and agent
		/// is still free to avoid suiting if the corresponding package will not be
		/// downloaded.
		/// </summary>
        public bool IsMandatory
        {
			get { return _mandatoryForDynamicSuiting; }
            set { _mandatoryForDynamicSuiting = value; }
        }
        /// <summary>
        /// The size is written out only when greater than zero, so a value of zero or below leaves
        /// SIZE off the element.
        /// </summary>
        public OsdDscCodebaseElement(string streamingUrl, Guid packageGuid, string sysguardFile, long size, bool mandatoryForDynamicSuiting)
        {
            _href = streamingUrl == null ? null : new OsdCodebaseHref(streamingUrl);
            _packageGuid = packageGuid;
            _sysguardFile = sysguardFile;
            _size = size;
			_mandatoryForDynamicSuiting = mandatoryForDynamicSuiting;
        }

        /// <summary>
        /// Without a size, SIZE is never written out for this codebase.
        /// </summary>
        public OsdDscCodebaseElement(string streamingUrl, Guid packageGuid, string sysguardFile, bool mandatoryForDynamicSuiting)
        {
            _href = new OsdCodebaseHref(streamingUrl);
            _packageGuid = packageGuid;
            _sysguardFile = sysguardFile;
			_mandatoryForDynamicSuiting = mandatoryForDynamicSuiting;
			_size = 0;
        }

        /// <summary>
        /// Attributes go out in a fixed order, and each one is written only when set. MANDATORY is
        /// the exception: it is always written, as TRUE or FALSE.
        /// </summary>
        internal XmlElement GetXmlNode(XmlDocument document)
                                            {
			XmlElement codebase = document.CreateElement("CODEBASE");
			if(Href != null) {
                XmlAttribute attrHref = document.CreateAttribute("HREF");
                attrHref.InnerText = this.Href.ToString();
                codebase.Attributes.Append(attrHref);
            }

            if(PackageGuid != Guid.Empty) {
                XmlAttribute attrPackageGuid = document.CreateAttribute("GUID");
                // The GUID is upper-cased on output. An empty GUID means none was given, so no
                // GUID attribute is written.
                attrPackageGuid.InnerText = _packageGuid.ToString().ToUpper();
                codebase.Attributes.Append(attrPackageGuid);
            }

            if(Filename != null) {
                XmlAttribute attrFilename = document.CreateAttribute("FILENAME");
                attrFilename.InnerText = Filename;
                codebase.Attributes.Append(attrFilename);
            }

            if(Parameters != null) {
                XmlAttribute attrParameters = document.CreateAttribute("PARAMETERS");
                attrParameters.InnerText = Parameters;
                codebase.Attributes.Append(attrParameters);
            }

            if(_sysguardFile != null) {
                XmlAttribute attrSysguardFile = document.CreateAttribute("SYSGUARDFILE");
                attrSysguardFile.InnerText = _sysguardFile;
                codebase.Attributes.Append(attrSysguardFile);
            }

            if(_size > 0) {
                XmlAttribute attrSize = document.CreateAttribute("SIZE");
                attrSize.InnerText = _size.ToString();
                codebase.Attributes.Append(attrSize);
            }

            // MANDATORY is written even when false. A file read back therefore always carries it,
            // even if the source had left it out.
            XmlAttribute attrMandatoryForDynamicSuiting = document.CreateAttribute("MANDATORY");
            attrMandatoryForDynamicSuiting.InnerText = _mandatoryForDynamicSuiting.ToString().ToUpper();
            codebase.Attributes.Append(attrMandatoryForDynamicSuiting);

            // Child elements and attributes the parser did not claim are put back, so anything
            // unknown survives a round trip.
            AddUnrecognizedElementsBack(codebase);
            return codebase;
        }

        /// <summary>
        /// Returns null for a null node. A GUID or MANDATORY value that cannot be parsed throws
        /// OsdFileException, while a missing one falls back to Guid.Empty or false.
        /// </summary>
        internal static OsdDscCodebaseElement GetFromXml(XmlNode xmlElement)
        {
			if(xmlElement == null)
				return null;

            XmlAttribute attrHref = xmlElement.Attributes["HREF"];
            string strHref = (attrHref == null) ? null : attrHref.InnerText;

            XmlAttribute attrGuid = xmlElement.Attributes["GUID"];
            Guid guid = Guid.Empty;
            if (attrGuid != null) {
                try {
                    guid = new Guid(attrGuid.InnerText);
                }
                catch (Exception ex) {
                    throw new OsdFileException("Cannot parse CODEBASE GUID attribute as being valid GUID.", ex);
                }
            }

            XmlAttribute attrSysguardFile = xmlElement.Attributes["SYSGUARDFILE"];
            string sysguardFile = (attrSysguardFile == null) ? null : attrSysguardFile.InnerText;

            XmlAttribute attrSize = xmlElement.Attributes["SIZE"];
            // -1 marks a missing SIZE. Because of the greater-than-zero check, neither -1 nor 0 is
            // ever written back.
            long size = -1;
            if(attrSize != null) {
                if(string.IsNullOrEmpty(attrSize.InnerText)) {
                    // An empty SIZE is rewritten to "0" in the source node itself, so the input
                    // document is changed while it is being read.
                    attrSize.InnerText = "0";
                }

                try {
                    if(!long.TryParse(attrSize.InnerText, out size))
                        throw new OsdFileException("Cannot parse CODEBASE SIZE attribute as being valid numeric value.");
                }
                catch(Exception ex) {
                    throw new OsdFileException("Cannot parse CODEBASE SIZE attribute as being valid numeric value.", ex);
                }
            }

            OsdDscCodebaseElement result = null;

            // FILENAME and PARAMETERS are copied into the new element when present. On output they
            // are written only when Filename and Parameters are non-null.
            XmlAttribute attrFilename = xmlElement.Attributes["FILENAME"];
            XmlAttribute attrParameters = xmlElement.Attributes["PARAMETERS"];

            XmlAttribute attrMandatoryForDynamicSuiting = xmlElement.Attributes["MANDATORY"];
			bool mandForDscVal = false;
			if (attrMandatoryForDynamicSuiting != null)
            {
				if(!bool.TryParse(attrMandatoryForDynamicSuiting.InnerText, out mandForDscVal))
                    throw new OsdFileException("Cannot parse CODEBASE MANDATORY attribute as being valid boolean value.");
            }
            result = new OsdDscCodebaseElement(strHref, guid, sysguardFile, size, mandForDscVal);
            result.Filename = (attrFilename == null) ? null : attrFilename.InnerText;
            result.Parameters = (attrParameters == null) ? null : attrParameters.InnerText;
            result.BeginElementParsing(xmlElement);

			// Each attribute read above must be marked processed, otherwise it would be added back
			// a second time as unrecognized. A null argument stands for an attribute that was
			// absent.
			result.ProcessedAttribute(attrHref);
			result.ProcessedAttribute(attrGuid);
			result.ProcessedAttribute(attrSysguardFile);
			result.ProcessedAttribute(attrSize);
			result.ProcessedAttribute(attrFilename);
			result.ProcessedAttribute(attrParameters);
			result.ProcessedAttribute(attrMandatoryForDynamicSuiting);
            
            result.EndElementParsing();
            return result;
        }
    }
}
