/*
 * Holds one ODBCSourceAttribute row and writes it through DataHelper.SetData. DataSource_ and
 * Attribute together form the key and must not be null, while Value may be null and is then shown
 * and written as an empty string.
 */
using System;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.Registry
{
    class ODBCSourceAttributeRecord : RecordBase, IRecord
    {
        [NotNullable]
        public Identifier DataSource_ { get; set; }

        [NotNullable]
        public string Attribute { get; set; }

        public Formatted Value { get; set; }

        public ODBCSourceAttributeRecord(Identifier dataSource, string attribute, Formatted value)
        {
            // Each null check throws ArgumentNullException named after its column; a null Value is
            // accepted.
            if (dataSource == null)
            {
                throw new ArgumentNullException("DataSource_");
            }

            if (attribute == null)
            {
                throw new ArgumentNullException("Attribute");
            }

            DataSource_ = dataSource;
            Attribute = attribute;
            Value = value;
        }
        public override string GetString()
        {
            // A null Value is returned as an empty string.
            return Value == null ? string.Empty : Value.ToString();
        }
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // DataSource_ and Attribute are both key columns, so together they identify the row; a
            // null Value is written as an empty string.
            DataHelper.SqlConstructor[] entries =
                {
                    new DataHelper.SqlConstructor
                    {
                        Field = "DataSource_",
                        IsKey = true,
                        Type = "Str",
                        Value = DataSource_.ToString()
                    },
                    new DataHelper.SqlConstructor
                    {
                        Field = "Attribute",
                        IsKey = true,
                        Type = "Str",
                        Value = Attribute
                    },
                    new DataHelper.SqlConstructor
                    {
                        Field = "Value",
                        IsKey = false,
                        Type = "Str",
                        Value = Value != null ? Value.ToString() : string.Empty
                    }
                };
            // PersistAction is passed only when the package is a transform (Mst); other package
            // types use the overload without it.
            return DB.PackageType == PackageType.Mst
                ? DataHelper.SetData(hDatabase, "ODBCSourceAttribute", entries, this.PersistAction)
                : DataHelper.SetData(hDatabase, "ODBCSourceAttribute", entries);
        }
    }
}
