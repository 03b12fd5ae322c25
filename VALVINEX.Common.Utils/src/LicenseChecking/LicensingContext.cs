using System;

namespace VALVINEX.Common.Utils.LicenseChecking
{
    /// <summary>
    /// What the licence layer takes from the program above it: the date licences are checked
    /// against and the texts the licence details show. LicenseDetails reads them under the names it
    /// has in the generator (GeneralConfiguration.DateForLicensing, Messages.GetText); the program
    /// sets them at start.
    /// </summary>
    public static class LicensingContext
    {
        /// <summary>
        /// The program only moves it forward (GeneralConfiguration.CheckEarliestDate).
        /// </summary>
        public static DateTime DateForLicensing { get; set; } = DateTime.Today;

        /// <summary>
        /// The program's text table (the generator's Messages.GetText).
        /// </summary>
        public static Func<string, string> TextSource { get; set; }

        /// <summary>
        /// As with the text table, an unknown id, or no table, gives an empty string.
        /// </summary>
        public static string GetText(string id)
        {
            return TextSource == null ? string.Empty : TextSource(id);
        }
    }
}
