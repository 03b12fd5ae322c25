/*
 * Holds the CustomAction table, where each record names an action, an integer type, a source and a
 * formatted target. Both AddRecord overloads build a key from the name with NewUniqueKey, wrap the
 * source in CustomSource and the target in Formatted, add the record and return the key. The
 * overloads differ only in whether the source arrives as an Identifier or as a string. Each record
 * writes itself to an MSI database handle with Action as the key column.
 */
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer.ColumnDataTypes;
using MsiDataModel;
using VALVINEX.Common.MsiDllWrapper;
using System;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.MsiParser;

namespace BusinessLayer.Tables.Misc
{
    class CustomAction : IdentifierTable<CustomActionRecord>
    {
        public override string TableName
        {
            get { return "CustomAction"; }
        }

        public Identifier AddRecord(String fromName, int type, Identifier source, String target)
        {
            var key = NewUniqueKey(fromName);
            // The source Identifier must not be null, because ToString is called on it before
            // wrapping.
            CustomActionRecord rec = new CustomActionRecord(key, type, new CustomSource(source.ToString()), new Formatted(target));
            Add(key, rec);
            return key;
        }

        public Identifier AddRecord(String fromName, int type, String source, String target)
        {
            var key = NewUniqueKey(fromName);
            CustomActionRecord rec = new CustomActionRecord(key, type, new CustomSource(source), new Formatted(target));
            Add(key, rec);
            return key;
        }
    }

    class CustomActionRecord : RecordBase, IRecord
    {
        [NotNullable]
        public Identifier Action { get; set; }

        [NotNullable]
        public Int32 Type { get; set; }

        public CustomSource Source { get; set; }

        public Formatted Target { get; set; }

        public CustomActionRecord(Identifier action, int type, CustomSource source, Formatted target)
        {
            Action = action;
            Type = type;
            Source = source;
            Target = target;
        }

        /// <summary>
        /// This text shows Action, Source and Target but leaves out Type.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0}, {1}, {2}", Action, Source, Target);
        }

        public override String GetString()
        {
            // Joins the Source and Target text, without Action or Type.
            return Source + Target;
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // Type is written as a numeric column, and a null Source or Target becomes an empty
            // string.
            var sqlConstructors = new DataHelper.SqlConstructor[]
            {
                new DataHelper.SqlConstructor { Field = "Action", IsKey = true, Type = "Str", Value = Action.ToString()},
                new DataHelper.SqlConstructor { Field = "Type", IsKey = false, Type = "Num", Value = Type.ToString()},
                new DataHelper.SqlConstructor { Field = "Source", IsKey = false, Type = "Str", Value = (Source != null) ? Source.ToString() : string.Empty},
                new DataHelper.SqlConstructor { Field = "Target", IsKey = false, Type = "Str", Value = (Target != null) ? Target.ToString() : string.Empty}
            };
            return DataHelper.SetData(hDatabase, "CustomAction", sqlConstructors);
        }
    }
}
