/*
 * Applies and remembers widths for DevExpress grid columns, grouped in changedColumns by table
 * name and then by column name. SetColumnWidth takes a width from that store, else from the
 * subclass's GetDefaultColumnWidth, else from the constructor's fallback type. It then watches the
 * column's ActualWidth so that later changes are written back to the store. BestFitColumns fits
 * autofit columns and then shares the grid's spare width among Partial columns. The two flags it
 * raises tell the width handler whether a change came from fitting, from the sharing or from the
 * user, and each column's Tag carries its current settings between the methods.
 */
using System;
using System.Linq;
using DevExpress.Xpf.Grid;
using Tordadex.MsiEditor.Constants;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DevExpress.Utils;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    internal abstract class GridColumnsManagerBase<TColumnModel>
        where TColumnModel : class
    {
        /// <summary>
        /// Raised only around the Partial width assignments in BestFitColumns, so the width handler
        /// ignores those changes.
        /// </summary>
        private bool isPercentWidthSet = false;
        /// <summary>
        /// True for the span of BestFitColumns; the handler reads it to tell fitted widths apart
        /// from user resizing.
        /// </summary>
        private bool isAutoFitInAction = false;
        private bool useAutoFitOnce;
        private ColumnWidthType defaultColumnWidthType;
        /// <summary>
        /// Maps each column to the handler that SetColumnWidth attached, so a later call can detach
        /// it; the weak table keeps no column alive.
        /// </summary>
        private readonly ConditionalWeakTable<GridColumn, EventHandler> widthHandlers = new ConditionalWeakTable<GridColumn, EventHandler>();

        protected Dictionary<string, Dictionary<string, ColumnWidthSettings>> changedColumns
             = new Dictionary<string, Dictionary<string, ColumnWidthSettings>>();

        /// <summary>
        /// Returns the subclass's settings for a column, or null to fall back to the constructor's
        /// type; a non-null result is saved to the store.
        /// </summary>
        protected abstract ColumnWidthSettings GetDefaultColumnWidth(TColumnModel columnViewModel, string tableName);

        protected GridColumnsManagerBase(bool useAutoFitOnce, ColumnWidthType defaultColumnWidthType)
        {
            // Only AutoFit and NoResize are accepted as the fallback type; any other value throws
            // ArgumentException.
            switch (defaultColumnWidthType)
            {
                case ColumnWidthType.AutoFit:
                case ColumnWidthType.NoResize:
                    this.useAutoFitOnce = useAutoFitOnce;
                    this.defaultColumnWidthType = defaultColumnWidthType;
                    break;
                default:
                    throw new ArgumentException(nameof(defaultColumnWidthType));
            }
        }

        public void SetColumnWidth(GridColumn column, TColumnModel columnViewModel, string columnName, string tableName)
        {
            if (column == null)
            {
                throw new ArgumentNullException(nameof(column));
            }

            if (columnViewModel == null)
            {
                throw new ArgumentNullException(nameof(columnViewModel));
            }

            if (columnName == null)
            {
                throw new ArgumentNullException(nameof(columnName));
            }

            if (tableName == null)
            {
                throw new ArgumentNullException(nameof(tableName));
            }

            // A saved setting wins over the default, so a width recorded earlier for the same
            // table and column is reapplied when the column is rebuilt.
            var renewedWidth = this.GetChangedColumnWidth(columnName, tableName);
            if (renewedWidth != null)
            {
                this.SetColumnExactWidth(column, renewedWidth);
                column.Tag = renewedWidth;
            }
            else
            {
                var defaultWidth = this.GetDefaultColumnWidth(columnViewModel, tableName);
                if (defaultWidth != null)
                {
                    this.SetColumnExactWidth(column, defaultWidth);
                    this.SaveChangedWidth(column, tableName, columnName, defaultWidth);
                    column.Tag = defaultWidth;
                }
                else
                {
                    // The fallback is neither saved nor put in Tag; for NoResize,
                    // SetColumnExactWidth matches no branch and leaves the width untouched.
                    defaultWidth = new ColumnWidthSettings(tableName, columnName, this.defaultColumnWidthType);
                    this.SetColumnExactWidth(column, defaultWidth);
                }
            }

            // Each call replaces the column's previous handler. Later width changes are saved under
            // this table and column, classified by the two flags.
            var widthDescriptor = DependencyPropertyDescriptor.FromProperty(GridColumn.ActualWidthProperty, typeof(GridColumn));
            EventHandler widthHandler = (s, e) =>
            {
                if (this.isPercentWidthSet)
                {
                    return;
                }

                if (this.isAutoFitInAction && this.useAutoFitOnce) //Save width autofit only once
                {
                    // With useAutoFitOnce, a width reached during fitting is stored as AutoFit
                    // with ChangedWidth, which later calls reuse instead of fitting again.
                    this.SaveChangedWidth(
                        column,
                        tableName,
                        columnName,
                        new ColumnWidthSettings(tableName, columnName, ColumnWidthType.AutoFit) { ChangedWidth = (int)column.ActualWidth });
                    return;
                }
                else if (!this.isAutoFitInAction)
                {
                    // Outside fitting, the change is taken as the user's and stored as
                    // ChangedSize; during fitting with useAutoFitOnce off nothing is stored, so
                    // the next BestFitColumns fits the column again.
                    this.SaveChangedWidth(
                        column,
                        tableName,
                        columnName,
                        new ColumnWidthSettings(tableName, columnName, ColumnWidthType.ChangedSize) { ChangedWidth = (int)column.ActualWidth });
                }
            };

            // Detaching the earlier handler first keeps one handler per column, so repeated calls
            // do not save each change several times.
            if (this.widthHandlers.TryGetValue(column, out var previousHandler))
            {
                widthDescriptor.RemoveValueChanged(column, previousHandler);
                this.widthHandlers.Remove(column);
            }

            this.widthHandlers.Add(column, widthHandler);
            widthDescriptor.AddValueChanged(column, widthHandler);
        }

        /// <summary>
        /// ChangedSize and DefaultSize apply their stored width when present; AutoFit reuses
        /// ChangedWidth only with useAutoFitOnce and a value above 10 (a width of 8 turns on best
        /// fit instead); Partial, NoResize and missing values leave the column as it is.
        /// </summary>
        private void SetColumnExactWidth(GridColumn column, ColumnWidthSettings settings)
        {
            if (settings.WidthType == ColumnWidthType.ChangedSize && settings.ChangedWidth != null)
            {
                column.Width = settings.ChangedWidth.Value;
            }
            else if (settings.WidthType == ColumnWidthType.DefaultSize && settings.DefaultWidth != null)
            {
                column.Width = settings.DefaultWidth.Value;
            }
            else if (settings.WidthType == ColumnWidthType.AutoFit)
            {
                if (settings.ChangedWidth != null && this.useAutoFitOnce && settings.ChangedWidth > 10)
                {
                    column.Width = settings.ChangedWidth.Value;
                }
                else
                {
                    column.AllowBestFit = DefaultBoolean.True;
                    column.BestFitMode = DevExpress.Xpf.Core.BestFitMode.VisibleRows;
                    // Best fit here measures visible rows, at most 5 of them.
                    column.BestFitMaxRowCount = 5;
                }
            }
        }

        public void BestFitColumns(IEnumerable<GridColumn> columns, TableView tableView)
        {
            if (columns == null)
            {
                throw new ArgumentNullException(nameof(columns));
            }

            if (tableView == null)
            {
                throw new ArgumentNullException(nameof(tableView));
            }

            // isAutoFitInAction stays set until the last line, so width changes raised while
            // fitting and sharing are not saved as ChangedSize.
            tableView.BestFitMode = DevExpress.Xpf.Core.BestFitMode.VisibleRows;
            this.isAutoFitInAction = true;

            var usedWidth = 0;
            var partialColumnsCount = 0;

            // The first pass fits or restores widths and adds up the space taken; columns is
            // enumerated again below, so it must yield the same columns each time.
            foreach (var column in columns)
            {
                var currentWidthSettings = column.Tag as ColumnWidthSettings;
                if (currentWidthSettings?.NeedPartialCalculation() == true)
                {
                    partialColumnsCount++;
                }

                // Columns without settings in Tag are fitted only when the fallback type is
                // AutoFit; a best-fit result of zero or less leaves the width alone.
                if (currentWidthSettings == null && this.defaultColumnWidthType == ColumnWidthType.AutoFit)
                {
                    var columnWidth = tableView.CalcColumnBestFitWidth(column);
                    if (columnWidth > 0)
                    {
                        column.Width = columnWidth;
                    }
                }
                else if (currentWidthSettings?.WidthType == ColumnWidthType.AutoFit && (!this.useAutoFitOnce || !currentWidthSettings.ChangedWidth.HasValue))
                {
                    var columnWidth = tableView.CalcColumnBestFitWidth(column);
                    if (columnWidth > 0)
                    {
                        column.Width = columnWidth;
                    }
                }
                else if (currentWidthSettings?.WidthType == ColumnWidthType.AutoFit && currentWidthSettings.ChangedWidth.HasValue)
                {
                    // Reached only with useAutoFitOnce and a saved width, so the first fitted
                    // width is reused rather than measured again.
                    column.Width = currentWidthSettings.ChangedWidth.Value;
                }

                // Partial columns are left out of the sum; a NaN width counts for nothing unless
                // the column is AutoFit, in which case its saved ChangedWidth, or 0, is added.
                if (currentWidthSettings?.WidthType != ColumnWidthType.Partial && !double.IsNaN(column.Width))
                {
                    usedWidth += (int)column.Width;
                }
                else if (currentWidthSettings?.WidthType == ColumnWidthType.AutoFit)
                {
                    usedWidth += currentWidthSettings?.ChangedWidth ?? 0;
                }
            }

            // Example: a view 900 wide with 300 used leaves 900 - 300 - 40 = 560 to share.
            int remainingWidth = (int)tableView.ActualWidth - usedWidth - 40;

            // With two or more Partial columns, each gets the remaining width times its Part, e.g.
            // 560 × 0.25 = 140; nothing is shared when the remaining width is zero or negative.
            if (partialColumnsCount > 1 && remainingWidth > 0)
            {
                foreach (var column in columns)
                {
                    var currentWidthSettings = column.Tag as ColumnWidthSettings;
                    if (currentWidthSettings?.NeedPartialCalculation() == true)
                    {
                        // The flag brackets only this assignment, so the handler does not store
                        // the computed share if it runs now.
                        this.isPercentWidthSet = true;
                        column.Width = remainingWidth * currentWidthSettings.Part.Value;
                        this.isPercentWidthSet = false;
                    }
                }
            }
            else if (partialColumnsCount == 1 && remainingWidth > 0)
            {
                // A single Partial column ignores its Part and takes 95% of the remaining width,
                // e.g. 560 × 0.95 = 532.
                var column = columns.FirstOrDefault(x => (x.Tag as ColumnWidthSettings)?.NeedPartialCalculation() ?? false);

                if (column != null)
                {
                    this.isPercentWidthSet = true;
                    column.Width = (remainingWidth * 0.95);
                    this.isPercentWidthSet = false;
                }
            }

            this.isAutoFitInAction = false;
        }

        /// <summary>
        /// Creates the table's dictionary on first use, then adds or overwrites the column's entry;
        /// Tag is set to the stored object so that BestFitColumns reads the same settings.
        /// </summary>
        private void SaveChangedWidth(GridColumn column, string tableName, string columnName, ColumnWidthSettings widthSettings)
        {
            if (!this.changedColumns.ContainsKey(tableName))
            {
                this.changedColumns.Add(tableName, new Dictionary<string, ColumnWidthSettings>());
            }

            var currentTableSettings = this.changedColumns[tableName];
            if (!currentTableSettings.ContainsKey(columnName))
            {
                currentTableSettings.Add(columnName, widthSettings);
            }
            else
            {
                currentTableSettings[columnName] = widthSettings;
            }

            column.Tag = currentTableSettings[columnName];
        }

        /// <summary>
        /// Returns null when either the table or the column has nothing stored.
        /// </summary>
        private ColumnWidthSettings GetChangedColumnWidth(string columnName, string tableName)
        {
            if (this.changedColumns.TryGetValue(tableName, out var tableChangedColumns)
                && tableChangedColumns.TryGetValue(columnName, out var columnWidth))
            {
                return columnWidth;
            }

            return null;
        }
    }
}
