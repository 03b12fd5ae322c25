/*
 * Holds the per-bitness settings of a toolbar, an optional Name and a Register flag, and reads or
 * writes them as one x86 or x64 element. Register is an attribute and Name is a child element.
 */
using System;
using Lorvevo.LibV.Exceptions;
using Helpers;
using System.Xml;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class ToolbarBrowserPluginConfiguration : AppVPackageObjectBase {

        /// <summary>
        /// Optional; it stays null when the Name element is missing.
        /// </summary>
        public String Name { get; set; }
        /// <summary>
        /// Defaults to true when the Register attribute is absent.
        /// </summary>
        public bool Register { get; set; }

        public ToolbarBrowserPluginConfiguration(AppVPackage package)
        {
            SetPackage(package);
            Register = true;
        }

        internal ToolbarBrowserPluginConfiguration(AppVPackage package, XmlNode bitSpecificNode, XmlNamespaceManager nsManager) : this(package)
        {
            XmlNode nameNode = bitSpecificNode.SelectSingleNode("appv1.1:Name", nsManager);
            if (nameNode != null)
            {
                this.Name = nameNode.InnerText;
            }

            if (XmlHelper.HasAttributeData(bitSpecificNode, "Register"))
            {
                bool registerBoolVal = false;
                // Text that is not "true" or "false" in some letter case throws instead of falling
                // back to the default.
                if (!bool.TryParse(XmlHelper.AttributeValue(bitSpecificNode, "Register", null), out registerBoolVal))
                {
                    throw new InvalidAppxManifestAttributeDataException("Register", XmlHelper.AttributeValue(bitSpecificNode, "Register", null));
                }
                Register = registerBoolVal;
            }
        }

        internal XmlNode ToXmlForBitness(BrowserPluginBitness bitness, string nsPrefix = "appvsp2") {

            var bitSpecificNode = GetPackage().AppendElement(bitness == BrowserPluginBitness.Bitness32 ? "x86" : "x64", null, GetPackage().GetNamespaceMap()[nsPrefix], "appv");
            XmlHelper.SetAttributeData(bitSpecificNode, "Register", Register ? "true" : "false", null);

            // Only a null name is left out; an empty string is still written as an empty Name
            // element.
            if (this.Name != null)
            {
                XmlElement nameNode = GetPackage().AppendElement("Name", bitSpecificNode, null, "appv");
                nameNode.InnerText = this.Name;
            }

            return bitSpecificNode;
        }
    }
}
