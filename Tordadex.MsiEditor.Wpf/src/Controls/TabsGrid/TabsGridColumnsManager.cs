/*
 * Supplies the built-in default column widths for the tabs grid's tables. Checkbox columns get a
 * fixed width of 30 in any table. Otherwise the table name and then the column name are matched
 * case-insensitively against fixed rules for the File, Registry and Property tables. Each matching
 * column gets either a fixed default width or a fractional part. Any column with no matching rule
 * gets null instead of settings.
 */
using System;
using Tordadex.MsiEditor.Wpf.Controls;
using Tordadex.MsiEditor.Wpf.Models.GridForTabsModels;
using Tordadex.MsiEditor.Wpf.Models.GridForTabsModels.Realization;
using Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype;

namespace Tordadex.MsiEditor.Wpf.Controls.TabsGrid
{
    internal class TabsGridColumnsManager : GridColumnsManagerBase<ColumnModel>
    {
        private TabsGridUserControl control;

        /// <summary>
        /// The base is given ColumnWidthType.AutoFit together with false. The control is kept in a
        /// field that no shown member reads.
        /// </summary>
        public TabsGridColumnsManager(TabsGridUserControl control)
            : base(false, ColumnWidthType.AutoFit)
        {
            this.control = control;
        }

        /// <summary>
        /// Fills in only the field that matches widthType: DefaultSize uses width, ChangedSize uses
        /// width as the changed width, and Partial uses part. For any other type, both values are
        /// ignored. For example, (Partial, 0, 0.95) sets Part to 0.95 and leaves the widths unset.
        /// </summary>
        private ColumnWidthSettings CreateSettings(string tableName, string columnName, ColumnWidthType widthType, int width, double part)
        {
            var settings = new ColumnWidthSettings(tableName, columnName, widthType);
            if (widthType == ColumnWidthType.DefaultSize)
            {
                settings.DefaultWidth = width;
            }
            else if (widthType == ColumnWidthType.ChangedSize)
            {
                settings.ChangedWidth = width;
            }
            else if (widthType == ColumnWidthType.Partial)
            {
                settings.Part = part;
            }
            return settings;
        }

        /// <summary>
        /// The checks run in order, and the first match returns. The checkbox test comes before any
        /// table test, so a checkbox column named "Name" in the File table still gets 30, not a
        /// part.
        /// </summary>
        protected override ColumnWidthSettings GetDefaultColumnWidth(ColumnModel columnViewModel, string tableName)
        {
            // This check needs no table name, so it applies to checkbox columns of every table,
            // including ones with no other rule.
            if (columnViewModel.CellType == CellType.Checkbox) 
            { 
                return new ColumnWidthSettings(tableName, columnViewModel.ColumnName, ColumnWidthType.DefaultSize)
                {
                    DefaultWidth = 30
                };
            }
            // KLUDGE: first column
            if (string.Equals(tableName, "File", StringComparison.InvariantCultureIgnoreCase))
            {
                // This is an exact equality test, so only an empty string matches. A null
                // ColumnName fails it and every string.Equals test below, so it ends up returning
                // null.
                if (columnViewModel.ColumnName == string.Empty)
                {
                    return CreateSettings(tableName, columnViewModel.ColumnName, ColumnWidthType.DefaultSize, 30, 0);
                }
                else if (string.Equals(columnViewModel.ColumnName, "Table", StringComparison.InvariantCultureIgnoreCase))
                {
                    return CreateSettings(tableName, columnViewModel.ColumnName, ColumnWidthType.DefaultSize, 70, 0);
                }
                else if (string.Equals(columnViewModel.ColumnName, "Name", StringComparison.InvariantCultureIgnoreCase))
                {
                    // In the File table, Name is the only Partial column, with 0.95. The other
                    // listed columns are fixed at 30, 70, 100, 100, 40 and 80. File columns that
                    // are not listed, such as any other name, fall through to the later table
                    // checks and then to null.
                    return CreateSettings(tableName, columnViewModel.ColumnName, ColumnWidthType.Partial, 0, 0.95);
                }
                else if (string.Equals(columnViewModel.ColumnName, "Size", StringComparison.InvariantCultureIgnoreCase))
                {
                    return CreateSettings(tableName, columnViewModel.ColumnName, ColumnWidthType.DefaultSize, 100, 0);
                }
                else if (string.Equals(columnViewModel.ColumnName, "Version", StringComparison.InvariantCultureIgnoreCase))
                {
                    return CreateSettings(tableName, columnViewModel.ColumnName, ColumnWidthType.DefaultSize, 100, 0);
                }
                else if (string.Equals(columnViewModel.ColumnName, "Type", StringComparison.InvariantCultureIgnoreCase))
                {
                    return CreateSettings(tableName, columnViewModel.ColumnName, ColumnWidthType.DefaultSize, 40, 0);
                }
                else if (string.Equals(columnViewModel.ColumnName, "Language", StringComparison.InvariantCultureIgnoreCase))
                {
                    return CreateSettings(tableName, columnViewModel.ColumnName, ColumnWidthType.DefaultSize, 80, 0);
                }
            }
            // KLUDGE: first column
            if (string.Equals(tableName, "Registry", StringComparison.InvariantCultureIgnoreCase))
            {
                if (columnViewModel.ColumnName == string.Empty)
                {
                    return CreateSettings(tableName, columnViewModel.ColumnName, ColumnWidthType.DefaultSize, 30, 0);
                }
                else if (string.Equals(columnViewModel.ColumnName, "Name", StringComparison.InvariantCultureIgnoreCase))
                {
                    // The Registry table's Partial columns are Name (0.3), Value (0.4) and
                    // Component (0.3), which sum to 1.0. Type is fixed at 100, and the empty-named
                    // column is fixed at 30.
                    return CreateSettings(tableName, columnViewModel.ColumnName, ColumnWidthType.Partial, 0, 0.3);
                }
                else if (string.Equals(columnViewModel.ColumnName, "Value", StringComparison.InvariantCultureIgnoreCase))
                {
                    return CreateSettings(tableName, columnViewModel.ColumnName, ColumnWidthType.Partial, 0, 0.4);
                }
                else if (string.Equals(columnViewModel.ColumnName, "Type", StringComparison.InvariantCultureIgnoreCase))
                {
                    return CreateSettings(tableName, columnViewModel.ColumnName, ColumnWidthType.DefaultSize, 100, 0);
                }
                else if (string.Equals(columnViewModel.ColumnName, "Component", StringComparison.InvariantCultureIgnoreCase))
                {
                    return CreateSettings(tableName, columnViewModel.ColumnName, ColumnWidthType.Partial, 0, 0.3);
                }
            }
            // Unlike File and Registry, the Property table has no empty-name rule. An empty-named
            // non-checkbox column here returns null. Name, Value and Description share 0.3, 0.4
            // and 0.3, which again sum to 1.0, while Table is fixed at 90.
            if (string.Equals(tableName, "Property", StringComparison.InvariantCultureIgnoreCase))
            {
                if (string.Equals(columnViewModel.ColumnName, "Table", StringComparison.InvariantCultureIgnoreCase))
                {
                    return CreateSettings(tableName, columnViewModel.ColumnName, ColumnWidthType.DefaultSize, 90, 0);
                }
                else if (string.Equals(columnViewModel.ColumnName, "Name", StringComparison.InvariantCultureIgnoreCase))
                {
                    return CreateSettings(tableName, columnViewModel.ColumnName, ColumnWidthType.Partial, 0, 0.3);
                }
                else if (string.Equals(columnViewModel.ColumnName, "Value", StringComparison.InvariantCultureIgnoreCase))
                {
                    return CreateSettings(tableName, columnViewModel.ColumnName, ColumnWidthType.Partial, 0, 0.4);
                }
                else if (string.Equals(columnViewModel.ColumnName, "Description", StringComparison.InvariantCultureIgnoreCase))
                {
                    return CreateSettings(tableName, columnViewModel.ColumnName, ColumnWidthType.Partial, 0, 0.3);
                }
            }
            // This is reached by any table other than File, Registry or Property, and by any
            // unmatched column name within those tables.
            return null;
        }
    }
}
