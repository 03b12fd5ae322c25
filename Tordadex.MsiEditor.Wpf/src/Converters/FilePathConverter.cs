/*
 * Shortens an absolute Windows file path for display through a binding. A null value or empty text
 * becomes an empty string. Otherwise the path is split at its last backslash, and the directory
 * part and the file name part are each shortened on their own when too long. Paths that are not
 * rooted, or that cannot be split into a directory and a file name, are logged as errors and shown
 * as an empty string.
 */
namespace Tordadex.MsiEditor.Wpf.Converters
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Windows.Data;
    using global::VALVINEX.Common.Logging;

    /// <inheritdoc />
    /// <summary>
    /// Converter for converting built path to shortened one for displaying.
    /// </summary>
    public class FilePathConverter : IValueConverter
    {
        /// <summary>
        /// File names up to this length are shown whole; longer names keep 14 characters from each
        /// end.
        /// </summary>
        private const int FileNameLimit = 35;
        /// <summary>
        /// Directory parts up to this length, trailing backslash included, are shown whole; longer
        /// ones keep their first 20 characters.
        /// </summary>
        private const int FilePathLimit = 25;

        /// <inheritdoc/>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return string.Empty;
            }

            // Any bound object is accepted and turned into text through ToString.
            var filepath = value.ToString();

            if (string.IsNullOrEmpty(filepath))
            {
                return string.Empty;
            }

            return TrimFilePathNew(filepath);
        }

        /// <inheritdoc/>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        private string TrimFilePathNew(string filePath)
        {
            // Relative paths such as "dir\file.txt" are rejected before splitting.
            if (!Path.IsPathRooted(filePath))
            {
                Logger.Log(LogLevel.Error, $"Failed to parse filepath:{filePath}");
                return string.Empty;
            }

            var lastIndex = filePath.LastIndexOf('\\');
            if (lastIndex == -1)
            {
                Logger.Log(LogLevel.Error, $"Invalid path:{filePath}");
                return string.Empty;
            }

            // The directory part keeps its trailing backslash, so the final concatenation needs no
            // separator.
            var path = filePath.Substring(0, lastIndex + 1);
            var filename = filePath.Substring(lastIndex + 1);

            // A path ending in a backslash, such as "C:\dir\", yields an empty file name and is
            // rejected.
            if (string.IsNullOrEmpty(filename) || string.IsNullOrEmpty(path))
            {
                Logger.Log(LogLevel.Error, $"Failed to parse filepath:{filePath}");
                return string.Empty;
            }

            // Example: a 30-character directory becomes its first 20 characters plus "...\", 24
            // characters in all.
            var trimmedFilePath = path.Length <= FilePathLimit ? path : path.Substring(0, 20) + "...\\";

            // Example: a 40-character name becomes 14 characters, " ... ", then the last 14
            // characters, 33 characters in all.
            var trimmedFileName = filename.Length <= FileNameLimit
                ? filename
                : $"{filename.Substring(0, 14)} ... {filename.Substring(filename.Length - 14)}";

            return trimmedFilePath + trimmedFileName;
        }
    }
}
