using BusinessLayer.MsiParser.Interfaces;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.MsiParser
{
    /// <summary>
    /// Where a registry entry of a package comes from: the Registry table (keyed by its Registry
    /// id) or one of the tables the installer turns into registry data.
    /// </summary>
    public class MsiRegistryOrigin
    {
        public MsiRegistryOrigin(RegistrySourceType source, string[] keys)
        {
            Source = source;
            Keys = keys;
        }

        public RegistrySourceType Source { get; private set; }

        public string[] Keys { get; private set; }
    }

    /// <summary>
    /// A registry entry a package writes. FullPath is "HKCR\key\name" style (the name only when
    /// it is not the default value).
    /// </summary>
    public class MsiRegistryItem : IMsiRegistryItem
    {
        public MsiRegistryItem(string registryId, RegistryRoots root, string key, string name, string value, string componentId)
            : this(new MsiRegistryOrigin(RegistrySourceType.RegistryTable, new[] { registryId }), root, key, name, value, componentId)
        {
        }

        public MsiRegistryItem(MsiRegistryOrigin origin, RegistryRoots root, string key, string name, string value, string componentId)
        {
            Origin = origin;
            Root = root;
            Key = key;
            Name = name;
            Value = value;
            ComponentId = componentId;
        }

        public MsiRegistryOrigin Origin { get; private set; }

        public string FullPath
        {
            get
            {
                var key = ResolvedKey ?? Key;
                var name = ResolvedName ?? Name;
                return RootName(Root) + @"\" + key + (string.IsNullOrEmpty(name) ? string.Empty : @"\" + name);
            }
        }

        public RegistryRoots Root { get; private set; }

        public string Key { get; private set; }

        public string ResolvedKey { get; set; }

        public string Name { get; private set; }

        public string ResolvedName { get; set; }

        public string Value { get; private set; }

        public string ResolvedValue { get; set; }

        public string ComponentId { get; private set; }

        private static string RootName(RegistryRoots root)
        {
            switch (root)
            {
                case RegistryRoots.msidbRegistryRootClassesRoot: return "HKCR";
                case RegistryRoots.msidbRegistryRootCurrentUser: return "HKCU";
                case RegistryRoots.msidbRegistryRootLocalMachine: return "HKLM";
                case RegistryRoots.msidbRegistryRootUsers: return "HKU";
                default: return "HKLM";
            }
        }
    }
}
