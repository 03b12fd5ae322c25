/*
 * Reads and writes the FileSystem section of a package's XML. Reading hands the configuration node
 * to the base decoder. The manifest path builds a new FileSystem element, fills it through the
 * base encoder and appends it under the configurations node. The dynamic-configuration path
 * instead fills a FileSystem child already present in the module node.
 */
using System;
using System.Xml;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class VirtualFilesystemSubsystem : PackageIntegrationSubsystemsBase
    {
        internal VirtualFilesystemSubsystem(AppVPackage p_Package, String p_subsystemName) : base(p_Package, p_subsystemName) { }

        internal void ReadConfiguration(XmlNode configurationsNode, XmlNamespaceManager for_xmlNamespaceManagerNamespace)
        {
            base.DecodeConfiguration(configurationsNode, for_xmlNamespaceManagerNamespace);
        }

        internal void EncodeManifest(XmlNode configurationsNode, XmlNamespaceManager for_xmlNamespaceManagerNamespace)
        {
            if (this.Enabled == false)
            {
                // The element is built through the package so that it carries the namespace URI
                // mapped to the appv prefix.
                XmlElement contentElem = this.GetPackage().AppendElement("FileSystem", null, this.GetPackage().GetNamespaceMap()["appv"], "appv");

                this.EncodeConfiguration(contentElem, for_xmlNamespaceManagerNamespace);

                XmlHelper.AddNode(configurationsNode, contentElem, null, true);
            }
        }

        internal void EncodeDynamicConfiguration(XmlNode moduleNode, XmlNamespaceManager for_xmlNamespaceManagerNamespace)
        {
            // The appv prefix resolves through the given namespace manager.
            XmlNode contentElem = moduleNode.SelectSingleNode("appv:FileSystem", for_xmlNamespaceManagerNamespace);

            this.EncodeConfiguration(contentElem, for_xmlNamespaceManagerNamespace);
        }
    }
}
