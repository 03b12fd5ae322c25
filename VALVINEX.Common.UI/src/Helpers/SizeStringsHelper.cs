namespace VALVINEX.Common.UI.Helpers
{
    public static class SizeStringsHelper
    {
        #region Constants

        /// <summary>
        /// Count of bytes in 1 gigabyte
        /// </summary>
        public const int bytesInGb = unchecked(1024 * 1024 * 1024);
        /// <summary>
        /// Count of bytes in 1 megabyte
        /// </summary>
        public const int bytesInMb = unchecked(1024 * 1024);
        /// <summary>
        /// Count of bytes in 1 kilobyte
        /// </summary>
        public const int bytesInKb = 1024;

        #endregion

        /// <summary>
        /// Cretate bytes count representation in "xx.xx GB(MB, KB)" format
        /// </summary>
        /// <param name="bytesCount">An argument what we need to represent as string</param>
        /// <param name="trim">Remove the ",0"</param>
        /// <returns>string with formatted</returns>
        public static string CreateSizeString(long bytesCount, bool trim = false)
        {
            // Keeps one decimal digit by truncation, not rounding, and uses a comma as the decimal
            // separator whatever the culture.
            int fractionalPart = 0;

            if (bytesCount >= bytesInGb)
            {
                var wholePart = (int)(bytesCount / bytesInGb);
                bytesCount %= bytesInGb;
                // Example: 1,610,612,736 bytes is 1 GB whole, remainder 536,870,912, times 10
                // divided by 2^30 gives 5, so "1,5 GB".
                fractionalPart = (int)((bytesCount * 10) / bytesInGb);

                // With trim, an exact 2 GB shows "2 GB" instead of "2,0 GB".
                if (trim && fractionalPart == 0)
                {
                    return $"{wholePart} GB";
                }

                return $"{wholePart},{fractionalPart} GB";
            }
            if (bytesCount >= bytesInMb)
            {
                var wholePart = (int)(bytesCount / bytesInMb);
                bytesCount %= bytesInMb;
                fractionalPart = (int)((bytesCount * 10) / bytesInMb);

                if (trim && fractionalPart == 0)
                {
                    return $"{wholePart} MB";
                }

                return $"{wholePart},{fractionalPart} MB";
            }
            if (bytesCount >= bytesInKb)
            {
                var wholePart = (int)(bytesCount / bytesInKb);
                bytesCount %= bytesInKb;
                fractionalPart = (int)((bytesCount * 10) / bytesInKb);

                if (trim && fractionalPart == 0)
                {
                    return $"{wholePart} KB";
                }

                return $"{wholePart},{fractionalPart} KB";
            }
            // Under 1024, or a negative count, falls through to plain bytes.
            return $"{bytesCount} Bytes";
        }
    }
}
