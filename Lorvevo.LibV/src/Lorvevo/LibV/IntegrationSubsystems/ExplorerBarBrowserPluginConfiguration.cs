/*
 * Holds the per-bitness settings of an explorer bar, a Register flag and an optional bar size, and
 * reads them from or writes them to one x86 or x64 element. The size is stored as a hex-encoded
 * 64-bit integer in a BarSize child, and Register is an attribute.
 */
using System;
using Lorvevo.LibV.Exceptions;
using Helpers;
using System.Xml;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class ExplorerBarBrowserPluginConfiguration : AppVPackageObjectBase {

        /// <summary>
        /// A null size means no BarSize element is read or written.
        /// </summary>
        public Int64? Size { get; set; }
        /// <summary>
        /// Defaults to true, and this value stays when the Register attribute is absent.
        /// </summary>
        public bool Register { get; set; }

        public ExplorerBarBrowserPluginConfiguration(AppVPackage package)
        {
            SetPackage(package);
            Register = true;
        }

        internal ExplorerBarBrowserPluginConfiguration(AppVPackage package, XmlNode bitSpecificNode, XmlNamespaceManager nsManager) : this(package)
        {
            XmlNode sizeNode = bitSpecificNode.SelectSingleNode("appv1.1:BarSize", nsManager);
            if (sizeNode != null)
            {
                // At least 8 decoded bytes are required and only the first 8 are used.
                // BitConverter uses the machine's byte order both here and when writing.
                byte[] decodedBytes = ByteEncoding.HexToBytes(sizeNode.InnerText);
                if (decodedBytes == null || decodedBytes.Length < 8)
                {
                    throw new InvalidAppxManifestElementDataException("BarSize", sizeNode.InnerText);
                }
                Size = BitConverter.ToInt64(decodedBytes, 0);
            }

            if (XmlHelper.HasAttributeData(bitSpecificNode, "Register"))
            {
                bool registerBoolVal = false;
                // bool.TryParse accepts "true" or "false" in any letter case, and any other text
                // throws.
                if (!bool.TryParse(XmlHelper.AttributeValue(bitSpecificNode, "Register", null), out registerBoolVal))
                {
                    throw new InvalidAppxManifestAttributeDataException("Register", XmlHelper.AttributeValue(bitSpecificNode, "Register", null));
                }
                Register = registerBoolVal;
            }
        }

        internal XmlNode ToXmlForBitness(BrowserPluginBitness bitness, string nsPrefix = "appvsp2") {

            // Only Bitness32 maps to x86; any other bitness value is written as x64.
            var bitSpecificNode = GetPackage().AppendElement(bitness == BrowserPluginBitness.Bitness32 ? "x86" : "x64", null, GetPackage().GetNamespaceMap()[nsPrefix], "appv");
            XmlHelper.SetAttributeData(bitSpecificNode, "Register", Register ? "true" : "false", null);
            
            if (this.Size != null)
            {
                XmlElement sizeNode = GetPackage().AppendElement("BarSize", bitSpecificNode, null, "appv");
                // GetBytes on an Int64 gives exactly 8 bytes, so the written value passes the
                // length check when read back.
                sizeNode.InnerText = ByteEncoding.BytesToHex(BitConverter.GetBytes(Size.Value));
            }

            return bitSpecificNode;
        }
    }
}
