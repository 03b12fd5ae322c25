/*
 * Describes one application as XML attributes: name, version, path, an inclusion flag, three flags
 * telling whether shortcuts, Fta or protocols use it, and a list of its shortcuts.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using BusinessLayer.Configurations;
using BusinessLayer.Common;
using BusinessLayer.DiffModel.AppSettings;

namespace BusinessLayer.DiffModel.AppV
{
    [XmlRoot("applicationModel")]
    public class ApplicationModel
    {
        /// <summary>
        /// XmlSerializer uses this constructor; Shortcuts stays null until it is set or
        /// deserialized.
        /// </summary>
        public ApplicationModel()
        {
        }

        [XmlAttribute("applcationName")]
        public string Name { get; set; }

        [XmlAttribute("applicationVersion")]
        public string Version { get; set; }

        [XmlAttribute("applicationPath")]
        public string Path { get; set; }

        [XmlIgnore]
        public bool IsLinkedWithProtocol
        {
            // Not serialized; true only for an application used by protocols and by neither
            // shortcuts nor Fta.
            get { return IsUsedByProtocols && !IsUsedByShortcuts && !IsUsedByFta; }
        }

        [XmlAttribute("isUsedByShortcuts")]
        public bool IsUsedByShortcuts { get; set; }

        [XmlAttribute("isUsedByFta")]
        public bool IsUsedByFta { get; set; }

        [XmlAttribute("isUsedByProtocols")]
        public bool IsUsedByProtocols { get; set; }

        [XmlAttribute("applicationIsIncluded")]
        public bool IsIncluded { get; set; }

        [XmlArray("shortcuts")]
        [XmlArrayItem("appvshortcut")]
        public List<AppvShortcut> Shortcuts { get; set; }
    }
}
