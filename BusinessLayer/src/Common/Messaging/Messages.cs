using System.Globalization;

using BusinessLayer.Configurations;

namespace BusinessLayer.Common.Messaging
{
    /// <summary>
    /// User-facing texts by key, read from the text table of GeneralConfiguration
    /// (MSIGenerator.resources.xml of the current UI culture).
    /// </summary>
    public static class Messages
    {
        /// <summary>
        /// An unknown key gives an empty string.
        /// </summary>
        public static string GetText(string key)
        {
            return GeneralConfiguration.GetText(key);
        }

        /// <summary>
        /// Switches the UI culture and reloads the text table of that culture.
        /// </summary>
        public static void SetCultureIfno(CultureInfo culture)
        {
            GeneralConfiguration.SetTextCulture(culture);
        }
    }
}
