/*
 * A one-way converter that builds a cell's tooltip text from its view model. It joins up to three
 * parts with blank lines: the ICE validation message, the translated soft-error prefix with its
 * message, and the old value of a modified cell in an updated row.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Tordadex.MsiEditor.Constants.Enums;
using Tordadex.MsiEditor.Wpf.ViewModels.TablesTab.CellViewModels;

// ReSharper disable once CheckNamespace
namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    internal class CellTooltipErrorsWarningsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            StandardCellViewModel cellViewModel = value as StandardCellViewModel;
            // Any other input, including null, gives an empty tooltip.
            if(cellViewModel == null) return string.Empty;

            string toReturn = string.Empty;
          
            if (cellViewModel.HasIceError || cellViewModel.HasIceWarning)
            {
                toReturn = cellViewModel.IceValidationMessage;
            }

            if (cellViewModel.HasSoftError)
            {
                // A blank-line separator is added only when an ICE part came first. For example,
                // an ICE warning "A" plus a soft error "B" gives "A", two newlines, then the
                // prefix and "B".
                toReturn += (cellViewModel.HasIceError || cellViewModel.HasIceWarning ? Environment.NewLine + Environment.NewLine : string.Empty) + $"{TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ToolTipSoftValidationError")} {cellViewModel.SoftValidationMessage}";
            }

            if (cellViewModel.Row.RowState == MsiRowState.Updated && cellViewModel.IsModified)
            {
                // An empty old value is shown as "<null>", so a cleared cell still gets a visible
                // old value.
                string oldVal = string.IsNullOrEmpty(cellViewModel.OldValueForToolTip.ToString()) ? "<null>" : cellViewModel.OldValueForToolTip.ToString();
                toReturn += (cellViewModel.HasIceError || cellViewModel.HasIceWarning || cellViewModel.HasSoftError ? Environment.NewLine + Environment.NewLine : string.Empty) + $"Old value: {oldVal}";
            }

            return toReturn;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The tooltip is display-only, so converting back is not supported.
            throw new NotSupportedException();
        }
    }
}
