using System.Xml.Serialization;

namespace BusinessLayer.DiffModel
{
    /// <summary>
    /// Common part of the captured system resources (services, drives, printers, adapters,
    /// environment variables, properties): id, name, capture state and inclusion.
    /// </summary>
    public abstract class BasicItem
    {
        [XmlAttribute("id")]
        public string ID { get; set; }

        [XmlAttribute("name")]
        public virtual string Name { get; set; }

        [XmlAttribute("si")]
        public State State { get; set; }

        [XmlAttribute("incl")]
        public IncExcl Included { get; set; }

        [XmlIgnore]
        public bool IsIncluded
        {
            get { return Included == IncExcl.Include; }
            set
            {
                var included = value ? IncExcl.Include : IncExcl.Exclude;
                if (Included != included)
                {
                    Included = included;
                    DiffFile.IsChanged = true;
                }
            }
        }
    }
}
