/*
 * Drives the MSI generator end to end on a fixed capture diff holding two program files, a
 * shortcut, a registry value and a service, then checks the resulting package tables. Alongside
 * these are unit checks of single helpers such as CreateFolder, ShortNamesHelper, Wise release
 * media and INI string parsing. Diff is a format string whose placeholders let a test add
 * directories, HKLM keys, services or other top-level elements. Build fills those placeholders,
 * writes diff.xml, sets the static GeneralConfiguration fields and runs Parse, Fill and Persist in
 * that order, and Rows and Row read the tables back. Several tests restore the static settings
 * they change in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.Tables;
using ShortNamesHelper = BusinessLayer.Tables.FileSystem.ShortNamesHelper;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using MSILayer;
using Xunit;

namespace BusinessLayer.Tests
{
    /// <summary>
    /// The MSI generator: a small capture diff through TablesManager into a package on
    /// the msi.dll stand-in, read back through 016's Facade.
    /// </summary>
    public class TablesTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temp folder, which Dispose deletes.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "tables-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The placeholders are {0} for directories under c:, {1} for keys under HKLM beside
        /// SOFTWARE, {2} for services after VendorSvc and {3} for elements after services. The cp
        /// attributes name files that the constructor writes under files beside diff.xml.
        /// </summary>
        private const string Diff =
            "<diffFile machineArch='x86'>" +
            "<targetconfig><customdirs><dir id='ProgramFilesFolder' path='c:\\Program Files' />" +
            "<dir id='ProgramMenuFolder' path='c:\\Menu\\Programs' /></customdirs></targetconfig>" +
            "<localdrives><dir incl='1' si='3' id='c:' path='c:'><dir incl='1' si='3' id='Program Files' path='Program Files'>" +
            "<dir incl='1' si='2' id='Vendor' path='Vendor'>" +
            "<file incl='1' si='2' id='app.exe' name='app.exe' cp='.\\files\\app.exe' parsed='1' />" +
            "<file incl='1' si='2' id='readme.txt' name='readme.txt' cp='.\\files\\readme.txt' parsed='1' />" +
            "</dir></dir>" +
            "<dir incl='1' si='3' id='Menu' path='Menu'><dir incl='1' si='3' id='Programs' path='Programs'>" +
            "<file incl='1' si='2' id='App.lnk' name='App.lnk' type='lnk' parsed='1' cp='.\\files\\App.lnk'>" +
            "<shortcut target='c:\\Program Files\\Vendor\\app.exe' /></file></dir></dir>{0}</dir></localdrives>" +
            "<registry><key incl='1' path='HKEY_LOCAL_MACHINE'><key incl='1' path='SOFTWARE'><key incl='1' path='Vendor'>" +
            "<value incl='1' si='2' name='Path' type='1'>c:\\Program Files\\Vendor</value>" +
            "</key></key>{1}</key></registry>" +
            "<services><service incl='1' si='2' name='VendorSvc' displayName='Vendor Service' pathName='c:\\Program Files\\Vendor\\app.exe'" +
            " type='Own Process' startMode='Auto' errorControl='Normal' started='true' />{2}</services>{3}" +
            "</diffFile>";

        public TablesTests()
        {
            // These three files back the cp attributes of app.exe, readme.txt and App.lnk;
            // app.exe's text is 20 characters long.
            Directory.CreateDirectory(Path.Combine(folder, "files"));
            File.WriteAllText(Path.Combine(folder, "files", "app.exe"), "not really a program");
            File.WriteAllText(Path.Combine(folder, "files", "readme.txt"), "read me");
            File.WriteAllText(Path.Combine(folder, "files", "App.lnk"), "link");
            GeneralConfiguration.ProfilesFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles");
            new ProfileConfiguration("default");
        }

        public void Dispose()
        {
            // Removes the messenger handler registered by the PersistMst test before the folder is
            // deleted.
            Messenger.Default.Unregister(this);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// As 015's MsiMaker does: Parse, Fill (with the wizard's properties), Persist.
        /// </summary>
        private string Build(string moreDirs = "", string name = "package.msi", string moreKeys = "", string moreServices = "", string more = "")
        {
            // All builds of one test rewrite the same diff.xml, but each package goes to out\name,
            // so a second build with another name keeps the first package.
            var diff = Path.Combine(folder, "diff.xml");
            File.WriteAllText(diff, string.Format(Diff, moreDirs, moreKeys, moreServices, more));
            var msi = Path.Combine(folder, "out", name);
            // Build always makes a Basic package; clearing DiffFileModel forces Parse to read the
            // freshly written diff.
            GeneralConfiguration.PackageType = PackageType.Basic;
            GeneralConfiguration.DiffFileModel = null;
            GeneralConfiguration.DiffFileLocation = diff;
            GeneralConfiguration.MsiFileName = msi;
            TargetConfig.Load(diff);
            var manager = new TablesManager();
            manager.Parse(diff, null, null);
            manager.Fill(null, new Dictionary<string, string> { { "ProductName", "Sample" } });
            manager.Persist(msi, null);
            return msi;
        }

        /// <summary>
        /// The rows of a table of the package, column name to text, read through the Facade.
        /// </summary>
        private static List<Dictionary<string, string>> Rows(string msi, string table)
        {
            using (var facade = Facade.CreateFacade(msi, true))
            {
                // Flattens every record into column name to text; an integer column becomes its
                // decimal string, and a column with neither kind of data becomes null. ToList runs
                // before the facade is disposed.
                return facade.Select(table).Select(record => record.ToDictionary(column => column.Key,
                    column => column.Value.StringData ?? column.Value.IntegerData?.ToString())).ToList();
            }
        }

        /// <summary>
        /// Asserts exactly one row whose key column equals value, so the test fails on zero or
        /// several matches.
        /// </summary>
        private static Dictionary<string, string> Row(string msi, string table, string key, string value) =>
            Assert.Single(Rows(msi, table), row => row[key] == value);

        [Fact]
        public void CaptureDiffBecomesAPackageWithItsRows()
        {
            var msi = Build();

            // App.lnk becomes a Shortcut row rather than a File row, so only the two files are
            // listed.
            Assert.Equal(new[] { "app.exe", "readme.txt" }, Rows(msi, "File").Select(row => row["FileName"]).OrderBy(n => n));
            Assert.Equal("Vendor", Row(msi, "Component", "Component", "app.exe")["Directory_"]);
            Assert.Equal("ProgramFilesFolder", Row(msi, "Directory", "Directory", "Vendor")["Directory_Parent"]);
            // The captured c:\Program Files\Vendor is rewritten as a formatted path:
            // ProgramFilesFolder from the target config's custom dirs, followed by Vendor.
            Assert.Equal("[ProgramFilesFolder]Vendor", Row(msi, "Registry", "Name", "Path")["Value"]);
            // The shortcut's Name drops the .lnk extension.
            Assert.Equal("ProgramMenuFolder", Row(msi, "Shortcut", "Name", "App")["Directory_"]);
            Assert.Equal("Vendor Service", Row(msi, "ServiceInstall", "Name", "VendorSvc")["DisplayName"]);
            Assert.Contains(Rows(msi, "FeatureComponents"), row => row["Feature_"] == "Complete" && row["Component_"] == "app.exe");
            // The files are packed into one cabinet kept inside the package ("#").
            var media = Assert.Single(Rows(msi, "Media"));
            // LastSequence is the sequence of the last file on the medium; with app.exe and
            // readme.txt numbered 1 and 2, it is 2.
            Assert.Equal("2", media["LastSequence"]);
            Assert.Equal("#Data1_1.cab", media["Cabinet"]);
        }

        [Fact]
        public void UncompressedFilesAreCopiedUnderTheirSourceFolders()
        {
            // With packing into the internal cabinet turned off, Media has no Cabinet, and the
            // files are copied beside the package under out\PFiles\Vendor.
            ProfileConfiguration.CurrentProfile.IsCompress2InternalCab = false;

            var msi = Build();

            var media = Assert.Single(Rows(msi, "Media"));
            Assert.Equal("2", media["LastSequence"]);
            Assert.True(string.IsNullOrEmpty(media["Cabinet"]));
            Assert.Equal("not really a program", File.ReadAllText(Path.Combine(folder, "out", "PFiles", "Vendor", "app.exe")));
        }

        [Fact]
        public void WiseMediaOfUncompressedFilesKeepsItsCabinetFlag()
        {
            // Saves the uncompressed-files flag and sets DB.PackageType to Wsi so that
            // WiseReleaseMedia fills as for a Wise package; finally restores the flag and sets the
            // type back to Msi.
            var uncompressed = ProfileConfiguration.CurrentProfile.IsUncompressedFiles;
            ProfileConfiguration.CurrentProfile.IsUncompressedFiles = true;
            DB.PackageType = PackageType.Wsi;
            try
            {
                var media = new BusinessLayer.Tables.Wise.WiseReleaseMedia();
                media.Fill();

                // The single media row must carry both the one-cabinet flag and Uncompressed,
                // combined with a bitwise or.
                Assert.Equal(VALVINEX.Common.MsiDllWrapper.WiseMediaAttributes.OneCab | VALVINEX.Common.MsiDllWrapper.WiseMediaAttributes.Uncompressed,
                    Assert.Single(media.Values).Attributes);
            }
            finally
            {
                ProfileConfiguration.CurrentProfile.IsUncompressedFiles = uncompressed;
                DB.PackageType = PackageType.Msi;
            }
        }

        [Fact]
        public void ParseMsiReadsThePackageBackAsRowsNotToWriteAgain()
        {
            var msi = Build();
            // With Mst set, ParseMsi reads the built package as the base of a transform, putting
            // its rows into the static DB tables checked below.
            GeneralConfiguration.PackageType = PackageType.Mst;

            new TablesManager().ParseMsi(msi, null, null);

            Assert.Equal(new[] { "app.exe", "readme.txt" }, DB.File.Values.Select(row => row.FileName.Long).OrderBy(n => n));
            // The Component row of app.exe is keyed by its own file, app.exe.
            Assert.Equal("app.exe", DB.Component[new MSILayer.ColumnDataTypes.Identifier("app.exe")].KeyPath.ToString());
            Assert.Single(DB.Shortcut.Values, row => row.Name.Long == "App");
            Assert.Single(DB.ServiceInstall.Values, row => row.Name.ToString() == "VendorSvc");
            Assert.Equal("Sample", DB.Property[new MSILayer.ColumnDataTypes.Identifier("ProductName")].Value);
            // Every File row read back is marked Ignore, so persisting again would not write it a
            // second time.
            Assert.All(DB.File.Values, row => Assert.Equal(RecordAction.Ignore, row.PersistAction));
        }

        [Fact]
        public void PersistMstReportsThatTheTransformCannotBeMade()
        {
            // vendor.msi is built first; the transform is then assembled by hand in Build's order,
            // with the vendor package parsed before the diff.
            var vendor = Build(name: "vendor.msi");
            var errors = new List<string>();
            // Collects the Step text of every error log event sent through the default messenger;
            // Dispose unregisters the handler.
            Messenger.Default.Register<CreateMsiLogEvent>(this, e => { if (e.Type == BasicLogEvent.LogType.Error) errors.Add(e.Step); });
            var mst = Path.Combine(folder, "out", "vendor.mst");
            GeneralConfiguration.PackageType = PackageType.Mst;
            GeneralConfiguration.VendorMsiFileName = vendor;
            GeneralConfiguration.DiffFileModel = null;
            var manager = new TablesManager();
            manager.ParseMsi(vendor, null, null);
            // DiffFileLocation still points at the diff.xml written by the vendor build.
            manager.Parse(GeneralConfiguration.DiffFileLocation, null, null);
            manager.Fill(null);

            // The msi.dll stand-in answers ERROR_FUNCTION_FAILED to MsiDatabaseGenerateTransform.
            manager.PersistMst(vendor, mst, null);

            // The failure surfaces as an error log event carrying the ERR_CREATE_MST text, and no
            // .mst file is left behind.
            Assert.Contains(Messages.GetText("ERR_CREATE_MST"), errors);
            Assert.False(File.Exists(mst));
        }

        [Fact]
        public void TwoComponentsCreatingOneFolderKeepARowEach()
        {
            // CreateFolder keeps one row per directory and component pair, so Data added for First
            // and for Second gives two rows; ToString joins directory and component with a space.
            var createFolder = new BusinessLayer.Tables.FileSystem.CreateFolder();
            var data = new MSILayer.ColumnDataTypes.Identifier("Data");

            createFolder.AddRecord(data, new MSILayer.ColumnDataTypes.Identifier("First"));
            createFolder.AddRecord(data, new MSILayer.ColumnDataTypes.Identifier("Second"));

            Assert.Equal(new[] { "Data First", "Data Second" }, createFolder.Values.Select(row => row.ToString()).OrderBy(row => row));
        }

        [Fact]
        public void ShortNamesCollideIntoNumberedNamesPerFolder()
        {
            // The short-name counters are static and kept per folder key, so they are reset first
            // to make numbering start at 1.
            ShortNamesHelper.ResetShortFileNamesCounter();

            // readme.txt already fits 8.3, so its long name comes back as given.
            Assert.Equal("readme.txt", ShortNamesHelper.GetComplexFileName("readme.txt", "A").Long);
            // The name loses its spaces and is cut to six upper-case letters, then takes ~1 and
            // the first three letters of the extension: ProgramSettings gives PROGRA~1, and config
            // gives CON.
            Assert.Equal("PROGRA~1.CON", ShortNamesHelper.GetComplexFileName("Program Settings.config", "A").Short);
            // The same stem in folder A takes the next number, ~2.
            Assert.Equal("PROGRA~2.CON", ShortNamesHelper.GetComplexFileName("Program Setup.config", "A").Short);
            // Folder B keeps its own counter, so the same name starts again at ~1.
            Assert.Equal("PROGRA~1.CON", ShortNamesHelper.GetComplexFileName("Program Setup.config", "B").Short);
            // A name taken by an existing row is skipped.
            ShortNamesHelper.AddNameToCounter("B", "PROGRA~2.CON|Program Old.config");
            // B now has ~1 from above and ~2 registered in short|long form, so the next free
            // number is 3.
            Assert.Equal("PROGRA~3.CON", ShortNamesHelper.GetComplexFileName("Program New.config", "B").Short);
            // Directory names come back as short|long text; My Documents does not fit 8.3, so it
            // gets MYDOCU~1.
            Assert.Equal("MYDOCU~1|My Documents", ShortNamesHelper.GetComplexDirectoryName("My Documents", "A").ToString());
        }

        [Fact]
        public void KnownFolderIsFoundThroughItsShellFoldersValue()
        {
            // Writes a Personal value under the current user's Shell Folders key so that
            // c:\Users\me\Documents is recognised as a known folder; finally deletes the value
            // again.
            const string shellFolders = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";
            using (var key = Registry.CurrentUser.CreateSubKey(shellFolders))
            {
                key.SetValue("Personal", @"c:\Users\me\Documents");
            }
            File.WriteAllText(Path.Combine(folder, "files", "notes.txt"), "notes");
            try
            {
                // Adds Users\me\Documents holding notes.txt under the c: drive of the diff.
                var msi = Build("<dir incl='1' si='3' id='Users' path='Users'><dir incl='1' si='3' id='me' path='me'>" +
                    "<dir incl='1' si='3' id='Documents' path='Documents'>" +
                    "<file incl='1' si='2' id='notes.txt' name='notes.txt' cp='.\\files\\notes.txt' parsed='1' /></dir></dir></dir>");

                // The captured Documents folder becomes PersonalFolder directly under TARGETDIR
                // rather than a Users\me\Documents chain, and notes.txt's component is placed
                // there.
                Assert.Equal("TARGETDIR", Row(msi, "Directory", "Directory", "PersonalFolder")["Directory_Parent"]);
                var component = Row(msi, "File", "FileName", "notes.txt")["Component_"];
                Assert.Equal("PersonalFolder", Row(msi, "Component", "Component", component)["Directory_"]);
            }
            finally
            {
                using (var key = Registry.CurrentUser.OpenSubKey(shellFolders, true))
                {
                    key.DeleteValue("Personal");
                }
            }
        }

        [Fact]
        public void KeyPathIsTheProgramItsOwnFileOrTheRegistryRow()
        {
            var msi = Build();

            // A program gets a component of its own; the other files of the folder share one,
            // keyed by its first file; registry values get a component keyed by their row.
            Assert.Equal("app.exe", Row(msi, "Component", "Component", "app.exe")["KeyPath"]);
            // readme.txt sits in a component shared with the folder's other non-program files,
            // keyed by readme.txt itself.
            var shared = Row(msi, "File", "FileName", "readme.txt")["Component_"];
            Assert.Equal("readme.txt", Row(msi, "Component", "Component", shared)["KeyPath"]);
            var registry = Row(msi, "Registry", "Name", "Path");
            var component = Row(msi, "Component", "Component", registry["Component_"]);
            Assert.Equal(registry["Registry"], component["KeyPath"]);
            // Attributes 4 is the Component table's registry key path flag, which matches a
            // KeyPath that names a Registry row.
            Assert.Equal("4", component["Attributes"]);
        }

        [Fact]
        public void RowReadFromTheBasePackageIsUpdatedNotAddedTwice()
        {
            var msi = Build();

            var properties = Rows(msi, "Property");
            // ProductName came from Basic.msi and was set by Fill; Manufacturer was left alone.
            Assert.Equal("Sample", Assert.Single(properties, row => row["Property"] == "ProductName")["Value"]);
            Assert.Equal("Manufacturer", Assert.Single(properties, row => row["Property"] == "Manufacturer")["Value"]);
            // InstallFiles appears once, so a sequence row read from the base package is not added
            // a second time.
            Assert.Single(Rows(msi, "InstallExecuteSequence"), row => row["Action"] == "InstallFiles");
        }

        [Fact]
        public void SilentBuildTakesTheLargestShortcutProgramsFolderAndShortcutsTheirOwnFile()
        {
            // tool.exe is 1000 bytes, much larger than the 20-byte app.exe.
            File.WriteAllText(Path.Combine(folder, "files", "tool.exe"), new string('x', 1000));
            // Silent mode makes the build choose INSTALLDIR on its own; finally turns it back off.
            GeneralConfiguration.IsSilenceMode = true;
            try
            {
                // a second app.exe (File key app.exe1) beside the larger tool.exe, each with a shortcut
                var msi = Build("<dir incl='1' si='3' id='Vendor Suite Tools' path='Vendor Suite Tools'><dir incl='1' si='2' id='Helpers' path='Helpers'>" +
                    "<file incl='1' si='2' id='tool.exe' name='tool.exe' cp='.\\files\\tool.exe' parsed='1' />" +
                    "<file incl='1' si='2' id='app.exe' name='app.exe' cp='.\\files\\app.exe' parsed='1' />" +
                    "<file incl='1' si='2' id='Tool.lnk' name='Tool.lnk' type='lnk' parsed='1' cp='.\\files\\App.lnk'>" +
                    "<shortcut target='c:\\Vendor Suite Tools\\Helpers\\tool.exe' /></file>" +
                    "<file incl='1' si='2' id='Helper.lnk' name='Helper.lnk' type='lnk' parsed='1' cp='.\\files\\App.lnk'>" +
                    "<shortcut target='c:\\Vendor Suite Tools\\Helpers\\app.exe' advertised='false' /></file></dir></dir>");

                // The Helpers folder, which holds both shortcut targets, becomes INSTALLDIR.
                Assert.Equal("Helpers", Row(msi, "Directory", "Directory", "INSTALLDIR")["DefaultDir"]);
                var component = Row(msi, "File", "File", "app.exe1")["Component_"];
                // Helper.lnk is not advertised, so its Target is a formatted path built from the
                // directory of app.exe1's component, not that of the first app.exe.
                Assert.Equal("[" + Row(msi, "Component", "Component", component)["Directory_"] + "]app.exe",
                    Row(msi, "Shortcut", "Name", "Helper")["Target"]);
            }
            finally
            {
                GeneralConfiguration.IsSilenceMode = false;
            }
        }

        [Fact]
        public void PermissionActionMovesTheTemplatesActionOffItsSequenceNumber()
        {
            // a profile template whose InstallValidate sits just before InstallInitialize (1500)
            var template = Path.Combine(folder, "Template.msi");
            // Copies the profile's base package and moves InstallValidate to 1499, committing
            // through the Facade before the profile is pointed at the copy.
            File.Copy(ProfileConfiguration.CurrentProfile.BasicMSIPath, template);
            using (var facade = Facade.CreateFacade(template))
            {
                var row = facade.Select("InstallExecuteSequence", "`Action`='InstallValidate'").Single();
                row["Sequence"].IntegerData = 1499;
                facade.Update("InstallExecuteSequence", row);
                facade.Commit();
            }
            ProfileConfiguration.CurrentProfile.BasicMSIPath = template;

            // A permissions element with one rule on the Vendor directory makes the build add the
            // permission custom action.
            var msi = Build(more: "<permissions><localdrives><filedir path='c:\\Program Files\\Vendor' type='Directory'>" +
                "<rule incl='1' si='2' sid='S-1-5-32-545' sddl='(A;OICI;FA;;;BU)' rights='FullControl' /></filedir></localdrives></permissions>");

            // The custom action takes 1499, just before InstallInitialize, so InstallValidate
            // moves down by one to 1498.
            Assert.Equal("1499", Row(msi, "InstallExecuteSequence", "Action", "VALVINEX_SetCommand")["Sequence"]);
            Assert.Equal("1498", Row(msi, "InstallExecuteSequence", "Action", "InstallValidate")["Sequence"]);
            // The profile's file name takes ".inf" once, and the secedit database ".sdb".
            Assert.All(Rows(msi, "IniFile"), row => Assert.Equal("PERMIS~1.INF|permissions.inf", row["FileName"]));
            // The custom action's command line names the secedit database.
            Assert.Contains("permissions.sdb", Row(msi, "CustomAction", "Action", "VALVINEX_SetCommand")["Target"]);
        }

        [Fact]
        public void RemovedIniSettingsOfTwoFilesKeepAPropertyEach()
        {
            // a removed setting whose key is an app setting moves its value into a property
            File.WriteAllText(Path.Combine(folder, "files", "app.ini"), "[Settings]");
            // Saves the snapshot expressions, then treats .ini files as INI files and Server keys
            // as app settings; reloading after each change makes the new expressions take effect,
            // and finally puts the originals back.
            var ini = SnapshotConfiguration.IniFileRegExps;
            var appSettings = SnapshotConfiguration.AppSettingRegExp;
            SnapshotConfiguration.IniFileRegExps = new List<RegExpData> { new RegExpData(true, "FileExtention", "^\\.ini$", "ini") };
            SnapshotConfiguration.AppSettingRegExp = new List<RegExpData> { new RegExpData(true, "Key", "^Server$", "servers") };
            SnapshotConfiguration.ReloadAppSettingsRegExps();
            try
            {
                // Each call makes a folder holding app.ini with a deleted Settings/Server value;
                // the two folders differ only in name and value.
                Func<string, string, string> iniDir = (dir, server) => "<dir incl='1' si='2' id='" + dir + "' path='" + dir + "'>" +
                    "<file incl='1' si='2' id='app.ini' name='app.ini' cp='.\\files\\app.ini' parsed='1'>" +
                    "<values action='deleted' section='Settings' key='Server' value='" + server + "' /></file></dir>";
                var msi = Build(iniDir("One", "alpha") + iniDir("Two", "beta"));

                var properties = Rows(msi, "Property").ToDictionary(row => row["Property"], row => row["Value"]);
                // Each RemoveIniFile Value is a bracketed property name; stripping the brackets
                // and looking it up in Property must give alpha and beta in DirProperty order, so
                // the two files never share one property.
                Assert.Equal(new[] { "alpha", "beta" },
                    Rows(msi, "RemoveIniFile").OrderBy(row => row["DirProperty"]).Select(row => properties[row["Value"].Trim('[', ']')]));
            }
            finally
            {
                SnapshotConfiguration.IniFileRegExps = ini;
                SnapshotConfiguration.AppSettingRegExp = appSettings;
                SnapshotConfiguration.ReloadAppSettingsRegExps();
            }
        }

        [Fact]
        public void ServiceEditsReachOnlyTheirOwnRegistryRows()
        {
            // VendorSvc is installed from the package; VendorSvcHost's program is not packaged, so
            // its captured registry rows stay and take the service model's display name
            var msi = Build(moreKeys: "<key incl='1' path='SYSTEM'><key incl='1' path='CurrentControlSet'><key incl='1' path='Services'>" +
                "<key incl='1' path='VendorSvc'><value incl='1' si='2' name='DisplayName' type='1'>Vendor Service</value></key>" +
                "<key incl='1' path='VendorSvcHost'><value incl='1' si='2' name='DisplayName' type='1'>Old Host</value></key></key></key></key>",
                moreServices: "<service incl='1' si='2' name='VendorSvcHost' displayName='Vendor Host' pathName='c:\\Windows\\host.exe'" +
                " type='Own Process' startMode='Auto' errorControl='Normal' started='false' />");

            // Row requires a single DisplayName row, so VendorSvc's captured value is not kept,
            // and VendorSvcHost's row takes Vendor Host instead of Old Host.
            var displayName = Row(msi, "Registry", "Name", "DisplayName");
            Assert.Equal(@"SYSTEM\CurrentControlSet\Services\VendorSvcHost", displayName["Key"]);
            Assert.Equal("Vendor Host", displayName["Value"]);
        }

        [Fact]
        public void ServiceDependsOnEachOfItsLoadOrderGroups()
        {
            // DependOnGroup is a multi-string value whose items the diff separates with [~].
            var msi = Build(moreKeys: "<key incl='1' path='SYSTEM'><key incl='1' path='CurrentControlSet'><key incl='1' path='Services'>" +
                "<key incl='1' path='VendorSvc'><value incl='1' si='2' name='ImagePath' type='2'>c:\\Program Files\\Vendor\\app.exe</value>" +
                "<value incl='1' si='2' name='DependOnGroup' type='7'>GroupA[~]GroupB</value></key></key></key></key>");

            // Each group takes a + prefix, the items are separated by [~], and the list ends with
            // [~][~], as the ServiceInstall Dependencies column expects.
            Assert.Equal("+GroupA[~]+GroupB[~][~]", Row(msi, "ServiceInstall", "Name", "VendorSvc")["Dependencies"]);
        }

        [Fact]
        public void IniValueTakesTheKeyOfAPackagedFileOnlyInItsOwnFolder()
        {
            // an app.exe on this machine in a folder the package lacks; the folder "d:" gives the
            // value the drive-style ":\" that the parsing looks for
            Directory.CreateDirectory(Path.Combine(folder, "d:", "Other"));
            // Puts another app.exe on disk under folder\d:\Other; the package holds app.exe only
            // under Vendor.
            File.WriteAllText(Path.Combine(folder, "d:", "Other", "app.exe"), "another program");
            var msi = Build();

            // Reads the built package into the DB tables, so IniFile.StringParsing has packaged
            // files to match paths against.
            new TablesManager().ParseMsi(msi, null, null);

            var value = Path.Combine(folder, "d:") + @"\Other\app.exe";
            // The path names app.exe but in a folder the package lacks, so StringParsing returns
            // it unchanged rather than replacing it with the packaged file's key.
            Assert.Equal(value, DB.IniFile.StringParsing(value));
        }
    }
}
