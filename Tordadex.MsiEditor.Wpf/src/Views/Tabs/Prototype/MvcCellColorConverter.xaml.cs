/*
 * Picks a cell brush from the state of a StandardCellViewModel. The order is an ICE error or
 * warning or a soft error first, then removed, then modified, then unchanged. The binding must
 * supply at least two values, but only values[0] is read.
 */
using JetBrains.Annotations;
using Tordadex.MsiEditor.Wpf.ViewModels.TablesTab.CellViewModels;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    [UsedImplicitly]
    public class MvcCellColorConverter : IMultiValueConverter
    {
        public Brush IceErrorCellBrush { get; set; }

        public Brush ModifiedCellBrush { get; set; }

        public Brush UnchangedCellBrush { get; set; }

        public Brush RemovedCellBrush { get; set; }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2)
            {
                throw new ArgumentException("Cell color converter must have multi binding to StandardCellViewModel", "values");
            }

            // Anything other than a StandardCellViewModel in values[0] leaves every flag false, so
            // the result is UnchangedCellBrush.
            var standardCellViewModel = values[0] as StandardCellViewModel;

            var isModified = standardCellViewModel != null && standardCellViewModel.IsModified;
            var isRemoved = standardCellViewModel != null && standardCellViewModel.IsRemoved;
            var hasIceError = standardCellViewModel != null && (standardCellViewModel.HasIceError || standardCellViewModel.HasIceWarning);
            var hasSoftError = standardCellViewModel != null && standardCellViewModel.HasSoftError;

            // An error takes precedence, so a removed cell with an ICE warning gets
            // IceErrorCellBrush, not RemovedCellBrush.
            if (hasIceError || hasSoftError)
            {
                return IceErrorCellBrush;
            }

            if (isRemoved)
            {
                return RemovedCellBrush;
            }

            if (isModified)
            {
                return ModifiedCellBrush;
            }

            return UnchangedCellBrush;
        }

        /// <summary>
        /// The brush is display-only, so converting back is not supported.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
