/*
 * Represents one ODBCDataSource row: the data source identifier as key, the owning component, a
 * description, the driver description and the registration scope. The constructor requires every
 * reference column. WriteToMSIDB turns the fields into column descriptors for DataHelper.SetData
 * and passes PersistAction along only for transform (Mst) packages.
 */
namespace BusinessLayer.Tables.Registry
{
    using System;

    using BusinessLayer.Utils;

    using DataLayer;
    using static DataLayer.DataHelper;

    using MSILayer.ColumnDataTypes;

    using VALVINEX.Common.MsiDllWrapper;

    internal class ODBCDataSourceRecord : RecordBase, IRecord
    {
        [NotNullable]
        public Identifier DataSource { get; set; }

        [NotNullable]
        public Identifier Component_ { get; set; }

        [NotNullable]
        public string Description { get; set; }

        [NotNullable]
        public string DriverDescription { get; set; }

        [NotNullable]
        public ODBCDataSourceRegistration Registration { get; set; }

        /// <summary>
        /// The null checks report the MSI column name rather than the parameter name, for example
        /// Component_ for component. Registration is a value type and needs no check.
        /// </summary>
        public ODBCDataSourceRecord(Identifier dataSource, Identifier component, string description, string driverDescription, ODBCDataSourceRegistration registration)
        {
            if (dataSource == null)
            {
                throw new ArgumentNullException("DataSource");
            }

            if (component == null)
            {
                throw new ArgumentNullException("Component_");
            }

            if (description == null)
            {
                throw new ArgumentNullException("Description");
            }

            if (driverDescription == null)
            {
                throw new ArgumentNullException("DriverDescription");
            }

            this.DataSource = dataSource;
            this.Component_ = component;
            this.Description = description;
            this.DriverDescription = driverDescription;
            this.Registration = registration;
        }

        /// <summary>
        /// Joins Description and DriverDescription with no separator, so different splits of the
        /// same text give equal strings: A with BC and AB with C both yield ABC.
        /// </summary>
        public override string GetString()
        {
            return this.Description + this.DriverDescription;
        }

        /// <summary>
        /// DataSource is the only key column. Registration is written as the enum's integer value
        /// in text with type Num, and the other columns as Str.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            var constructors = new SqlConstructor[]
            {
                new SqlConstructor()
                {
                    Field = "DataSource",
                    IsKey = true,
                    Type = "Str",
                    Value = this.DataSource.ToString()
                },
                new SqlConstructor
                {
                    Field = "Component_",
                    IsKey = false,
                    Type = "Str",
                    Value = this.Component_.ToString()
                },
                new SqlConstructor
                {
                    Field = "Description",
                    IsKey = false,
                    Type = "Str",
                    Value = this.Description
                },
                new SqlConstructor
                {
                    Field = "DriverDescription",
                    IsKey = false,
                    Type = "Str",
                    Value = this.DriverDescription
                },
                new SqlConstructor
                {
                    Field = "Registration",
                    IsKey = false,
                    Type = "Num",
                    Value = ((int)this.Registration).ToString()
                }
            };

            // Mst packages pass PersistAction to SetData; other package types use the overload
            // without it.
            if (DB.PackageType == BusinessLayer.PackageType.Mst)
            {
                return DataHelper.SetData(hDatabase, "ODBCDataSource", constructors, this.PersistAction);
            }
            else
            {
                return DataHelper.SetData(hDatabase, "ODBCDataSource", constructors);
            }
        }
    }
}
