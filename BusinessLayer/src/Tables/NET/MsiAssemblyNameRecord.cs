/*
 * Holds one MsiAssemblyName row and writes it to the MSI database, with the component and the
 * attribute name as key columns.
 */
using System;
using DataLayer;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.NET
{
    internal class MsiAssemblyNameRecord : RecordBase
    {
        public Identifier Component { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Only the component is checked for null; the name and value are stored as given.
        /// </summary>
        public MsiAssemblyNameRecord(Identifier component, string name, string value)
        {
            if (component == null)
                throw new ArgumentNullException("component");

            Component = component;
            Name = name;
            Value = value;
        }

        public override string ToString()
        {
            return $"{Component}, {Name}={Value}";
        }

        /// <summary>
        /// Joins name and value with no separator, so Version with value 1.0 gives Version1.0.
        /// </summary>
        public override string GetString()
        {
            return Name + Value;
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            var mainSql = new[]
                {
                    new DataHelper.SqlConstructor() {Field = "Component_", IsKey = true, Type = "Str", Value = Component.ToString()},
                    new DataHelper.SqlConstructor() {Field = "Name", IsKey = true, Type = "Str", Value = Name},
                    new DataHelper.SqlConstructor() {Field = "Value", IsKey = false, Type = "Str", Value = Value}
                };
            return DataHelper.SetData(hDatabase, "MsiAssemblyName", mainSql);
        }
    }
}
