/*
 * Resolves the special lookup collection for a column. The table name and package come from
 * whichever of three row or cell view model types is bound as the first value, and the column name
 * from the second. Data comes from the shared lookup helper's special lookup storage only when the
 * helper exists and the package reports its lookup as loaded. In every other case, including any
 * other first value, the result is null.
 */
namespace Tordadex.MsiEditor.Wpf.Converters
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using Tordadex.MsiEditor.Constants.Enums;
    using Tordadex.MsiEditor.Lookup;
    using Tordadex.MsiEditor.MsiDataModel;
    using Tordadex.MsiEditor.Wpf.Models;
    using Tordadex.MsiEditor.Wpf.ViewModels;

    /// <summary>
    /// Converter with support for already loaded lookup
    /// </summary>
    public class SpecialLookupDataConverter : IMultiValueConverter
    {
        /// <inheritdoc/>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a null array is guarded here; the first two entries are read by index after
            // this.
            if (values == null)
            {
                return null;
            }

            // A second value that is not a string gives a null column name, and each branch below
            // then returns null.
            var column = values[1] as string;

            // for ItemsControl it contains MsiRow
            if (values[0] is MsiRowView)
            {
                var view = values[0] as MsiRowView;
                if (view == null || string.IsNullOrEmpty(column))
                {
                    return null;
                }

                // A row that is detached from its table, or whose table has no package, has no
                // lookup to query.
                if (view.Row?.Table?.Msi == null)
                {
                    return null;
                }
                else
                {
                    var tableName = view.Row.Table.TableName;

                    // in WAP tables Component column should always return values from Component lookup
                    if (tableName.Equals(MsiStandartTables.MsiCustomTables.Copyright_WAPXT_ABC.ToString())
                        && column.Equals("Component"))
                    {
                        // After redirection the storage is queried as the Component_ column of the
                        // standard Component table.
                        tableName = MsiStandartTables.MsiStandardTables.Component.ToString();
                        column = "Component_";
                    }

                    var lookupHelper = GeneralContext.LookupHelper;
                    // When the lookup is not loaded, control falls through to the final null.
                    if (lookupHelper != null && view.Row.Table.Msi.IsLookupLoaded)
                    {
                        return lookupHelper.SpecialLookupStorage[tableName, column];
                    }
                }
            }
            else if (values[0] is NewRowViewModel)
            {
                // New rows use their table directly, and no WAP redirection applies to them.
                var view = values[0] as NewRowViewModel;
                if (view == null || string.IsNullOrEmpty(column))
                {
                    return null;
                }

                if (view.Table?.Msi == null)
                {
                    return null;
                }

                var tableName = view.Table.TableName;
                var lookupHelper = GeneralContext.LookupHelper;
                if (lookupHelper != null && view.Table.Msi.IsLookupLoaded)
                {
                    return lookupHelper.SpecialLookupStorage[tableName, column];
                }
            }
            else if (values[0] is CellViewModelForTabs)
            {
                // Cell editors are resolved the same way as new rows, by their own table and the
                // bound column.
                var view = values[0] as CellViewModelForTabs;
                if (view == null || string.IsNullOrEmpty(column))
                {
                    return null;
                }

                if (view.Table?.Msi == null)
                {
                    return null;
                }

                var tableName = view.Table.TableName;
                var lookupHelper = GeneralContext.LookupHelper;
                if (lookupHelper != null && view.Table.Msi.IsLookupLoaded)
                {
                    return lookupHelper.SpecialLookupStorage[tableName, column];
                }
            }

            // Reached for unrecognized first values and for recognized ones whose lookup is
            // unavailable.
            return null;
        }

        /// <inheritdoc/>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
