using BusinessLayer.Tables.Schema;
using BusinessLayer.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.Core
{
    internal class ValidationRecord : RecordBase, IRecord
    {
        #region Properties

        /// <summary>
        /// Builds a new _Validation row from schema info; always marked for adding.
        /// </summary>
        public ValidationRecord(string table, string column, ValidationInfo validation)
        {
            Table = table;
            Column = column;
            Nullable = validation.Nullable;
            int intValue;
            // A bound that is empty or not an integer leaves the property null rather than
            // failing.
            if (!string.IsNullOrEmpty(validation.MinValue) && int.TryParse(validation.MinValue, out intValue)) MinValue = intValue;
            if (!string.IsNullOrEmpty(validation.MaxValue) && int.TryParse(validation.MaxValue, out intValue)) MaxValue = intValue;
            // The key table is built even when the schema gives none, so KeyTable is never null
            // here.
            KeyTable = new Identifier(validation.KeyTable, string.Empty, false);
            // KeyColumn is stored only when it parses as an integer; otherwise it stays null and
            // is written as an empty string.
            if (!string.IsNullOrEmpty(validation.KeyColumn) && int.TryParse(validation.KeyColumn, out intValue)) KeyColumn = intValue;
            Category = validation.Category;
            Set = validation.Set;
            Description = validation.Description;
            PersistAction = RecordAction.Add;
        }

        [NotNullable] public Identifier Table { get; private set; }
        [NotNullable] public Identifier Column { get; private set; }
        // NULL | Nullability flag on integer values
        [NotNullable] public string Nullable { get; private set; }
        // Integer | NULL | Minimum value allowed for integer values
        public int? MinValue { get; private set; }
        // Integer | NULL | Maximum value allowed for integer values
        public int? MaxValue { get; private set; }
        // Identifier | NULL | For foreign key validation, the foreign table name
        public Identifier KeyTable { get; private set; }
        // Integer | NULL | For foreign key validation, the foreign column offset for names, counting from 1
        public int? KeyColumn { get; private set; }
        // NULL | Text string categorizing the column
        public string Category { get; private set; }
        // NULL | String enumerating all permissible values
        public string Set { get; private set; }
        // NULL | String containing either a descriptionf the valid values for the column /0 or a set of three tab delimited values, consisting of a lower value, and upper value (inclusive) or * to indicate no upper limit, and finally a descripton of the values in the column
        public string Description { get; private set; }

        #endregion

        #region RecordBase implementation

        /// <summary>
        /// The description serves as this record's display text.
        /// </summary>
        public override string GetString()
        {
            return Description;
        }

        /// <summary>
        /// Writes the row keyed on Table and Column; null optional values become empty strings
        /// through ToString on the nullable types.
        /// </summary>
        public override MSIERROR WriteToMSIDB(System.IntPtr hDatabase)
        {
            var row = new SqlConstructor[] { 
                new SqlConstructor { Field = "Table", IsKey = true, Type =  "Str", Value = Table.ToString() },
                new SqlConstructor { Field = "Column", IsKey = true, Type =  "Str", Value = Column.ToString() },
                new SqlConstructor { Field = "Nullable", IsKey = false, Type =  "Str", Value = Nullable },
                new SqlConstructor { Field = "MinValue", IsKey = false, Type =  "Num", Value = MinValue.ToString() },
                new SqlConstructor { Field = "MaxValue", IsKey = false, Type =  "Num", Value = MaxValue.ToString() },
                new SqlConstructor { Field = "KeyTable", IsKey = false, Type =  "Str", Value = KeyTable.ToString() },
                new SqlConstructor { Field = "KeyColumn", IsKey = false, Type =  "Num", Value = KeyColumn.ToString() },
                new SqlConstructor { Field = "Category", IsKey = false, Type =  "Str", Value = Category },
                new SqlConstructor { Field = "Set", IsKey = false, Type =  "Str", Value = Set },
                new SqlConstructor { Field = "Description", IsKey = false, Type =  "Str", Value = Description }
            };

            // For a transform the persist action decides whether the row is added, changed or
            // deleted; for a database the row is simply set.
            if (DB.PackageType == PackageType.Mst)
                return DataHelper.SetData(hDatabase, "_Validation", row, PersistAction);
            return DataHelper.SetData(hDatabase, "_Validation", row);
        }

        #endregion
    }
}
