using System;
using System.Collections.Generic;
using LorveVo.LibV.Metadata.Exceptions;
using LorveVo.LibV.Metadata.Structures;
using System.Xml;

namespace LorveVo.LibV.Metadata.Osd
{
    /// <summary>
    /// OsdVirtualenvElement provides parsed and structured access to the VIRTUALENV xml element of the OSD document that defines
    /// virtual environment. Virtual environment allows to define environment variables, registry definition and policies that are applied to
    /// the virtual environment while running processes. When the process is to be started it getss environment values depending on the previous
    /// settings.
    /// 
    /// Virtual environment can be used to define sandbox or redirect specific directory/registry queries when system will request certain file at certain location.
    /// It also allows to define how new process inherits virtual environment in case you want to break the child processes.
    /// </summary>
    public class OsdVirtualenvElement : OsdElementBase
    {
        #region Attributes with accessors

        /// <summary>
        /// Null means the attribute is absent from the document, so the value from the system-wide
        /// settings applies. This is different from false.
        /// </summary>
        private System.Nullable<bool> m_TerminateChildren;
        /// <summary>
        /// The environment list is kept inside a wrapper object rather than as a bare list. This
        /// lets a missing ENVLIST stay missing when the element is written back.
        /// </summary>
        private global::Ⴀ.Ⴀ m_Environments;
        private OsdRegistryElement m_Registry;
        private OsdPoliciesElement m_Policies;
        private OsdDependenciesElement m_Dependencies;

        /// <summary>
        /// List of environment variable definitions that allows to define environment variables that will be set in the user
        /// environment prior any of the following process will start.
        /// </summary>

        public IList<OsdEnvironmentElement> EnvironmentVariables
        {
            get
            {
                // Gives null when no ENVLIST was parsed or set, never an empty list.
                if (m_Environments != null)
                    return m_Environments.Ⴐ;
                return null;
            }
            set
            {
                // Setting null removes the wrapper completely, so no ENVLIST element is written.
                // An empty list still keeps the wrapper, which is written.
                if (value == null)
                {
                    m_Environments = null;
                    return;
                }
                // The existing wrapper is reused when there is one, so only its list is replaced.
                if (m_Environments == null)
                    m_Environments = new global::Ⴀ.Ⴀ();
                m_Environments.Ⴐ = value;
            }
        }

        /// <summary>
        /// Registry node group specification that defines what would look like registry within virtual environment.
        /// </summary>

        public OsdRegistryElement Registry
        {
            get { return m_Registry; }
            set { m_Registry = value; }
        }

        /// <summary>
        /// Policies applied to virtual environment.
        /// </summary>
        public OsdPoliciesElement Policies
        {
            get { return m_Policies; }
            set { m_Policies = value; }
        }

        /// <summary>
        /// Dependencies that are registered prior the execution of the process.
        /// </summary>

        public OsdDependenciesElement Dependencies
        {
            get { return m_Dependencies; }
            set { m_Dependencies = value; }
        }

        /// <summary>
        /// Gets or sets TerminateChildren attribute. 
        /// <para>If set to true it won't allow to child processes to attach them over virtual environment.</para>
        /// <para>If set to false it will automatically attach virtual environment to the child process and all growing into the hierarchy of processes</para>
        /// <para>These include files, directories, registry values, COM objects and dependencies.</para>
        /// <para>If not specified in OSD file the default value that is read from system-wide settings will be used</para>
        /// </summary>
        /// <value>Null if not specified.</value>
        /// 
        public System.Nullable<bool> TerminateChildren
        {
            get { return m_TerminateChildren; }
            set { m_TerminateChildren = value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates new VIRTUALENV element that is not terminating child.
        /// </summary>

        public OsdVirtualenvElement()
        {
            // The parameterless constructor gives an explicit false, so TERMINATECHILDREN="FALSE"
            // is written. Pass null to the other constructor to leave the attribute out.
            m_TerminateChildren = false;
        }

        /// <summary>
        /// Creates new VIRTUALENV element with specified setting of child process termination.
        /// </summary>
        /// <param name="terminateChildren">If set to {@link Boolean.True} then it will terminate child process that are spawned in the same virtual environment.
        /// If set to {@link Boolean.False} child processes will be attached to the same virtual environment as the parent is in.
        /// In case this parameter is null then the setting is left unspecified.</param>

        public OsdVirtualenvElement(System.Nullable<bool> terminateChildren)
        {
            m_TerminateChildren = terminateChildren;
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Creates XML element containing current metadata.
        /// </summary>
        /// <param name="document">Xml document to use for creating new element nodes.</param>
        /// <returns>Returns xml element containing all payload with attributes.</returns>

        internal XmlElement ToXmlElement(XmlDocument document)
        {
            XmlElement xmlelement = document.CreateElement("VIRTUALENV");

            // The attribute is written only when a value is set. ToUpper gives "TRUE" or "FALSE".
            // Parse reads these back through bool.TryParse, which ignores case.
            if (m_TerminateChildren.HasValue)
            {
                XmlAttribute xmlattribute = document.CreateAttribute("TERMINATECHILDREN");
                bool flag = m_TerminateChildren.Value;
                xmlattribute.InnerText = flag.ToString().ToUpper();
                xmlelement.Attributes.Append(xmlattribute);
            }

            // The child elements are written in a fixed order: ENVLIST, REGISTRY, POLICIES,
            // DEPENDENCIES. Any unrecognised content is appended after them.
            if (m_Environments != null)
                xmlelement.AppendChild(m_Environments.Ⴗ(document));

            if (Registry != null)
                xmlelement.AppendChild(Registry.Ⴀ(document));

            if (Policies != null)
                xmlelement.AppendChild(Policies.Ⴄ(document));

            if (Dependencies != null)
                xmlelement.AppendChild(Dependencies.Ⴀ(document));

            // Puts back any unknown XML content kept during parsing, so a read and write round
            // trip does not lose it.
            AddUnrecognizedElementsBack(xmlelement);
            return xmlelement;
        }

        #endregion

        #region Deserialization

        /// <summary>
        /// Parses XML element describing virtual environment and it creates object representation for it.
        /// </summary>
        /// <param name="node">Xml element that will be parsed.</param>
        /// <returns>Returns VIRTUALENV element parsed into the OsdVirtualenvElement, or null if no element is given.</returns>

        internal static OsdVirtualenvElement Parse(XmlNode node)
        {
            if (node == null)
                return null;

            // Reads the attribute before the object is built, because its value is passed to the
            // constructor.
            XmlAttribute xmlattribute = node.Attributes["TERMINATECHILDREN"];
            bool? flag = null;
            if (xmlattribute != null)
            {
                bool flag2 = false;
                // If the text cannot be parsed, TryParse leaves false, so an unreadable value
                // counts as false rather than unspecified. Only a missing attribute gives null.
                bool.TryParse(xmlattribute.InnerText, out flag2);
                flag = new bool?(flag2);
            }

            OsdVirtualenvElement virtualenvelement = new OsdVirtualenvElement(flag);
            virtualenvelement.BeginElementParsing(node);
            // Each consumed attribute and child is marked as processed. Whatever is not marked is
            // kept as unrecognised content and written back later.
            virtualenvelement.ProcessedAttribute(xmlattribute);

            // SelectSingleNode takes only the first matching child. Any further ENVLIST elements
            // are not marked, so they are kept as unrecognised content.
            XmlNode xmlnode = node.SelectSingleNode("ENVLIST");
            if (xmlnode != null)
            {
                virtualenvelement.m_Environments = global::Ⴀ.Ⴀ.Ⴄ(xmlnode);
                virtualenvelement.ProcessedElement(xmlnode);
            }

            XmlNode xmlnode2 = node.SelectSingleNode("REGISTRY");
            if (xmlnode2 != null)
            {
                virtualenvelement.Registry = OsdRegistryElement.Ⴗ(xmlnode2);
                virtualenvelement.ProcessedElement(xmlnode2);
            }

            XmlNode xmlnode3 = node.SelectSingleNode("POLICIES");
            if (xmlnode3 != null)
            {
                virtualenvelement.Policies = OsdPoliciesElement.Ⴃ(xmlnode3);
                virtualenvelement.ProcessedElement(xmlnode3);
            }

            XmlNode xmlnode4 = node.SelectSingleNode("DEPENDENCIES");
            if (xmlnode4 != null)
            {
                virtualenvelement.Dependencies = OsdDependenciesElement.Ⴍ(xmlnode4);
                virtualenvelement.ProcessedElement(xmlnode4);
            }

            virtualenvelement.EndElementParsing();
            return virtualenvelement;
        }
        #endregion
    }
}
