/*
 * Turns a cell view model into a grid splitter's visibility, hiding the splitter for Check24Bit
 * and ImageBoolean editor columns and showing it otherwise; conversion works one way only.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Tordadex.MsiEditor.Constants.Enums;
using Tordadex.MsiEditor.Wpf.ViewModels.TablesTab.CellViewModels;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    class GridSplitterVisibility : IValueConverter
    {
        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any value that is not a cell view model, null included, shows the splitter.
            if (!(value is ICellViewModel cellViewModel))
            {
                return Visibility.Visible;
            }

            // Hidden rather than Collapsed keeps the splitter's layout space, so cells stay
            // aligned.
            return cellViewModel.ColumnInfo.ColumnEditorType != MsiXmlColumnType.Check24Bit
                   && cellViewModel.ColumnInfo.ColumnEditorType != MsiXmlColumnType.ImageBoolean
                ? Visibility.Visible
                : Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
