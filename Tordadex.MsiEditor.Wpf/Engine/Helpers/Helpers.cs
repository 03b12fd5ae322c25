namespace Tordadex.MsiEditor.MsiDataModel.Helpers
{
    using System;
    using System.IO;
    using System.Linq;
    using Microsoft.Practices.Prism.PubSubEvents;
    using Tordadex.MsiEditor.Constants.Enums;

    /// <summary>
    /// The editor's event aggregator (one for the program).
    /// </summary>
    public static class CoreHelper
    {
        public static EventAggregator EventAggregator { get; } = new EventAggregator();
    }

    /// <summary>
    /// Checks of numbers typed into integer cells.
    /// </summary>
    public static class ValidationHelper
    {
        /// <summary>Tells whether the text holds a character that is no digit (a leading minus sign aside).</summary>
        public static bool CheckIntForChars(string value)
        {
            var digits = value.StartsWith("-") ? value.Substring(1) : value;
            return digits.Length == 0 || digits.Any(c => !char.IsDigit(c));
        }

        /// <summary>Tells whether the text is a number of the type (short, int, long).</summary>
        public static bool CheckNumForType(string value, Type type)
        {
            if (type == typeof(short))
            {
                return short.TryParse(value, out _);
            }

            if (type == typeof(int))
            {
                return int.TryParse(value, out _);
            }

            return type == typeof(long) && long.TryParse(value, out _);
        }
    }

    /// <summary>
    /// Rows the editor adds to standard tables.
    /// </summary>
    public static class TableHelper
    {
        /// <summary>Adds an icon file to the Icon table (made when missing) under the given name; its data is stored on save.</summary>
        public static MsiRow AddRowToIconTable(Msi msi, string iconName, string iconFilePath, long fileLength)
        {
            if (fileLength <= 0)
            {
                throw new ArgumentException($"The icon file {iconFilePath} is empty.");
            }

            var table = msi.AddPredefinedTable(MsiStandartTables.MsiStandardTables.Icon);
            Directory.CreateDirectory(msi.TempMsiIconsFolderPath);
            var copy = Path.Combine(msi.TempMsiIconsFolderPath, iconName);
            File.Copy(iconFilePath, copy, true);
            var row = table.AddRow(iconName, new MsiBinary(copy));
            msi.LookupMaps.Load();
            return row;
        }
    }
}

namespace Tordadex.MsiEditor.Helpers
{
    using System.IO;
    using System.Linq;
    using System.Text;
    using Tordadex.MsiEditor.MsiDataModel;

    /// <summary>
    /// Keys made from file names.
    /// </summary>
    public static class ShortNamesHelper
    {
        /// <summary>msi.dll's longest stream name ("table.key") is 62 characters.</summary>
        private const int MaxStreamNameLength = 62;

        /// <summary>
        /// Makes a key of a table from a file name: characters no identifier may hold become '_', a leading digit gets '_',
        /// the key fits a stream name with the table's name, and a taken key gets a number ("app.ico", "app1.ico" …).
        /// </summary>
        public static string MakeCorrectIdentifierForFileNameWithMaxStreamIdentifierLengthCheck(string fileName, string tableName, Msi msi)
        {
            var builder = new StringBuilder();
            foreach (var c in Path.GetFileName(fileName ?? string.Empty))
            {
                builder.Append(char.IsLetterOrDigit(c) && c < 128 || c == '_' || c == '.' ? c : '_');
            }

            if (builder.Length == 0 || char.IsDigit(builder[0]) || builder[0] == '.')
            {
                builder.Insert(0, '_');
            }

            string name = builder.ToString();
            int maxLength = MaxStreamNameLength - tableName.Length - 1;
            string extension = Path.GetExtension(name);
            string stem = name.Substring(0, name.Length - extension.Length);
            var table = msi?.Tables[tableName];
            for (int i = 0; ; i++)
            {
                string suffix = i == 0 ? string.Empty : i.ToString();
                string candidate = stem.Substring(0, System.Math.Min(stem.Length, System.Math.Max(1, maxLength - extension.Length - suffix.Length))) + suffix + extension;
                if (table == null || table.Rows.All(r => r.Keys[0].ToString() != candidate))
                {
                    return candidate;
                }
            }
        }
    }

    /// <summary>
    /// Walks up the WPF visual tree (for the controls that import this namespace).
    /// </summary>
    public static class VisualTreeExtensions
    {
        public static T FindAncestor<T>(this System.Windows.DependencyObject child)
            where T : System.Windows.DependencyObject
        {
            return Tordadex.MsiEditor.Wpf.Helpers.Helper.FindAncestor<T>(child);
        }
    }

    /// <summary>
    /// Reads icons for WPF.
    /// </summary>
    public static class IconBitmapDecoderHelper
    {
        /// <summary>The largest image of an icon (a .ico resource or file).</summary>
        public static System.Windows.Media.ImageSource DecodeIconBitmap(System.Uri iconUri)
        {
            var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(iconUri, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            return decoder.Frames.OrderByDescending(f => f.PixelWidth).First();
        }
    }
}

namespace Tordadex.MsiEditor.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Media;

    public static class IntExtensions
    {
        /// <summary>Tells whether every bit of <paramref name="flag"/> is set in <paramref name="value"/>.</summary>
        public static bool HasFlag(this int value, int flag)
        {
            return (value & flag) == flag;
        }
    }

    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }

    public static class DependencyObjectExtensions
    {
        /// <summary>The visual parent, or the logical one where there is none (popups, content elements).</summary>
        public static DependencyObject GetParent(this DependencyObject child)
        {
            if (child == null)
            {
                return null;
            }

            var parent = child is Visual || child is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(child) : null;
            return parent ?? LogicalTreeHelper.GetParent(child);
        }
    }
}

namespace Tordadex.MsiEditor.Annotations
{
    using System;

    /// <summary>Marks a method that raises PropertyChanged (for code analysis).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}

namespace Tordadex.MsiEditor.Configurations
{
    /// <summary>
    /// How hard a package is to repackage.
    /// </summary>
    public static class ComplexityConfig
    {
        public enum ComplexityLevel
        {
            Disabled,
            Low,
            Medium,
            High,
            VeryHigh
        }
    }

    public static class ComplexityEstimationConst
    {
        /// <summary>The argument of the grey point a diagram shows when nothing was counted.</summary>
        public const string EmptyDiagramFakeValue = "EmptyDiagramFakeValue";
    }
}

namespace Tordadex.MsiEditor.Licensing
{
    using MSIGeneratorWPF.Licensing;
    using global::VALVINEX.Common.Configuration;
    using global::VALVINEX.Common.Utils.LicenseChecking;

    /// <summary>
    /// The editor's licence: the same licence service as the generator's, over the licence file valvinex.config names.
    /// </summary>
    public static class TordadexLicense
    {
        public static ILicenseCheckService LicenseCheckService { get; } =
            new LicenseCheckService(new CommonConfigLoader().LoadCommonConfiguration().LicensePath);

        public static LicenseDetails Details
        {
            get { return LicenseCheckService.Details; }
        }
    }
}

namespace Tordadex.MsiEditor.Wpf.Models
{
    using Tordadex.MsiEditor.Helpers.SoftValidation;
    using Tordadex.MsiEditor.Lookup;

    /// <summary>
    /// What the editor's controls share: the lookups of the open package and the soft-validation rules.
    /// </summary>
    public static class GeneralContext
    {
        public static LookupHelper LookupHelper { get; set; }

        public static SoftValidationConfig SoftValidationConfig { get; set; }
    }
}
