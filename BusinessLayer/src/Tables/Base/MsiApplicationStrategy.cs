/*
 * Supplies the MSI generator's parse strategies through the IApplicationStrategy interface:
 * directories, registry, INI files, properties, removed files, removed registry, shortcuts,
 * environment variables and service installs. Each getter builds a new strategy object on every
 * read, and the class holds no fields. A caller that needs one strategy's state across several
 * calls must keep the instance it got.
 */
using BusinessLayer.Tables.Core.Directory.ParseStrategies;
using BusinessLayer.Tables.Core.Property.ParseStrategies;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.FileSystem.IniFile.ParseStrategies;
using BusinessLayer.Tables.FileSystem.RemoveFile.ParseStrategies;
using BusinessLayer.Tables.FileSystem.Shortcut.ParseStrategies;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Registry.ParseStrategies;
using BusinessLayer.Tables.Registry.RemoveRegistry.ParseStrategies;
using BusinessLayer.Tables.Services.ParseStrategies;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Base
{
    public class MsiApplicationStrategy : IApplicationStrategy
    {
        public IDirectoryParseStrategy DirectoryParseStrategy
        {
            get { return new MsiGeneratorDirectoryParseStrategy(); }
        }

        public IRegistryParseStrategy RegistryParseStrategy
        {
            get { return new MsiGeneratorRegistryParseStrategy(); }
        }

        public IIniFileParseStrategy IniFileParseStrategy
        {
            get { return new MsiGeneratorIniFileParseStrategy(); }
        }

        public IPropertyParseStrategy PropertyParseStrategy
        {
            get { return new MsiGeneratorPropertyParseStrategy(); }
        }

        public IRemoveFileParseStrategy RemoveFileParseStrategy
        {
            get { return new MsiGeneratorRemoveFileParseStrategy(); }
        }

        public IRemoveRegistryParseStrategy RemoveRegistryParseStrategy
        {
            get { return new MsiGeneratorRemoveRegistryParseStrategy(); }
        }

        public IShortcutParseStrategy ShortcutParseStrategy
        {
            get { return new MsiGeneratorShortcutParseStrategy(); }
        }


        /// <summary>
        /// The returned object stores the formatted-string helper it creates during Parse in an
        /// instance field. Because each read returns a new object, that field never carries over
        /// from one reader to another.
        /// </summary>
        public IEnvironmentParseStrategy EnvironmentParseStrategy
        {
            get { return new MsiGeneratorEnvironmentParseStrategy(); }
        }

        public IServiceInstallParseStrategy ServiceInstallParseStrategy
        {
            get { return new MsiGeneratorServiceInstallParseStrategy(); }
        }

    }
}
