/*
 * Describes one column's width choice, keyed by table and column name, with optional fixed,
 * user-changed and fractional widths that its width type picks between.
 */
using System;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    [Serializable]
    public class ColumnWidthSettings
    {
        public ColumnWidthSettings()
        {
        }

        public ColumnWidthSettings(string tableName, string columnName, ColumnWidthType widthType)
        {
            this.TableName = tableName;
            this.ColumnName = columnName;
            this.WidthType = widthType;
        }

        public string TableName { get; set; }

        public string ColumnName { get; set; }

        public ColumnWidthType WidthType { get; set; }

        /// <summary>
        /// False when Part is null or zero, so only Partial columns with a positive share join the
        /// split of spare width.
        /// </summary>
        public bool NeedPartialCalculation()
        {
            return this.WidthType == ColumnWidthType.Partial && this.Part > 0;
        }

        public int? DefaultWidth { get; set; }

        public int? ChangedWidth { get; set; }

        public double? Part { get; set; }
    }
}
