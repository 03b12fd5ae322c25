[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("BusinessLayer.Tests")]

namespace BusinessLayer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using MSILayer;
    using MSILayer.ColumnDataTypes;

    using BusinessLayer.Configurations;
    using BusinessLayer.Tables;
    using BusinessLayer.Tables.Core;
    using BusinessLayer.Tables.Core.Directory.ParseStrategies;
    using BusinessLayer.Tables.Core.Property;
    using BusinessLayer.Tables.FileSystem;
    using BusinessLayer.Tables.FileSystem.IniFile;
    using BusinessLayer.Tables.FileSystem.RemoveFile;
    using BusinessLayer.Tables.FileSystem.Shortcut;
    using BusinessLayer.Tables.Interfaces;
    using BusinessLayer.Tables.Misc;
    using BusinessLayer.Tables.NET;
    using BusinessLayer.Tables.Registry;
    using BusinessLayer.Tables.Registry.RemoveRegistry;
    using BusinessLayer.Tables.Services;
    using BusinessLayer.Utils;

    /// <summary>
    /// Single shared store for every installer table of the package being processed. All members
    /// are static, so every caller reads and writes the same tables for the lifetime of the
    /// process.
    /// </summary>
    internal static class DB
    {
        /// <summary>
        /// Only the fixed tables are created here. The strategy-typed members (Property, Directory,
        /// Registry, RemoveRegistry, IniFile, Shortcut, RemoveFile, Environment, ServiceInstall)
        /// are not set, so they stay null until assigned. Until then the lists built from them
        /// contain null entries.
        /// </summary>
        static DB()
        {
            Component = new Component();
            Feature = new Feature();
            FeatureComponent = new FeatureComponent();

            //Registry Stuff
            AppId = new AppID();
            Class = new Class();
            ProgId = new ProgID();
            TypeLib = new TypeLib();

            //FileSystem Stuff
            File = new File(new IdentifierComparer());
            MsiFileHash = new MsiFileHash();
            Font = new Font();
            Icon = new Icon();
            Media = new Media();

            //.NET Stuff
            MsiAssembly = new MsiAssembly();
            MsiAssemblyName = new MsiAssemblyName();

            //Misc
            CustomAction = new CustomAction();
            Extension = new Extension();
            MIME = new MIME();
            Verb = new Verb();
            ODBCDriver = new ODBCDriver();
            ODBCAttribute = new ODBCAttribute();
            ODBCDataSource = new ODBCDataSource();
            ODBCSourceAttribute = new ODBCSourceAttribute();

            //Services
            ServiceControl = new ServiceControl();

            //Special
            InstallExecuteSequence = new InstallExecuteSequence();
            AdvtExecuteSequence = new AdvtExecuteSequence();
            // RemoveIniFile starts as the base type, but it has a public setter. A more specific
            // strategy can replace it later without touching this constructor.
            RemoveIniFile = new RemoveIniFileBase();

            CreateFolder = new CreateFolder();
            Validation = new Validation();

            // A package is treated as 32-bit until a caller says otherwise.
            IsSourceX64 = false;

            // A package is treated as a plain installer by default. This makes IsOptionApplied
            // ignore the profile options until PackageType is set to Mst.
            PackageType = PackageType.Msi;
        }

        /// <summary>
        /// Gets the <see cref="MSILayer.SummaryInfo">MSI Summary Information</see>.
        /// </summary>
        public static SummaryInfo SummaryInfo { get; set; }

        #region Property

        /// <summary>
        /// Gets the <see cref="PropertyBase">Property Strategy</see>.
        /// </summary>
        public static PropertyBase Property { get; set; }

        #endregion

        #region Directory

        /// <summary>
        /// Gets the <see cref="DirectoryBase">TIC Directory Strategy</see>.
        /// </summary>
        public static DirectoryBase Directory { get; set; }

        #endregion

        #region Component

        /// <summary>
        /// Gets the Component Table.
        /// </summary>
        public static Component Component { get; private set; }

        #endregion

        #region Feature

        /// <summary>
        /// Gets the Feature Table.
        /// </summary>
        public static Feature Feature { get; private set; }

        #endregion

        #region FeatureComponent

        /// <summary>
        /// Gets the Feature Components Table.
        /// </summary>
        public static FeatureComponent FeatureComponent { get; private set; }

        #endregion

        #region Registry

        /// <summary>
        /// Gets the <see cref="RegistryBase"/>.
        /// </summary>
        public static RegistryBase Registry { get; set; }

        /// <summary>
        /// Gets the <see cref="RemoveRegistryBase">TIC RemoveRegistry Strategy</see>.
        /// </summary>
        public static RemoveRegistryBase RemoveRegistry { get; set; }

        /// <summary>
        /// Gets the AppID Table.
        /// </summary>
        public static AppID AppId { get; private set; }

        /// <summary>
        /// Gets the Class Table.
        /// </summary>
        public static Class Class { get; private set; }

        /// <summary>
        /// Gets the ProgID Table.
        /// </summary>
        public static ProgID ProgId { get; private set; }

        /// <summary>
        /// Gets the TypeLib Table.
        /// </summary>
        public static TypeLib TypeLib { get; private set; }

        #endregion

        #region File
        /// <summary>
        /// Gets the File Table.
        /// </summary>
        public static File File { get; private set; }

        /// <summary>
        /// Gets the Ini File Strategies.
        /// </summary>
        public static IniFileBase IniFile { get; set; }

        /// <summary>
        /// Gets the <see cref="RemoveIniFileBase">RemoveIniFile Table</see>.
        /// </summary>
        public static RemoveIniFileBase RemoveIniFile { get; set; }

        /// <summary>
        /// Gets the MsiFileHash Table.
        /// </summary>
        public static MsiFileHash MsiFileHash { get; private set; }

        /// <summary>
        /// Gets the Font Table.
        /// </summary>
        public static Font Font { get; private set; }

        /// <summary>
        /// Gets the Icon Table.
        /// </summary>
        public static Icon Icon { get; private set; }

        /// <summary>
        /// Gets the Shortcut Strategies.
        /// </summary>
        public static ShortcutBase Shortcut { get; set; }

        /// <summary>
        /// Gets the RemoveFile Table Strategies.
        /// </summary>
        public static RemoveFileBase RemoveFile { get; set; }

        /// <summary>
        /// Gets the Media Table.
        /// </summary>
        public static Media Media { get; private set; }

        #endregion

        #region NetAssembly

        /// <summary>
        /// Gets the MsiAssembly Table.
        /// </summary>
        public static MsiAssembly MsiAssembly { get; set; }

        /// <summary>
        /// Gets the MsiAssemblyName Table.
        /// </summary>
        public static MsiAssemblyName MsiAssemblyName { get; private set; }

        #endregion

        #region Miscellaneous

        /// <summary>
        /// Gets the customaction Table.
        /// </summary>
        public static CustomAction CustomAction { get; private set; }

        /// <summary>
        /// Gets the <see cref="ServiceInstallBase">Service Install Strategy</see>.
        /// </summary>
        public static ServiceInstallBase ServiceInstall { get; set; }

        /// <summary>
        /// Gets the Extension Table.
        /// </summary>
        public static Extension Extension { get; private set; }

        /// <summary>
        /// Gets the MIME Table.
        /// </summary>
        public static MIME MIME { get; private set; }

        /// <summary>
        /// Gets the Verb Table.
        /// </summary>
        public static Verb Verb { get; private set; }

        /// <summary>
        /// Gets the ODBCDriver Table.
        /// </summary>
        public static ODBCDriver ODBCDriver { get; private set; }

        /// <summary>
        /// Gets the ODBCAttribute Table.
        /// </summary>
        public static ODBCAttribute ODBCAttribute { get; private set; }

        /// <summary>
        /// Gets the ODBCDataSource Table.
        /// </summary>
        public static ODBCDataSource ODBCDataSource { get; private set; }

        /// <summary>
        /// Gets the ODBCSourceAttribute Table.
        /// </summary>
        public static ODBCSourceAttribute ODBCSourceAttribute { get; private set; }

        #endregion

        #region Services

        /// <summary>
        /// Gets the <see cref="Tables.Services.ServiceControl">Service Control Table</see>.
        /// </summary>
        public static ServiceControl ServiceControl { get; set; }

        /// <summary>
        /// Gets the <see cref="EnvironmentBase"/>.
        /// </summary>
        public static EnvironmentBase Environment { get; set; }

        #endregion

        #region Special

        /// <summary>
        /// Gets the <see cref="Tables.Misc.InstallExecuteSequence">Install Execute Sequence Table</see>.
        /// </summary>
        public static InstallExecuteSequence InstallExecuteSequence { get; private set; }

        /// <summary>
        /// Gets the <see cref="Tables.Misc.AdvtExecuteSequence">Advertise Execute Sequence Table</see>.
        /// </summary>
        public static AdvtExecuteSequence AdvtExecuteSequence { get; private set; }

        /// <summary>
        /// Gets the <see cref="Tables.FileSystem.CreateFolder">CreateFolder Table</see>.
        /// </summary>
        public static CreateFolder CreateFolder { get; private set; }

        /// <summary>
        /// Gets the <see cref="Tables.Core.Validation">Validation Table</see>.
        /// </summary>
        public static Validation Validation { get; private set; }

        #endregion

        #region New Params Added for 64-bit

        /// <summary>
        /// Gets or sets a value indicating whether the Package is a 64-bit setup.
        /// </summary>
        public static bool IsSourceX64 { get; set; }

        /// <summary>
        /// Gets or sets the type of Package.
        /// </summary>
        public static PackageType PackageType { get; set; }

        #endregion

        #region Lists

        /// <summary>
        /// Gets all Parse Strategies for TIC Content.
        /// </summary>
        public static IEnumerable<IParseStrategy> ParseStrategies =>
            new List<IParseStrategy>
                {
                    Property,
                    Directory,
                    IniFile as IParseStrategy,
                    RemoveFile as IParseStrategy,
                    Shortcut as IParseStrategy,
                    Registry as IParseStrategy,
                    RemoveRegistry as IParseStrategy,
                    Environment as IParseStrategy,
                    ServiceInstall as IParseStrategy
                };

        /// <summary>
        /// Gets all Parse Strategies for MSI Content.
        /// </summary>
        public static IEnumerable<IParseMsiStrategy> ParseMsiStrategies =>
            new List<IParseMsiStrategy>
                {
                    Property,
                    Feature,
                    FeatureComponent,
                    Component,
                    Directory,
                    File,
                    MsiFileHash,
                    Media,
                    Registry,
                    AppId,
                    Class,
                    Extension,
                    MIME,
                    ProgId,
                    TypeLib,
                    Verb,
                    ODBCAttribute,
                    ODBCSourceAttribute,
                    ODBCDriver,
                    ODBCDataSource,
                    IniFile,
                    RemoveIniFile,
                    ServiceInstall,
                    ServiceControl,
                    Shortcut,
                    InstallExecuteSequence,
                    AdvtExecuteSequence,
                    Validation
                };

        /// <summary>
        /// Gets all Fillable Tables.
        /// </summary>
        public static IEnumerable<IFillable> Fillables =>
            new List<IFillable>
                {
                    MsiFileHash,
                    Font,
                    Environment,
                    ServiceInstall,
                    ODBCDriver,
                    ODBCDataSource,
                    Feature,
                    FeatureComponent,
                    Icon,
                    Shortcut,
                    AppId,
                    Class,
                    TypeLib,
                    ProgId,
                    Extension,
                    MIME,
                    Verb,
                    MsiAssembly
                };

        /// <summary>
        /// Gets all Tables.
        /// </summary>
        public static IEnumerable<ITable> AllTables =>
            new List<ITable>
                {
                    Property,
                    Directory,
                    Component,
                    File,
                    IniFile,
                    RemoveIniFile,
                    RemoveFile,
                    MsiFileHash,
                    Font,
                    Registry,
                    RemoveRegistry,
                    Environment,
                    ServiceInstall,
                    ServiceControl,
                    ODBCDriver,
                    ODBCAttribute,
                    ODBCDataSource,
                    ODBCSourceAttribute,
                    Feature,
                    FeatureComponent,
                    Icon,
                    Shortcut,
                    AppId,
                    Class,
                    TypeLib,
                    ProgId,
                    Extension,
                    MIME,
                    Verb,
                    Media,
                    MsiAssembly,
                    MsiAssemblyName,
                    CustomAction,
                    InstallExecuteSequence,
                    AdvtExecuteSequence,
                    CreateFolder,
                    Validation
                };

        #endregion

        /// <summary>
        /// Checks to see if the current option is valid.
        /// </summary>
        /// <param name="option">The option to check.</param>
        /// <returns><b>True</b> if in MST and selected option, otherwise <b>False</b>.</returns>
        public static bool IsOptionApplied(TransformUpdate option)
        {
            // Only transforms consult the current profile. Any other package type gets a fixed
            // answer and never touches ProfileConfiguration.
            if (PackageType != PackageType.Mst)
            {
                // Outside of transforms every option except Features applies.
                return option != TransformUpdate.Features;
            }

            // For transforms, the answer comes entirely from the active profile. CurrentProfile
            // must therefore be set before this is called, and its TransformUpdateOptions must
            // hold an entry for the option being asked about.
            return ProfileConfiguration.CurrentProfile.TransformUpdateOptions[option];
        }

        /// <summary>
        /// Gets all the Records that reference the specified Component.
        /// </summary>
        /// <param name="component">The <see cref="Identifier"/> of the Component.</param>
        /// <returns><see cref="T:IEnumerable{IRecord}">All References</see> to the Component.</returns>
        public static IEnumerable<IRecord> GetReferencesToComponent(Identifier component)
        {
            // A null identifier is rejected up front, because every table below compares against
            // it.
            if (component == null)
            {
                throw new ArgumentNullException(nameof(component));
            }

            // Only components already in the Component table can be searched for. An unknown
            // identifier throws instead of returning an empty result, so callers must add the
            // component first.
            if (!Component.ContainsKey(component))
            {
                throw new ArgumentException("Component must be in DB", nameof(component));
            }

            // A new list is built on each call. Callers may change it without affecting the
            // tables, but the records inside it are the live table entries.
            var references = new List<IRecord>();

            // Each table is checked for null before use, because the strategy-typed tables may not
            // have been assigned yet. The Any() check only skips the scan when a table is empty;
            // the result would be the same without it.
            if (File != null && File.Any())
            {
                // Tables that link to a component do not all name the link the same way. Some use
                // Component_ and others use Component, so each block must use the member of its
                // own record type.
                references.AddRange(File.Values.Where(item => item.Component_ == component));
            }

            if (Registry != null && Registry.Any())
            {
                // Registry is a strategy that can be null, like the other strategy-typed tables
                // checked in this method.
                references.AddRange(Registry.Values.Where(item => item.Component_ == component));
            }

            if (FeatureComponent != null && FeatureComponent.Any())
            {
                // A component may belong to several features. Every FeatureComponent row for it is
                // returned, not just the first.
                references.AddRange(FeatureComponent.Values.Where(item => item.Component == component));
            }

            if (Class != null && Class.Any())
            {
                references.AddRange(Class.Values.Where(item => item.Component_ == component));
            }

            if (CreateFolder != null && CreateFolder.Any())
            {
                references.AddRange(CreateFolder.Values.Where(item => item.Component == component));
            }

            if (Environment != null && Environment.Any())
            {
                // Environment is not created in the static constructor, so it is null unless a
                // strategy has been assigned.
                references.AddRange(Environment.Values.Where(item => item.Component == component));
            }

            if (Extension != null && Extension.Any())
            {
                references.AddRange(Extension.Values.Where(item => item.Component_ == component));
            }

            if (IniFile != null && IniFile.Any())
            {
                // IniFile is a strategy that can be null.
                references.AddRange(IniFile.Values.Where(item => item.Component == component));
            }

            if (MsiAssembly != null && MsiAssembly.Any())
            {
                references.AddRange(MsiAssembly.Values.Where(item => item.Component_ == component));
            }

            if (MsiAssemblyName != null && MsiAssemblyName.Any())
            {
                // MsiAssemblyName rows are matched through Component, while MsiAssembly above uses
                // Component_.
                references.AddRange(MsiAssemblyName.Values.Where(item => item.Component == component));
            }

            if (ODBCDataSource != null && ODBCDataSource.Any())
            {
                references.AddRange(ODBCDataSource.Values.Where(item => item.Component_ == component));
            }

            if (ODBCDriver != null && ODBCDriver.Any())
            {
                references.AddRange(ODBCDriver.Values.Where(item => item.Component_ == component));
            }

            if (RemoveFile != null && RemoveFile.Any())
            {
                // RemoveFile is a strategy that can be null.
                references.AddRange(RemoveFile.Values.Where(item => item.Component == component));
            }

            if (RemoveIniFile != null && RemoveIniFile.Any())
            {
                references.AddRange(RemoveIniFile.Values.Where(item => item.Component == component));
            }

            if (RemoveRegistry != null && RemoveRegistry.Any())
            {
                // RemoveRegistry is a strategy that can be null.
                references.AddRange(RemoveRegistry.Values.Where(item => item.Component_ == component));
            }

            if (ServiceControl != null && ServiceControl.Any())
            {
                references.AddRange(ServiceControl.Values.Where(item => item.Component_ == component));
            }

            if (ServiceInstall != null && ServiceInstall.Any())
            {
                // ServiceInstall is a strategy that can be null.
                references.AddRange(ServiceInstall.Values.Where(item => item.Component == component));
            }

            if (Shortcut != null && Shortcut.Any())
            {
                // Shortcut is a strategy that can be null.
                references.AddRange(Shortcut.Values.Where(item => item.Component == component));
            }

            if (TypeLib != null && TypeLib.Any())
            {
                references.AddRange(TypeLib.Values.Where(item => item.Component_ == component));
            }

            // The result is empty, not null, when nothing refers to the component. Records appear
            // grouped by table, in the order the blocks above run. For example, two File rows and
            // one Registry row for the same component come back as the two File rows followed by
            // the Registry row.
            return references;
        }
    }
}
