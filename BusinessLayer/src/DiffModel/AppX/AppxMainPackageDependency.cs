/*
 * Holds the name and publisher of a main package dependency as XML attributes; the parameterless
 * constructor lets XmlSerializer create instances.
 */
using System.Xml.Serialization;

namespace BusinessLayer.DiffModel.AppX
{
    public class AppxMainPackageDependency
    {
        public AppxMainPackageDependency()
        {
        }

        public AppxMainPackageDependency(string name, string publisher)
        {
            Name = name;
            Publisher = publisher;
        }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Publisher")]
        public string Publisher { get; set; }
    }
}
