/*
 * Serializable environment entry: the name, the value, and whether it came from user or process
 * scope rather than machine scope.
 */
using System.Xml.Serialization;

namespace BusinessLayer.Utils.MachineConfiguration
{
	[XmlRoot(ElementName = "env")]
	public class MachineEnvironment
	{
		[XmlAttribute("id")]
		public string Name { get; set; }

		[XmlAttribute("value")]
		public string Value { get; set; }

		[XmlAttribute("user")]
		public bool IsPerUser { get; set; }
	}
}
