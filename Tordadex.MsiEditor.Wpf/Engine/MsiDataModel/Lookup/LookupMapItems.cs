namespace Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps.Interfaces
{
    /// <summary>
    /// An item of a map of files (File or IniFile table): its key and where it lands.
    /// </summary>
    public interface IFileMapItem
    {
        string MapItemId { get; }

        string FileTargetPath { get; }
    }
}

namespace Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps.Interfaces;

    /// <summary>
    /// What a lookup map holds.
    /// </summary>
    public enum LookupMapType
    {
        Directory,
        Component,
        Feature,
        Property,
        File,
        IniFile,
        Shortcut,
        Registry,
        OdbcDataSource,
        CustomAction,
        Icon,
        InstallExecuteSequence,
        InstallUISequence,
        AdminExecuteSequence
    }

    /// <summary>Tells which map changed.</summary>
    public class UpdateEventArgs : EventArgs
    {
        public UpdateEventArgs(LookupMapType mapType)
        {
            MapType = mapType;
        }

        public LookupMapType MapType { get; }
    }

    /// <summary>
    /// The rows of one table by key; a key the table lacks gives null.
    /// </summary>
    public class LookupMap<TItem> : Dictionary<string, TItem>
        where TItem : MapItem
    {
        public LookupMap(LookupMapType mapType)
        {
            MapType = mapType;
        }

        public LookupMapType MapType { get; }

        public new TItem this[string key]
        {
            get
            {
                TItem item;
                return key != null && TryGetValue(key, out item) ? item : null;
            }
        }
    }

    /// <summary>A row of a looked-up table.</summary>
    public abstract class MapItem
    {
        protected MapItem(MsiRow row)
        {
            CurrentMsiRow = row;
            MapItemId = row.Keys[0].ToString();
        }

        public string MapItemId { get; }

        public MsiRow CurrentMsiRow { get; }

        protected string Text(string column)
        {
            var value = CurrentMsiRow.Table.Columns[column] == null ? null : CurrentMsiRow[column];
            return value == null || value is MsiNull ? null : value.ToString();
        }

        /// <summary>The long name of "short|long" (or the name when it has no short form).</summary>
        protected static string LongName(string name)
        {
            return name?.Substring(name.IndexOf('|') + 1);
        }
    }

    /// <summary>A directory and the path it gets on the target machine.</summary>
    public class DirectoryMapItem : MapItem
    {
        /// <summary>Characters no file or folder name may hold.</summary>
        public static readonly char[] InvalidCharacters = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

        public DirectoryMapItem(MsiRow row)
            : base(row)
        {
        }

        public string ParentId => Text("Directory_Parent");

        public string DefaultDir => Text("DefaultDir");

        /// <summary>Gets the target name: the part of DefaultDir before ':' (the source name after it), long form.</summary>
        public string TargetName => LongName(DefaultDir?.Split(':')[0]);

        /// <summary>Gets the full path on the target machine, or null when the parent chain is broken.</summary>
        public string FullTargetPath { get; internal set; }
    }

    public class ComponentMapItem : MapItem
    {
        public ComponentMapItem(MsiRow row)
            : base(row)
        {
        }

        public string ComponentId => Text("ComponentId");

        public string Directory => Text("Directory_");

        public string KeyPath => Text("KeyPath");

        /// <summary>Gets the folder the component installs to.</summary>
        public string ComponentInfo { get; internal set; }
    }

    public class FeatureMapItem : MapItem
    {
        public FeatureMapItem(MsiRow row)
            : base(row)
        {
        }

        public string Parent => Text("Feature_Parent");

        public string Title => Text("Title");
    }

    public class PropertyMapItem : MapItem
    {
        public PropertyMapItem(MsiRow row)
            : base(row)
        {
        }

        public string Value => Text("Value");
    }

    public class FileMapItem : MapItem, IFileMapItem
    {
        public FileMapItem(MsiRow row)
            : base(row)
        {
        }

        public string Component => Text("Component_");

        public string FileName => LongName(Text("FileName"));

        public string FileTargetPath { get; internal set; }
    }

    /// <summary>A row of IniFile (a .url internet shortcut is one).</summary>
    public class IniFileMapItem : MapItem, IFileMapItem
    {
        public IniFileMapItem(MsiRow row)
            : base(row)
        {
        }

        public string FileName => LongName(Text("FileName"));

        public string DirProperty => Text("DirProperty");

        public string Section => Text("Section");

        public string Key => Text("Key");

        public string Value => Text("Value");

        public string Component => Text("Component_");

        public string FileTargetPath { get; internal set; }
    }

    public class ShortcutMapItem : MapItem
    {
        public ShortcutMapItem(MsiRow row)
            : base(row)
        {
        }

        public string Directory => Text("Directory_");

        public string Name => LongName(Text("Name"));

        public string Component => Text("Component_");

        public string Target => Text("Target");

        public string ShortcutTargetPath { get; internal set; }
    }

    public class RegistryMapItem : MapItem
    {
        public RegistryMapItem(MsiRow row)
            : base(row)
        {
        }

        public string Key => Text("Key");

        public string Name => Text("Name");

        public string Value => Text("Value");
    }

    public class OdbcDataSourceMapItem : MapItem
    {
        public OdbcDataSourceMapItem(MsiRow row)
            : base(row)
        {
        }
    }

    public class CustomActionMapItem : MapItem
    {
        public CustomActionMapItem(MsiRow row)
            : base(row)
        {
        }

        public string Source => Text("Source");

        public string Target => Text("Target");
    }

    /// <summary>An action of a sequence table.</summary>
    public class SequenceMapItem : MapItem
    {
        public SequenceMapItem(MsiRow row)
            : base(row)
        {
        }

        public string Condition => Text("Condition");

        public string Sequence => Text("Sequence");
    }

    /// <summary>A row of the Icon table; its images come from the icon file written to the package's icon folder.</summary>
    public class IconMapItem : MapItem
    {
        private readonly string iconFolder;

        public IconMapItem(MsiRow row, string iconFolder)
            : base(row)
        {
            this.iconFolder = iconFolder;
        }

        /// <summary>Gets the file the icon's data is in, or null when it is not written out.</summary>
        public string IconFilePath
        {
            get
            {
                var binary = CurrentMsiRow["Data"] as MsiBinary;
                var path = binary?.FilePath ?? Path.Combine(iconFolder, MapItemId);
                return File.Exists(path) ? path : null;
            }
        }

        /// <summary>Gets the images of the icon file, one per image it holds.</summary>
        public IEnumerable<IconPartItem> Icons => IconFilePath == null
            ? Enumerable.Empty<IconPartItem>()
            : IconPartItem.Read(MapItemId, IconFilePath);
    }

    /// <summary>One image of an icon file of the Icon table.</summary>
    public class IconPartItem
    {
        private readonly string filePath;

        public IconPartItem(string iconFile, int iconIndex, string filePath)
        {
            IconFile = iconFile;
            IconIndex = iconIndex;
            this.filePath = filePath;
        }

        public string IconFile { get; }

        public int IconIndex { get; }

        public System.Windows.Media.ImageSource IconImageSource =>
            System.Windows.Media.Imaging.BitmapDecoder.Create(new System.Uri(filePath), System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[IconIndex];

        /// <summary>The images of an .ico file (its header counts them).</summary>
        public static IEnumerable<IconPartItem> Read(string iconFile, string filePath)
        {
            var header = new byte[6];
            using (var stream = System.IO.File.OpenRead(filePath))
            {
                stream.Read(header, 0, header.Length);
            }

            int count = header[2] == 1 && header[3] == 0 ? header[4] | (header[5] << 8) : 0;
            return Enumerable.Range(0, count).Select(i => new IconPartItem(iconFile, i, filePath)).ToList();
        }
    }
}
