/*
 * Models one shell extension handler entry of a package and converts it to and from a manifest
 * "Class" XML element. The XML constructor chains to the package constructor, which attaches the
 * package and defaults the handler target to "*". It then replaces that target with the element's
 * text and reads the optional Name and Bitness attributes. ToXmlNode does the reverse: it builds a
 * "Class" element through the package, writes the target as text and adds each attribute only when
 * it has a value. Bitness appears in the XML as "32" or "64" and maps to the two enum values.
 */
using Lorvevo.LibV.Exceptions;
using Helpers;
using System;
using System.Xml;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class ShellExtensionHandlerRegistration : AppVPackageObjectBase
    {
        private string mHandlerFor;
        private string mEntryName;
        private ShellExtensionBitness? mBitness;

        public string HandlerFor
        {
            get { return this.mHandlerFor; }
            set
            {
                // Only the handler target is required to be non-empty. The constructors assign the
                // field directly and bypass this check, so the XML constructor checks the element
                // text itself.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("Shell extension registration cannot be associated with empty or null", "value");
                }

                this.mHandlerFor = value;
            }
        }

        public string EntryName
        {
            get { return this.mEntryName; }
            set { this.mEntryName = value; }
        }

        public ShellExtensionBitness? Bitness
        {
            get { return this.mBitness; }
            set { this.mBitness = value; }
        }

        public ShellExtensionHandlerRegistration(AppVPackage package)
        {
            this.SetPackage(package);
            // A new registration targets "*" until a caller sets HandlerFor or the XML constructor
            // overwrites it.
            this.mHandlerFor = "*";
        }

        internal ShellExtensionHandlerRegistration(AppVPackage package,
                                                   XmlNode shellExtensionXmlNode,
                                                   XmlNamespaceManager namespaceManager)
            : this(package)
        {
            // An element with no text is rejected before any field is read from it, and the error
            // names the "Class" element.
            if (string.IsNullOrEmpty(shellExtensionXmlNode.InnerText))
            {
                throw new InvalidAppxManifestElementDataException("Class");
            }

            this.mHandlerFor = shellExtensionXmlNode.InnerText;

            //
            // Class can optionally define Name
            //

            if (XmlHelper.HasAttribute(shellExtensionXmlNode, "Name"))
            {
                this.EntryName = XmlHelper.GetStringAttribute(shellExtensionXmlNode,
                                                              "Name",
                                                              null);
            }

            //
            // Class can optionally define Bitness
            //

            if (XmlHelper.HasAttribute(shellExtensionXmlNode, "Bitness"))
            {
                string bitness = XmlHelper.GetStringAttribute(shellExtensionXmlNode,
                                                              "Bitness",
                                                              null);

                // Only the exact strings "32" and "64" are accepted, so a value such as "x64"
                // throws with the attribute name and value. Without the attribute, Bitness stays
                // null.
                switch (bitness)
                {
                    case "32":
                        this.Bitness = ShellExtensionBitness.Bitness32;
                        break;

                    case "64":
                        this.Bitness = ShellExtensionBitness.Bitness64;
                        break;

                    default:
                        throw new InvalidAppxManifestAttributeDataException("Bitness", bitness);
                }
            }
        }

        internal XmlNode ToXmlNode(string appxManifestTargetNamespace = "appv1.1")
        {
            // The key selects a namespace URI from the package's namespace map, and the element is
            // created with the "appv" prefix.
            XmlElement elementNode = this.GetPackage().AppendElement("Class",
                                                                     null,
                                                                     this.GetPackage().GetNamespaceMap()[appxManifestTargetNamespace],
                                                                     "appv");

            elementNode.InnerText = this.HandlerFor;

            // An empty name is omitted, so a Name="" read from XML is not written back.
            if (!string.IsNullOrEmpty(this.EntryName))
            {
                XmlHelper.AddStringAttribute(elementNode, "Name", this.EntryName, null);
            }

            if (this.Bitness.HasValue)
            {
                // Any value other than Bitness32 is written as "64".
                XmlHelper.AddStringAttribute(elementNode, "Bitness", ((this.Bitness.Value == ShellExtensionBitness.Bitness32) ? "32" : "64"), null);
            }

            return elementNode;
        }
    }
}
