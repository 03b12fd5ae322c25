/*
 * Builds a CellViewModelForTabs for one MSI table cell from multi-bound values. The values are the
 * package, the row key, the table name, the column name, the hosting control, and an optional flag
 * that tolerates a missing row. It locates the table, row and column and copies the cell value and
 * column metadata into the new view model. When the package has a lookup configuration entry for
 * the column and its lookup is loaded, it then attaches lookup data according to the configured
 * column type. Missing inputs, or an unmatched table or column, yield null, so the binding gets no
 * editor.
 */
namespace Tordadex.MsiEditor.Wpf.Converters
{
    using System;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Data;
    using Tordadex.MsiEditor.ConfigurationXmlStructure;
    using Tordadex.MsiEditor.Constants.Enums;
    using Tordadex.MsiEditor.Lookup;
    using Tordadex.MsiEditor.MsiDataModel;
    using Tordadex.MsiEditor.Wpf.Controls;
    using Tordadex.MsiEditor.Wpf.Models;
    using Tordadex.MsiEditor.Wpf.ViewModels;

    /// <summary>
    /// Creates a view model for editing a single cell of an MSI table, with its lookup data when the lookup is loaded.
    /// </summary>
    public class MvcCreateNewSingleCellEditViewModel : IMultiValueConverter
    {
        /// <inheritdoc/>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var msi = values[0] as Msi;
            var key = values[1] as string;
            var tableName = values[2] as string;
            var fieldName = values[3] as string;
            var actualContainer = values[4] as MsiContentControl;

            // The sixth value is optional and counts only when it is a boxed true. It then allows
            // an empty key and a missing row, and Value and OldValue start as empty strings.
            bool allowNullSourceValues = values.Length >= 6 && values[5] is bool && (bool)values[5];

            if (msi == null || ((string.IsNullOrEmpty(key) && !allowNullSourceValues) || string.IsNullOrEmpty(tableName) || string.IsNullOrEmpty(fieldName) || actualContainer == null))
            {
                return null;
            }

            // Table names are compared with case-sensitive Equals, and the first match is used.
            var table = msi.Tables.FirstOrDefault(el => el.TableName.Equals(tableName));
            if (table == null)
            {
                return null;
            }

            // When null source values are allowed, a missing row is tolerated and CurrentRow stays
            // null.
            var row = table.Rows.GetByKeys(key);
            if (row == null && !allowNullSourceValues)
            {
                return null;
            }

            // Column names are matched case-sensitively against the table's column list.
            var column = table.Columns.FirstOrDefault(col => col.ColumnName.Equals(fieldName));
            if (column == null)
            {
                return null;
            }

            // Size is the container's ActualWidth rounded by Convert.ToInt32, which rounds halves
            // to even, so 120.5 gives 120. Value and OldValue are read from the same cell, so they
            // start equal.
            var paramCellViewModel = new CellViewModelForTabs
            {
                ColumnName = column.ColumnName,
                Type = column.DataType,
                IsRequired = column.ColumnInfo.IsRequired,
                Size = System.Convert.ToInt32(actualContainer.ActualWidth),
                Value = allowNullSourceValues ? string.Empty : table.Rows[table.Rows.IndexOf(row)][column.ColumnName],
                CanUse = true,
                SoftValidationColumnType = column.SoftValidationColumnType,
                LookupType = column.LookupType,
                IsKeyColumn = column.IsKeyColumn,
                CurrentRow = row,
                Table = table,
                OldValue = allowNullSourceValues ? string.Empty : table.Rows[table.Rows.IndexOf(row)][column.ColumnName]
            };

            // check is lookup should be loaded
            if (table.Msi == null)
            {
                // Without a package or lookup config, the editor is returned without lookup data
                // and with the column's default LookupType.
                return paramCellViewModel;
            }

            // A package without lookup configuration gets the plain editor.
            if (table.Msi.LookupConfig == null)
            {
                return paramCellViewModel;
            }

            // The configuration entry is looked up by table and column name; without an entry or a
            // lookup helper, the column's own LookupType is kept.
            var columnConfig = table.Msi.LookupConfig[table.TableName, column.ColumnName];
            var lookupHelper = GeneralContext.LookupHelper;
            if (columnConfig != null && lookupHelper != null)
            {
                // A configured column whose lookup is not yet loaded is returned without lookup
                // data and with the column's default LookupType.
                if (!table.Msi.IsLookupLoaded)
                {
                    return paramCellViewModel;
                }

                // Past this point the configured column type replaces the column's LookupType,
                // even for types the switch below does not handle.
                paramCellViewModel.LookupType = columnConfig.ColumnType;
                switch (columnConfig.ColumnType)
                {
                    // Special lookup data is taken from shared storage, keyed by the configured
                    // special lookup type.
                    case MsiXmlColumnType.SpecialLookup:
                        paramCellViewModel.SpecialLookupType = columnConfig.SpecialLookupType;
                        paramCellViewModel.SpecialLookup = lookupHelper.SpecialLookupStorage[paramCellViewModel.SpecialLookupType];
                        break;
                    // Regular columns get lookup data only when references are configured.
                    case MsiXmlColumnType.Regular:
                        if (columnConfig.References != null)
                        {
                            paramCellViewModel.Lookup = lookupHelper.LookupStorage[table.TableName, columnConfig];
                        }

                        break;
                    // Masked columns get a fresh collection built from their configured attribute
                    // groups.
                    case MsiXmlColumnType.Masked:
                        if (columnConfig.AttributeGroups != null)
                        {
                            paramCellViewModel.MaskedAttributes = new ObservableCollection<MaskedAttributeCollectionItem>(LookupHelper.GenerateMaskedAttributesCollection(columnConfig.AttributeGroups));
                        }

                        break;
                }
            }

            return paramCellViewModel;
        }

        /// <inheritdoc/>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
