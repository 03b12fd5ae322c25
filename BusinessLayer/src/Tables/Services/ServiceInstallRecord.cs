/*
 * Holds one row of the Windows Installer ServiceInstall table and writes its 13 columns to an open
 * database handle. ServiceInstall is the key column. For transform packages the record's
 * PersistAction is passed along with the column values.
 */
using BusinessLayer.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;
using System;

namespace BusinessLayer.Tables.Services
{
    internal class ServiceInstallRecord : RecordBase, IRecord
    {
        /// <summary>
        /// Key column, converted without a null check when written.
        /// </summary>
        [NotNullable]
        public Identifier ServiceInstall { get; set; }

        [NotNullable]
        public Formatted Name { get; set; }

        public Formatted DisplayName { get; set; }

        /// <summary>
        /// The three numeric codes are filled from GetServiceType, GetStartType and GetErrorControl
        /// in the MsiGenerator strategy.
        /// </summary>
        [NotNullable]
        public int ServiceType { get; set; }

        [NotNullable]
        public int StartType { get; set; }

        [NotNullable]
        public int ErrorControl { get; set; }

        public Formatted LoadOrderGroup { get; set; }

        public Formatted Dependencies { get; set; }

        public Formatted StartName { get; set; }

        public Formatted Password { get; set; }

        public Formatted Arguments { get; set; }

        [NotNullable]
        public Identifier Component { get; set; }

        public Formatted Description { get; set; }

        public override string GetString()
        {
            // Name.ToString() comes first, so the rest concatenates as strings with null parts
            // adding nothing. The key, component and numeric fields are left out.
            return Name.ToString() + DisplayName + LoadOrderGroup + Dependencies + StartName + Password + Arguments + Description;
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // Numeric columns are written as their string form. Each nullable Formatted column is
            // written as an empty string when null.
            SqlConstructor[] items =
            {
                new SqlConstructor() { Field = "ServiceInstall", IsKey = true, Type = "Str", Value = ServiceInstall.ToString() },
                new SqlConstructor() { Field = "Name", IsKey = false, Type = "Str", Value = Name.ToString() },
                new SqlConstructor() { Field = "DisplayName", IsKey = false, Type = "Str", Value = (DisplayName != null) ? DisplayName.ToString() : string.Empty },
                new SqlConstructor() { Field = "ServiceType", IsKey = false, Type = "Str", Value = ServiceType.ToString() },
                new SqlConstructor() { Field = "StartType", IsKey = false, Type = "Str", Value = StartType.ToString() },
                new SqlConstructor() { Field = "ErrorControl", IsKey = false, Type = "Str", Value = ErrorControl.ToString() },
                new SqlConstructor() { Field = "LoadOrderGroup", IsKey = false, Type = "Str", Value = (LoadOrderGroup != null) ? LoadOrderGroup.ToString() : string.Empty },
                new SqlConstructor() { Field = "Dependencies", IsKey = false, Type = "Str", Value = (Dependencies != null) ? Dependencies.ToString() : string.Empty },
                new SqlConstructor() { Field = "StartName", IsKey = false, Type = "Str", Value = (StartName != null) ? StartName.ToString() : string.Empty },
                new SqlConstructor() { Field = "Password", IsKey = false, Type = "Str", Value = (Password != null) ? Password.ToString() : string.Empty },
                new SqlConstructor() { Field = "Arguments", IsKey = false, Type = "Str", Value = (Arguments != null) ? Arguments.ToString() : string.Empty },
                new SqlConstructor() { Field = "Component_", IsKey = false, Type = "Str", Value = Component.ToString() },
                new SqlConstructor() { Field = "Description", IsKey = false, Type = "Str", Value = (Description != null) ? Description.ToString() : string.Empty },
            };
            // Only when DB.PackageType is Mst does SetData also receive PersistAction. Other
            // packages use the overload without it.
            return (DB.PackageType == PackageType.Mst) ? DataHelper.SetData(hDatabase, "ServiceInstall", items, PersistAction) : DataHelper.SetData(hDatabase, "ServiceInstall", items);
        }
    }
}
