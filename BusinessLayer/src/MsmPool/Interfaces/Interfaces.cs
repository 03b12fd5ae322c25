/*
 * Contracts for a pool of merge modules and the file and registry trees built from it. Files and
 * directories form one tree through Parrent and the child lists; registry keys and values form
 * another. Each file or registry item carries a list of Guids in Msms and a reference to its pool.
 * A pool collection groups several pools and offers the same find methods across them, and both
 * the pool and the collection expose Load.
 */
using BusinessLayer.MsiParser;
using BusinessLayer.Utils.Interfaces;
using VALVINEX.Common.MsiDllWrapper;
using System;
using System.Collections.Generic;
using System.Xml;

namespace BusinessLayer.MsmPool.Interfaces {
    public interface IFileSystemItem {
        string Name { get; }
        string FullPath { get; set; }
        string MsiPath { get; set; }
        IDirectoryItem Parrent { get; set; }
        bool HasParrent { get; }
    }

    public interface IDirectoryItem : IFileSystemItem {
        List<IFileItem> Files { get; set; }
        List<IDirectoryItem> Directories { get; set; }
    }

    public interface IFileItem : IFileSystemItem, IMsmPoolItem {
        MsiFileVersion Version { get; set; }
        uint Size { get; set; }
        string Language { get; set; }
    }

    public interface IRegistryItem : IMsmPoolItem {
        string Key { get; set; }
        string FullPath { get; set; }
        RegistryRoots RootKey { get; }
        IRegistryKeyItem Parrent { get; set; }
        bool HasParrent { get; }
    }

    /// <summary>
    /// Keys write and read their own XML. ReadXml also takes the pool as an argument.
    /// </summary>
    public interface IRegistryKeyItem : IRegistryItem, IMsmPoolItem {
        string Id { get; }
        List<IRegistryKeyItem> Keys { get; set; }
        List<IRegistryValueItem> Values { get; set; }
        bool IsMsmKey { get; set; }

        void WriteXml(XmlWriter writer);
        void ReadXml(XmlReader reader, IMsmPool pool);
    }

    public interface IRegistryValueItem : IRegistryItem, IMsmPoolItem {
        string Name { get; set; }
        string Value { get; set; }
    }

    public interface IMsmItem {
        Guid PackageCode { get; set; }
        string Name { get; set; }
        long Size { get; set; }
        DateTime LastWriteTime { get; set; }
        IMsmPool Pool { get; set; }
    }

    public interface IMsmPoolCollection {
        List<IMsmItem> Msms { get; }
        List<IMsmPool> Pools { get; }

        /// <summary>
        /// Each find comes in two forms, by predicate or by full path. Both return a list, so
        /// several matches can come back for one path.
        /// </summary>
        List<IFileItem> FindFiles(Predicate<IFileItem> predicate);
        List<IFileItem> FindFiles(string fullPath);
        List<IRegistryItem> FindRegistries(Predicate<IRegistryItem> predicate);
        List<IRegistryItem> FindRegistries(string fullPath);

        void Load();
    }

    public interface IMsmPool {
        string MsmPoolPath { get; set; }
        string MsmPoolCachePath { get; set; }
        bool IsCacheUsed { get; }

        IEnumerable<IFileItem> Files { get; set; }
        IEnumerable<IRegistryItem> Registries { get; set; }
        List<IMsmItem> Msms { get; set; }

        List<IFileItem> FindFiles(Predicate<IFileItem> predicate);
        List<IFileItem> FindFiles(string fullPath);
        List<IRegistryItem> FindRegistries(Predicate<IRegistryItem> predicate);
        List<IRegistryItem> FindRegistries(string fullPath);
        IDirectoryItem FindDirectory(string fullPath);
        IRegistryKeyItem FindRegistryKey(string fullPath);

        void Load();
        void Refresh();
    }

    public interface IMsmPoolItem {
        /// <summary>
        /// Holds Guids, whereas IMsmPool.Msms holds IMsmItem objects.
        /// </summary>
        List<Guid> Msms { get; set; }
        IMsmPool Pool { get; set; }
    }
}
