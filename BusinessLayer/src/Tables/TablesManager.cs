/*
 * Drives the package build pipeline by calling the members of DB and GeneralConfiguration.
 * ParseMsi loads a reference MSI through the MSI parse strategies. Parse reads a diff XML document
 * and runs the parse strategies over it. Fill completes cross-table data. Persist writes the
 * tables into a copy of a base MSI, and PersistMst compares that copy with the vendor MSI to
 * produce a transform. The expected order is Parse (which calls ParseMsi for a basic package),
 * then Fill, then Persist or PersistMst. Persist uses the x64 helper that ResolveStrategy sets,
 * and PersistMst reads the failure flag that Persist sets. Each public entry point stores its
 * BackgroundWorker and returns early when cancellation is requested between steps, leaving the
 * remaining work undone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml.Linq;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.MsiParser;
using BusinessLayer.MsmPool;
using BusinessLayer.Tables.Base;
using BusinessLayer.Tables.CrossTablesObjects;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Registry;
using BusinessLayer.Utils;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MSILayer;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;
using ZetaLongPaths;

namespace BusinessLayer.Tables
{
    /// <summary>
    /// Keeps no table rows itself. Every read and write goes through DB, GeneralConfiguration and
    /// ProfileConfiguration, so the call order between the public methods carries the state from
    /// one step to the next.
    /// </summary>
    public class TablesManager
    {
        /// <summary>
        /// Static, so every instance checks whichever worker the most recent call on any instance
        /// stored.
        /// </summary>
        private static BackgroundWorker _backgroundWorker;

        /// <summary>
        /// Binds the six strategy objects to DB and disposes each non-null entry of DB.AllTables.
        /// It then sets the vendor code page from the given file, opens it as MsiParsed and runs
        /// each entry of DB.ParseMsiStrategies over it in order. A null strategy falls back to a
        /// new MsiApplicationStrategy. logFilePath is passed through to MsiParsed unchanged.
        /// </summary>
        public void ParseMsi(string originalMsiFile, IApplicationStrategy applicationStrategy, BackgroundWorker bw, string logFilePath = null)
        {
            _backgroundWorker = bw;

            if (applicationStrategy == null)
            {
                applicationStrategy = new MsiApplicationStrategy();
            }

            // Each as cast yields null when the strategy object does not derive from the listed
            // base type.
            DB.Directory = applicationStrategy.DirectoryParseStrategy as Core.Directory.ParseStrategies.DirectoryBase;
            DB.Property = applicationStrategy.PropertyParseStrategy as Core.Property.PropertyBase;
            DB.Registry = applicationStrategy.RegistryParseStrategy as RegistryBase;
            DB.IniFile = applicationStrategy.IniFileParseStrategy as FileSystem.IniFile.IniFileBase;
            DB.ServiceInstall = applicationStrategy.ServiceInstallParseStrategy as Services.ServiceInstallBase;
            DB.Shortcut = applicationStrategy.ShortcutParseStrategy as FileSystem.Shortcut.ShortcutBase;

            // Runs before the parse so objects from an earlier run are disposed first; null
            // entries are skipped.
            foreach (var table in DB.AllTables.Where(table => table != null))
            {
                table.Dispose();
            }

            //Setting the codepage of the original msi file will help Import the tables in a proper codepage
            GeneralConfiguration.VendorMsiCodePage = MsiParsed.GetDataBaseCodePage(originalMsiFile);
            var machineConfig = TargetConfig.MachineConfig;
            MsiParsed msiBase = null;

            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Information, string.Format(Messages.GetText("PARSING_ORIGINAL_MSI")), "", null));
            msiBase = new MsiParsed(originalMsiFile, machineConfig, logFilePath);

            // Strategies run in the order DB.ParseMsiStrategies yields them. A cancel request
            // stops the loop after the table just parsed, so later tables stay unparsed.
            foreach (var table in DB.ParseMsiStrategies.Where(table => table != null))
            {
                Logger.Log(LogLevel.Info, "Parsing msi table {0}", table);

                table.Parse(msiBase);
                if (_backgroundWorker != null && _backgroundWorker.CancellationPending)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Loads the diff XML and builds the diff model on first use. It then picks and binds
        /// strategies, parses each table from the document and writes the document back over the
        /// same file. SetPackageType must run first, because the transform counter, the strategy
        /// binding and the dispose step all test DB.PackageType. For a basic package the base MSI
        /// is parsed before any diff table. A failed model build is reported and ends the method
        /// without an exception; a failing table strategy rethrows.
        /// </summary>
        public void Parse(string xmlFile, IApplicationStrategy applicationStrategy, BackgroundWorker backgroundWorker)
        {
            _backgroundWorker = backgroundWorker;
            SetPackageType();

            XDocument document;
            // Opened read-only with read sharing through ZetaLongPaths. The stream is closed
            // before the same path is deleted and rewritten at the end.
            using (var source = new FileStream(new ZlpFileInfo(xmlFile).CreateHandle(ZetaLongPaths.Native.CreationDisposition.OpenExisting, ZetaLongPaths.Native.FileAccess.GenericRead, ZetaLongPaths.Native.FileShare.Read), System.IO.FileAccess.Read))
            {
                document = XDocument.Load(source);
            }

            // The model is built once and kept in GeneralConfiguration, so a later call reuses it
            // even for another file. A document that fails to deserialize is reported, and Parse
            // returns before any table is touched.
            if (GeneralConfiguration.DiffFileModel == null)
            {
                var serializer = new TSerializer<DiffFile>();
                try
                {
                    GeneralConfiguration.DiffFileModel = serializer.GetObjModel(document.Root);
                }
                catch
                {
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, string.Format(Messages.GetText("ERROR_DIFFFILE"), xmlFile), "", null));
                    return;
                }
            }

            // Only an x64 value, in any letter case, sets IsDiff64Bit true, and any other value
            // sets it false. A missing attribute leaves the flag as it was.
            var machineArch = document.Root.Attribute("machineArch");
            if (machineArch != null)
            {
                GeneralConfiguration.IsDiff64Bit = machineArch.Value.Equals("x64", StringComparison.OrdinalIgnoreCase);
            }
            // Persist copies title, author, subject, comments, keywords, platform and languages
            // from this object instead of using the property-based defaults.
            DB.SummaryInfo = GeneralConfiguration.DiffFileModel.Summary;

            if (applicationStrategy == null)
            {
                // Without a given strategy the document root decides it. ResolveStrategy also sets
                // the x64 helper that Persist needs for the platform.
                applicationStrategy = ResolveStrategy(document);
            }

            FileSystem.ShortNamesHelper.ResetShortFileNamesCounter();
            if (DB.PackageType == PackageType.Mst)
            {
                // For a transform, new file rows continue after the highest sequence among the
                // rows read from the vendor package. For example, sequences 3 and 7 make the next
                // file sequence 8.
                if (DB.File.Values.Any(item => item.PersistAction == RecordAction.Transform))
                {
                    // Rows with other persist actions are ignored for the maximum. When no
                    // Transform row exists, the counter keeps its current value, which Fill resets
                    // to 1 at its end.
                    FileSystem.File.Counter = DB.File.Values.Where(item => item.PersistAction == RecordAction.Transform).Max(item => item.Sequence) + 1;
                }
            }

            // For a transform, DB keeps the six strategy objects it already holds. The three
            // bindings after this block are replaced for every package type.
            if(DB.PackageType != PackageType.Mst)
            {
                DB.Directory = applicationStrategy.DirectoryParseStrategy as Core.Directory.ParseStrategies.DirectoryBase;
                DB.Property = applicationStrategy.PropertyParseStrategy as Core.Property.PropertyBase;
                DB.Registry = applicationStrategy.RegistryParseStrategy as RegistryBase;
                DB.IniFile = applicationStrategy.IniFileParseStrategy as FileSystem.IniFile.IniFileBase;
                DB.ServiceInstall = applicationStrategy.ServiceInstallParseStrategy as Services.ServiceInstallBase;
                DB.Shortcut = applicationStrategy.ShortcutParseStrategy as FileSystem.Shortcut.ShortcutBase;
            }
            
            DB.RemoveRegistry = applicationStrategy.RemoveRegistryParseStrategy as Registry.RemoveRegistry.RemoveRegistryBase;
            DB.RemoveFile = applicationStrategy.RemoveFileParseStrategy as FileSystem.RemoveFile.RemoveFileBase;
            DB.Environment = applicationStrategy.EnvironmentParseStrategy as Services.EnvironmentBase;

            //Per machine name tables do not need to parse the msi since the records already exist in the table.
            if (DB.PackageType != PackageType.Mst)
            {
                // Skipped for a transform, so the rows already held are kept and the diff is
                // parsed on top of them.
                foreach (var table in DB.AllTables.Where(table => table != null))
                {
                    table.Dispose();
                }
            }
            
            // Initialize tables for a basic msi (if need to) and for diff file tables
            if (DB.PackageType == PackageType.Basic)
            {
                // ParseMsi is given a null strategy, so it rebinds the six strategies to a new
                // MsiApplicationStrategy, replacing the ones just set from applicationStrategy. It
                // also disposes the tables again, resets the vendor code page from the basic MSI
                // and then parses that MSI.
                ParseMsi(ProfileConfiguration.CurrentProfile.BasicMSIPath, null, backgroundWorker);
            }
            // A cancel inside ParseMsi only returns from ParseMsi, so the request is checked again
            // here.
            if (_backgroundWorker != null && _backgroundWorker.CancellationPending)
            {
                return;
            }
            // Any exception other than a SecurityException is reported as an error event and
            // rethrown, and a SecurityException is rethrown without a report. Either way the later
            // tables stay unparsed and the XML file is not rewritten.
            foreach (var table in DB.ParseStrategies.Where(table => table != null))
            {
                try
                {
                    Logger.Log(LogLevel.Info, $"Parsing table: {table}");
                    table.Parse(document);
                    if (_backgroundWorker != null && _backgroundWorker.CancellationPending)
                    {
                        return;
                    }
                }
                catch (SecurityException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, ex.Message, "", null));
                    throw;
                }
            }

            // The file is deleted and the in-memory document is written in its place. A cancel
            // anywhere above returns before this point, so the file then stays as it was read.
            ZlpIOHelper.DeleteFile(xmlFile);
            using (var target = new FileStream(new ZlpFileInfo(xmlFile).CreateHandle(ZetaLongPaths.Native.CreationDisposition.OpenAlways, ZetaLongPaths.Native.FileAccess.GenericWrite, ZetaLongPaths.Native.FileShare.Read), FileAccess.Write))
            {
                document.Save(target);
            }
        }

        /// <summary>
        /// Runs after parsing. It fills each entry of DB.Fillables, then runs the cross-table steps
        /// in a fixed order and waits for all cabinets before Media is filled. After that it
        /// applies printer, permission and property updates. It ends by resetting the file counter
        /// to 1 and clearing SystemData.MsiTemplate. properties is applied only when given and the
        /// Properties transform option is on.
        /// </summary>
        public void Fill(BackgroundWorker bw, Dictionary<string, string> properties = null)
        {
            _backgroundWorker = bw;
            //Fill empty tables and tables with fk to other tables
            foreach (var table in DB.Fillables)
            {
                Logger.Log(LogLevel.Info, $"Filling non parsable: {table}");
                table.Fill();
                // A cancel stops after the current table and skips every step below, including the
                // counter and template reset.
                if (_backgroundWorker != null && _backgroundWorker.CancellationPending)
                {
                    return;
                }
            }
            
            // Runs only after every fillable table is filled, in this fixed order, with no cancel
            // checks between the steps.
            DB.ProgId.Check_ProgId();
            DB.MIME.ExtensionFKCheck();
            DB.ProgId.ClassId_Set();
            DB.Registry.FontTitlesRemove();
            DB.Registry.RemoveMarkedRegistry();
            DB.Registry.AddActiveSetup();
            DB.Directory.AddTargetDir();
            DB.InstallExecuteSequence.Fill();
            DB.AdvtExecuteSequence.Fill();

            //Wait for all cabs to be ready
            CABHelper.WaitAllCabsReady();

            // Filled only after CABHelper.WaitAllCabsReady has returned.
            DB.Media.Fill();
            UpdatePrinters();

            var permissionIniFillObj = new PermissionIniFileFill();
            permissionIniFillObj.FillPermissions();

            //Fill property puts values
            if (properties != null && DB.IsOptionApplied(TransformUpdate.Properties))
            {
                SetPropertiesValues(properties);
            }

            // The registry-only component pass runs for transforms only.
            if (DB.PackageType == PackageType.Mst)
            {
                SetAttributeForComponentWithRegistryOnly();
            }
            // Reset so that the next Parse numbers files from 1 unless it raises the counter from
            // vendor Transform rows.
            FileSystem.File.Counter = 1;

            //Delete msi xml template so all will be initialize again.
            SystemData.MsiTemplate = null;
        }
        /// <summary>
        /// For a 32-bit ("Intel") transform, clears the registry reflection flag on added components
        /// whose only content is registry rows. A component that has any file, shortcut, INI,
        /// folder, remove file or remove INI row, or that has no registry row, is left alone.
        /// </summary>
        private void SetAttributeForComponentWithRegistryOnly()
        {
            // Returns at once when no actual summary info is known or its platform is anything but
            // exactly Intel, compared case-sensitively.
            if (GeneralConfiguration.ActualSummaryInfo == null || !string.Equals(GeneralConfiguration.ActualSummaryInfo.Platform, "Intel")) return;
                
            
            // Each anonymous type wraps the previous one, so the chain of a members leads back to
            // the component. Candidates are inserted components that have the reflection flag set.
            // Each stage drops those with a row in the named table, and the last stage keeps only
            // those with at least one registry row. Component names are compared ordinally and
            // case-sensitively.
            foreach (var item in DB.Component.Values.Where(el => (el.PersistAction == RecordAction.Insert && el.Attributes.HasFlag(ComponentAttributes.DisableRegistryReflection)))
                                                                                         .Select(component => new { component, recordInFileTable = DB.File.Values.FirstOrDefault(el => string.Equals(el.Component_, component.Component)) })
                                                                                         .Where(a => a.recordInFileTable == null)
                                                                                         .Select(a => new { a, recordInShortCutTable = DB.Shortcut.Values.FirstOrDefault(el => string.Equals(el.Component, a.component.Component)) })
                                                                                         .Where(a => a.recordInShortCutTable == null)
                                                                                         .Select(a => new { a, recordInIniFileTable = DB.IniFile.Values.FirstOrDefault(el => string.Equals(el.Component, a.a.component.Component)) })
                                                                                         .Where(a => a.recordInIniFileTable == null)
                                                                                         .Select(a => new { a, recordInCreateFolderTable = DB.CreateFolder.Values.FirstOrDefault(el => string.Equals(el.Component, a.a.a.component.Component)) })
                                                                                         .Where(a => a.recordInCreateFolderTable == null)
                                                                                         .Select(a => new { a, recordInRemoveFileTable = DB.RemoveFile.Values.FirstOrDefault(el => string.Equals(el.Component, a.a.a.a.component.Component)) })
                                                                                         .Where(a => a.recordInRemoveFileTable == null)
                                                                                         .Select(a => new { a, recordInRemoveIniFileTable = DB.RemoveIniFile.Values.FirstOrDefault(el => string.Equals(el.Component, a.a.a.a.a.component.Component)) })
                                                                                         .Where(a => a.recordInRemoveIniFileTable == null)
                                                                                         .Select(a => new { a, recordInRegistryTable = DB.Registry.Values.FirstOrDefault(el => string.Equals(el.Component_, a.a.a.a.a.a.component.Component)) })
                                                                                         .Where(a => a.recordInRegistryTable != null)
                                                                                         .Select(a => a.a.a.a.a.a.a.component))
            {
                // Every component reaching this line has the flag set, so XOR clears it.
                item.Attributes = item.Attributes ^ ComponentAttributes.DisableRegistryReflection;
            }
        }

        /// <summary>
        /// Builds a transform. It persists the tables into a temporary MSI copied from the vendor
        /// MSI, then writes the differences between that MSI and the vendor one into a temporary
        /// file. It adds transform summary info and moves the result to outputMstFile. Every
        /// failure is reported as an error event and ends the method without an exception.
        /// </summary>
        public void PersistMst(string originalMsiPath, string outputMstFile, BackgroundWorker bw)
        {
            // Path.GetTempFileName creates both files empty. Persist deletes the MSI one and
            // copies the vendor MSI in its place.
            string tmpFile = Path.GetTempFileName();
            string tmpMsiFile = Path.GetTempFileName();

            // isTransform true skips the code page and summary changes, so the temporary MSI keeps
            // the vendor's values.
            Persist(tmpMsiFile, bw, originalMsiPath, true);
            if (_persistFailed || (bw != null && bw.CancellationPending))
            {
                return;
            }
            
            IntPtr originalDatabase;
            // The MSI API is given the short path name of each file.
            var err = MSIAPI.MsiOpenDatabase(FileSystemHelper.GetShortPathName(originalMsiPath), MSIDBOPEN.MSIDBOPEN_READONLY, out originalDatabase);

            if (err != MSIERROR.ERROR_SUCCESS)
            {
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, string.Format(Messages.GetText("CAN_NOT_OPEN_FILE"), originalMsiPath), "", null));
                MSIAPI.MsiCloseHandle(originalDatabase);
                return;
            }

            IntPtr tmpMsiDatabase;
            err = MSIAPI.MsiOpenDatabase(FileSystemHelper.GetShortPathName(tmpMsiFile), MSIDBOPEN.MSIDBOPEN_READONLY, out tmpMsiDatabase);
            if (err != MSIERROR.ERROR_SUCCESS)
            {
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, string.Format(Messages.GetText("CAN_NOT_OPEN_FILE"), tmpMsiFile), "", null));
                MSIAPI.MsiCloseHandle(originalDatabase);
                MSIAPI.MsiCloseHandle(tmpMsiDatabase);
                return;
            }

            // The temporary MSI is the changed database and the vendor MSI is the reference, so
            // applying the transform to the vendor package yields the persisted one. ERROR_NO_DATA
            // means the two databases do not differ.
            err = MSIAPI.MsiDatabaseGenerateTransform(tmpMsiDatabase, originalDatabase, tmpFile, 0, 0);
            if (err == MSIERROR.ERROR_NO_DATA)    
            {
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, string.Format(Messages.GetText("ERR_MST_NO_DATA")), "", null));
                MSIAPI.MsiCloseHandle(originalDatabase);
                MSIAPI.MsiCloseHandle(tmpMsiDatabase);
                return;
            }
            if (err != MSIERROR.ERROR_SUCCESS)
            {
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, string.Format(Messages.GetText("ERR_CREATE_MST")), "", null));
                MSIAPI.MsiCloseHandle(originalDatabase);
                MSIAPI.MsiCloseHandle(tmpMsiDatabase);
                return;
            }
            // Summary info with no error suppression and no validation flags is added to the same
            // transform file.
            err = MSIAPI.MsiCreateTransformSummaryInfo(tmpMsiDatabase, originalDatabase, tmpFile, MsiTransformError.None, MsiTransformValidate.None);
            if (err != MSIERROR.ERROR_SUCCESS)
            {
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, string.Format(Messages.GetText("ERR_CREATE_MST_SUMM")), "", null));
                MSIAPI.MsiCloseHandle(originalDatabase);
                MSIAPI.MsiCloseHandle(tmpMsiDatabase);
                return;
            }

            MSIAPI.MsiCloseHandle(originalDatabase);
            MSIAPI.MsiCloseHandle(tmpMsiDatabase);
            ZlpIOHelper.DeleteFile(tmpMsiFile);

            // An existing output file is never overwritten. The transform then stays in the
            // temporary file, and only an error is reported.
            if (ZlpIOHelper.FileExists(outputMstFile))
            {
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, string.Format(Messages.GetText("MstFileExists"), outputMstFile), "", null));
            }
            else
            {
                ZlpIOHelper.MoveFile(tmpFile, outputMstFile);
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Information, string.Format(Messages.GetText("OperationSuccessfully")), "", null));
            }
        }

        /// <summary>
        /// Copies a base MSI to outputMsiFile and writes every table into the copy; basicMsiFile
        /// defaults to the profile's basic MSI. For a full package (isTransform false) it first
        /// sets the code page and summary information; a transform keeps those of the copied file.
        /// Merge modules are applied after the tables. _persistFailed is reset at the start and is
        /// set when a table cannot be written or the output cannot be opened.
        /// </summary>
        public void Persist(string outputMsiFile, BackgroundWorker bw, string basicMsiFile = null, bool isTransform = false)
        {
            _backgroundWorker = bw;
            _persistFailed = false;
            // The old output is deleted and then replaced by the copy.
            if (ZlpIOHelper.FileExists(outputMsiFile))
            {
                ZlpIOHelper.DeleteFile(outputMsiFile);
            }

            //Copy Basic msi to the outputMsiFile folder, and work on the actual msi only (to keep the Original msi clean)
            ZlpIOHelper.CopyFile(basicMsiFile ?? ProfileConfiguration.CurrentProfile.BasicMSIPath, outputMsiFile, true);
            
            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Information, string.Format(Messages.GetText("MSI_FILLING")), "", null));

            if (_backgroundWorker != null && _backgroundWorker.CancellationPending)
            {
                return;
            }


            if (!isTransform)
            {
                // A failed code page change is only a warning, and the build goes on.
                if (MsiParsed.SetDataBaseCodePage(outputMsiFile, ProfileConfiguration.CurrentProfile.CodePage))
                {
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Information, string.Format(Messages.GetText("MSICodePageChanged"), ProfileConfiguration.CurrentProfile.CodePage), "", null));
                }
                else
                {
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Warning, string.Format(Messages.GetText("MSICodePageChangedFailed")), "", null));
                }

                //update summaryInfo
                //Open output msi file
                using (var msiFacade = Facade.CreateFacade(outputMsiFile))
                {
                    if (msiFacade == null)
                    {
                        Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, string.Format(Messages.GetText("FAILED_OPEN_MSI"), outputMsiFile), "", null));
                        return;
                    }

                    if (msiFacade.GetSummaryInfo(out SummaryInfo si) != MSIERROR.ERROR_SUCCESS)
                    {
                        Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, string.Format(Messages.GetText("ERR_SET_SUMMARY")), "", null));
                        return;
                    }

                    //Fill summaryInfo table with the new product name
                    var is64Process = _x64Helper.GetMsiX64Flag();
                    // Without diff summary info, author, subject and comments come from the
                    // Manufacturer and ProductName property values, followed by the profile's
                    // predefined entries.
                    if (DB.SummaryInfo == null)
                    {
                        si.Title = "Installation Database";
                        si.Author = DB.Property["Manufacturer"].Value;
                        si.Subject = DB.Property["ProductName"].Value;
                        si.Comments = $"installer; {DB.Property["ProductName"].Value}";
                        si.Platform = is64Process ? "x64" : "Intel";
                        ProfileConfiguration.CurrentProfile.AddPredefinedSummaryInfoPropertiesFromProfile(si);
                    }
                    else
                    {
                        si.Title = DB.SummaryInfo.Title;
                        si.Author = DB.SummaryInfo.Author;
                        si.Subject = DB.SummaryInfo.Subject;
                        si.Comments = DB.SummaryInfo.Comments;
                        si.Keywords = DB.SummaryInfo.Keywords;
                        // A platform of Autodetect, in any letter case, or a missing diff summary,
                        // takes the platform from the x64 helper: x64 when its flag is set,
                        // otherwise Intel.
                        if (!DB.SummaryInfo.Platform.Equals("Autodetect", StringComparison.InvariantCultureIgnoreCase))
                        {
                            si.Platform = DB.SummaryInfo.Platform;
                        }
                        else
                        {
                            si.Platform = is64Process ? "x64" : "Intel";
                        }

                        si.Languages = DB.SummaryInfo.Languages;
                    }
                    si.ShortFilenames = false;
                    // Every persist makes a new package code, an uppercase GUID in braces.
                    si.PackageCode = System.Guid.NewGuid().ToString("B").ToUpperInvariant();
                    si.CreatingApplication = "MSI Generator";
                    si.LastSavedBy = Environment.GetEnvironmentVariable("USERNAME");
                    // Compressed is true when either cabinet option is set, and an administrative
                    // image is possible only when the package is not compressed. For example,
                    // internal cabinets on with administrative image on give Compressed true and
                    // AdminImage false.
                    si.Compressed = ProfileConfiguration.CurrentProfile.IsCompress2InternalCab || ProfileConfiguration.CurrentProfile.IsCompress2ExternalCab;
                    si.AdminImage = !si.Compressed && ProfileConfiguration.CurrentProfile.IsAdministrativeImage;
                    // The time is read once, so the create, save and print times are identical.
                    var currentDateTime = DateTime.Now;
                    si.CreateTime = currentDateTime;
                    si.LastSaved = currentDateTime;
                    si.LastPrinted = currentDateTime;

                    // A failed write is reported, but the method goes on with the tables.
                    if (msiFacade.SetSummaryInfo(si) != MSIERROR.ERROR_SUCCESS)
                    {
                        Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, string.Format(Messages.GetText("ERR_SET_SUMMARY")), "", null));
                    }
                }



            }

            if (_backgroundWorker != null && _backgroundWorker.CancellationPending)
            {
                return;
            }

            string featureName;

            // featureName is the key of the last entry DB.Feature yields and is used only for
            // merge modules. A null or empty feature table leaves it empty.
            if ((DB.Feature == null) || (DB.Feature.Count == 0))
                featureName = string.Empty;
            else
                featureName = DB.Feature.Last().Key.ToString();


            //Move all the tables to the msi
            foreach (var table in DB.AllTables.Where(table => table != null))
            {
                // A new facade is opened for each table, so each table is committed on its own. A
                // table is disposed only after a successful write and commit.
                using (var msiFacade = Facade.CreateFacade(outputMsiFile))
                {
                    if (msiFacade != null)
                    {
                        if (!ProfileConfiguration.CurrentProfile.ShowPersistingPercentage)
                        {
                            Logger.Log(LogLevel.Info, "{1} '{0}'", table, Messages.GetText("PERSISTING"));
                        }

                        MSIERROR result = table.WriteToMSIDB(msiFacade.Handle);
                        if (result == MSIERROR.ERROR_SUCCESS)
                        {
                            MSIAPI.MsiDatabaseCommit(msiFacade.Handle);
                            table.Dispose();
                        }
                        else if (result == MSIERROR.ERROR_BAD_QUERY_SYNTAX)
                        {
                            // do nothing, probably a table without permanent data
                        }
                        else if (result != MSIERROR.ERROR_FUNCTION_FAILED)
                        {
                            // ERROR_FUNCTION_FAILED is left by records that were skipped, each
                            // already reported; any other code ended the table's write.
                            _persistFailed = true;
                            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, string.Format("{1} '{0}': {2}", table, Messages.GetText("PERSISTING"), result), "", null));
                        }
                    }
                    else
                    {
                        // Failing to open the output counts as a failed persist, and the loop
                        // still tries the next table.
                        _persistFailed = true;
                        Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, string.Format(Messages.GetText("FAILED_OPEN_MSI"), outputMsiFile), "", null));
                    }
                }
                // Environment.WorkingSet is in bytes and is logged in KB; for example, 52,428,800
                // bytes is logged as 51,200.0.
                Logger.Log(LogLevel.Info, Messages.GetText("PERSIST_DONE"), table, Convert.ToInt64((Environment.WorkingSet / 1024)).ToString("N1", CultureInfo.InvariantCulture));
                if (_backgroundWorker != null && _backgroundWorker.CancellationPending)
                {
                    return;
                }
            }


            // Apply msm's
            if (MsmApply.SelectedMsmItems.Msms.Count > 0)
            {
                // Modules go into the last feature after all tables are written. With no feature
                // they are skipped and an error is reported.
                if (string.IsNullOrEmpty(featureName))
                {
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, string.Format(Messages.GetText("MSI_APPLY_MSM_ERROR")), "", null));
                }
                else
                {
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Information, string.Format(Messages.GetText("MSI_APPLY_MSM")), "", null));
                    if (!MsmApply.SelectedMsmItems.Apply(featureName, outputMsiFile))
                    {
                        Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, string.Format(Messages.GetText("MSI_APPLY_MSM_ERROR")), "", null));
                    }
                }

            }

            // For a transform, PersistMst reports success itself after it moves the file.
            if (!isTransform && !_persistFailed)
            {
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Information, string.Format(Messages.GetText("COMPLETED_OK")), "", null));
            }
            
            // Reported whenever the loop was not cancelled, even after a failed table or for a
            // transform.
            if (DB.Media.IsNotCompressedFile)
            {
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Warning, string.Format(Messages.GetText("FILES_COPIED")), "", null));
            }
        }


        /// <summary>
        /// For each included printer in the diff model, finds its registry rows under the three
        /// printer key paths. Where the driver, port or print processor value found there differs
        /// from the printer's setting, it rewrites that text in the matching rows, and a port
        /// change also renames the Standard TCP/IP port keys and their HostName values. If any
        /// printer is included, it adds a component with a Spooler service control row and links it
        /// to the Complete feature (the profile's transform feature for a transform), provided that
        /// feature exists.
        /// </summary>
        private void UpdatePrinters()
        {
            if (GeneralConfiguration.DiffFileModel == null || GeneralConfiguration.DiffFileModel.PrintersAndPrinterDrivers == null || GeneralConfiguration.DiffFileModel.PrintersAndPrinterDrivers.Printers == null)
            {
                return;
            }

            // Set by any included printer, even one whose values need no rewrite.
            var serviceRequired = false;
            foreach (var printer in GeneralConfiguration.DiffFileModel.PrintersAndPrinterDrivers.Printers.Where(item => item.IsIncluded))
            {
                serviceRequired = true;
                var printerPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\Printers\" + printer.Name;
                var printerPathWow = @"SOFTWARE\Wow6432Node\Microsoft\Windows NT\CurrentVersion\Print\Printers\" + printer.Name;
                var pronterPathSystem = @"SYSTEM\CurrentControlSet\Control\Print\Printers\" + printer.Name;
                // Matching is a case-insensitive test on the key that requires the printer's key
                // path to end the key or be followed by a subkey separator.
                var printerRecords = DB.Registry.Values.Where(item => KeyMatchesPath(item.Key.ToString(), printerPath)).ToList();
                printerRecords.AddRange(DB.Registry.Values.Where(item => KeyMatchesPath(item.Key.ToString(), printerPathWow)).ToList());
                printerRecords.AddRange(DB.Registry.Values.Where(item => KeyMatchesPath(item.Key.ToString(), pronterPathSystem)).ToList());
                // printerValues is the same list as printerRecords, not a copy.
                var printerValues = printerRecords;
                // Each lookup returns the first row with that exact name across the three lists,
                // in their order: the plain key, then Wow6432Node, then SYSTEM. A matching row
                // with a null value gives an empty string, and no match gives null.
                var diffDriverName = GetValueFromReg(printerValues, "Printer Driver");
                var diffPortName = GetValueFromReg(printerValues, "Port");
                var diffPrintProcessor = GetValueFromReg(printerValues, "Print Processor");


                // Port keys are searched only when a Port value was found.
                var printerPathPort = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\" + diffPortName;
                var regPort = new List<RegistryRecord>();
                if (diffPortName != null)
                {
                    // A row matches when its lowercased key contains the lowercased port key path
                    // anywhere.
                    regPort = DB.Registry.Values.Where(item => item.Key.ToString().ToLower().Contains(printerPathPort.ToLower())).ToList();
                }
                // A difference counts only when the registry holds a value, and the comparison is
                // ordinal and case-sensitive. For example, a registry driver of A and a printer
                // driver of B rewrites A to B in the Printer Driver and driverName rows.
                var isDriverDifferent = diffDriverName != null && string.CompareOrdinal(diffDriverName, printer.DriverName) != 0;
                var isPortDifferent = diffPortName != null && string.CompareOrdinal(diffPortName, printer.PortName) != 0;
                var isPrintProcessorDifferent = diffPrintProcessor != null && string.CompareOrdinal(diffPrintProcessor, printer.PrintProcessor) != 0;

                if (isDriverDifferent)
                {
                    foreach (var item in printerValues.Where(item => item.Name.ToString() == "Printer Driver" || item.Name.ToString() == "driverName"))
                    {
                        item.UpdatePartOfValue(diffDriverName, printer.DriverName);
                    }
                }

                if (isPortDifferent)
                {
                    foreach (var item in printerValues.Where(item => item.Name.ToString() == "Port" || item.Name.ToString() == "portName"))
                    {
                        item.UpdatePartOfValue(diffPortName, printer.PortName);
                    }

                    foreach (var regItem in regPort)
                    {
                        if (regItem.Name.ToString() == "HostName")
                        {
                            regItem.UpdatePartOfValue(diffPortName, printer.PortName);
                        }

                        // Every occurrence of the old port name in the key is replaced,
                        // case-sensitively, and the key is rebuilt as a new RegPath.
                        var regValue = regItem.Key.ToString().Replace(diffPortName, printer.PortName);
                        regItem.Key = new RegPath(regValue);
                    }
                }

                if (isPrintProcessorDifferent)
                {
                    foreach (var item in printerValues.Where(item => item.Name.ToString() == "Print Processor"))
                    {
                        item.UpdatePartOfValue(diffPrintProcessor, printer.PrintProcessor);
                    }
                }

            }

            if (!serviceRequired)
            {
                return;
            }

            // Without the target feature nothing is added, even though printer rows may already
            // have been rewritten.
            var featureName = "Complete";
            if (DB.PackageType == PackageType.Mst)
            {
                featureName = ProfileConfiguration.CurrentProfile.TransformFeaturePerMachineName;
            }

            if (!DB.Feature.TryGetValue(new Identifier(featureName, false), out Core.FeatureRecord feature))
            {
                return;
            }

            // The component is added under TARGETDIR. The service control row and the feature link
            // both use the id it returns.
            var componentId = DB.Component.AddRecord("PrintSpoolerRestart",Identifier.TARGETDIR,null,0,true);
            DB.ServiceControl.AddRecord("Spooler",new Formatted(string.Empty) , 51, 0,componentId);
            DB.FeatureComponent.AddRecord(feature.Feature, componentId);
        }


        /// <summary>
        /// Linear search with an ordinal, case-sensitive name match, in which a null name compares
        /// as an empty string.
        /// </summary>
        private string GetValueFromReg(List<RegistryRecord> reg, string keyName)
        {
            foreach (var regItem in reg)
            {
                if (string.CompareOrdinal(regItem.Name == null ? string.Empty : regItem.Name.ToString(),
                        keyName) == 0)
                {

                    return regItem.Value == null ? string.Empty : regItem.Value.ToString();

                }
            }

            return null;
        }



        /// <summary>
        /// With app settings in the diff model, works on a copy of properties. An entry whose name
        /// and value exactly match a recorded port property takes that property's NewValue, for
        /// example PORT=COM1 with a recorded COM1 to COM3 entry becomes COM3. Port properties of
        /// the vendor MSI type match only when their MSI name equals the vendor file name, ignoring
        /// case, and that name is set only for a transform. Entries without a match keep the given
        /// value. Without app settings the dictionary is passed on unchanged.
        /// </summary>
        private void SetPropertiesValues(Dictionary<string, string> properties)
        {
            Dictionary<string, string> insertedProperties = null;
            if (GeneralConfiguration.DiffFileModel != null && GeneralConfiguration.DiffFileModel.AppSettings != null)
            {
                insertedProperties = new Dictionary<string, string>(properties);
                var portProperties = GeneralConfiguration.DiffFileModel.AppSettings.Properties;
                string vendorMsiName = null;
                if (GeneralConfiguration.PackageType == PackageType.Mst)
                {
                    vendorMsiName = ZlpPathHelper.GetFileNameFromFilePath(GeneralConfiguration.VendorMsiFileName);
                }
                foreach (var property in properties)
                {
                    var portProperty = portProperties.FirstOrDefault(el => el.Name.Equals(property.Key, StringComparison.Ordinal) && el.Value.Equals(property.Value, StringComparison.Ordinal) &&
                                                                          (el.Type != PropertyFound.PropertyFoundType.VendorMSI || el.MSI.Equals(vendorMsiName, StringComparison.OrdinalIgnoreCase)));

                    if (portProperty != null)
                    {
                        insertedProperties[property.Key] = portProperty.NewValue;
                    }
                }
            }

            DB.Property.FillProperties(insertedProperties ?? properties);
        }

        private void SetPackageType()
        {
            // Parse calls this first, so the package type tests that follow see the configured
            // value.
            DB.PackageType = GeneralConfiguration.PackageType;
        }


        public static string StrategyType = "Msi";

        /// <summary>
        /// Only a root element named diffFile is accepted, and anything else throws an
        /// ApplicationException. For diffFile it parses the registry from the document to build the
        /// x64 helper, and sets DB.IsSourceX64 only for an attribute that is exactly x64, compared
        /// case-sensitively.
        /// </summary>
        private IApplicationStrategy ResolveStrategy(XDocument document)
        {
            if (document.Root != null && document.Root.Name == "diffFile")
            {
                var registryParseStrategy = new Registry.ParseStrategies.MsiGeneratorSourceMsiParseStrategy();
                registryParseStrategy.ParseRegistry(document);
                _x64Helper = new Core.Summary.X64FlagHelper(registryParseStrategy);
                var machineArch = document.Root.Attribute("machineArch");
                DB.IsSourceX64 = machineArch != null && !string.IsNullOrEmpty(machineArch.Value) && string.CompareOrdinal(machineArch.Value, "x64") == 0;
                return new MsiApplicationStrategy();
            }

            throw new ApplicationException(Messages.GetText("EXCEPTION_STRATEGY"));
        }

        /// <summary>
        /// Set only by ResolveStrategy; Persist reads it to choose the platform of a full package.
        /// </summary>
        private Core.Summary.X64FlagHelper _x64Helper;

        /// <summary>
        /// Reset at the start of each Persist and read by PersistMst to decide whether to build the
        /// transform.
        /// </summary>
        private bool _persistFailed;

        /// <summary>
        /// Lowercases both strings, then matches when the key ends with the path or contains the
        /// path followed by a backslash. For example, a path ending Printers\P1 matches keys ending
        /// Printers\P1 or Printers\P1\DsSpooler, but not Printers\P10.
        /// </summary>
        private static bool KeyMatchesPath(string key, string path)
        {
            var lowerKey = key.ToLower();
            var lowerPath = path.ToLower();
            return lowerKey.EndsWith(lowerPath) || lowerKey.Contains(lowerPath + "\\");
        }
    }
}
