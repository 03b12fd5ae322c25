/*
 * Holds the REGKEY children of a REGISTRY element as a list and converts them to and from XML.
 * Parsing turns every REGKEY child into its own element object between BeginElementParsing and
 * EndElementParsing. Writing emits the keys in list order and then calls
 * AddUnrecognizedElementsBack.
 */
namespace LorveVo.LibV.Metadata.Osd
{
	using System.Collections.Generic;
	using System.Xml;

	public class OsdRegistryElement : OsdElementBase
	{
		#region	§2.6.1 Constructors

		public OsdRegistryElement()
		{
			registryKeys = new List<OsdRegkeyElement>();
		}

		#endregion

		#region	§2.6.2 Public Properties

		/// <summary>
		/// The property has only a getter, so callers add or remove keys through the returned list,
		/// which the constructor creates.
		/// </summary>
		public IList<OsdRegkeyElement> RegistryKeys
		{
			get
			{
				return this.registryKeys;
			}
		}

		#endregion

		#region	§2.6.3 Methods

		internal XmlElement ToXmlDocumentNode(XmlDocument xmlDocument)
		{
			XmlElement registryElement = xmlDocument.CreateElement("REGISTRY");

				if (registryKeys != null)
					foreach (OsdRegkeyElement regkeyElement in registryKeys)
					{
						registryElement.AppendChild(regkeyElement.ToXmlDocumentNode(xmlDocument));
					}

			this.AddUnrecognizedElementsBack(registryElement);

			return registryElement;
		}

		internal static OsdRegistryElement ParseFromXmlDocumentNode(XmlNode registryElement)
		{
			if (registryElement == null)
				return null;

			OsdRegistryElement registry = new OsdRegistryElement();
			registry.BeginElementParsing(registryElement);

			// The document order of the REGKEY nodes is kept in the list and therefore on output.
			XmlNodeList regkeyNodes = registryElement.SelectNodes("REGKEY");
			foreach (XmlNode regkeyNode in regkeyNodes)
			{
				registry.registryKeys.Add(OsdRegkeyElement.ParseFromXmlDocumentNode(regkeyNode));
				registry.ProcessedElement(regkeyNode);
			}

			registry.EndElementParsing();

			return registry;
		}

		#endregion
		private IList<OsdRegkeyElement> registryKeys;
	}
}
