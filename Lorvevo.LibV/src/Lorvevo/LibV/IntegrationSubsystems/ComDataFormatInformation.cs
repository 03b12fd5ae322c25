/*
 * Holds a COM DataFormat element: a default format string plus a map from integer index to format
 * value. The parsing constructor fills Default and Formats from manifest children and rejects
 * missing, non-numeric or repeated indices. ToXml writes them back as a Default element, then one
 * Format per entry with Index and Value children. Both constructors go through the public one, so
 * Formats is never null.
 */
namespace Lorvevo.LibV.IntegrationSubsystems
{
	using System;
	using System.Collections.Generic;
	using System.Xml;
	using System.Globalization;
	using Exceptions;

    /// <summary>
    /// Developer: The DataFormat element describes the COM clipboard formats used by the server.
    /// </summary>
    public class ComDataFormatInformation
        : AppVPackageObjectBase
    {
        /// <summary>
        /// Backing field for Default. It is null until a manifest Default child or a caller sets
        /// it.
        /// </summary>
        string defaultFormat;
        /// <summary>
        /// Gets or sets the default readable and writable format.
        /// This defines the native format used on the machine when committing or sharing.
        /// </summary>
        public string Default
        {
            get
            {
                return defaultFormat;
            }
            set
            {
                defaultFormat = value;
            }
        }
        
        /// <summary>
        /// Gets or sets the collection of all supported formats and this format used.
        /// </summary>
        public IDictionary<int, string> Formats
        {
            get;
            // Callers edit the dictionary in place; only the constructors replace it.
            private set;
        }

        internal XmlNode ToXml(string targetNamespacePrefix = "appv")
        {            
            XmlElement dataFormatNode = GetPackage().AppendElement("DataFormat", null, GetPackage().GetNamespaceMap()[targetNamespacePrefix], "appv");

            // Although this is a required element, we don't want to throw
            // since it won't impact the actual generation of the appx manifest.
            GetPackage().AppendElement("Default", dataFormatNode, null, "appv").InnerText = Default;

            XmlElement formatsNode = GetPackage().AppendElement("Formats", dataFormatNode, null, "appv");

            // Keys come from the SortedList in ascending order, so formats parsed as indices 3
            // then 1 are written as 1 then 3.
            foreach (int formatIndex in Formats.Keys)
            {
                XmlElement formatNode = GetPackage().AppendElement("Format", formatsNode, null, "appv");
                // Invariant culture keeps the Index text independent of the current culture's
                // number format.
                GetPackage().AppendElement("Index", formatNode, null, "appv").InnerText = formatIndex.ToString(CultureInfo.InvariantCulture);
                GetPackage().AppendElement("Value", formatNode, null, "appv").InnerText = Formats[formatIndex];
            }

            return dataFormatNode;
        }
        
        /// <summary>
        /// Constructs a new ComDataFormatInformation instance
        /// </summary>
        public ComDataFormatInformation(AppVPackage package)
        {
            SetPackage(package);
            // SortedList keeps keys ordered and unique, which fixes the element order that ToXml
            // produces.
            Formats = new SortedList<int, string>();
        }

        /// <summary>
        /// Children are matched on local name only, so any prefix works at this level. Format,
        /// Index and Value are found through the appv prefix, so nsMgr must map it. Unknown
        /// children are skipped, and a repeated Default keeps the last one.
        /// </summary>
        internal ComDataFormatInformation(AppVPackage package, XmlNode manifestNode, XmlNamespaceManager nsMgr)
            : this(package)
        {
            foreach (XmlNode node in manifestNode.ChildNodes)
            {
                switch (node.LocalName)
                {
                    case "Default":
                        Default = node.InnerText;
                        break;
                    case "Formats":
                        XmlNodeList formatNodes = node.SelectNodes("appv:Format", nsMgr);
                        if (formatNodes == null)
                        {
                            break;
                        }

                        foreach (XmlNode valueNode in formatNodes)
                        {
                            int valueIndex = 0;

                            XmlNode valueIndexNode = valueNode.SelectSingleNode("appv:Index", nsMgr);

                            if (valueIndexNode != null)
                            {
                                if (!Int32.TryParse(valueIndexNode.InnerText, out valueIndex))
                                {
                                    throw new InvalidAppxManifestElementDataException("appv:Index");
                                }

                                // This check runs before Add because SortedList.Add would
                                // otherwise throw ArgumentException on a repeated key; here a
                                // repeat is reported as bad manifest data instead.
                                if (Formats.ContainsKey(valueIndex))
                                {
                                    throw new InvalidAppxManifestElementDataException("appv:Index");
                                }
                            }
                            else
                            {
                                throw new MissingAppxManifestElementException("appv:Index");
                            }

                            // Index is validated before Value, so an entry missing both is
                            // reported as missing its Index.
                            XmlNode valueValueNode = valueNode.SelectSingleNode("appv:Value", nsMgr);
                            if (valueValueNode == null)
                            {
                                throw new MissingAppxManifestElementException("appv:Value");
                            }

                            Formats.Add(valueIndex, valueValueNode.InnerText);
                        }

                        break;
                }
            }
        }
    }
}
