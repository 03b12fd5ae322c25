/*
 * Holds one ODBCDriver row and writes it to an MSI database handle. The constructor rejects a null
 * Driver, Component_ or File_, while Description and File_Setup may be null. WriteToMSIDB turns
 * the five columns into a DataHelper.SqlConstructor list keyed on Driver and hands it to
 * DataHelper.SetData, passing the row's PersistAction only for a transform package.
 */
using System;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.Registry
{
    internal class ODBCDriverRecord : RecordBase, IRecord
    {
        [NotNullable]
        public Identifier Driver { get; set; }

        [NotNullable]
        public Identifier Component_ { get; set; }

        [NotNullable]
        public string Description { get; set; }

        [NotNullable]
        public Identifier File_ { get; set; }

        public Identifier File_Setup { get; set; }

        public ODBCDriverRecord(Identifier driver, Identifier component, string description, Identifier file, Identifier fileSetup)
        {
            // Each null check throws ArgumentNullException named after its column rather than
            // after the parameter.
            if (driver == null)
            {
                throw new ArgumentNullException("Driver");
            }

            if (component == null)
            {
                throw new ArgumentNullException("Component_");
            }

            if (file == null)
            {
                throw new ArgumentNullException("File_");
            }

            Driver = driver;
            Component_ = component;
            Description = description;
            File_ = file;
            File_Setup = fileSetup;
        }

        public override string GetString()
        {
            // For rows built by ODBCDriver.AddRecord, this is the driver name.
            return Description;
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // Column values are written as strings; a null File_Setup is written as an empty
            // string.
            DataHelper.SqlConstructor[] entries =
                {
                    new DataHelper.SqlConstructor
                    {
                        // Driver is the only key column.
                        Field = "Driver",
                        IsKey = true,
                        Type = "Str",
                        Value = Driver.ToString()
                    },
                    new DataHelper.SqlConstructor
                    {
                        Field = "Component_",
                        IsKey = false,
                        Type = "Str",
                        Value = Component_.ToString()
                    },
                    new DataHelper.SqlConstructor
                    {
                        Field = "Description",
                        IsKey = false,
                        Type = "Str",
                        Value = Description
                    },
                    new DataHelper.SqlConstructor
                    {
                        Field = "File_",
                        IsKey = false,
                        Type = "Str",
                        Value = File_.ToString()
                    },
                    new DataHelper.SqlConstructor
                    {
                        Field = "File_Setup",
                        IsKey = false,
                        Type = "Str",
                        Value = File_Setup != null ? File_Setup.ToString() : string.Empty
                    }
                };
            // PersistAction is passed only when the package is a transform (Mst); other package
            // types use the overload without it.
            return DB.PackageType == PackageType.Mst
                ? DataHelper.SetData(hDatabase, "ODBCDriver", entries, this.PersistAction)
                : DataHelper.SetData(hDatabase, "ODBCDriver", entries);
        }
    }
}
