/*
 * Serializable pair of a directory id and its resolved path, written as attributes of a "dir"
 * element. The parameterless constructor starts both as empty strings, and AlreadyUsed is not
 * serialized.
 */
using System.Diagnostics;
using System.Xml.Serialization;

namespace BusinessLayer.Utils.MachineConfiguration
{
	[DebuggerDisplay("CustomDir: \"{DirId}\"")]
	[XmlRoot(ElementName = "dir")]
	public class MachineDirectory
	{
		public MachineDirectory()
		{
			DirId = string.Empty;
			FullPath = string.Empty;
		}
		public MachineDirectory(string dirId, string fullPath)
		{
			DirId = dirId;
			FullPath = fullPath;
		}

		[XmlAttribute("id")]
		public string DirId { get; set; }

		[XmlAttribute("path")]
		public string FullPath { get; set; }

		[XmlIgnore]
		public bool AlreadyUsed { get; set; }
	}
}
