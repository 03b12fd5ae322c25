namespace Tordadex.MsiEditor.MsiDataModel.Schema
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// A code page a package may use.
    /// </summary>
    public class CodePage
    {
        public int Code { get; set; }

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
    /// Templates\MsiSchemas.xml (the generator's file): the standard tables of each schema version;
    /// Templates\CodePages.xml: the schema versions and code pages a package may name.
    /// </summary>
    [XmlRoot("schemas")]
    public class SchemaStorage
    {
        [XmlElement("schema")]
        public List<SchemaInfo> Schemas { get; set; } = new List<SchemaInfo>();

        [XmlIgnore]
        public List<CodePage> CodePages { get; private set; } = new List<CodePage>();

        [XmlIgnore]
        public List<short> AvailableSchemas { get; private set; } = new List<short>();

        /// <summary>Gets a table of the latest schema that has it, or null.</summary>
        public SchemaTable GetTable(string name)
        {
            return Schemas.OrderByDescending(s => s.MinSchema).SelectMany(s => s.Tables).FirstOrDefault(t => t.Name == name);
        }

        public static SchemaStorage Load(string schemaPath, string codePagesPath)
        {
            SchemaStorage storage;
            using (var stream = File.OpenRead(schemaPath))
            {
                storage = (SchemaStorage)new XmlSerializer(typeof(SchemaStorage)).Deserialize(stream);
            }

            var data = XDocument.Load(codePagesPath).Root;
            storage.AvailableSchemas = data.Elements("schema").Select(e => (short)(int)e.Attribute("version")).ToList();
            storage.CodePages = data.Elements("codepage").Select(e => new CodePage { Code = (int)e.Attribute("code"), Name = (string)e.Attribute("name") }).ToList();
            return storage;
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
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates");
            var path = Path.Combine(folder, "MsiSchemas.xml");
            return File.Exists(path) ? SchemaStorage.Load(path, Path.Combine(folder, "CodePages.xml")) : null;
        }
    }
}
