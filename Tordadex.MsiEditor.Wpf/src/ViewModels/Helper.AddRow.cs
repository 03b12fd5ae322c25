using System.Linq;
using Tordadex.MsiEditor.Constants.Enums;
using Tordadex.MsiEditor.MsiDataModel;
using Tordadex.MsiEditor.Wpf.Models.UndoRedoHelpers;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    public static partial class Helper
    {
        /// <summary>Adds a row to one of the standard tables (see the string overload).</summary>
        public static MsiRow AddNewRowToTable(Msi msi, MsiStandartTables.MsiStandardTables table)
        {
            return AddNewRowToTable(msi, table.ToString());
        }

        /// <summary>
        /// Adds a row with the columns' defaults and a free key (New&lt;Table&gt;, New&lt;Table&gt;1 …) to the
        /// table, records it for undo and reloads the lookups (their update events refresh the lists).
        /// </summary>
        public static MsiRow AddNewRowToTable(Msi msi, string tableName)
        {
            var table = msi.Tables[tableName];
            var row = table.NewRow();
            var key = table.KeyColumns.First();
            var name = "New" + tableName;
            for (int i = 1; table.IsPKDuplicated(row, key.ColumnName, name); i++)
            {
                name = "New" + tableName + i;
            }

            var number = table.Rows.Count + 1;
            while (table.IsPKDuplicated(row, key.ColumnName, number.ToString()))
            {
                number++;
            }

            row[key.ColumnName] = key.DataType == typeof(string) ? (object)name : number;
            table.AddRow(row);
            UndoRedoHelper.AddRowOperation(msi, row, true);
            msi.LookupMaps.Load();
            return row;
        }
    }
}
