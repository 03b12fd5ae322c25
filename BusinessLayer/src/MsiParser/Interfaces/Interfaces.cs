/*
 * Read-only views of a parsed MSI package: the package with its files and registry entries, its
 * directories, and single file or registry items. A directory reaches its ancestors through
 * Parent.
 */
using MsiDataModel;
using VALVINEX.Common.MsiDllWrapper;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BusinessLayer.MsiParser.Interfaces {
    public interface IMsiParsed {
        List<IMsiFileItem> Files { get; }
        List<IMsiRegistryItem> RegKeys { get; }
        Msi Msi { get; }
        Guid PackageCode { get; }
    }

    public interface IMsiDirectory {
        string Id { get; }

        /// <summary>
        /// To get PackageCode-free directory identifier
        /// </summary>
        string IdWithoutPackageCode { get; }

        IMsiDirectory Parent { get; }
        MsiDirectoryName Name { get; }

        bool IsStandardDir { get; }

        /// <summary>
        /// Returns msi path, does not contains filename.
        /// </summary>
        string MsiPath { get; }
    }

    public interface IMsiFileItem {
        string MsiFullPath { get; }
        MsiDirectory Directory { get; }
        MsiName Name { get; }
        MsiFileVersion Version { get; }
        string Language { get; }
        uint Size { get; }
        uint Attributes { get; }
        string ComponentId { get; }
        string FileId { get; }
    }

    public interface IMsiRegistryItem {
        MsiRegistryOrigin Origin { get; }
        string FullPath { get; }
        RegistryRoots Root { get; }
        string Key { get; }
        /// <summary>
        /// Only the Resolved properties have setters. Key, Name and Value are read-only through
        /// this interface, so resolved text can be stored beside the raw text.
        /// </summary>
        string ResolvedKey { get; set; }

        string Name { get; }
        string ResolvedName { get; set; }

        string Value { get; }
        string ResolvedValue { get; set; }
        string ComponentId { get; }
    }
}
