using System;
using System.Globalization;
using System.Windows.Data;

namespace MSIGeneratorWPF.Converters
{
    /// <summary>
    /// Shows a registry value's text (values[0]) by its type (values[1]): binary data (kept as Base64) as hex bytes,
    /// a DWORD/QWORD as hex and decimal, everything else as it is.
    /// </summary>
    public class RegistryValueTextConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var text = values[0] as string;
            if (string.IsNullOrEmpty(text))
            {
                return text ?? string.Empty;
            }

            switch (values[1]?.ToString())
            {
                case "REG_BINARY":
                case "REG_NONE":
                    try
                    {
                        return BitConverter.ToString(System.Convert.FromBase64String(text)).Replace('-', ' ');
                    }
                    catch (FormatException)
                    {
                        return text;
                    }
                case "REG_DWORD":
                case "REG_QWORD":
                    ulong number;
                    return ulong.TryParse(text, out number) ? string.Format("0x{0:x8} ({0})", number) : text;
                default:
                    return text;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
