/*
 * Reads and builds Windows Installer ServiceControl rows: a reader pulls rows straight from source
 * MSI packages through the native view API, the ServiceControl table either loads rows from a
 * parsed MSI or creates new ones, and each record writes its six columns back to a database. New
 * rows built by the registry overload of AddRecord get their event bits from the static
 * IsServiceStarted and IsServiceInstalled flags. Their component comes from a registry record,
 * from a file matching the service's image path, or from a dummy component named after the
 * service. The static FromName is shared state: AddRecord sets it and GetComponent falls back to
 * it when creating a dummy component, so a dummy made by GetComponent carries the name of the
 * latest AddRecord call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BusinessLayer.Common;
using BusinessLayer.Common.Constants;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Registry;
using BusinessLayer.Tables.Registry.ParseStrategies;
using BusinessLayer.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using GalaSoft.MvvmLight.Messaging;
using MSILayer;
using MSILayer.ColumnDataTypes;
using MsiDataModel;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;
using ZetaLongPaths;
using Environment = System.Environment;

namespace BusinessLayer.Tables.Services
{
    /// <summary>
    /// Collects ServiceControl rows from every source package the strategy lists, opening each
    /// package and walking its rows with the native open-view, execute, fetch and close calls.
    /// </summary>
    internal class SourceMsiScourceControlTableReader
    {
        #region Constants
        /// <summary>
        /// ScourceControl Query
        /// </summary>
        private const string SC_QUERY_SELECT = "SELECT * FROM ServiceControl";
        #endregion

        #region Members
        /// <summary>
        /// Supplies the list of source package paths; set once in the constructor.
        /// </summary>
        private ISourceMsiParseStrategy _sourceMsiStrategy;
        #endregion

        #region Constructor
        public SourceMsiScourceControlTableReader(ISourceMsiParseStrategy sourceMsiStrategy)
        {
            _sourceMsiStrategy = sourceMsiStrategy;
        }
        #endregion

        /// <summary>
        /// Parse source-msi's ServiceControl table.
        /// </summary>
        public List<ServiceControlRecord> ReadSourceMsiRecords()
        {
            List<ServiceControlRecord> serviceControlRecords = new List<ServiceControlRecord>();

            // Paths that don't exist on disk are skipped without a log entry; only a package that
            // exists but can't be opened is logged.
            foreach (string msiPackage in _sourceMsiStrategy.SourceMsiPackages)
            {
                if (ZlpIOHelper.FileExists(msiPackage))
                {
                    using (var facade = Facade.CreateFacade(msiPackage, true))
                    {
                        if (facade == null)
                        {
                            // Logged as an error and the package is skipped.
                            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error,
                                                                System.String.Format(Messages.GetText("FAILED_OPEN_MSI"), msiPackage), ""));
                            continue;
                        }

                        IntPtr hView = IntPtr.Zero;
                        MSIERROR result = MSIERROR.ERROR_SUCCESS;

                        // fetch all records 
                        result = MSIAPI.MsiDatabaseOpenView(facade.Handle, SC_QUERY_SELECT, out hView);

                        // Any failure to open the view, such as a package without this table,
                        // means the package contributes no rows and nothing is logged.
                        if (result == MSIERROR.ERROR_SUCCESS)
                        {
                            // execute view
                            result = MSIAPI.MsiViewExecute(hView, IntPtr.Zero);

                            if (result == MSIERROR.ERROR_SUCCESS)
                            {
                                IntPtr hRecord = IntPtr.Zero;

                                // fetch first record
                                result = MSIAPI.MsiViewFetch(hView, ref hRecord);
                                
                                // Fetch returns a non-success code once no rows remain, which ends
                                // the loop; each row handle is closed before the next fetch reuses
                                // hRecord.
                                while (result == MSIERROR.ERROR_SUCCESS)
                                {
                                    // get values from the record
                                    // Columns: ServiceControl, Name, Event, Arguments, Wait, Component_
                                    string serviceControl = GetStringValue(hRecord, 1);
                                    string name = GetStringValue(hRecord, 2);
                                    // Event and Wait come back as ints and are narrowed to short
                                    // when the record is built.
                                    int controlEvent = GetIntValue(hRecord, 3);
                                    string arguments = GetStringValue(hRecord, 4);
                                    int wait = GetIntValue(hRecord, 5);
                                    string component = GetStringValue(hRecord, 6);

                                    // Rows whose key, name or component can't be read as strings
                                    // are dropped; Arguments may stay null and is wrapped as is.
                                    if (serviceControl != null && name != null && component != null)
                                    {
                                        serviceControlRecords.Add(new ServiceControlRecord
                                        {
                                            ServiceControl = new Identifier(serviceControl),
                                            Name = new Formatted(name),
                                            Event = (short)controlEvent,
                                            Arguments = new Formatted(arguments),
                                            Wait = (short)wait,
                                            Component_ = new Identifier(component)
                                        });
                                    }

                                    // close record now that we have all the information we need
                                    MSIAPI.MsiCloseHandle(hRecord);

                                    // fetch next record
                                    result = MSIAPI.MsiViewFetch(hView, ref hRecord);
                                }

                                // close final record
                                MSIAPI.MsiCloseHandle(hRecord);
                            }

                            // finished with the view, so close it
                            MSIAPI.MsiViewClose(hView);

                            // release the view handle
                            MSIAPI.MsiCloseHandle(hView);
                        }
                    }
                }
            }

            // Rows from all packages are merged in package order; rows with the same key from
            // different packages are all kept.
            return serviceControlRecords;
        }

        /// <summary>
        /// Get a string from a record.
        /// </summary>
        /// <param name="hRecord">handle to the record</param>
        /// <param name="field">field index to read</param>
        private string GetStringValue(IntPtr hRecord, uint field)
        {
            // Any non-success result, including a value longer than the 1024-character buffer,
            // yields null rather than a partial string.
            uint cchValueBuf = 1024;
            StringBuilder valueBuf = new StringBuilder((int)cchValueBuf);

            MSIERROR result = MSIAPI.MsiRecordGetString(hRecord, field, valueBuf, ref cchValueBuf);

            if (result != MSIERROR.ERROR_SUCCESS)
                return null;

            return valueBuf.ToString();
        }

        /// <summary>
        /// Get an integer from a record.
        /// </summary>
        /// <param name="hRecord">handle to the record</param>
        /// <param name="field">field index to read</param>
        private int GetIntValue(IntPtr hRecord, uint field)
        {
            // No error check: the native return value is passed straight through.
            return MSIAPI.MsiRecordGetInteger(hRecord, field);
        }
    }

    /// <summary>
    /// Represents the ServiceControl table.
    /// </summary>
    internal class ServiceControl : IdentifierTable<ServiceControlRecord>, IParseMsiStrategy
    {
        /// <summary>
        /// Shared by all instances: written by both AddRecord overloads and read by GetComponent
        /// when it needs a dummy component name.
        /// </summary>
        public static string FromName = null;
        public const short DefaultWait = 0;
        
        #region Enums
        /// <summary>
        /// Event and EventNew return literal sums of these bits and the uninstall bits below, e.g.
        /// 0xA1 = 0x80 | 0x20 | 0x01.
        /// </summary>
        [Flags]
        public enum InstallActions
        {
            msidbServiceControlEventStart = 0x00000001,
            msidbServiceControlEventStop = 0x00000002,
            none = 0x00000004,
            msidbServiceControlEventDelete = 0x00000008,
        }

        /// <summary>
        /// Uninstall counterparts, each being the install bit shifted left by four.
        /// </summary>
        [Flags]
        private enum UnInstallActions
        {
            msidbServiceControlEventUninstallStart = 0x00000010,
            msidbServiceControlEventUninstallStop = 0x00000020,
            none = 0x00000040,
            msidbServiceControlEventUninstallDelete = 0x00000080,
        }
        #endregion


        public override string TableName => TableNames.ServiceControl;

        /// <summary>
        /// Adds a row for a service known from a registry record or, when there is none, from its
        /// name alone; returns the generated key even if storing the row failed.
        /// </summary>
        public Identifier AddRecord(string fromName, Formatted arguments, RegistryRecord registryRecord)
        {
            FromName = fromName;
            Identifier key =NewUniqueKey(fromName);

            Identifier component;
            if (registryRecord != null)
            {
                component = registryRecord.Component_;

                // The registry row is flagged for removal and the installed flag is taken from the
                // current profile before Event is read in the initializer below, so this record's
                // event reflects it.
                registryRecord.ToRemove = true;
                IsServiceInstalled = ProfileConfiguration.CurrentProfile.IsFillService;
            }
            else
            {
                 
                // Without a registry record the component keyed ServiceControl_ plus the service
                // name is reused, or created with a dummy HKLM key path under
                // Software\[Manufacturer]\[ProductName]\ServiceControl when absent;
                // IsServiceInstalled keeps its previous value here.
                var newkey = new Identifier("ServiceControl_" + FromName);
                if (!DB.Component.ContainsKey(newkey))
                {
                    component = DB.Component.CreateDummyKeyPath("ServiceControl_", FromName, RegistryRoots.RegistryLocalMachine, @"Software\[Manufacturer]\[ProductName]\ServiceControl");
                }
                else
                {
                    component = DB.Component[newkey].Component;
                }
            }

            try
            {
                var newServiceControlRecord = new ServiceControlRecord
                {
                    ServiceControl = key,
                    Name = new Formatted(fromName),
                    Event = Event,
                    Arguments = arguments,
                    Wait = DefaultWait,
                    Component_ = component
                };

                // A failure while storing is only logged as a warning, so the caller still
                // receives key.
                this[key] = newServiceControlRecord;
            }
            catch (InvalidOperationException ex)
            {
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Warning, ex.Message, ""));
            }
            return key;
        }

        /// <summary>
        /// Adds a row whose event, wait and component are all given by the caller, so the static
        /// flags play no part; FromName is still updated.
        /// </summary>
        public Identifier AddRecord(string fromName, Formatted arguments, short setEvent, short wait, Identifier componentId)
        {
            FromName = fromName;
            Identifier key = NewUniqueKey(fromName);
            try
            {
                ServiceControlRecord record = new ServiceControlRecord
                {
                    ServiceControl = key,
                    Name = new Formatted(fromName),
                    Event = setEvent,
                    Arguments = arguments,
                    Wait = wait,
                    Component_ = componentId,
                };

                this[key] = record;
            }
            catch (InvalidOperationException ex)
            {
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Warning, ex.Message, ""));
            }
            return key;
        }

        /// <summary>
        /// Maps the two static flags to event bits. Started and installed: 0xA1 = start on install,
        /// stop and delete on uninstall. Started only: 0x11 = start on install and on uninstall.
        /// Installed only: 0xA2 = stop on install, stop and delete on uninstall. Neither: 0x20 =
        /// stop on uninstall.
        /// </summary>
        public short Event
        {
            get
            {
                bool isInstalled = IsServiceInstalled;
                if (IsServiceStarted)
                {
                    return isInstalled ? (short) 0x000000A1 : (short) 0x00000011;
                }
                else
                {
                    return isInstalled ? (short) 0x000000A2 : (short) 0x00000020;
                }
            }
        }

        /// <summary>
        /// Same flags, other mapping: started gives 0xA1 whatever the installed flag says,
        /// installed only gives 0xA2, and neither gives 0xA0 = stop and delete on uninstall.
        /// </summary>
        public short EventNew
        {
            get
            {
                bool isInstalled = IsServiceInstalled;
                if (IsServiceStarted)
                {
                    return 0x000000A1; // Start the service        
                }
                else
                {
                    if (isInstalled)
                    {
                        return 0x000000A2; // Stop the service
                    }
                    else
                    {
                        return 0x000000A0;
                    }
                }
            }
        }

        /// <summary>
        /// Static, so shared by every table instance and read by Event and EventNew at the moment a
        /// record is built.
        /// </summary>
        public static bool IsServiceStarted { get; set; }

        /// <summary>
        /// Finds the component that owns the service's executable, preferring a match that differs
        /// from the registry record's component; otherwise keeps the registry component, and with
        /// neither falls back to a dummy component named after FromName.
        /// </summary>
        public static Identifier GetComponent(RegistryRecord registryRecord, string imagePath)
        {
            var componentId = Identifier.NULL;
            // Quotes become spaces before trimming, so a quoted C:\Svc\a.exe loses its quotes; a
            // quote inside the path leaves a space there.
            if(imagePath != null && imagePath.Contains('"')) imagePath = imagePath.Replace('"', ' ').Trim();

            if (registryRecord != null)
            {
                componentId = registryRecord.Component_;
            }

            if (!String.IsNullOrEmpty(imagePath))
            {
                try
                {
                    // Path parsing can throw on malformed input; the catch below then falls back
                    // to a dummy component unless one was already found.
                    ZlpFileInfo fInfo = new ZlpFileInfo(imagePath);
                    string fileName = fInfo.Name; 
                    string folderPath = fInfo.DirectoryName;
                    string fileNameLower = fileName.ToLower();
                    var folderPathLower = folderPath.ToLower();

                    // Directories, components and files are matched by full scans, comparing
                    // folder path and short or long file name case-insensitively.
                    foreach (DirectoryRecord dir in DB.Directory.Values.Where(dir => dir.Path.ToLower().CompareTo(folderPathLower) == 0))
                    {

                        foreach (var comp in DB.Component.Values.Where(comp => comp.Directory == dir.DirectoryId))
                        {
                            foreach (var file in DB.File.Values.Where(file => file.Component_ == comp.Component))
                            {
                                string shortName = (file.FileName.Short ?? String.Empty);
                                string longName = (file.FileName.Long ?? String.Empty);

                                if (shortName.ToLower().CompareTo(fileNameLower) == 0
                                    || longName.ToLower().CompareTo(fileNameLower) == 0)
                                {
                                    componentId = file.Component_;
                                    // Only leaves the file loop; the checks below decide whether
                                    // to stop the outer loops.
                                    break;
                                }
                            }

                            // Searching stops once a component differing from the registry
                            // record's one is found; a match equal to it keeps the search going,
                            // and if no other match appears the registry component stays.
                            if (componentId != Identifier.NULL &&
                                (registryRecord == null ||
                                 (registryRecord != null && componentId != registryRecord.Component_)))
                                break;
                        }

                        if (componentId != Identifier.NULL &&
                            (registryRecord == null ||
                             (registryRecord != null && componentId != registryRecord.Component_)))
                            break;
                    }
                }
                catch (Exception)
                {
                    if (componentId == Identifier.NULL)
                        componentId = CreateDummyComponent(FromName);
                }

                if (componentId == Identifier.NULL)
                    componentId = CreateDummyComponent(FromName);
            }
            else if (componentId == Identifier.NULL)
            {
                // An empty path with no registry record leaves only the dummy component.
                componentId = CreateDummyComponent(FromName);
            }

            return componentId;
        }

        /// <summary>
        /// Returns the component keyed ServiceControl_ plus name, creating it with a dummy HKLM key
        /// path on first use, so repeated calls for one name share one component.
        /// </summary>
        static Identifier CreateDummyComponent(string name)
        { 
            Identifier component;
            var key = new Identifier("ServiceControl_" + name);
            if (!DB.Component.ContainsKey(key))
            {
                component = DB.Component.CreateDummyKeyPath("ServiceControl_", name, RegistryRoots.RegistryLocalMachine,
                    @"Software\[Manufacturer]\[ProductName]\ServiceControl");
            }
            else
            {
                component = DB.Component[key].Component;
            }

            return component;
        }
        
        /// <summary>
        /// Static flag set by the registry overload of AddRecord from the profile and read by Event
        /// and EventNew.
        /// </summary>
        public static bool IsServiceInstalled { get; set; }

        /// <summary>
        /// Parses the ServiceControl table from the given MsiParsed MSI.
        /// </summary>
        /// <param name="msi">Intermediary XML structure.</param>
        public void Parse(MsiParsed msi)
        {
            // A missing table leaves this table unchanged.
            MsiTable svcCtrlTable = msi.Msi.GetTable("servicecontrol");
            
            if (svcCtrlTable != null)
            {
                foreach (MsiRow msiRow in svcCtrlTable.Rows)
                {
                    string servicecontrol = msiRow[ColumnNames.ServiceControl] as string;
                    string name = msiRow[ColumnNames.Name] as string;
                    // Event is read through its column definition; the other columns are cast with
                    // as, so a value of another type becomes null.
                    int controlEvent = ParseMsiHelper.GetInteger(msiRow, svcCtrlTable.Columns[ColumnNames.Event]);
                    string arguments = msiRow[ColumnNames.Arguments] as string;
                    short? wait = msiRow[ColumnNames.Wait] as short?;
                    string component_ = msiRow[ColumnNames.Component_] as string;

                    // Null Name and Arguments become empty Formatted values and a null Wait
                    // becomes 0; key and component are wrapped as read, even when null.
                    var record = new ServiceControlRecord
                    {
                        ServiceControl = new Identifier(servicecontrol),
                        Name = name == null ? new Formatted(String.Empty) : new Formatted(name),
                        Event = (short) controlEvent,
                        Arguments = arguments == null ? new Formatted(String.Empty) : new Formatted(arguments),
                        Wait = wait.HasValue ? wait.Value : (short) 0,
                        Component_ = new Identifier(component_),
                        PersistAction = RecordAction.Read //Required so that record isn't re-persisted.
                    };
                    
                    Add(record.ServiceControl, record);
                }
            }
        }
    }

    ///<summary>
    /// Represents a record in the ServiceControl table.
    ///</summary>
    internal class ServiceControlRecord : RecordBase, IRecord
    {
        [NotNullable]
        public Identifier ServiceControl { get; set; }
        [NotNullable]
        public Formatted Name { get; set; }
        [NotNullable]
        public short Event { get; set; }
        public Formatted Arguments { get; set; }
        public short Wait { get; set; }
        [NotNullable]
        public Identifier Component_ { get; set; }

        
        /// <summary>
        /// Concatenates name and arguments with no separator; null Arguments adds nothing to the
        /// string.
        /// </summary>
        public override string GetString()
        {
            return Name.ToString() + Arguments;
        }

        
        /// <summary>
        /// Builds the six column values in table order, all sent as strings including Event and
        /// Wait, with ServiceControl as the only key.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            SqlConstructor[] sqlList = new SqlConstructor[6];
            int i = 0;

            sqlList[i++] = new SqlConstructor
            {
                Field = ColumnNames.ServiceControl,
                IsKey = true,
                Type = DataTypes.Str,
                Value = ServiceControl.ToString()
            };
            sqlList[i++] = new SqlConstructor
            {
                Field = ColumnNames.Name,
                IsKey = false,
                Type = DataTypes.Str,
                Value = Name.ToString()
            };
            sqlList[i++] = new SqlConstructor
            {
                Field = ColumnNames.Event,
                IsKey = false,
                Type = DataTypes.Str,
                Value = Event.ToString()
            };
            sqlList[i++] = new SqlConstructor
            {
                Field = ColumnNames.Arguments,
                IsKey = false,
                Type = DataTypes.Str,
                Value = Arguments != null ? Arguments.ToString() : String.Empty
            };
            sqlList[i++] = new SqlConstructor
            {
                Field = ColumnNames.Wait,
                IsKey = false,
                Type = DataTypes.Str,
                Value = Wait.ToString()
            };
            // The last slot uses i without incrementing; i is 5 here, which fills the six-element
            // array exactly.
            sqlList[i] = new SqlConstructor
            {
                Field = ColumnNames.Component_,
                IsKey = false,
                Type = DataTypes.Str,
                Value = Component_.ToString()
            };

            
            // Transform packages also pass the record's PersistAction, so rows loaded by Parse
            // carry Read; other package types use the overload without it.
            if(DB.PackageType  == PackageType.Mst)
                return DataHelper.SetData(hDatabase, TableNames.ServiceControl, sqlList, this.PersistAction);
            
            return DataHelper.SetData(hDatabase, TableNames.ServiceControl, sqlList);
        }
    }
}
