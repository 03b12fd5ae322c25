/*
 * Builds key-to-row dictionaries for the tables other tables refer to, and works out target paths
 * for directories, components, files, ini files and shortcuts. Load replaces every map with a new
 * one built from the live rows, then ResolvePaths fills paths in dependency order: directories
 * from parent chains and configured roots, components from their directory, then files, ini files
 * and shortcuts from those. Only then are IsLoaded set and listeners told; until the first Load
 * every map property is null.
 */
namespace Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Tordadex.MsiEditor.ConfigurationXmlStructure;
    using Tordadex.MsiEditor.Constants.Enums;
    using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps.Interfaces;

    /// <summary>A map of files (File or IniFile) seen through <see cref="IFileMapItem"/>.</summary>
    public interface IFileLookupMap
    {
        LookupMapType MapType { get; }

        /// <summary>
        /// Lets a caller read File or IniFile items through one type without knowing the item
        /// class.
        /// </summary>
        IFileMapItem this[string key] { get; }
    }

    public class FileLookupMap<TItem> : LookupMap<TItem>, IFileLookupMap
        where TItem : MapItem, IFileMapItem
    {
        public FileLookupMap(LookupMapType mapType)
            : base(mapType)
        {
        }

        /// <summary>
        /// Forwards to LookupMap's indexer, so a missing or null key gives null here as well.
        /// </summary>
        IFileMapItem IFileLookupMap.this[string key] => this[key];
    }

    /// <summary>
    /// The rows of the tables that other tables refer to, by key, with the target paths of directories,
    /// components and files worked out from the Directory table.
    /// </summary>
    public class LookupMaps
    {
        private readonly Msi msi;

        public LookupMaps(Msi msi)
        {
            this.msi = msi;
        }

        public event EventHandler<UpdateEventArgs> DirectoryMapUpdated;

        public event EventHandler IconMapUpdated;

        public event EventHandler LookupsUpdated;

        public bool IsLoaded { get; private set; }

        public LookupMap<DirectoryMapItem> DirectoryMap { get; private set; }

        public LookupMap<ComponentMapItem> ComponentMap { get; private set; }

        public LookupMap<FeatureMapItem> FeatureMap { get; private set; }

        public LookupMap<PropertyMapItem> PropertyMap { get; private set; }

        public FileLookupMap<FileMapItem> FileMap { get; private set; }

        public FileLookupMap<IniFileMapItem> IniFileMap { get; private set; }

        public LookupMap<ShortcutMapItem> ShortcutMap { get; private set; }

        public LookupMap<RegistryMapItem> RegistryMap { get; private set; }

        public LookupMap<OdbcDataSourceMapItem> OdbcDataSourceMap { get; private set; }

        public LookupMap<CustomActionMapItem> CustomActionMap { get; private set; }

        public LookupMap<IconMapItem> IconMap { get; private set; }

        public LookupMap<SequenceMapItem> InstallExecuteSequenceMap { get; private set; }

        public LookupMap<SequenceMapItem> InstallUiSequenceMap { get; private set; }

        public LookupMap<SequenceMapItem> AdminExecuteSequenceMap { get; private set; }

        /// <summary>Gets the map of files a table's rows are (File, IniFile), or null for another table.</summary>
        public IFileLookupMap GetFileMap(string tableName)
        {
            // Before Load the maps are null, so this returns null even for File or IniFile.
            return tableName == "File" ? FileMap : tableName == "IniFile" ? (IFileLookupMap)IniFileMap : null;
        }

        /// <summary>(Re)builds every map from the tables and tells the listeners.</summary>
        public void Load()
        {
            // Each Build makes a new map, so rows deleted or tables removed since the last Load
            // drop out; all maps must exist before ResolvePaths reads Directory, Component, File,
            // IniFile and Shortcut.
            DirectoryMap = Build(LookupMapType.Directory, "Directory", r => new DirectoryMapItem(r));
            ComponentMap = Build(LookupMapType.Component, "Component", r => new ComponentMapItem(r));
            FeatureMap = Build(LookupMapType.Feature, "Feature", r => new FeatureMapItem(r));
            PropertyMap = Build(LookupMapType.Property, "Property", r => new PropertyMapItem(r));
            FileMap = Build(new FileLookupMap<FileMapItem>(LookupMapType.File), "File", r => new FileMapItem(r));
            IniFileMap = Build(new FileLookupMap<IniFileMapItem>(LookupMapType.IniFile), "IniFile", r => new IniFileMapItem(r));
            ShortcutMap = Build(LookupMapType.Shortcut, "Shortcut", r => new ShortcutMapItem(r));
            RegistryMap = Build(LookupMapType.Registry, "Registry", r => new RegistryMapItem(r));
            OdbcDataSourceMap = Build(LookupMapType.OdbcDataSource, "ODBCDataSource", r => new OdbcDataSourceMapItem(r));
            CustomActionMap = Build(LookupMapType.CustomAction, "CustomAction", r => new CustomActionMapItem(r));
            IconMap = Build(LookupMapType.Icon, "Icon", r => new IconMapItem(r, msi.TempMsiIconsFolderPath));
            InstallExecuteSequenceMap = Build(LookupMapType.InstallExecuteSequence, "InstallExecuteSequence", r => new SequenceMapItem(r));
            InstallUiSequenceMap = Build(LookupMapType.InstallUISequence, "InstallUISequence", r => new SequenceMapItem(r));
            AdminExecuteSequenceMap = Build(LookupMapType.AdminExecuteSequence, "AdminExecuteSequence", r => new SequenceMapItem(r));
            ResolvePaths();
            IsLoaded = true;
            // Raised after IsLoaded is set, so handlers see complete maps with resolved paths.
            DirectoryMapUpdated?.Invoke(this, new UpdateEventArgs(LookupMapType.Directory));
            IconMapUpdated?.Invoke(this, EventArgs.Empty);
            LookupsUpdated?.Invoke(this, EventArgs.Empty);
        }

        private LookupMap<TItem> Build<TItem>(LookupMapType mapType, string tableName, Func<MsiRow, TItem> create)
            where TItem : MapItem
        {
            return Build(new LookupMap<TItem>(mapType), tableName, create);
        }

        private TMap Build<TMap, TItem>(TMap map, string tableName, Func<MsiRow, TItem> create)
            where TMap : LookupMap<TItem>
            where TItem : MapItem
        {
            var table = msi.Tables[tableName];
            // A missing or removed table leaves the map empty, not null.
            if (table != null && table.State != MsiTableState.Removed)
            {
                foreach (var row in table.Rows.Where(r => r.RowState != MsiRowState.Deleted))
                {
                    var item = create(row);
                    // Keyed by the row's first key value through Dictionary.Add, so two live rows
                    // sharing that value make Add throw.
                    map.Add(item.MapItemId, item);
                }
            }

            return map;
        }

        private void ResolvePaths()
        {
            // Configured roots map a directory id to a fixed path; without configuration there are
            // none, and ToDictionary throws on a repeated id.
            var roots = (msi.LookupConfig?.RootDirectories ?? new RootDirectory[0]).ToDictionary(r => r.DirecotryId, r => r.TargetPath);
            foreach (var directory in DirectoryMap.Values)
            {
                // Each directory gets its own visited set, so a loop only nulls the directories
                // whose chains run into it.
                directory.FullTargetPath = DirectoryPath(directory, roots, new HashSet<string>());
            }

            foreach (var component in ComponentMap.Values)
            {
                // A component whose Directory_ is empty or unknown gets a null folder.
                component.ComponentInfo = DirectoryMap[component.Directory]?.FullTargetPath;
            }

            foreach (var file in FileMap.Values)
            {
                // A file's path is null when its component, that component's folder or its
                // FileName is missing.
                file.FileTargetPath = Combine(ComponentMap[file.Component]?.ComponentInfo, file.FileName);
            }

            foreach (var iniFile in IniFileMap.Values)
            {
                // DirProperty is tried as a Directory key first; if it names no directory, or one
                // with no path, the component's folder is used.
                var folder = DirectoryMap[iniFile.DirProperty]?.FullTargetPath ?? ComponentMap[iniFile.Component]?.ComponentInfo;
                iniFile.FileTargetPath = Combine(folder, iniFile.FileName);
            }

            foreach (var shortcut in ShortcutMap.Values)
            {
                shortcut.ShortcutTargetPath = Combine(DirectoryMap[shortcut.Directory]?.FullTargetPath, shortcut.Name);
            }
        }

        /// <summary>
        /// A root folder (RootDirectories of the lookup configuration) has its given path; another folder is its parent's
        /// path and its target name ("." keeps the parent's). A directory without a parent is a root named by its id.
        /// </summary>
        private string DirectoryPath(DirectoryMapItem directory, IDictionary<string, string> roots, HashSet<string> visited)
        {
            string rootPath;
            // Roots are checked first, so a configured root keeps its path even when the Directory
            // table gives it a parent.
            if (roots.TryGetValue(directory.MapItemId, out rootPath))
            {
                return rootPath;
            }

            // A second visit means the chain loops: A under B and B under A, neither a root, gives
            // null for both, the null passing up through Combine.
            if (!visited.Add(directory.MapItemId))
            {
                return null;
            }

            if (string.IsNullOrEmpty(directory.ParentId) || directory.ParentId == directory.MapItemId)
            {
                // A top-level directory with no configured path is written as formatted text, e.g.
                // "[TARGETDIR]".
                return "[" + directory.MapItemId + "]";
            }

            var parent = DirectoryMap[directory.ParentId];
            // A parent id that names no row breaks the chain and the path becomes null.
            var parentPath = parent == null ? null : DirectoryPath(parent, roots, visited);
            // Example: root TARGETDIR at C:\ and a child with DefaultDir "short|MyApp:src" give
            // target name MyApp and path C:\MyApp; a target name of "." returns the parent's path
            // unchanged.
            return directory.TargetName == "." ? parentPath : Combine(parentPath, directory.TargetName);
        }

        private static string Combine(string folder, string name)
        {
            // Strips every trailing backslash before adding one, so C:\ and C: both give C:\App
            // with name App; either part null makes the result null.
            return folder == null || name == null ? null : folder.TrimEnd('\\') + "\\" + name;
        }
    }
}
