/*
 * Converts a shell "new item" menu entry between its manifest XML element and an object. The
 * parsing constructor chains to the public one, so every ParseableString property exists before
 * its Encoded text is assigned. It then walks the element's children to fill the properties.
 * ToXmlNode rebuilds the element through the owning package's helpers and writes only the values
 * that are set. Binary data is held as bytes in memory and as a hex string in XML.
 */
using System.Xml;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Represents a AppV ShellNew Menu Item
    /// </summary>
    public class ShellNewMenuAction : AppVPackageObjectBase
    {
        /// <summary>
        /// Maps both upper and lower case hex digits to their 4-bit values, so DataBinary text in
        /// either case decodes; any other character makes the SortedList indexer throw
        /// KeyNotFoundException.
        /// </summary>
        private static readonly SortedList<char, byte> s_hexMappings =
            new SortedList<char, byte>(new Dictionary<char, byte>() { { '0', 0x0 }, { '1', 0x1 }, { '2', 0x2 }, { '3', 0x3 }, { '4', 0x4 },
                                                                  { '5', 0x5 }, { '6', 0x6 }, { '7', 0x7 }, { '8', 0x8 }, { '9', 0x9 },
                                                                  { 'A', 0xA }, { 'B', 0xB }, { 'C', 0xC }, { 'D', 0xD }, { 'E', 0xE }, { 'F', 0xF },
                                                                  { 'a', 0xA }, { 'b', 0xB }, { 'c', 0xC }, { 'd', 0xD }, { 'e', 0xE }, { 'f', 0xF }});

        public ParseableString FileName { get; private set; }
        public ParseableString Command { get; private set; }
        public byte[] Data { get; set; }
        public bool? IsNullFile { get; set; }
        public ParseableString ItemName { get; private set; }
        public ParseableString IconPath { get; private set; }
        public ParseableString MenuText { get; private set; }
        public ComGuid Handler { get; set; }

        /// <summary>
        /// Creates all five ParseableString properties up front; their setters are private, so
        /// ToXmlNode can read Encoded without null checks.
        /// </summary>
        public ShellNewMenuAction(AppVPackage package)
        {
            SetPackage(package);

            FileName = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
            Command = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
            ItemName = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
            IconPath = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
            MenuText = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
            
        }

        /// <summary>
        /// FileExtension passes true for its ProgIdShellNewAction and false for its ShellNewAction,
        /// which selects the element name here.
        /// </summary>
        internal XmlNode ToXmlNode(string nsPrefix = "appv", bool progId = false)
        {


            XmlElement newNode =
                GetPackage().AppendElement(progId ? "ProgIdShellNew" : "ShellNew", null,
                    GetPackage().GetNamespaceMap()[nsPrefix], "appv");

            // A null IsNullFile omits the element. A set value is written in lower case, and
            // bool.TryParse accepts that on reload.
            if (IsNullFile.HasValue)
            {
                GetPackage().AppendElement("NullFile", newNode, null, "appv").InnerText = IsNullFile.Value.ToString().ToLowerInvariant();
            }

            if (!string.IsNullOrEmpty(Command.Encoded))
            {
                GetPackage().AppendElement("Command", newNode, null, "appv").InnerText = Command.Encoded;
            }

            if (!string.IsNullOrEmpty(FileName.Encoded))
            {
                GetPackage().AppendElement("FileName", newNode, null, "appv").InnerText = FileName.Encoded;
            }

            // An empty array still writes an empty DataBinary element, while null omits it.
            // Parsing maps empty text back to an empty array, so both cases round-trip.
            if (Data != null)
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in Data)
                {
                    // Each byte becomes two upper case digits, so {0x0A, 0xFF} is written as
                    // "0AFF".
                    hex.Append(b.ToString("X2"));
                }
                GetPackage().AppendElement("DataBinary", newNode, null, "appv").InnerText = hex.ToString();
            }

            if (!string.IsNullOrEmpty(ItemName.Encoded))
            {
                GetPackage().AppendElement("ItemName", newNode, null, "appv").InnerText = ItemName.Encoded;
            }

            if (!string.IsNullOrEmpty(IconPath.Encoded))
            {
                GetPackage().AppendElement("IconPath", newNode, null, "appv").InnerText = IconPath.Encoded;
            }

            if (!string.IsNullOrEmpty(MenuText.Encoded))
            {
                GetPackage().AppendElement("MenuText", newNode, null, "appv").InnerText = MenuText.Encoded;
            }

            if (!Handler.IsEmptyGuid)
            {
                GetPackage().AppendElement("Handler", newNode, null, "appv").InnerText = Handler.ToString();
            }


            return newNode;
        }

        /// <summary>
        /// Loads and parses an AppVShellNew from an XmlNode
        /// </summary>
        /// <param name="package"></param>
        /// <param name="node"></param>
        /// <param name="manager"></param>
        /// <param name="appvns"></param>
        internal ShellNewMenuAction(AppVPackage package, XmlNode node, XmlNamespaceManager manager, string appvns = "appv") : this(package)
        {
            // Children are matched by local name only, so their prefix and order do not matter;
            // unrecognised names are skipped.
            foreach (XmlNode child in node.ChildNodes)
            {
                string localName = child.LocalName;
                switch (localName)
                {
                    case "NullFile":
                        bool isNullFile = false;
                        // Text that is not "true" or "false" (any case) fails the whole parse with
                        // this exception rather than leaving IsNullFile null.
                        if (!bool.TryParse(child.InnerText, out isNullFile))
                        {
                            throw new InvalidAppxManifestElementDataException("appv:NullFile");
                        }
                        IsNullFile = isNullFile;
                        break;
                    case "Command":
                        Command.Encoded = child.InnerText;
                        break;
                    case "FileName":
                        FileName.Encoded = child.InnerText;
                        break;
                    case "DataBinary":
                        if (!string.IsNullOrEmpty(child.InnerText))
                        {
                            //try to decode it from a hex encoded string
                            string hexstr = child.InnerText;
                            // Two characters make one byte; with an odd length the last character
                            // is not read.
                            Data = new byte[hexstr.Length / 2];
                            for (int i = 0; i < Data.Length; i++)
                            {
                                // The first digit of each pair is shifted into the high nibble:
                                // "0AFF" gives (0<<4)+10 = 10 and (15<<4)+15 = 255.
                                Data[i] = (byte)((s_hexMappings[hexstr[i * 2]] << 4) + s_hexMappings[hexstr[i * 2 + 1]]);
                            }
                        }
                        else
                        {
                            Data = new byte[] {}; //empty array
                        }

                        break;
                    case "ItemName":
                        ItemName.Encoded = child.InnerText;
                        break;
                    case "IconPath":
                        IconPath.Encoded = child.InnerText;
                        break;
                    case "MenuText":
                        MenuText.Encoded = child.InnerText;
                        break;
                    case "Handler":
                        Handler = new ComGuid(child.InnerText);
                        break;
                }
            }
        }

    }
}
