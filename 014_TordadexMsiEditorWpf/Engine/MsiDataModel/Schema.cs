namespace Tordadex.MsiEditor.MsiDataModel.Schema
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// A code page a package may use.
    /// </summary>
    public class CodePage
    {
        [XmlAttribute("code")]
        public int Code { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        public override string ToString()
        {
            return $"{Code} - {Name}";
        }
    }

    /// <summary>A column of a schema table ("type" as msi.dll writes it, e.g. "s72", "I2", "v0").</summary>
    public class SchemaColumn
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("number")]
        public int Number { get; set; }

        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlAttribute("key")]
        public bool IsKey { get; set; }
    }

    public class SchemaTable
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlElement("column")]
        public List<SchemaColumn> Columns { get; set; }
    }

    /// <summary>The standard tables of one installer schema version.</summary>
    public class SchemaInfo
    {
        [XmlAttribute("minschema")]
        public short MinSchema { get; set; }

        [XmlElement("table")]
        public List<SchemaTable> Tables { get; set; }
    }

    /// <summary>
    /// Templates\MsiSchemas.xml: the standard tables of each schema version and the code pages
    /// (the generator reads the same file for its tables).
    /// </summary>
    [XmlRoot("schemas")]
    public class SchemaStorage
    {
        [XmlElement("schema")]
        public List<SchemaInfo> Schemas { get; set; } = new List<SchemaInfo>();

        [XmlArray("codepages")]
        [XmlArrayItem("codepage")]
        public List<CodePage> CodePages { get; set; } = new List<CodePage>();

        [XmlIgnore]
        public IEnumerable<short> AvailableSchemas => Schemas.Select(s => s.MinSchema);

        /// <summary>Gets a table of the latest schema that has it, or null.</summary>
        public SchemaTable GetTable(string name)
        {
            return Schemas.OrderByDescending(s => s.MinSchema).SelectMany(s => s.Tables).FirstOrDefault(t => t.Name == name);
        }

        public static SchemaStorage Load(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (SchemaStorage)new XmlSerializer(typeof(SchemaStorage)).Deserialize(stream);
            }
        }
    }

    /// <summary>
    /// Holds the schema the editor knows (null when Templates\MsiSchemas.xml is missing).
    /// </summary>
    public static class TableBase
    {
        public static SchemaStorage SchemaStorage { get; } = LoadDefault();

        private static SchemaStorage LoadDefault()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "MsiSchemas.xml");
            return File.Exists(path) ? SchemaStorage.Load(path) : null;
        }
    }
}
