/*
 * Represents one Component table row: its identifier, GUID, directory, attribute flags, condition
 * and key path. It writes the row to an MSI database handle through DataHelper.SetData. The
 * Component class creates these records and later changes KeyPath, Attributes and PersistAction on
 * them. WriteToMSIDB turns each property into a string column value, and null optional values
 * become empty strings.
 */
using BusinessLayer.Configurations;
using BusinessLayer.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.Core
{
    internal class ComponentRecord : RecordBase, IRecord
    {
        /// <summary>
        /// Component and Directory are marked NotNullable, and WriteToMSIDB calls ToString on both
        /// without a null check.
        /// </summary>
        [NotNullable] public Identifier Component { get; set; }
        /// <summary>
        /// Null when a parsed row had an empty GUID; such a value is written back as an empty
        /// string.
        /// </summary>
        public Guid ComponentId { get; set; }
        [NotNullable] public Identifier Directory { get; set; }
        public ComponentAttributes Attributes { get; set; }
        public Condition Condition { get; set; }
        public Identifier KeyPath { get; set; }

        /// <summary>
        /// True only when the registry key path bit is set; otherwise the KeyPath refers to a File
        /// row.
        /// </summary>
        public bool IsRegistryKeyPath { get { return (Attributes & ComponentAttributes.Registry_KeyPath) == ComponentAttributes.Registry_KeyPath; } }

        /// <summary>
        /// Condition and keyPath default to null, and WriteToMSIDB writes either one as an empty
        /// string when it is null.
        /// </summary>
        public ComponentRecord(Identifier component, Guid componentId, Identifier directory, ComponentAttributes attributes, Condition condition = null, Identifier keyPath = null)
        {
            Component = component;
            ComponentId = componentId;
            Directory = directory;
            Attributes = attributes;
            Condition = condition;
            KeyPath = keyPath;
        }

        /// <summary>
        /// An absent condition is shown as an empty string rather than null.
        /// </summary>
        public override string GetString()
        {
            if (Condition == null) return string.Empty;
            return Condition.ToString();
        }

        public override MSIERROR WriteToMSIDB(System.IntPtr hDatabase)
        {
            // Attributes is written as its short value, the same width that Component.Parse casts
            // the column to when reading.
            var row = new SqlConstructor[] { 
            new SqlConstructor { Field = "Component", IsKey = true, Type =  "Str", Value = Component.ToString() },
            new SqlConstructor { Field = "ComponentId", IsKey = false, Type =  "Str", Value = (ComponentId != null)?ComponentId.ToString():string.Empty},
            new SqlConstructor { Field = "Directory_", IsKey = false, Type =  "Str", Value = Directory.ToString() },
            new SqlConstructor { Field = "Attributes", IsKey = false, Type =  "Num", Value = ((short)Attributes).ToString() },
            new SqlConstructor { Field = "Condition", IsKey = false, Type =  "Str", Value = (Condition != null)?Condition.ToString():string.Empty},
            new SqlConstructor { Field = "KeyPath", IsKey = false, Type =  "Str", Value = (KeyPath != null)?KeyPath.ToString() : string.Empty}};

            // Transforms need the persist action to record the kind of change; a plain database
            // write ignores it.
            if (DB.PackageType == PackageType.Mst)
                return DataHelper.SetData(hDatabase, "Component", row, PersistAction);
            return DataHelper.SetData(hDatabase, "Component", row);
        }
    }
}
