using System.Xml.Serialization;

namespace BusinessLayer.DiffModel.AppX
{
    /// <summary>
    /// Device family entry for the manifest; an empty version becomes 0.0.0.0.
    /// </summary>
    public class AppxTargetDeviceFamily
    {
        public const string DefaultVersion = "0.0.0.0";

        /// <summary>
        /// Needed by XmlSerializer, and leaves every field null.
        /// </summary>
        public AppxTargetDeviceFamily()
        {
        }

        public AppxTargetDeviceFamily(string name, string min, string max)
        {
            FamilyName = name;
            MinVersion = string.IsNullOrEmpty(min) ? DefaultVersion : min;
            MaxVersionTested = string.IsNullOrEmpty(max) ? DefaultVersion : max;
        }

        [XmlAttribute("Name")]
        public string FamilyName { get; set; }

        [XmlAttribute("MaxVersionTested")]
        public string MaxVersionTested { get; set; }

        [XmlAttribute("MinVersion")]
        public string MinVersion { get; set; }
    }
}
