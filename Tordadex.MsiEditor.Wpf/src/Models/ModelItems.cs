using System;

namespace Tordadex.MsiEditor.Wpf
{
    /// <summary>A filter of a grid column: the text rows must contain.</summary>
    public class FilterItem
    {
        public string Text { get; set; }

        public bool IsMatch(object value) => string.IsNullOrEmpty(Text) || (value?.ToString() ?? string.Empty).IndexOf(Text, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>An icon of the Icon table: its name and the index of the image in it.</summary>
    public struct IconEntry
    {
        public IconEntry(string iconFile, int iconIndex)
        {
            IconFile = iconFile;
            IconIndex = iconIndex;
        }

        public string IconFile { get; }

        public int IconIndex { get; }
    }
}

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>A bar of the complexity diagram: what was counted and its points.</summary>
    public class EstimationItem
    {
        public string Name { get; set; }

        public double Points { get; set; }
    }
}

namespace Tordadex.MsiEditor.Wpf.ViewModels.Tabs.PackageDesigner.FilesTab
{
    /// <summary>The validation state of a field: its error and warning texts.</summary>
    public class ValidationFieldModel
    {
        public string Error { get; set; }

        public string Warning { get; set; }

        public bool HasError => !string.IsNullOrEmpty(Error);

        public bool HasWarning => !string.IsNullOrEmpty(Warning);
    }
}
