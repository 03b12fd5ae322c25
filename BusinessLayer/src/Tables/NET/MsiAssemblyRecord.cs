/*
 * Holds one MsiAssembly row and writes its component, feature, manifest, application file and
 * attribute flags to the MSI database. The component is the only key column.
 */
using System;
using DataLayer;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;
using BusinessLayer.Utils;

namespace BusinessLayer.Tables.NET
{
    internal class MsiAssemblyRecord : RecordBase
    {
        [NotNullable]
        public Identifier Component_ { get; set; }

        /// <summary>
        /// The add methods leave this unset, and MsiAssembly.Fill assigns it later. WriteToMSIDB
        /// calls ToString on it, so Fill has to run before writing.
        /// </summary>
        [NotNullable]
        public Identifier Feature_ { get; set; }

        public Identifier File_Manifest { get; set; }
        public Identifier FileApplication { get; set; }

        public MsiAssemblyAttributes Attributes { get; set; }

        public override string GetString()
        {
            return "";
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // A null manifest or application file is written as an empty string. The attribute
            // flags are written as their short numeric value.
            var mainSql = new[]
                {
                    new DataHelper.SqlConstructor() {Field = "Component_", IsKey = true, Type = "Str", Value = Component_.ToString()},
                    new DataHelper.SqlConstructor() {Field = "Feature_", IsKey = false, Type = "Str", Value = Feature_.ToString()},
                    new DataHelper.SqlConstructor() {Field = "File_Manifest", IsKey = false, Type = "Str", Value = File_Manifest != null ? File_Manifest.ToString() : string.Empty},
                    new DataHelper.SqlConstructor() {Field = "File_Application", IsKey = false, Type = "Str", Value = FileApplication != null ? FileApplication.ToString(): string.Empty},
                    new DataHelper.SqlConstructor() {Field = "Attributes", IsKey = false, Type = "Num", Value = ((short)Attributes).ToString()}
                };
            return DataHelper.SetData(hDatabase, "MsiAssembly", mainSql);
        }
    }
}
