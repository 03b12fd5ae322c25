/*
 * Parse strategy contracts. One kind reads a parsed MSI, another reads an XML document.
 * IApplicationStrategy bundles one strategy per table area: directories, registry, INI files,
 * properties, file and registry removal, shortcuts, environment and services.
 */
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Core.Directory.ParseStrategies;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.FileSystem.IniFile.ParseStrategies;
using BusinessLayer.Tables.Registry.ParseStrategies;
using System.Xml.Linq;

namespace BusinessLayer.Tables.Interfaces {
    public interface IParseMsiStrategy {
        void Parse(MsiParsed msi);
    }

    public interface IParseStrategy {
        void Parse(XDocument document);
    }

    /// <summary>
    /// Every member is get-only, so callers can read the bundled strategies but cannot replace them
    /// through this interface.
    /// </summary>
    public interface IApplicationStrategy {
        IDirectoryParseStrategy DirectoryParseStrategy { get; }
        IRegistryParseStrategy RegistryParseStrategy { get; }
        IIniFileParseStrategy IniFileParseStrategy { get; }
        Core.Property.ParseStrategies.IPropertyParseStrategy PropertyParseStrategy { get; }
        IRemoveFileParseStrategy RemoveFileParseStrategy { get; }
        Registry.RemoveRegistry.ParseStrategies
            .IRemoveRegistryParseStrategy RemoveRegistryParseStrategy { get; }
        FileSystem.Shortcut.ParseStrategies.IShortcutParseStrategy ShortcutParseStrategy { get; }

        Services.ParseStrategies.IEnvironmentParseStrategy EnvironmentParseStrategy { get; }
        Services.ParseStrategies.IServiceInstallParseStrategy ServiceInstallParseStrategy { get; }
    }
}
