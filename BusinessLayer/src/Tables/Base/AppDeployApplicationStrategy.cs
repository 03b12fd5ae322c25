/*
 * Bundles the AppDeploy parsing strategies behind the IApplicationStrategy contract, so a caller
 * holding this one object can reach a parser for directories, registry values, INI files,
 * properties, file removals, registry removals, shortcuts, environment entries and service
 * installs. Every property builds a new strategy instance on each read. Two reads of the same
 * property therefore give separate objects with no shared state, and any state a strategy keeps
 * while parsing lasts only as long as the caller holds that instance.
 */
using BusinessLayer.Tables.Core.Directory.ParseStrategies;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Registry.ParseStrategies;
using BusinessLayer.Tables.FileSystem.IniFile.ParseStrategies;
using BusinessLayer.Tables.Core.Property.ParseStrategies;
using BusinessLayer.Tables.FileSystem.RemoveFile.ParseStrategies;
using BusinessLayer.Tables.Registry.RemoveRegistry.ParseStrategies;
using BusinessLayer.Tables.FileSystem.Shortcut.ParseStrategies;
using BusinessLayer.Tables.Services.ParseStrategies;

namespace BusinessLayer.Tables.Base
{
    [System.Obsolete("AppDeployApplicationStrategy is an obsolete strategy. Must be removed nachren.")]
    public class AppDeployApplicationStrategy : IApplicationStrategy
    {
        /// <summary>
        /// A caller that parses in several steps must keep the returned instance, because the next
        /// read of this property gives a fresh one.
        /// </summary>
        public IDirectoryParseStrategy DirectoryParseStrategy
        {
            get
            {
                return new AppDeployDirectoryParseStrategy();
            }
        }

        public IRegistryParseStrategy RegistryParseStrategy
        {
            get
            {
                return new AppDeployRegistryParseStrategy();
            }
        }

        public IIniFileParseStrategy IniFileParseStrategy
        {
            get
            {
                return new AppDeployIniFileParseStrategy();
            }
        }

        public IPropertyParseStrategy PropertyParseStrategy
        {
            get
            {
                return new AppDeployPropertyParseStrategy();
            }
        }

        public IRemoveFileParseStrategy RemoveFileParseStrategy
        {
            get
            {
                return new AppDeployRemoveFileParseStrategy();
            }
        }

        public IRemoveRegistryParseStrategy RemoveRegistryParseStrategy
        {
            get
            {
                return new AppDeployRemoveRegistryParseStrategy();
            }
        }

        public IShortcutParseStrategy ShortcutParseStrategy
        {
            get
            {
                return new AppDeployShortcutParseStrategy();
            }
        }

        public IEnvironmentParseStrategy EnvironmentParseStrategy
        {
            get
            {
                return new AppDeployEnvironmentParseStrategy();
            }
        }

        public IServiceInstallParseStrategy ServiceInstallParseStrategy
        {
            get
            {
                return new AppDeployServiceInstallParseStrategy();
            }
        }
    }
}
