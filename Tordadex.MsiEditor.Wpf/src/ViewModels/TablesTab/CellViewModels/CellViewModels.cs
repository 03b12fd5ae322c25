using Tordadex.MsiEditor.Constants.Enums;
using System;
using System.ComponentModel;
using Tordadex.MsiEditor.MsiDataModel;
using Tordadex.MsiEditor.Wpf.Models;
using Tordadex.MsiEditor.Wpf.Models.UndoRedoHelpers;
using VALVINEX.Common.UI.Core;

namespace Tordadex.MsiEditor.Wpf.ViewModels.TablesTab.CellViewModels
{
    /// <summary>A cell of the grid: a row's value in one column.</summary>
    public interface ICellViewModel : INotifyPropertyChanged
    {
        ColumnViewModel ColumnInfo { get; }

        MsiRow Row { get; }

        object Value { get; set; }

        bool IsRemoved { get; }

        bool IsModified { get; }

        bool HasIceError { get; }

        bool HasIceWarning { get; }

        bool HasSoftError { get; }

        string IceValidationMessage { get; }

        string SoftValidationMessage { get; }

        /// <summary>Raised when a key edit was refused (the key is another row's): the editors show the old value again.</summary>
        event EventHandler CanceledEditingKeyFieldEvent;
    }

    /// <summary>A cell of a Binary column: its data comes from a file and can be saved to one.</summary>
    public interface IBinaryCellViewModel : ICellViewModel
    {
        void UpdateBinaryInMsi(string filePath, Action<MsiBinary> onUpdated);

        void SaveBinaryToFile(string filePath);
    }

    public class StandardCellViewModel : ViewModelBase, IBinaryCellViewModel
    {
        private readonly UndoRedoHelper undoRedo;

        public StandardCellViewModel(MsiRow row, ColumnViewModel column, UndoRedoHelper undoRedo)
        {
            Row = row;
            ColumnInfo = column;
            this.undoRedo = undoRedo;
            OldValue = row[column.ColumnName];
        }

        public event EventHandler CanceledEditingKeyFieldEvent;

        public ColumnViewModel ColumnInfo { get; }

        public MsiRow Row { get; }

        private MsiCell Cell => Row.GetCell(ColumnInfo.ColumnName);

        /// <summary>The value the cell had when the view model was made (shown in the tool tip of a changed cell).</summary>
        public object OldValue { get; private set; }

        public object OldValueForToolTip => OldValue;

        public object Value
        {
            get { return Row[ColumnInfo.ColumnName]; }
            set { SetValue(value, true); }
        }

        public bool IsRemoved => Row.RowState == MsiRowState.Deleted;

        public bool IsModified => Cell.IsModified;

        public bool HasIceError => Cell.HasIceError;

        public bool HasIceWarning => Cell.HasIceWarning;

        public bool HasSoftError => Cell.HasSoftValidationError;

        public string IceValidationMessage => Cell.IceValidationMessage;

        public string SoftValidationMessage => Cell.SoftValidationResult;

        private void SetValue(object value, bool record)
        {
            // The formula bar (GridTopEditingControl) first sets a bare object into an empty cell, then the typed text: the placeholder is not a value.
            if (value != null && value.GetType() == typeof(object))
                return;
            var old = Row[ColumnInfo.ColumnName];
            if (IsRemoved)
                return;
            if (Equals(old?.ToString(), value?.ToString()) && !(value is MsiBinary))
                return;
            if (ColumnInfo.IsKeyColumn && Row.Table.IsPKDuplicated(Row, ColumnInfo.ColumnName, value?.ToString()))
            {
                CanceledEditingKeyFieldEvent?.Invoke(this, EventArgs.Empty);
                return;
            }

            Row[ColumnInfo.ColumnName] = value;
            if (record)
                undoRedo?.Add(() => SetValue(old, false), () => SetValue(value, false));
            SoftValidate();
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(IsModified));
            OnPropertyChanged(nameof(HasSoftError));
        }

        /// <summary>
        /// Checks the new value by the column's soft-validation rule, as CellControl does: a failed
        /// check with a message marks the cell, another check clears the mark but in a row being added; a null cell
        /// (CellControl's "&lt;null&gt;") is not checked, its mark is left as it is.
        /// </summary>
        private void SoftValidate()
        {
            var text = Row[ColumnInfo.ColumnName]?.ToString();
            if (text == MsiNull.Text || GeneralContext.SoftValidationConfig == null || Row.Table?.Msi == null)
                return;
            string msg;
            var failed = !GeneralContext.SoftValidationConfig.Validate(Row.Table, ColumnInfo.Column, text, ColumnInfo.Column.SoftValidationColumnType, out msg, Row.Table.Msi) && !string.IsNullOrEmpty(msg);
            if (!failed && Row.RowState == MsiRowState.Added)
                return;
            Row.SetSoftValidationError(ColumnInfo.ColumnName, failed);
            Cell.SoftValidationResult = msg;
        }

        public void UpdateBinaryInMsi(string filePath, Action<MsiBinary> onUpdated)
        {
            var binary = new MsiBinary(filePath);
            Value = binary;
            onUpdated?.Invoke(binary);
        }

        public void SaveBinaryToFile(string filePath)
        {
            (Value as MsiBinary)?.SaveTo(filePath);
        }
    }
}
