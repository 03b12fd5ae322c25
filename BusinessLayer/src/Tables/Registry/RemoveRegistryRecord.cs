/*
 * Holds one row of the Windows Installer RemoveRegistry table and writes it back with
 * DataHelper.SetData. Its properties are plain, so the row is written straight from their current
 * values.
 */
using BusinessLayer.Utils;
using static DataLayer.DataHelper;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;
using System;
using DataLayer;

namespace BusinessLayer.Tables.Registry
{
    class RemoveRegistryRecord : RecordBase, IRecord
    {
        [NotNullable]
        public Identifier RemoveRegistry { get; set; }

        [NotNullable]
        public RegistryRoots Root { get; set; }

        [NotNullable]
        public RegPath Key { get; set; }

        public Formatted Name { get; set; }

        [NotNullable]
        public Identifier Component_ { get; set; }
        /// <summary>
        /// Copies the arguments as given; Name may be null, while the other columns are marked not
        /// nullable.
        /// </summary>
        public RemoveRegistryRecord(Identifier registry, RegistryRoots root, RegPath key, Formatted name, Identifier component)
        {
            RemoveRegistry = registry;
            Root = root;
            Key = key;
            Name = name;
            Component_ = component;
        }

        public override string GetString()
        {
            // A null Name yields an empty string.
            return Name != null ? Name.ToString() : string.Empty;
        }

        public override VALVINEX.Common.MsiDllWrapper.MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // RemoveRegistry is the only key column. Root is written as its integer value using
            // the current culture, and a null Name as an empty string.
            SqlConstructor[] columns =
            {
                new SqlConstructor {Field = "RemoveRegistry", IsKey = true, Type = "Str", Value = RemoveRegistry.ToString()},
                new SqlConstructor {Field = "Root", IsKey = false, Type = "Str", Value = ((int)Root).ToString()},
                new SqlConstructor {Field = "Key", IsKey = false, Type = "Str", Value = Key.ToString()},
                new SqlConstructor {Field = "Name", IsKey = false, Type = "Str", Value = Name != null ? Name.ToString() : string.Empty},
                new SqlConstructor {Field = "Component_", IsKey = false, Type = "Str", Value = Component_.ToString()}
            };

            // The table name is passed without backquotes and with no persist action, whatever the
            // package type.
            return DataHelper.SetData(hDatabase, "RemoveRegistry", columns);
        }
    }
}
