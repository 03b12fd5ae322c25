/*
 * Holds one WiseMediaOptions row and writes it with Option as the key column, Value as text and
 * Type as a number.
 */
using System;
using DataLayer;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.Wise
{
    internal class WiseMediaOptionsRecord : RecordBase
    {
        public Identifier Option { get; set; }
        public string Value { get; set; }
        public short Type { get; set; }

        public WiseMediaOptionsRecord(Identifier option, string value, short type)
        {
            Option = option;
            Value = value;
            Type = type;
        }

        /// <summary>
        /// Returns only the value; the option and type are left out.
        /// </summary>
        public override string GetString()
        {
            return Value;
        }

        /// <summary>
        /// Type is sent as its decimal text in a Num column; for example, a type of 3 is sent as
        /// "3".
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            var mainSql = new[]
                { 
                    new DataHelper.SqlConstructor() {Field = "Option", IsKey = true, Type = "Str", Value = Option.ToString()},
                    new DataHelper.SqlConstructor() {Field = "Value", IsKey = false, Type = "Str", Value = Value},
                    new DataHelper.SqlConstructor() {Field = "Type", IsKey =false, Type = "Num", Value = Type.ToString()}
                };
            return DataHelper.SetData(hDatabase, "WiseMediaOptions", mainSql, true);
        }
    }
}
