/*
 * Holds one row of the Windows Installer Environment table and writes it to an open database
 * handle through DataHelper.SetData, with Environment as the key column.
 */
using System;
using BusinessLayer.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.Services
{
    internal class EnvironmentRecord : RecordBase, IRecord
    {
        [NotNullable]
        public Identifier Environment { get; set; }

        [NotNullable]
        public string Name { get; set; }

        public Formatted Value { get; set; }

        [NotNullable]
        public Identifier Component { get; set; }

        public EnvironmentRecord(Identifier environment, string name, Formatted value, Identifier component)
        {
            Environment = environment;
            Name = name;
            Value = value;
            Component = component;
        }

        public override string GetString()
        {
            // A null Value adds nothing, because string concatenation treats null as empty.
            return Name + Value;
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // All four columns are sent as strings. Environment and Component are marked
            // NotNullable and are converted without a null check, while a null Value is written as
            // an empty string.
            SqlConstructor[] items =
            {
                new SqlConstructor() { Field = "Environment", IsKey = true, Type = "Str", Value = Environment.ToString() },
                new SqlConstructor() { Field = "Name", IsKey = false, Type = "Str", Value = Name },
                new SqlConstructor() { Field = "Value", IsKey = false, Type = "Str", Value = (Value != null) ? Value.ToString() : string.Empty },
                new SqlConstructor() { Field = "Component_", IsKey = false, Type = "Str", Value = Component.ToString() },
            };
            return DataHelper.SetData(hDatabase, "Environment", items);
        }
    }
}
