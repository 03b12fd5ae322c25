using System;
using Tordadex.MsiEditor.Constants.Enums;
using Tordadex.MsiEditor.MsiDataModel;

namespace Tordadex.MsiEditor.Wpf.ViewModels.TablesTab
{
    /// <summary>
    /// A column of the table shown in the grid: its MSI column and how its cells are edited.
    /// </summary>
    public class ColumnViewModel : IColumnInfo
    {
        public ColumnViewModel(MsiColumn column)
        {
            Column = column;
        }

        public MsiColumn Column { get; }

        public string ColumnName => Column.ColumnName;

        public Type ColumnDataType => Column.DataType;

        public MsiXmlColumnType ColumnEditorType => Column.LookupType;

        public ValidationColumnType SoftValidationType => Column.SoftValidationColumnType;

        public bool IsNullable => Column.ColumnInfo.IsNullable;

        public bool IsRequired => Column.ColumnInfo.IsRequired;

        public int Size => Column.ColumnInfo.Size;

        public bool IsKeyColumn => Column.IsKeyColumn;

        /// <summary>A column that shows information only (none of the package's columns is).</summary>
        public bool IsInfoColumn => false;

        public bool IsReadOnly => Column.Table.Msi != null && Column.Table.Msi.IsReadOnlyMode;

        public override string ToString() => ColumnName;
    }
}
