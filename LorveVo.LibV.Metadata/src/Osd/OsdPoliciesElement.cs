/*
 * Holds eight optional on/off policies of a POLICIES element and converts them to and from XML.
 * Each flag is a nullable bool: null means no element, and a value is written as a child whose
 * text is TRUE or FALSE. The static Ⴃ reads the same eight children by name, calling
 * BeginElementParsing first, ProcessedElement on each child it finds, and EndElementParsing last.
 * Ⴄ writes the set flags in a fixed order and then calls AddUnrecognizedElementsBack.
 */
using System;
using System.Xml;

namespace LorveVo.LibV.Metadata.Osd
{
    public class OsdPoliciesElement : OsdElementBase
    {
        /// <summary>
        /// Null means the policy was absent or its text did not parse, and Ⴄ then writes no
        /// LOCAL_INTERACTION_ALLOWED element for it.
        /// </summary>
        private Nullable<bool> _localInteractionAllowed;
        private Nullable<bool> _virtualServicesDisabled;
        private Nullable<bool> _virtualRegistryDisabled;
        private Nullable<bool> _virtualFileSystemDisabled;
        /// <summary>
        /// Read from and written to SXS_32_ENABLED.
        /// </summary>
        private Nullable<bool> _sxs32Enabled;
        /// <summary>
        /// These explicit null initializers match the default that the other nullable fields
        /// already get.
        /// </summary>
        private Nullable<bool> _virtualFileSystemPassthrough = null;
        private Nullable<bool> _virtualRegistryPassthrough = null;
        /// <summary>
        /// Maps to ENFORCE_ACLS_ON_VREG_MODIFY, a tag that differs in form from the property name.
        /// </summary>
        private Nullable<bool> _enforceVirtualRegistryAclsOnModify;

        /// <summary>
        /// Setting null removes the element from the next Ⴄ output; true and false both produce an
        /// element.
        /// </summary>
        public Nullable<bool> LocalInteractionAllowed
        {
            get
            {
                return _localInteractionAllowed;
            }
            set
            {
                _localInteractionAllowed = value;
            }
        }

        public Nullable<bool> VirtualServicesDisabled
        {
            get
            {
                return _virtualServicesDisabled;
            }
            set
            {
                _virtualServicesDisabled = value;
            }
        }

        public Nullable<bool> VirtualRegistryDisabled
        {
            get
            {
                return _virtualRegistryDisabled;
            }
            set
            {
                _virtualRegistryDisabled = value;
            }
        }

        public Nullable<bool> VirtualFileSystemDisabled
        {
            get
            {
                return _virtualFileSystemDisabled;
            }
            set
            {
                _virtualFileSystemDisabled = value;
            }
        }

        public Nullable<bool> Sxs32Enabled
        {
            get
            {
                return _sxs32Enabled;
            }
            set
            {
                _sxs32Enabled = value;
            }
        }

        /// <summary>
        /// Maps to VIRTUAL_FILE_SYSTEM_PASS_THROUGH, with an underscore between PASS and THROUGH in
        /// the tag.
        /// </summary>
        public Nullable<bool> VirtualFileSystemPassthrough
        {
            get
            {
                return _virtualFileSystemPassthrough;
            }
            set
            {
                _virtualFileSystemPassthrough = value;
            }
        }

        /// <summary>
        /// Maps to VIRTUAL_REGISTRY_PASS_THROUGH, spelled the same way as the file-system one.
        /// </summary>
        public Nullable<bool> VirtualRegistryPassthrough
        {
            get
            {
                return _virtualRegistryPassthrough;
            }
            set
            {
                _virtualRegistryPassthrough = value;
            }
        }

        public Nullable<bool> EnforceVirtualRegistryAclsOnModify
        {
            get
            {
                return _enforceVirtualRegistryAclsOnModify;
            }
            set
            {
                _enforceVirtualRegistryAclsOnModify = value;
            }
        }

        /// <summary>
        /// All eight flags start null, so a new instance writes POLICIES with none of the eight
        /// known children.
        /// </summary>
        public OsdPoliciesElement()
        {
        }

        /// <summary>
        /// Write order is fixed: LOCAL_INTERACTION_ALLOWED, SXS_32_ENABLED, the three DISABLED
        /// flags, the two PASS_THROUGH flags, then ENFORCE_ACLS_ON_VREG_MODIFY. This differs from
        /// the order Ⴃ reads in, which is harmless because Ⴃ looks children up by name.
        /// </summary>
        internal XmlElement Ⴄ(XmlDocument document)
        {
            XmlElement element = null, localInteractionElement = null, sxsElement = null, servicesElement = null, registryElement = null, fileSystemElement = null, fileSystemPassElement = null, registryPassElement = null, enforceAclsElement = null;

            element = document.CreateElement("POLICIES");

            if (_localInteractionAllowed.HasValue)
            {
                localInteractionElement = document.CreateElement("LOCAL_INTERACTION_ALLOWED");
                // bool.ToString gives True or False, and ToUpper turns that into TRUE or FALSE. Ⴃ
                // reads either case back, since bool.TryParse ignores case.
                localInteractionElement.InnerText = _localInteractionAllowed.Value.ToString().ToUpper();
                element.AppendChild(localInteractionElement);
            }

            // Only flags with a value get an element, so false is written explicitly while null is
            // omitted.
            if (_sxs32Enabled.HasValue)
            {
                sxsElement = document.CreateElement("SXS_32_ENABLED");
                sxsElement.InnerText = _sxs32Enabled.Value.ToString().ToUpper();
                element.AppendChild(sxsElement);
            }

            if (_virtualServicesDisabled.HasValue)
            {
                servicesElement = document.CreateElement("VIRTUAL_SERVICES_DISABLED");
                servicesElement.InnerText = _virtualServicesDisabled.Value.ToString().ToUpper();
                element.AppendChild(servicesElement);
            }

            if (_virtualRegistryDisabled.HasValue)
            {
                registryElement = document.CreateElement("VIRTUAL_REGISTRY_DISABLED");
                registryElement.InnerText = _virtualRegistryDisabled.Value.ToString().ToUpper();
                element.AppendChild(registryElement);
            }

            if (_virtualFileSystemDisabled.HasValue)
            {
                fileSystemElement = document.CreateElement("VIRTUAL_FILE_SYSTEM_DISABLED");
                fileSystemElement.InnerText = _virtualFileSystemDisabled.Value.ToString().ToUpper();
                element.AppendChild(fileSystemElement);
            }

            // The pass-through flags follow the three disabled flags here, matching neither the
            // field order nor the read order.
            if (_virtualFileSystemPassthrough.HasValue)
            {
                fileSystemPassElement = document.CreateElement("VIRTUAL_FILE_SYSTEM_PASS_THROUGH");
                fileSystemPassElement.InnerText = _virtualFileSystemPassthrough.Value.ToString().ToUpper();
                element.AppendChild(fileSystemPassElement);
            }

            if (_virtualRegistryPassthrough.HasValue)
            {
                registryPassElement = document.CreateElement("VIRTUAL_REGISTRY_PASS_THROUGH");
                registryPassElement.InnerText = _virtualRegistryPassthrough.Value.ToString().ToUpper();
                element.AppendChild(registryPassElement);
            }

            if (_enforceVirtualRegistryAclsOnModify.HasValue)
            {
                enforceAclsElement = document.CreateElement("ENFORCE_ACLS_ON_VREG_MODIFY");
                enforceAclsElement.InnerText = _enforceVirtualRegistryAclsOnModify.Value.ToString().ToUpper();
                element.AppendChild(enforceAclsElement);
            }

            // Called last, after all set known flags have been appended.
            AddUnrecognizedElementsBack(element);

            return element;
        }

        /// <summary>
        /// Returns null for a null node. Each flag takes the first child with its tag; later
        /// duplicates are neither read nor passed to ProcessedElement.
        /// </summary>
        internal static OsdPoliciesElement Ⴃ(XmlNode node)
        {
            OsdPoliciesElement element = null;
            // This variable is the out target for every TryParse. It is copied into a field only
            // when TryParse succeeds, so a value left from an earlier child is never assigned by
            // mistake.
            bool parsed = false;
            XmlNode localInteractionNode = null, servicesNode = null, sxsNode = null, registryNode = null, fileSystemNode = null, fileSystemPassNode = null, registryPassNode = null, enforceAclsNode = null;

            if (node == null)
            {
                return null;
            }

            element = new OsdPoliciesElement();
            element.BeginElementParsing(node);

            localInteractionNode = node.SelectSingleNode("LOCAL_INTERACTION_ALLOWED");
            if (localInteractionNode != null)
            {
                // bool.TryParse ignores case and surrounding whitespace, so TRUE, true and " True
                // " all give true. Text such as yes, 1 or an empty element fails and leaves the
                // field null.
                if (bool.TryParse(localInteractionNode.InnerText, out parsed))
                {
                    element._localInteractionAllowed = new Nullable<bool>(parsed);
                }

                // Marked processed whether or not the text parsed.
                element.ProcessedElement(localInteractionNode);
            }

            servicesNode = node.SelectSingleNode("VIRTUAL_SERVICES_DISABLED");
            if (servicesNode != null)
            {
                // Same pattern as above: a failed parse keeps the field null, so Ⴄ later omits
                // VIRTUAL_SERVICES_DISABLED.
                if (bool.TryParse(servicesNode.InnerText, out parsed))
                {
                    element._virtualServicesDisabled = new Nullable<bool>(parsed);
                }

                element.ProcessedElement(servicesNode);
            }

            sxsNode = node.SelectSingleNode("SXS_32_ENABLED");
            if (sxsNode != null)
            {
                if (bool.TryParse(sxsNode.InnerText, out parsed))
                {
                    element._sxs32Enabled = new Nullable<bool>(parsed);
                }

                element.ProcessedElement(sxsNode);
            }

            registryNode = node.SelectSingleNode("VIRTUAL_REGISTRY_DISABLED");
            if (registryNode != null)
            {
                if (bool.TryParse(registryNode.InnerText, out parsed))
                {
                    element._virtualRegistryDisabled = new Nullable<bool>(parsed);
                }

                element.ProcessedElement(registryNode);
            }

            fileSystemNode = node.SelectSingleNode("VIRTUAL_FILE_SYSTEM_DISABLED");
            if (fileSystemNode != null)
            {
                if (bool.TryParse(fileSystemNode.InnerText, out parsed))
                {
                    element._virtualFileSystemDisabled = new Nullable<bool>(parsed);
                }

                element.ProcessedElement(fileSystemNode);
            }

            fileSystemPassNode = node.SelectSingleNode("VIRTUAL_FILE_SYSTEM_PASS_THROUGH");
            if (fileSystemPassNode != null)
            {
                // Example: a child holding FALSE sets the field to false, which Ⴄ writes back as
                // FALSE rather than omitting it.
                if (bool.TryParse(fileSystemPassNode.InnerText, out parsed))
                {
                    element._virtualFileSystemPassthrough = new Nullable<bool>(parsed);
                }

                element.ProcessedElement(fileSystemPassNode);
            }

            registryPassNode = node.SelectSingleNode("VIRTUAL_REGISTRY_PASS_THROUGH");
            if (registryPassNode != null)
            {
                // A blank VIRTUAL_REGISTRY_PASS_THROUGH element fails TryParse, so the field keeps
                // its null initializer.
                if (bool.TryParse(registryPassNode.InnerText, out parsed))
                {
                    element._virtualRegistryPassthrough = new Nullable<bool>(parsed);
                }

                element.ProcessedElement(registryPassNode);
            }
            enforceAclsNode = node.SelectSingleNode("ENFORCE_ACLS_ON_VREG_MODIFY");
            if (enforceAclsNode != null)
            {
                // Parsed with the same TryParse rules even though the tag name is shorter than the
                // property name.
                if (bool.TryParse(enforceAclsNode.InnerText, out parsed))
                {
                    element._enforceVirtualRegistryAclsOnModify = new Nullable<bool>(parsed);
                }

                element.ProcessedElement(enforceAclsNode);
            }

            // Called once, after all eight lookups have run.
            element.EndElementParsing();
            return element;
        }
    }
}
