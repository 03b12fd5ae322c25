/*
 * Builds an in-memory index of the files, registry keys and registry values installed by the *.msm
 * files found under a folder and its subfolders, and answers lookups by full path or predicate.
 * Load is the only step that fills the index. It resets the directory and key dictionaries and
 * parses each module with its own copy of the machine directories. It then links files into a
 * directory tree through GetDirectory and keys into a key tree through GetKey, tagging each item
 * with the package codes that install it. Until Load or Refresh runs, the Find methods return
 * empty lists or null. MsmPoolCollection runs the same lookups over several pools and concatenates
 * their results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using BusinessLayer.MsiParser;
using BusinessLayer.MsmPool.Interfaces;
using BusinessLayer.Utils.MachineConfiguration;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.MsmPool
{
    /// <summary>
    /// The merge modules (*.msm) of one folder and what they install: their files, placed through
    /// the machine's directories, and their registry keys and values. A file or key that several
    /// modules install is kept once and lists every module's package code.
    /// </summary>
    public class MsmPool : IMsmPool
    {
        /// <summary>
        /// Shared source of custom machine directories. Load copies this list for each module, so a
        /// parse that changes its own list leaves this one as it was.
        /// </summary>
        private readonly List<MachineDirectory> machineSpecificDirectories;
        /// <summary>
        /// Directories are keyed by target path without a trailing backslash, compared ignoring
        /// case. GetDirectory fills this dictionary, and each Load replaces it.
        /// </summary>
        private Dictionary<string, IDirectoryItem> directories = new Dictionary<string, IDirectoryItem>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are keyed by their path from the root name, e.g. "HKLM\Software\Vendor", compared
        /// ignoring case. The bare root is stored here too, under "HKLM".
        /// </summary>
        private Dictionary<string, IRegistryKeyItem> keys = new Dictionary<string, IRegistryKeyItem>(StringComparer.OrdinalIgnoreCase);

        public MsmPool(string msmPoolPath, string msmPoolCache, List<MachineDirectory> machineSpecificDirectories)
        {
            MsmPoolPath = msmPoolPath;
            MsmPoolCachePath = msmPoolCache;
            // A null list becomes an empty one, so Load can always copy it.
            this.machineSpecificDirectories = machineSpecificDirectories ?? new List<MachineDirectory>();
            Files = new List<IFileItem>();
            Registries = new List<IRegistryItem>();
            Msms = new List<IMsmItem>();
        }

        public string MsmPoolPath { get; set; }

        public string MsmPoolCachePath { get; set; }

        /// <summary>
        /// The pool is always read from the modules themselves.
        /// </summary>
        public bool IsCacheUsed
        {
            get { return false; }
        }

        public IEnumerable<IFileItem> Files { get; set; }

        public IEnumerable<IRegistryItem> Registries { get; set; }

        public List<IMsmItem> Msms { get; set; }

        /// <summary>
        /// Scans the whole Files sequence on each call, so the cost grows with the pool.
        /// </summary>
        public List<IFileItem> FindFiles(Predicate<IFileItem> predicate)
        {
            return Files.Where(item => predicate(item)).ToList();
        }

        public List<IFileItem> FindFiles(string fullPath)
        {
            // Exact match on the full target path, ignoring case: "c:\app\a.dll" finds
            // "C:\App\a.dll". A trailing backslash or another spelling of the same path does not
            // match.
            return FindFiles(item => string.Equals(item.FullPath, fullPath, StringComparison.OrdinalIgnoreCase));
        }

        public List<IRegistryItem> FindRegistries(Predicate<IRegistryItem> predicate)
        {
            return Registries.Where(item => predicate(item)).ToList();
        }

        public List<IRegistryItem> FindRegistries(string fullPath)
        {
            // Registries holds both keys and values, and a value's FullPath is its key's path. One
            // key path can therefore return the key together with all of its values.
            return FindRegistries(item => string.Equals(item.FullPath, fullPath, StringComparison.OrdinalIgnoreCase));
        }

        public IDirectoryItem FindDirectory(string fullPath)
        {
            IDirectoryItem directory;
            // The trailing backslash is dropped to match how GetDirectory stores paths, so
            // "C:\App\" finds "C:\App". A null fullPath throws.
            return directories.TryGetValue(fullPath.TrimEnd('\\'), out directory) ? directory : null;
        }

        public IRegistryKeyItem FindRegistryKey(string fullPath)
        {
            IRegistryKeyItem key;
            // Trimmed the same way as directories, so "HKLM\Software\" finds "HKLM\Software". The
            // bare root "HKLM" is found as well.
            return keys.TryGetValue(fullPath.TrimEnd('\\'), out key) ? key : null;
        }

        public void Refresh()
        {
            Load();
        }

        /// <summary>
        /// Reads every module under MsmPoolPath; a module that can't be read is logged and left out.
        /// </summary>
        public void Load()
        {
            // Files are merged across modules by target path, ignoring case. Registries is a plain
            // list because keys and values are merged through the keys dictionary instead.
            var files = new Dictionary<string, IFileItem>(StringComparer.OrdinalIgnoreCase);
            var registries = new List<IRegistryItem>();
            // The index is rebuilt from scratch, so a second Load drops items from modules that
            // are no longer in the folder.
            directories = new Dictionary<string, IDirectoryItem>(StringComparer.OrdinalIgnoreCase);
            keys = new Dictionary<string, IRegistryKeyItem>(StringComparer.OrdinalIgnoreCase);
            Msms = new List<IMsmItem>();

            // A missing or empty folder leaves an empty, loaded pool instead of throwing.
            if (string.IsNullOrEmpty(MsmPoolPath) || !Directory.Exists(MsmPoolPath))
            {
                Files = files.Values.ToList();
                Registries = registries;
                return;
            }

            foreach (var msmPath in Directory.GetFiles(MsmPoolPath, "*.msm", SearchOption.AllDirectories))
            {
                MsiParsed msm;
                try
                {
                    var config = new MachineConfiguration { CustomDirectories = new List<MachineDirectory>(machineSpecificDirectories) };
                    msm = new MsiParsed(msmPath, config);
                }
                catch (Exception ex)
                {
                    // The unreadable module is skipped entirely: it adds no entry to Msms and no
                    // files or registry items.
                    Logger.Log(LogLevel.Error, ex, "Merge module can't be read: " + msmPath);
                    continue;
                }

                var info = new FileInfo(msmPath);
                // Size and LastWriteTime come from the module file on disk, not from its contents.
                Msms.Add(new MsmItem { PackageCode = msm.PackageCode, Name = info.Name, Size = info.Length, LastWriteTime = info.LastWriteTime, Pool = this });

                foreach (var msiFile in msm.Files ?? new List<MsiParser.Interfaces.IMsiFileItem>())
                {
                    // Target path built from the resolved directory and the long file name:
                    // TargetPath "C:\Program Files\App\" and name "a.dll" give "C:\Program
                    // Files\App\a.dll".
                    var fullPath = msiFile.Directory.TargetPath.TrimEnd('\\') + @"\" + msiFile.Name.Long;
                    IFileItem file;
                    if (!files.TryGetValue(fullPath, out file))
                    {
                        // Only the first module that installs a path creates the FileItem and
                        // links it into the directory tree. That module's MsiPath, Version, Size
                        // and Language are kept; later modules only add their package code.
                        var directory = GetDirectory(msiFile.Directory.TargetPath.TrimEnd('\\'), msiFile.Directory.MsiPath);
                        file = new FileItem
                        {
                            FullPath = fullPath,
                            MsiPath = msiFile.MsiFullPath,
                            Version = msiFile.Version,
                            Size = msiFile.Size,
                            Language = msiFile.Language ?? string.Empty,
                            Parrent = directory,
                            Pool = this
                        };
                        directory.Files.Add(file);
                        files.Add(fullPath, file);
                    }
                    AddMsm(file, msm.PackageCode);
                }

                foreach (var msiRegistry in msm.RegKeys ?? new List<MsiParser.Interfaces.IMsiRegistryItem>())
                {
                    // The resolved key is preferred. GetKey creates any missing keys from the root
                    // down and returns the deepest one.
                    var key = GetKey(msiRegistry.Root, msiRegistry.ResolvedKey ?? msiRegistry.Key, registries);
                    AddMsm(key, msm.PackageCode);
                    var name = msiRegistry.ResolvedName ?? msiRegistry.Name;
                    var value = msiRegistry.ResolvedValue ?? msiRegistry.Value;
                    // An entry with neither a name nor a value only marks the key as installed by
                    // this module.
                    if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(value))
                    {
                        continue;
                    }
                    // Values under one key are matched by name, ignoring case. When a later module
                    // writes a matching name, the value text found first is kept.
                    var valueItem = key.Values.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (valueItem == null)
                    {
                        // A null name or value is stored as an empty string.
                        valueItem = new RegistryValueItem(key) { Name = name ?? string.Empty, Value = value ?? string.Empty };
                        key.Values.Add(valueItem);
                        registries.Add(valueItem);
                    }
                    AddMsm(valueItem, msm.PackageCode);
                }
            }

            // Files and Registries are published only after the loop over the modules has
            // finished.
            Files = files.Values.ToList();
            Registries = registries;
        }

        /// <summary>
        /// Keeps each package code once per item, so a module that lists the same file or value
        /// twice still counts once.
        /// </summary>
        private static void AddMsm(IMsmPoolItem item, Guid packageCode)
        {
            if (!item.Msms.Contains(packageCode))
            {
                item.Msms.Add(packageCode);
            }
        }

        /// <summary>
        /// Returns the directory node for fullPath, creating it and any missing ancestors
        /// recursively. For "C:\App\Bin" it creates "C:\App\Bin", then "C:\App", then "C:". "C:"
        /// has no backslash, so the recursion stops there and that node has no parent.
        /// </summary>
        private IDirectoryItem GetDirectory(string fullPath, string msiPath)
        {
            IDirectoryItem directory;
            if (directories.TryGetValue(fullPath, out directory))
            {
                return directory;
            }
            directory = new DirectoryItem { FullPath = fullPath, MsiPath = msiPath, Pool = this };
            // The node is registered before its parent is resolved. An existing node returns early
            // above, so each node is added to its parent's Directories only once.
            directories.Add(fullPath, directory);
            var separator = fullPath.LastIndexOf('\\');
            if (separator > 0)
            {
                // The MSI path is shortened by its last segment in step with the target path. When
                // it has no backslash, it is passed up unchanged.
                var parentMsiPath = msiPath != null && msiPath.LastIndexOf('\\') > 0 ? msiPath.Substring(0, msiPath.LastIndexOf('\\')) : msiPath;
                directory.Parrent = GetDirectory(fullPath.Substring(0, separator), parentMsiPath);
                directory.Parrent.Directories.Add(directory);
            }
            return directory;
        }

        /// <summary>
        /// Walks the root name and then each key segment. Root HKCU with "Software\Vendor\" gives
        /// "HKCU", "HKCU\Software" and "HKCU\Software\Vendor", each created once and linked to the
        /// one before it.
        /// </summary>
        private IRegistryKeyItem GetKey(RegistryRoots root, string keyPath, List<IRegistryItem> registries)
        {
            // A null or empty keyPath leaves only the root, which is then returned.
            var segments = (keyPath ?? string.Empty).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            IRegistryKeyItem parent = null;
            var path = RegistryKeyItem.RootName(root);
            foreach (var segment in new[] { path }.Concat(segments))
            {
                // The first segment is the root name itself, so paths start without a leading
                // backslash.
                path = parent == null ? segment : path + @"\" + segment;
                IRegistryKeyItem key;
                if (!keys.TryGetValue(path, out key))
                {
                    key = new RegistryKeyItem(root, path, parent) { Pool = this };
                    keys.Add(path, key);
                    // The root key has no parent and is not added to registries. FindRegistries
                    // therefore never returns a bare root, while FindRegistryKey does.
                    if (parent != null)
                    {
                        parent.Keys.Add(key);
                        registries.Add(key);
                    }
                }
                parent = key;
            }
            return parent;
        }
    }

    /// <summary>
    /// The pools of several folders seen as one.
    /// </summary>
    public class MsmPoolCollection : IMsmPoolCollection
    {
        /// <summary>
        /// Every pool shares the same directory list and gets an empty cache path. Pools are not
        /// loaded here, so Load must be called before lookups return anything.
        /// </summary>
        public MsmPoolCollection(List<string> msmPoolPaths, MachineConfiguration machineConfiguration)
        {
            var directories = machineConfiguration == null ? new List<MachineDirectory>() : machineConfiguration.CustomDirectories;
            Pools = (msmPoolPaths ?? new List<string>()).Select(path => (IMsmPool)new MsmPool(path, string.Empty, directories)).ToList();
        }

        public List<IMsmItem> Msms
        {
            // Rebuilt on each read from the pools' current Msms.
            get { return Pools.SelectMany(pool => pool.Msms).ToList(); }
        }

        public List<IMsmPool> Pools { get; private set; }

        public List<IFileItem> FindFiles(Predicate<IFileItem> predicate)
        {
            // Results are concatenated pool by pool, in the order of the paths. An item present in
            // two folders appears once for each pool.
            return Pools.SelectMany(pool => pool.FindFiles(predicate)).ToList();
        }

        public List<IFileItem> FindFiles(string fullPath)
        {
            return Pools.SelectMany(pool => pool.FindFiles(fullPath)).ToList();
        }

        public List<IRegistryItem> FindRegistries(Predicate<IRegistryItem> predicate)
        {
            return Pools.SelectMany(pool => pool.FindRegistries(predicate)).ToList();
        }

        public List<IRegistryItem> FindRegistries(string fullPath)
        {
            return Pools.SelectMany(pool => pool.FindRegistries(fullPath)).ToList();
        }

        public void Load()
        {
            // Loads the pools one after another. A pool whose folder is missing stays empty.
            Pools.ForEach(pool => pool.Load());
        }
    }
}
