/*
 * Represents one ODBCAttribute row, with the driver identifier and attribute name as its key and
 * an optional formatted value, and writes itself to an MSI database handle through
 * DataHelper.SetData.
 */
namespace BusinessLayer.Tables.Registry
{
    using System;

    using DataLayer;
    using static DataLayer.DataHelper;

    using MSILayer.ColumnDataTypes;

    using VALVINEX.Common.MsiDllWrapper;

    using Utils;

    internal class ODBCAttributeRecord : RecordBase, IRecord
    {
        /// <summary>
        /// Driver_ and Attribute form the two key columns. The constructor rejects null for either,
        /// while Value may stay null.
        /// </summary>
        [NotNullable]
        public Identifier Driver_ { get; set; }

        [NotNullable]
        public string Attribute { get; set; }

        public Formatted Value { get; set; }

        /// <summary>
        /// Initialize instance of <see cref="ODBCAttributeRecord"/> class.
        /// </summary>
        /// <param name="driver"> Value of Driver_ column.</param>
        /// <param name="attribute"> Value of Attribute column. </param>
        /// <param name="value"> Value of Value column. </param>
        public ODBCAttributeRecord(Identifier driver, string attribute, Formatted value)
        {
            if (driver == null)
            {
                throw new ArgumentNullException(nameof(driver));
            }

            if (attribute == null)
            {
                throw new ArgumentNullException(nameof(attribute));
            }

            this.Driver_ = driver;
            this.Attribute = attribute;
            this.Value = value;
        }

        /// <summary>
        /// Only the value text is returned; the key columns are not part of it.
        /// </summary>
        public override string GetString()
        {
            // Returns an empty string when Value is null, as WriteToMSIDB does.
            return this.Value != null ? this.Value.ToString() : string.Empty;
        }

        /// <summary>
        /// Builds one column descriptor per column, typed Str, with Driver_ and Attribute flagged
        /// IsKey.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            var constructors = new SqlConstructor[]
            {
                new SqlConstructor
                {
                    Field = "Driver_",
                    IsKey = true,
                    Type = "Str",
                    Value = this.Driver_.ToString()
                },
                new SqlConstructor
                {
                    Field = "Attribute",
                    IsKey = true,
                    Type = "Str",
                    Value = this.Attribute
                },
                new SqlConstructor
                {
                    Field = "Value",
                    IsKey = false,
                    Type = "Str",
                    Value = this.Value != null ? this.Value.ToString() : string.Empty
                },
            };

            // For a transform (Mst) package the record's PersistAction is passed to SetData; other
            // package types use the overload without it.
            if (DB.PackageType == BusinessLayer.PackageType.Mst)
            {
                return DataHelper.SetData(hDatabase, "ODBCAttribute", constructors, this.PersistAction);
            }
            else
            {
                return DataHelper.SetData(hDatabase, "ODBCAttribute", constructors);
            }
        }
    }
}
