/*
 * Supplies preset column widths for a table-editing grid whose columns are described by
 * ColumnViewModel, on top of a base manager built with true and AutoFit. GetDefaultColumnWidth
 * checks three cases in order: binary columns get 300, row-state columns get 30, and the Condition
 * column of the Component table gets 150. Any other column gets null.
 */
using System;
using Tordadex.MsiEditor.Constants;
using Tordadex.MsiEditor.MsiDataModel;
using Tordadex.MsiEditor.Wpf.ViewModels.TablesTab;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    class TablesEditorGridColumnsManager : GridColumnsManagerBase<ColumnViewModel>
    {
        public TablesEditorGridColumnsManager() : base(true, ColumnWidthType.AutoFit)
        {
        }

        /// <summary>
        /// The type checks run first, so a binary or row-state column gets their width even in
        /// Component.
        /// </summary>
        protected override ColumnWidthSettings GetDefaultColumnWidth(ColumnViewModel columnViewModel, string tableName)
        {
            if (columnViewModel.ColumnDataType == typeof(MsiBinary))
            {
                // Each match builds a DefaultSize setting keyed by the table and column names, and
                // only DefaultWidth differs between the cases.
                return new ColumnWidthSettings(tableName, columnViewModel.ColumnName, ColumnWidthType.DefaultSize)
                {
                    DefaultWidth = 300
                };
            }

            if (columnViewModel.ColumnDataType == typeof(RowStateTypeEnum))
            {
                return new ColumnWidthSettings(tableName, columnViewModel.ColumnName, ColumnWidthType.DefaultSize)
                {
                    DefaultWidth = 30
                };
            }

            // Table and column names match case-insensitively.
            if (string.Equals(tableName, "Component", StringComparison.InvariantCultureIgnoreCase) && string.Equals(columnViewModel.ColumnName, "Condition", StringComparison.InvariantCultureIgnoreCase))
            {
                // For example, table "component" with column "CONDITION" still matches here and
                // gets 150.
                return new ColumnWidthSettings(tableName, columnViewModel.ColumnName, ColumnWidthType.DefaultSize)
                {
                    DefaultWidth = 150
                };
            }

            // No preset width for this column.
            return null;
        }
    }
}
