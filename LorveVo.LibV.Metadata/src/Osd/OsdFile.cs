using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using LorveVo.LibV.Metadata.Exceptions;

namespace LorveVo.LibV.Metadata.Osd
{
    /// <summary>
    ///     Class for accessing OSD file objects.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         Use this class to create new OSD files or to load, modify, and save existing OSD files. After calling the
    ///         constructor of this class on an existing OSD file, each element stored within that file can be accessed using
    ///         the appropriate properties of this class.
    ///     </para>
    ///     <para>
    ///         The usage of the properties is the same as for the <see cref="XmlDocument" /> class. If new elements are
    ///         created, they need to be appended to the XML document tree by calling a suitable method of the
    ///         <see cref="CreateXml(XmlDocument)" /> class - as it is also known from the <see cref="XmlDocument" /> class.
    ///     </para>
    /// </remarks>
    public class OsdFile : MetadataFileBase
    {
        private XmlDocument m_CustomElementsOsdDocument;
        private IList<XmlElement> m_CustomElementsOsdXmlElements;
        private Encoding m_Encoding;

        protected OsdFile()
        {
            // Encoding only selects how the file is serialized. Whether a BOM is written is set
            // separately by UseUtf8Bom.
            Encoding = Encoding.UTF8;
            UseUtf8Bom = false;
        }

        protected OsdFile(OsdFile osd)
        {
            osdFile = osd.osdFile;
            Encoding = osd.Encoding;
            UseUtf8Bom = osd.UseUtf8Bom;
            // The custom element list and its owner document are shared by reference, not copied,
            // so setting, replacing or removing a custom element on either instance changes both.
            m_CustomElementsOsdDocument = osd.m_CustomElementsOsdDocument;
            m_CustomElementsOsdXmlElements = osd.m_CustomElementsOsdXmlElements;
        }

        private bool m_UseUtf8Bom;

        private Osd.Osd osdFile { get; set; }

        /// <summary>
        ///     The encoding to be used for serializing this OSD file.
        /// </summary>
        public Encoding Encoding
        {
            get { return m_Encoding; }
            set { m_Encoding = value; }
        }

        /// <summary>
        ///     UTF-8 BOM byte-order mark; specifies whether a three byte sequence (called byte-order mark (BOM) in Unicode) shall
        ///     be written at the beginning. Defaults to
        ///     false.
        /// </summary>
        /// <remarks>
        ///     Whether to write a UTF-8 BOM does not depend on the value of property <see cref="OsdFile.Encoding" />. Encoding a
        ///     string and then using system calls to write the resulting byte[]
        ///     will include the BOM, if UTF-8 is used and this property is set to True, including in file streams. The opposite
        ///     is also true: The reading of XML also does not depend on the
        ///     value of property
        ///     <see cref="OsdFile.Encoding" /> and can read a file with UseUtf8Bom = True.
        /// </remarks>
        public bool UseUtf8Bom
        {
            get { return m_UseUtf8Bom; }
            set { m_UseUtf8Bom = value; }
        }

        /// <summary>
        ///     Removes a custom OSD element from this OSD file.
        /// </summary>
        /// <param name="elementName">The name of the element to be removed, can be &lt;NULL&gt; or empty.</param>
        /// <exception cref="OsdFileException">An element with the specified name could not be found or removed.</exception>
        public void RemoveCustomOsdElement(string elementName)
        {
            // A missing list or a null or empty name returns without throwing. Nothing to remove
            // is treated the same as a successful removal.
            if (m_CustomElementsOsdXmlElements == null) return;
            if (String.IsNullOrEmpty(elementName)) return;

            try
            {
                XmlElement customElementToRemove = null;
                // The loop does not stop at a match, so the last element with this name is the one
                // removed. Any earlier duplicates stay in the list.
                foreach (var customElement in m_CustomElementsOsdXmlElements)
                {
                    if (customElement.LocalName == null) continue;
                    if (!customElement.LocalName.Equals(elementName)) continue;
                    customElementToRemove = customElement;
                }

                // No element with that name is not an error, so the method returns silently.
                if (customElementToRemove == null) return;

                m_CustomElementsOsdXmlElements.Remove(customElementToRemove);
            }
            catch (Exception ex)
            {
                throw new OsdFileException("Cannot remove custom OSD element.", ex);
            }
        }

        /// <summary>
        ///     Retrieves a custom OSD element of this OSD file.
        /// </summary>
        /// <param name="elementName">The name of the element to be retrieved, can be &lt;NULL&gt; or empty.</param>
        /// <returns>Returns the XML element with the specified name or &lt;NULL&gt;.</returns>
        /// <exception cref="OsdFileException">An element with the specified name could not be retrieved.</exception>
        public XmlElement GetCustomOsdElement(string elementName)
        {
            if (m_CustomElementsOsdXmlElements == null) return null;
            if (String.IsNullOrEmpty(elementName)) return null;

            try
            {
                // Unlike removal, lookup returns the first element whose local name matches. Names
                // are compared case-sensitively with ordinal equality.
                foreach (var customElement in m_CustomElementsOsdXmlElements)
                {
                    if (customElement.LocalName == null) continue;
                    if (!customElement.LocalName.Equals(elementName)) continue;
                    return customElement;
                }

                return null;
            }
            catch (Exception ex)
            {
                throw new OsdFileException("Cannot get custom OSD element.", ex);
            }
        }

        /// <summary>
        ///     Sets the <paramref name="elementName" /> and <paramref name="innerText" /> and -- if available --
        ///     <paramref name="attributes" />
        ///     of a custom extension element. If an element name already exists, the data will be updated. Otherwise the data
        ///     will be
        ///     added as a new element. The custom attribute elements will be included as sub-elements of the custom extension
        ///     element.
        /// </summary>
        /// <param name="elementName">The name of the element, which needs to be set.</param>
        /// <param name="innerText">The text value of the element, can be &lt;NULL&gt; or empty.</param>
        /// <param name="attributes">
        ///     A dictionary containing the custom attributes of the element, which needs to be set, can be
        ///     &lt;NULL&gt; or empty.
        /// </param>
        /// <exception cref="OsdFileException">The OSD element could not be added or updated.</exception>
        /// <remarks>
        ///     NOTE: This function is obsolete and will be removed in future releases. Use
        ///     <see cref="SetCustomOsdElement(XmlElement)" /> instead.
        /// </remarks>
        public void SetCustomOsdElement(string elementName, string innerText,
                                        IDictionary<string, string> attributes)
        {
            try
            {
                if (m_CustomElementsOsdXmlElements == null)
                    m_CustomElementsOsdXmlElements = new List<XmlElement>();

                if (m_CustomElementsOsdDocument == null)
                    m_CustomElementsOsdDocument = new XmlDocument();

                XmlElement customElementToAddOrUpdate = null;
                bool alreadyExists = false;

                // When several elements share the name, the last one found is the one updated.
                // Matching uses the local name only, so namespace prefixes are ignored.
                foreach (var customElement in m_CustomElementsOsdXmlElements)
                {
                    if (!customElement.LocalName.Equals(elementName)) continue;
                    customElementToAddOrUpdate = customElement;
                    alreadyExists = true;
                }

                if (customElementToAddOrUpdate == null)
                    customElementToAddOrUpdate = m_CustomElementsOsdDocument.CreateElement(elementName);

                customElementToAddOrUpdate.InnerText = innerText;
                // Existing attributes are cleared first, so afterwards the element carries exactly
                // the given dictionary. A null or empty dictionary leaves it with no attributes.
                customElementToAddOrUpdate.Attributes.RemoveAll();

                if (attributes != null)
                {
                    foreach (var attributeKey in attributes.Keys)
                    {
                        var attribute = m_CustomElementsOsdDocument.CreateAttribute(attributeKey);
                        attribute.InnerText = attributes[attributeKey];
                        customElementToAddOrUpdate.Attributes.Append(attribute);
                    }
                }

                // An existing element was changed in place and keeps its position in the list.
                // Only a new element is appended.
                if (!alreadyExists)
                    m_CustomElementsOsdXmlElements.Add(customElementToAddOrUpdate);
            }
            catch (Exception ex)
            {
                throw new OsdFileException("Cannot add or update custom OSD element.", ex);
            }
        }

        /// <summary>
        ///     Sets the custom element name, attributes, and inner text of an extension element of this OSD file. The attributes
        ///     will be
        ///     named elements in OSD of this custom element.
        /// </summary>
        /// <param name="customElement">The element name, attributes, and inner text for an XML element in OSD.</param>
        /// <exception cref="OsdFileException">The OSD element could not be added or updated.</exception>
        public void SetCustomOsdElement(XmlElement customElement)
        {
            try
            {
                if (m_CustomElementsOsdXmlElements == null)
                    m_CustomElementsOsdXmlElements = new List<XmlElement>();

                if (m_CustomElementsOsdDocument == null)
                    m_CustomElementsOsdDocument = new XmlDocument();

                XmlElement customElementToRemove = null;

                foreach (var customElemnet in m_CustomElementsOsdXmlElements)
                {
                    if (!customElemnet.LocalName.Equals(customElement.LocalName)) continue;
                    customElementToRemove = customElemnet;
                }

                // Only the last element with the same local name is removed, so at most one
                // existing entry is replaced per call.
                if (customElementToRemove != null)
                    m_CustomElementsOsdXmlElements.Remove(customElementToRemove);

                // ImportNode deep-copies the caller's element into the private document. Later
                // changes to the passed element do not reach the stored copy, and elements from
                // other documents can live together in one list. A replaced element moves to the
                // end of the list.
                m_CustomElementsOsdXmlElements.Add((XmlElement) m_CustomElementsOsdDocument.ImportNode(customElement, true));
            }
            catch (Exception ex)
            {
                throw new OsdFileException("Cannot add or update custom OSD element.", ex);
            }
        }

        /// <summary>
        ///     Gets or sets the shortcut elements of this OSD file.
        /// </summary>
        public IList<OsdShortcutElement> Shortcuts
        {
            get { return osdFile.Shortcuts; }
            set { osdFile.Shortcuts = value; }
        }

        /// <summary>
        ///     Returns the dependency element of this OSD file. If the OSD file contains no dependency element,
        ///     <see cref="OsdDependencyElement.IsEmpty" /> will equal to True. If a dependency must be added, create a
        ///     new <see cref="OsdDependencyElement" /> object and assign it to the
        ///     <see cref="Dependency" /> property.
        /// </summary>
        public OsdDependencyElement Dependency
        {
            get { return osdFile.Dependency; }
            set { osdFile.Dependency = value; }
        }

        /// <summary>
        ///     The application name, which will also be the OSD file name; WARNING: This method should not be used!
        /// </summary>
        [Obsolete("This method should not be used!")]
        public string ApplicationName
        {
            set { osdFile.ApplicationName = value; }
        }

        /// <summary>
        ///     The package name, which will be used as &lt;CODEBASE&gt;.
        /// </summary>
        public string PackageName
        {
            get { return osdFile.PackageName; }
            set { osdFile.PackageName = value; }
        }

        /// <summary>
        ///     Returns the comments element or an empty string, if the comments element doesn't exist.
        /// </summary>
        public string Comments
        {
            get { return osdFile.Comments; }
            set { osdFile.Comments = value; }
        }

        /// <summary>
        ///     Returns the title element or an empty string, if the title element doesn't exist.
        /// </summary>
        public string Title
        {
            get { return osdFile.Title; }
            set { osdFile.Title = value; }
        }

        /// <summary>
        ///     Returns the OSD implementations defined in this OSD file or an empty IList of implementations, if no
        ///     implementation was defined. If an implementation needs to be added to this OSD file, it will have to
        ///     be added to the return value of this property.
        /// </summary>
        public IList<OsdImplementationElement> Implementations
        {
            get { return osdFile.Implementations; }
            set { osdFile.Implementations = value; }
        }

        /// <summary>
        ///     Returns the list of common xml comment lines in this osd file. If comment lines need to be added to this OSD file,
        ///     they will have to be added to the return value of this property.
        /// </summary>
        public IList<string> XmlComments
        {
            get { return osdFile.XmlComments; }
            set { osdFile.XmlComments = value; }
        }

        /// <summary>
        ///     Adds a new implementation to the <see cref="Implementations" /> property.
        /// </summary>
        /// <param name="sftPackage">The SFT package to extract the necessary properties from.</param>
        public void AddImplementation(SftPackage sftPackage)
        {
            OsdImplementationElement implementationElement;

            // A null package is rejected before any implementation is built. A
            // NullReferenceException is thrown rather than an ArgumentNullException.
            if (sftPackage == null)
                throw new NullReferenceException("SftPackage object missing.");

            implementationElement = new OsdImplementationElement();

            // The codebase takes the package id, the root directory name joined with "osguard.cp",
            // and the package data size from the SFT package. The two empty strings are passed
            // unchanged.
            implementationElement.Codebase =
                new OsdCodebaseElement(
                    "RTSP://%SFT_SOFTGRIDSERVER%:554/softapp.sft",
                    sftPackage.Properties.PackageId,
                    "",
                    "",
                    sftPackage.Filesystem.DirectoryRoot.Name + @"\osguard.cp",
                    sftPackage.Filesystem.PackageDataSize);

            // The element is added to the live list returned by the Osd object, so it is
            // serialized with the other implementations.
            Implementations.Add(implementationElement);
        }

        /// <summary>
        ///     Adds a new implementation to the <see cref="Implementations" /> property.
        /// </summary>
        /// <param name="sftPackageId">The ID of the data object.</param>
        /// <param name="packageRootDirectoryName">The name of the package root directory.</param>
        public void AddImplementation(Guid sftPackageId, string packageRootDirectoryName)
        {
            var implementationElement = new OsdImplementationElement();

            // Without a package there is no data size to read, so 0 is passed. The guard path is
            // built the same way as in the overload that takes a package, for example "MyApp"
            // becomes "MyApp\osguard.cp".
            implementationElement.Codebase =
                new OsdCodebaseElement(
                    "RTSP://%SFT_SOFTGRIDSERVER%:554/softapp.sft",
                    sftPackageId,
                    "",
                    "",
                    packageRootDirectoryName + @"\osguard.cp",
                    0);

            Implementations.Add(implementationElement);
        }

        /// <summary>
        ///     Internal method to serialize this OSD file into an XmlDocument object.
        /// </summary>
        /// <param name="osdDoc">The XML document to incorporate this OSD.</param>
        /// <returns></returns>
        protected internal XmlElement CreateXml(XmlDocument osdDoc)
        {
            XmlElement osdOutput;

            // Use the Osd object to create the main element:
            osdOutput = osdFile.CreateXml(osdDoc);

            // Append any existing custom elements to this element:
            if ((m_CustomElementsOsdXmlElements != null) && (m_CustomElementsOsdXmlElements.Count > 0))
            {
                CreateOsdCustomElementsXml(osdDoc, osdOutput);
            }

            return osdOutput;
        }

        private void CreateOsdCustomElementsXml(XmlDocument osdDoc, XmlElement node)
        {
            try
            {
                // Each custom element replaces a child of the serialized OSD element that has the
                // same local name, or is appended if there is none. This lets a custom element
                // override an element that the Osd object wrote.
                foreach (XmlElement customElement in m_CustomElementsOsdXmlElements)
                {
                    XmlNode oldElement = null;

                    // Only element children are compared. Comments and text nodes with a matching
                    // name are never removed.
                    foreach (XmlNode childNode in node.ChildNodes)
                    {
                        if (!(childNode is XmlElement))
                            continue;

                        if (childNode.LocalName.Equals(customElement.LocalName))
                            oldElement = childNode;
                    }

                    if (oldElement != null)
                        node.RemoveChild(oldElement);

                    // The stored elements belong to the private custom document, so they must be
                    // imported into osdDoc before they can be appended. The imported copy is
                    // appended at the end, not at the removed element's position.
                    node.AppendChild(osdDoc.ImportNode(customElement, true));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Moves every unrecognized element of the parsed Osd into the custom element list, so it
        /// is kept and written back by CreateXml. Non-element nodes stay in UnrecognizedNodes.
        /// </summary>
        private static void ParseCustomOsdElements(XmlDocument customElementOsdXmlDoc, OsdFile osd)
        {
            Osd.Osd workingOsd;

            try
            {
                workingOsd = osd.osdFile;

                if (workingOsd.UnrecognizedNodes == null)
                    return;

                if (workingOsd.UnrecognizedNodes.Count == 0)
                    return;

                // Processed nodes are collected and removed only after the loop, because removing
                // from UnrecognizedNodes while enumerating it would break the enumeration.
                IList<XmlNode> recognizedNodes = new List<XmlNode>();

                foreach (var unrecognizedNode in workingOsd.UnrecognizedNodes)
                {
                    if (!(unrecognizedNode is XmlElement))
                        continue;

                    // Going through SetCustomOsdElement gives one custom entry per local name.
                    // When several unrecognized elements share a name, the last one parsed wins,
                    // yet all of them are removed from UnrecognizedNodes.
                    osd.SetCustomOsdElement((XmlElement) unrecognizedNode);

                    recognizedNodes.Add(unrecognizedNode);
                }

                foreach (var processedNode in recognizedNodes)
                {
                    workingOsd.UnrecognizedNodes.Remove(processedNode);
                }
            }
            catch (Exception)
            {
            }

            return;
        }

        /// <summary>
        ///     Parses the given OSD file and returns an object to access the single elements.
        /// </summary>
        /// <param name="osdFile">String containing the XML OSD content.</param>
        /// <returns>An OsdFile object containing the OSD data.</returns>
        protected internal static OsdFile CreateInstance(XmlDocument osdFile)
        {
            OsdFile osd;

            // The parameterless constructor sets the defaults: UTF-8 encoding and no BOM.
            osd = new OsdFile();

            // osdFile must be assigned before ParseCustomOsdElements, because that method reads
            // the unrecognized nodes through osd.osdFile.
            osd.osdFile = Osd.Osd.CreateInstance(osdFile);

            ParseCustomOsdElements(osdFile, osd);

            return osd;
        }

        private OsdFile(Guid guid, string filename, string applicationVersion)
            : this()
        {
            // Unlike the public constructors, this one keeps the GUID supplied by the caller.
            osdFile = new Osd.Osd(guid, filename, applicationVersion);
        }

        /// <summary>
        ///     Create a new OSD file and populate the needed data.
        /// </summary>
        /// <param name="applicationName">The application name, which this OSD file describes.</param>
        /// <param name="applicationVersion">The version of the application.</param>
        /// <param name="packageName">
        ///     The filename of the software package, that should also be the default filename of the OSD file.
        /// </param>
        public OsdFile(string applicationName, string applicationVersion, string packageName)
            : this()
        {
            // Every construction creates a new random GUID, so two OSD files built with the same
            // name and version still get different GUIDs.
            osdFile = new Osd.Osd(Guid.NewGuid(), applicationName, applicationVersion);
            // PackageName is assigned after the Osd object exists, because the property forwards
            // to osdFile.
            PackageName = packageName;
        }

        /// <summary>
        ///     Create a new OSD file and populate the needed data.
        /// </summary>
        /// <param name="applicationName">The application name, which this OSD file describes.</param>
        /// <param name="applicationVersion">The version of the application.</param>
        public OsdFile(string applicationName, string applicationVersion) : this()
        {
            osdFile = new Osd.Osd(Guid.NewGuid(), applicationName, applicationVersion);
        }
    }
}
