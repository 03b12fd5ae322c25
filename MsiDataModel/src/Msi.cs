namespace MsiDataModel
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The tables of an msi file, read into memory.
    /// </summary>
    public class Msi
    {
        private Dictionary<string, MsiTable> tables = new Dictionary<string, MsiTable>();

        public string FileName { get; private set; }

        /// <summary>
        /// Reads the schema and the rows of every table but the system ones. Throws
        /// MsiOpenDatabaseException when the file can't be opened.
        /// </summary>
        public void Load(string filePath)
        {
            using (var reader = MsiReader.OpenMsi(filePath))
            {
                var schema = reader.GetSchema(filePath);
                foreach (var table in schema.Values.Where(t => !t.IsSystem))
                {
                    reader.ReadData(table);
                }

                this.tables = schema;
            }

            this.FileName = filePath;
        }

        /// <summary>
        /// The table of that name in any case, or null when the package has none.
        /// </summary>
        public MsiTable GetTable(string name)
        {
            MsiTable table;
            return this.tables.TryGetValue(name.ToLowerInvariant(), out table) ? table : null;
        }
    }
}
