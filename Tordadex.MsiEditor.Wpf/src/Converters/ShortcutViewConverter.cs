/*
 * Multi-binding converter that creates a ShortcutDetailsViewModel for a list item whose MapItem is
 * a ShortcutMapItem, or returns null otherwise.
 */
namespace Tordadex.MsiEditor.Wpf.Converters
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    using Tordadex.MsiEditor.MsiDataModel;
    using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;
    using Tordadex.MsiEditor.Wpf.ViewModels;

    public class ShortcutViewConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 2)
            {
                throw new Exception("Converter binding should contain Msi with index [0] and ShortcutListItemViewModel with index [1].");
            }

            // Values are read as the list item at index 0 and the Msi at index 1, the reverse of
            // the order MvcUrlShortcutItem uses.
            var shortcutListItem = values[0] as ShortcutListItemViewModel;
            var msi = values[1] as Msi;

            // A value of the wrong type at either index gives null rather than an error; only a
            // short array throws.
            if (msi == null || shortcutListItem == null)
            {
                return null;
            }

            var mapItem = shortcutListItem.MapItem as ShortcutMapItem;
            if (mapItem == null)
            {
                return null;
            }

            return new ShortcutDetailsViewModel(msi, mapItem);
        }

        /// <summary>
        /// Conversion is one-way; ConvertBack always throws.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
