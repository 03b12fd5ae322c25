/*
 * Holds one name/value row of the package's property table and writes it to an open database
 * handle through DataHelper.SetData, with the name as the key column.
 */
using System;
using BusinessLayer.Tables.Interfaces;
using MSILayer;
using MSILayer.ColumnDataTypes;
using MsiDataModel;
using VALVINEX.Common.Logging;

namespace BusinessLayer.Tables.Core
{
    class PropertyRecord : RecordBase, BusinessLayer.Tables.IRecord
    {
        public Identifier Property
        {
            get;
            set;
        }

        public string Value
        {
            get;
            set;
        }

        /// <summary>
        /// The name is required, and null throws ArgumentNullException. The value may be null.
        /// </summary>
        public PropertyRecord(Identifier property, string value)
        {
            if (property is null)
            {
                throw new ArgumentNullException("property");
            }

            this.Property = property;
            this.Value = value;
        }

        /// <summary>
        /// Formats the record as name=value, for example INSTALLLEVEL=3.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0}={1}", this.Property, this.Value);
        }

        /// <summary>
        /// A null value is returned as String.Empty, and any other value unchanged.
        /// </summary>
        public override string GetString()
        {
            if (String.IsNullOrEmpty(this.Value))
            {
                return String.Empty;
            }
            else
            {
                return this.Value;
            }
        }

        /// <summary>
        /// PersistAction chooses the operation. A null or empty Value is sent as a single space, so
        /// the value column is never written empty.
        /// </summary>
        public override VALVINEX.Common.MsiDllWrapper.MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            DataLayer.DataHelper.SqlConstructor[] args =
            {
                new DataLayer.DataHelper.SqlConstructor {
                    Field = "Property",
                    IsKey = true,
                    Type = "Str",
                    Value = this.Property.ToString()
                },
                new DataLayer.DataHelper.SqlConstructor {
                    Field = "Value",
                    IsKey = false,
                    Type = "Str",
                    Value = !String.IsNullOrEmpty(this.Value) ? this.Value : " "
                }
            };
            
            return DataLayer.DataHelper.SetData(hDatabase, "Property", args, this.PersistAction);
        }
    }
}
