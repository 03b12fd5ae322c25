/*
 * Exercises the capture model end to end. Diffs are built in memory or from literal XML, saved and
 * reloaded with TSerializer, and exported as .reg files or ThinApp projects. They are also matched
 * against small Windows Installer databases that CreatePackage writes with raw SQL. Each test
 * works in its own temporary folder, which the constructor creates and Dispose deletes, so files
 * with the same name in different tests never meet. Tests that add entries to static tables
 * (DB.File, the general configuration's custom directories) remove them in finally blocks, and all
 * tests rely on the assembly-wide switch that turns off parallel runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using BusinessLayer;
using BusinessLayer.DiffModel;
using BusinessLayer.DiffModel.AppV;
using BusinessLayer.DiffModel.AppX;
using BusinessLayer.DiffModel.EnvVars;
using BusinessLayer.MsiParser;
using BusinessLayer.MsiParser.Formatted;
using BusinessLayer.MsmPool;
using BusinessLayer.MsmPool.Interfaces;
using BusinessLayer.Permissions;
using BusinessLayer.Tailoring;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using BusinessLayer.Utils.MachineConfiguration;
using Microsoft.Deployment.WindowsInstaller;
using MSIGeneratorWPF.UI.Wizards.TailoringEntities;
using VALVINEX.Common.MsiDllWrapper;
using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;
using Xunit;

// The capture, table and configuration tests share process-wide state (GeneralConfiguration,
// TargetConfig, DiffFile.IsChanged), so the classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BusinessLayer.Tests
{
    /// <summary>
    /// The capture model (diff file, registry tree, .reg export), the MSM pool match, the target
    /// configuration and the rules they rest on.
    /// </summary>
    public class CaptureModelTests : IDisposable
    {
        /// <summary>
        /// Unique per instance. xUnit makes a new instance for each test, so every test gets a
        /// fresh, empty folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "bl-model-" + Guid.NewGuid().ToString("N"));

        public CaptureModelTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The recursive delete removes the packages, cabinets and diffs the test wrote. It
            // throws if a file is still held open, so tests close their MSI handles and databases
            // before returning.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Builds the shared fixture: one HKLM key holding a string, a DWORD of 10 and a
        /// multi-string whose items are split by [~], plus one included machine environment
        /// variable and one included service. Each call returns a new object, so callers may add to
        /// it freely.
        /// </summary>
        private static DiffFile NewDiff()
        {
            var diff = new DiffFile { LocalDrives = new TLocalDrives(), Registry = new TRegistry() };
            var key = diff.Registry.GetOrCreateKey(@"HKEY_LOCAL_MACHINE\SOFTWARE\Vendor");
            key.AddValue(new TRegValue { Name = "Path", RegType = RegistryDataType.REG_SZ, Text = @"C:\App" });
            key.AddValue(new TRegValue { Name = "Count", RegType = RegistryDataType.REG_DWORD, Text = "10" });
            key.AddValue(new TRegValue { Name = "List", RegType = RegistryDataType.REG_MULTI_SZ, Text = "a[~]b" });
            diff.EnvironmentVariables.Machine.Add(new EnvironmentVariable { Name = "APPHOME", ID = "apphome", Value = @"C:\App", State = State.Added, IsIncluded = true });
            diff.Services.Add(new Service { Name = "AppSvc", ID = "appsvc", StartName = "LocalSystem", IsIncluded = true });
            return diff;
        }

        [Fact]
        public void DiffFileSavedAndLoadedKeepsRegistryEnvironmentAndServices()
        {
            var path = Path.Combine(folder, "diff.xml");
            var serializer = new TSerializer<DiffFile>();
            serializer.Save(NewDiff(), path);
            Configurations.GeneralConfiguration.DiffFileLocation = path;

            var loaded = serializer.Load(path);

            Assert.True(loaded.Registry.TryGetKey(@"HKEY_LOCAL_MACHINE\SOFTWARE\Vendor", out var key));
            // The lookup uses "path" although the value was saved as "Path", so the test expects
            // value names to match without regard to case.
            Assert.Equal(@"C:\App", key.GetValueOrDefault("path").Text);
            // The test expects the link from a value back to its key to be restored after loading,
            // not left null.
            Assert.Same(key, key.GetValueOrDefault("Count").ParentKey);
            Assert.Equal(RegistryDataType.REG_MULTI_SZ, key.GetValueOrDefault("List").RegType);
            Assert.Equal(@"C:\App", loaded.EnvironmentVariables.Machine.Single().Value);
            Assert.True(loaded.Services.Single().IsIncluded);
        }

        [Fact]
        public void SavedDiffKeepsSupplementaryCharactersAndDropsControlOnes()
        {
            var path = Path.Combine(folder, "diff.xml");
            var diff = NewDiff();
            diff.Registry.TryGetKey(@"HKEY_LOCAL_MACHINE\SOFTWARE\Vendor", out var key);
            // The text is C:\, then a character outside the Basic Multilingual Plane (a surrogate
            // pair in UTF-16), then the control character U+0001, then .ico.
            key.AddValue(new TRegValue { Name = "Icon", RegType = RegistryDataType.REG_SZ, Text = "C:\\\U0001F600\u0001.ico" });

            new TSerializer<DiffFile>().Save(diff, path);

            // The written file must keep the surrogate pair whole and leave out U+0001, which XML
            // 1.0 does not allow in text.
            Assert.Contains("C:\\\U0001F600.ico", File.ReadAllText(path));
        }

        [Fact]
        public void RegistryKeyExportsRegFileLines()
        {
            var diff = NewDiff();
            diff.Registry.TryGetKey(@"HKEY_LOCAL_MACHINE\SOFTWARE\Vendor", out var key);
            // A removed subkey is added, so the export must emit the deletion form for it.
            key.AddKey(new TRegKey("Old") { State = State.Removed });
            var path = Path.Combine(folder, "out.reg");

            // Export returns a disposable object, and disposing it in the empty using block ends
            // the export before the file is read back.
            using (key.Export(path, IncExcl.Include)) { }

            var lines = File.ReadAllLines(path);
            Assert.Equal("Windows Registry Editor Version 5.00", lines[0]);
            Assert.Contains(@"[HKEY_LOCAL_MACHINE\SOFTWARE\Vendor]", lines);
            // The backslash in C:\App is doubled, as .reg string syntax requires.
            Assert.Contains("\"Path\"=\"C:\\\\App\"", lines);
            // The DWORD 10 is written as eight hex digits: 10 = 0x0000000a.
            Assert.Contains("\"Count\"=dword:0000000a", lines);
            // A key with State.Removed becomes a [-path] line, which deletes that key when the
            // file is imported.
            Assert.Contains(@"[-HKEY_LOCAL_MACHINE\SOFTWARE\Vendor\Old]", lines);
        }

        [Fact]
        public void EncodedValueIsDecodedExceptBinaryKindsAndExportedAsHex()
        {
            // The value's text is the Base64 of the UTF-16LE bytes of "A" followed by U+0001, and
            // enc="1" marks it as encoded.
            var xml = "<value name=\"x\" type=\"1\" enc=\"1\" si=\"2\" incl=\"1\">" + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes("A\u0001")) + "</value>";
            var value = new TSerializer<TRegValue>().GetObjModel(XElement.Parse(xml));

            Assert.Equal("A\u0001", value.Text);
            // Because the text contains a control character, the .reg form is hex(1): the bytes
            // 41,00 and 01,00, then a two-byte zero terminator.
            Assert.Equal("\"x\"=hex(1):41,00,01,00,00,00", value.RegEditString);

            // Binary kinds stay Base64 for the builders, and no text stands for no bytes.
            Assert.Equal("AQI=", new TSerializer<TRegValue>().GetObjModel(XElement.Parse("<value name=\"l\" type=\"6\" enc=\"1\">AQI=</value>")).Text);
            // An element with no content yields an empty string rather than null.
            Assert.Equal("", new TSerializer<TRegValue>().GetObjModel(XElement.Parse("<value name=\"p\" type=\"0\" />")).Text);
        }

        [Fact]
        public void ValueAddedToRemovedKeyIncludesAndRevivesItsAncestors()
        {
            var registry = new TRegistry();
            var key = registry.GetOrCreateKey(@"HKEY_CURRENT_USER\Software\Vendor");
            // The key and its parent are both marked removed, and the parent is excluded, before
            // any value arrives.
            key.ParentKey.IsIncluded = false;
            key.State = State.Removed;
            key.ParentKey.State = State.Removed;

            key.AddValue(new TRegValue { Name = "New", RegType = RegistryDataType.REG_SZ, Text = "1" });

            // Adding the value walks up the tree: the parent is included again, and both keys move
            // from Removed to Changed.
            Assert.True(key.ParentKey.IsIncluded);
            Assert.Equal(State.Changed, key.State);
            Assert.Equal(State.Changed, key.ParentKey.State);
        }

        [Fact]
        public void ValuesInfoCountsEveryIncludedValueByState()
        {
            var diff = NewDiff();
            diff.Registry.TryGetKey(@"HKEY_LOCAL_MACHINE\SOFTWARE\Vendor", out var key);
            // Of the three values, Count is marked removed and List is excluded, which leaves Path
            // untouched.
            key.GetValueOrDefault("Count").State = State.Removed;
            key.GetValueOrDefault("List").IsIncluded = false;

            var info = diff.Registry.RegistryValuesInfo(IncExcl.Include);

            // Only included values are counted, so Total is 2 (Path and Count). Path counts as
            // added, and the removed Count appears under State.Deleted.
            Assert.Equal(2u, info[State.Total]);
            Assert.Equal(1u, info[State.Added]);
            Assert.Equal(1u, info[State.Deleted]);
        }

        /// <summary>
        /// A small package through the msi.dll stand-in: the tables MsiParsed reads, plus rows.
        /// </summary>
        private static void CreatePackage(string path, params string[] rows)
        {
            // MSIDBOPEN_CREATE makes a new, empty database at the given path. Every statement
            // below is asserted to succeed, so a bad row fails the test here rather than later.
            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiOpenDatabase(path, MSIDBOPEN.MSIDBOPEN_CREATE, out IntPtr db));
            // The fixed tables and the TARGETDIR root row come first. Concat then appends the
            // caller's statements, which may insert into these tables or create further ones.
            foreach (var sql in new[]
            {
                "CREATE TABLE `Property` (`Property` CHAR(72) NOT NULL, `Value` LONGCHAR NOT NULL PRIMARY KEY `Property`)",
                "CREATE TABLE `Directory` (`Directory` CHAR(72) NOT NULL, `Directory_Parent` CHAR(72), `DefaultDir` CHAR(255) NOT NULL PRIMARY KEY `Directory`)",
                "CREATE TABLE `Component` (`Component` CHAR(72) NOT NULL, `ComponentId` CHAR(38), `Directory_` CHAR(72) NOT NULL, `Attributes` SHORT NOT NULL, `Condition` CHAR(255), `KeyPath` CHAR(72) PRIMARY KEY `Component`)",
                "CREATE TABLE `File` (`File` CHAR(72) NOT NULL, `Component_` CHAR(72) NOT NULL, `FileName` CHAR(255) NOT NULL, `FileSize` LONG NOT NULL, `Version` CHAR(72), `Language` CHAR(20), `Attributes` SHORT, `Sequence` SHORT NOT NULL PRIMARY KEY `File`)",
                "CREATE TABLE `Registry` (`Registry` CHAR(72) NOT NULL, `Root` SHORT NOT NULL, `Key` CHAR(255) NOT NULL, `Name` CHAR(255), `Value` LONGCHAR, `Component_` CHAR(72) NOT NULL PRIMARY KEY `Registry`)",
                "INSERT INTO `Directory` (`Directory`, `Directory_Parent`, `DefaultDir`) VALUES ('TARGETDIR', '', 'SourceDir')"
            }.Concat(rows))
            {
                Assert.Equal(MSIERROR.ERROR_SUCCESS, DataLayer.DataHelper.ExecuteQuery(db, sql));
            }
            // Without this commit, closing the handle would discard everything written.
            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiDatabaseCommit(db));
            MSIAPI.MsiCloseHandle(db);
        }

        [Fact]
        public void PoolRegistriesAreFoundAmongIncludedDiffValues()
        {
            // The module is placed in the test folder, which GetMsmPool scans below. Root 2 is the
            // Windows Installer code for HKEY_LOCAL_MACHINE.
            CreatePackage(Path.Combine(folder, "module.msm"),
                "INSERT INTO `Registry` (`Registry`, `Root`, `Key`, `Name`, `Value`, `Component_`) VALUES ('R1', 2, 'Software\\Vendor', 'Path', 'C:\\App', 'Main')",
                "INSERT INTO `Registry` (`Registry`, `Root`, `Key`, `Name`, `Value`, `Component_`) VALUES ('R2', 2, 'Software\\Vendor', 'Count', '10', 'Main')");
            var pool = MsmPoolManager.GetMsmPool(folder, new List<MachineDirectory>());
            // Ids are lower case. The Path value is included and the Count value is not.
            var diff = XDocument.Parse(
                "<diffFile><targetconfig/><registry><key incl='1' id='hkey_local_machine'><key incl='1' id='software'><key incl='1' id='vendor'>" +
                "<value incl='1' id='path'/><value incl='0' id='count'/></key></key></key></registry></diffFile>");

            // Pool registries are filtered down to value items, then kept only where an included
            // diff value sits at the same path.
            var found = new MsiMsmCompare().FindRegistriesInDiff(pool.FindRegistries(item => item is IRegistryValueItem), diff);

            Assert.Single(pool.Msms);
            // Count is dropped because its diff value has incl='0'. The single match is reported
            // with the short HKLM root.
            var item = Assert.Single(found);
            Assert.Equal(@"HKLM\Software\Vendor\Path", item.FullPath);
            Assert.Equal(RegistryRoots.msidbRegistryRootLocalMachine, item.Root);
        }

        [Fact]
        public void TargetConfigLoadsTheMachineDirectoriesOfADiff()
        {
            var path = Path.Combine(folder, "diff.xml");
            // The custom directory's path already ends in a separator.
            File.WriteAllText(path, "<diffFile><targetconfig><customdirs><dir id='ProgramFilesFolder' path='C:\\Program Files\\' /></customdirs></targetconfig></diffFile>");

            TargetConfig.Load(path);

            // Resolving ProgramFilesFolder\Vendor must not double that separator.
            Assert.Equal(@"C:\Program Files\Vendor", TargetConfig.MachineConfig.GetTargetPath(@"ProgramFilesFolder\Vendor"));
        }

        [Fact]
        public void MsiParsedReadsDirectoriesFilesAndResolvedRegistry()
        {
            var msi = Path.Combine(folder, "small.msi");
            // ProgramFilesFolder has DefaultDir '.', so it stays at its parent. INSTALLDIR's
            // DefaultDir holds short|long names. The registry row uses both a property reference
            // and a [#file] reference.
            CreatePackage(msi,
                "INSERT INTO `Property` (`Property`, `Value`) VALUES ('ProductName', 'Sample')",
                "INSERT INTO `Directory` (`Directory`, `Directory_Parent`, `DefaultDir`) VALUES ('ProgramFilesFolder', 'TARGETDIR', '.')",
                "INSERT INTO `Directory` (`Directory`, `Directory_Parent`, `DefaultDir`) VALUES ('INSTALLDIR', 'ProgramFilesFolder', 'VENDOR|Vendor App')",
                "INSERT INTO `Component` (`Component`, `ComponentId`, `Directory_`, `Attributes`, `KeyPath`) VALUES ('Main', '{8C6B1E9A-4F43-4B0C-9E3A-2D1F0C7B5A11}', 'INSTALLDIR', 0, 'app.exe')",
                "INSERT INTO `File` (`File`, `Component_`, `FileName`, `FileSize`, `Version`, `Sequence`) VALUES ('app.exe', 'Main', 'APP.EXE|app.exe', 10, '1.2.3.4', 1)",
                "INSERT INTO `Registry` (`Registry`, `Root`, `Key`, `Name`, `Value`, `Component_`) VALUES ('Reg1', 2, 'Software\\[ProductName]', 'Path', '[#app.exe]', 'Main')");
            var machine = new MachineConfiguration();
            // Mapping ProgramFilesFolder to a real path lets target paths be resolved.
            machine.CustomDirectories.Add(new MachineDirectory("ProgramFilesFolder", @"C:\Program Files\"));

            var parsed = new MsiParsed(msi, machine);

            var file = Assert.Single(parsed.Files);
            // The MSI path uses the long name after the bar, Vendor App, not VENDOR.
            Assert.Equal(@"ProgramFilesFolder\Vendor App\app.exe", file.MsiFullPath);
            Assert.Equal(@"C:\Program Files\Vendor App", file.Directory.TargetPath);
            Assert.Equal("1.2.3.4", (string)file.Version);
            var registry = Assert.Single(parsed.RegKeys);
            // [ProductName] is filled from the Property table, and [#app.exe] becomes the
            // installed full path of that file.
            Assert.Equal(@"Software\Sample", registry.ResolvedKey);
            Assert.Equal(@"C:\Program Files\Vendor App\app.exe", registry.ResolvedValue);
        }

        [Fact]
        public void MsiDirectoryTakesTheTargetNameBeforeTheColonAndJoinsTheDriveWithASeparator()
        {
            var msi = Path.Combine(folder, "dirs.msi");
            // Each DefaultDir has the form target:source. Only the part before the colon counts
            // for target paths, so DATA's '.' source is ignored.
            CreatePackage(msi,
                "INSERT INTO `Directory` (`Directory`, `Directory_Parent`, `DefaultDir`) VALUES ('INSTALLDIR', 'TARGETDIR', 'MyApp:Source')",
                "INSERT INTO `Directory` (`Directory`, `Directory_Parent`, `DefaultDir`) VALUES ('BIN', 'INSTALLDIR', 'Bin:SrcBin')",
                "INSERT INTO `Directory` (`Directory`, `Directory_Parent`, `DefaultDir`) VALUES ('DATA', 'BIN', 'Data:.')",
                "INSERT INTO `Component` (`Component`, `ComponentId`, `Directory_`, `Attributes`, `KeyPath`) VALUES ('Main', '{8C6B1E9A-4F43-4B0C-9E3A-2D1F0C7B5A12}', 'DATA', 4, 'Reg1')",
                "INSERT INTO `Registry` (`Registry`, `Root`, `Key`, `Name`, `Value`, `Component_`) VALUES ('Reg1', 2, 'Software\\Vendor', 'Tool', '[TARGETDIR]Tool\\a.exe', 'Main')");

            // With an empty MachineConfiguration, the test expects TARGETDIR to resolve to the
            // drive root C:\.
            var parsed = new MsiParsed(msi, new MachineConfiguration());

            var data = parsed.ParsedDirectories.Single(directory => directory.Id == "DATA");
            // The path is C:\ + MyApp + Bin + Data, joined with single separators even though the
            // root already ends in one.
            Assert.Equal(@"C:\MyApp\Bin\Data", data.TargetPath);
            Assert.Equal(@"C:\MyApp\Bin\Data", data.ResolvedPath);
            // TARGETDIR, like the root drive, ends in a separator in formatted values too.
            Assert.Equal(@"C:\Tool\a.exe", Assert.Single(parsed.RegKeys).ResolvedValue);
        }

        [Fact]
        public void ThinAppProjectHoldsIncludedFilesAndRegistryLines()
        {
            var diff = NewDiff();
            var drive = new TDirectory("C:");
            diff.LocalDrives.Drives.Add(drive);
            // The Vendor folder holds one included file and one excluded file. Each file's
            // ParentDirectory is set by hand.
            var vendor = drive.AddDirectory(new TDirectory("Vendor"));
            vendor.Files.Add(new TFile { Name = "app.exe", ParentDirectory = vendor });
            vendor.Files.Add(new TFile { Name = "skip.log", ParentDirectory = vendor, IsIncluded = false });
            diff.Registry.TryGetKey(@"HKEY_LOCAL_MACHINE\SOFTWARE\Vendor", out var key);
            // This uses escaped brackets and the [~] separator, so the two items are "a]" and
            // "[b".
            key.AddValue(new TRegValue { Name = "Brackets", RegType = RegistryDataType.REG_MULTI_SZ, Text = @"a[\]][~][\[]b" });

            var project = new ThinAppDiffParser.DiffThinAppParser().ParseProject(diff, null);

            // This local hides the test-folder field for the rest of the method. The nesting is
            // drive, then Vendor.
            var folder = project.Filesystem.Folders.Single().Folders.Single();
            // Only the included file appears.
            Assert.Equal(@"C:\Vendor\app.exe", folder.Files.Single().Path);
            var values = project.Registry.SubKeys.Single().SubKeys.Single().SubKeys.Single().Values;
            // ThinApp lines carry two leading spaces. Strings end in #00, and the DWORD 10 is
            // written as four little-endian bytes: #0a#00#00#00.
            Assert.Contains(values, v => v.Name == "  Value=Path" && v.Value == @"  REG_SZ~C:\App#00");
            Assert.Contains(values, v => v.Name == "  Value=Count" && v.Value == "  REG_DWORD=#0a#00#00#00");
            // Each multi-string item ends in #00, and the whole list ends with one more #00.
            Assert.Contains(values, v => v.Name == "  Value=Brackets" && v.Value == "  REG_MULTI_SZ~a]#00[b#00#00");
        }

        [Fact]
        public void FilesArePackedIntoCabinetsUnderTheirKeys()
        {
            var first = Path.Combine(folder, "a.txt");
            var second = Path.Combine(folder, "b.txt");
            File.WriteAllText(first, "first");
            File.WriteAllText(second, "second");
            // KeyName, not the source file's name, is the name each file gets inside its cabinet.
            var files = new List<Utils.CabManager.FInfo>
            {
                new Utils.CabManager.FInfo { KeyName = "a.txt_1", ImportedFilePath = first, Sequence = 1 },
                new Utils.CabManager.FInfo { KeyName = "b.txt_2", ImportedFilePath = second, Sequence = 2 }
            };

            // {0} in the name pattern is the cabinet number, starting at 1. With these arguments,
            // the test expects one cabinet per file.
            var cabs = new Utils.CabManager.CabManagerViaApi(files, Path.Combine(folder, "cabs"), "Data{0}.cab", int.MaxValue, 1).MakeCabinets(null, 1);

            Assert.Equal(new[] { "Data1.cab", "Data2.cab" }, cabs.Select(cab => cab.CabFileName));
            Assert.Equal(new[] { 1, 2 }, cabs.Select(cab => cab.LastSequence));
            // Lists the second cabinet with the gcab tool, which must be on the path for this test
            // to run.
            var list = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("gcab", "-t \"" + cabs[1].CabFilePath + "\"") { RedirectStandardOutput = true, UseShellExecute = false });
            Assert.Equal("b.txt_2", list.StandardOutput.ReadToEnd().Trim());
        }

        [Fact]
        public void DiffFileThatDoesNotParseIsReported()
        {
            var path = Path.Combine(folder, "broken.xml");
            // The XML is cut off inside <registry>.
            File.WriteAllText(path, "<diffFile><registry>");

            // A parse failure surfaces as ApplicationException, not as the XML reader's own
            // exception.
            Assert.Throws<ApplicationException>(() => new TSerializer<DiffFile>().Load(path));
        }

        [Fact]
        public void FormattedStringsResolvePropertiesEscapesAndNesting()
        {
            var formatter = new FormattedResolveHelper(new MachineConfiguration(), null);
            formatter.SetProp("INSTALLDIR", @"C:\App\");
            formatter.SetProp("WHICH", "INSTALLDIR");

            // [\[] and [\]] escape the brackets. INSTALLDIR already ends in a separator, so "bin"
            // follows it directly.
            Assert.Equal(@"C:\App\bin [x]", formatter.Resolve(@"[INSTALLDIR]bin [\[]x[\]]"));
            // Nested references resolve inside out: [WHICH] becomes INSTALLDIR, and then
            // [INSTALLDIR] is resolved.
            Assert.Equal(@"C:\App\", formatter.Resolve("[[WHICH]]"));
            // [~] yields a null character, and an unknown property resolves to nothing.
            Assert.Equal("a\0b", formatter.Resolve("a[~]b[UNKNOWN]"));
        }

        [Fact]
        public void CapturedPathBecomesTheFileOfFittingBitnessUnderABracketedFolder()
        {
            // Both file records share the file name app.exe but belong to different components.
            // Only the first one passes the extra final true.
            var x64 = new Tables.FileSystem.FileRecord("app64.exe", "C64", "app.exe", 1, "", "", 0, 1, @"c:\x64\app.exe", DataLayer.RecordAction.Ignore, true);
            var x86 = new Tables.FileSystem.FileRecord("app32.exe", "C32", "app.exe", 1, "", "", 0, 2, @"c:\x86\app.exe", DataLayer.RecordAction.Ignore);
            // DB.File is static and shared, so the records are removed in finally even when an
            // assertion fails.
            DB.File.Add(x64.File, x64);
            DB.File.Add(x86.File, x86);
            try
            {
                var helper = new FormattedHelper(XElement.Parse("<diffFile><targetconfig/></diffFile>"));

                // The captured folder name carries a bracketed suffix. With these flags, the test
                // expects the record keyed app32.exe, returned as a [#key] reference together with
                // its component.
                Assert.Equal("[#app32.exe]", helper.ParseString(@"c:\Other[1]\app.exe", null, false, out var component, false, false, false));
                Assert.Equal("C32", component.ToString());
            }
            finally
            {
                DB.File.Remove(x64.File);
                DB.File.Remove(x86.File);
            }
        }

        [Fact]
        public void FileVersionsCompareNumerically()
        {
            Assert.True(new MsiFileVersion("10.0.1.0") > new MsiFileVersion("9.5"));
            // A string that is not a version ranks below 0.0.0.1.
            Assert.True(new MsiFileVersion("companion_file_key") < new MsiFileVersion("0.0.0.1"));
        }

        [Fact]
        public void PermissionTemplateHoldsOnlyIncludedRules()
        {
            // There are two rules on one key, and only the first is included.
            var list = new TSerializer<PermissionDifferenceList>().GetObjModel(XElement.Parse(
                "<permissions><registry><key path='HKEY_LOCAL_MACHINE\\SOFTWARE\\Vendor' type='RegKey'>" +
                "<rule incl='1' si='2' sid='S-1-5-32-545' rights='FullControl' sddl='(A;CI;KA;;;BU)' />" +
                "<rule incl='0' si='2' sid='S-1-1-0' rights='ReadKey' sddl='(A;CI;KR;;;WD)' /></key></registry></permissions>"));

            var inf = list.InfFile();

            // The INF line drops the HKEY_LOCAL_ prefix from the key path and puts D: before the
            // SDDL.
            Assert.Contains("\"MACHINE\\SOFTWARE\\Vendor\",0,\"D:(A;CI;KA;;;BU)\"", inf);
            Assert.Equal(1u, list.GetIncludedRulesCount());
        }

        [Fact]
        public void TailoringKeepsTheActionsAfterCostFinalizeInOrderAndRunFromSourceDropsAdvertise()
        {
            var msi = Path.Combine(folder, "tailor.msi");
            // Builds SQL inserts for the sequence rows: CostInitialize 99, CostFinalize 100,
            // After1 101, After2 102.
            CreatePackage(msi, new[] { "CREATE TABLE `InstallExecuteSequence` (`Action` CHAR(72) NOT NULL, `Condition` CHAR(255), `Sequence` SHORT PRIMARY KEY `Action`)" }
                .Concat(new[] { "'CostInitialize', 99", "'CostFinalize', 100", "'After1', 101", "'After2', 102" }
                .Select(row => "INSERT INTO `InstallExecuteSequence` (`Action`, `Sequence`) VALUES (" + row + ")")).ToArray());
            using (var database = new Database(msi, DatabaseOpenMode.Transact))
            {
                MstBuilder.WriteDirectoriesChanges(database, new[] { new PropertyItem { Name = "INSTALLDIR", NewValue = @"C:\App" }, new PropertyItem { Name = "DATADIR", NewValue = @"C:\Data" } }, false);
                database.Commit();
            }

            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiOpenDatabase(msi, MSIDBOPEN.MSIDBOPEN_READONLY, out IntPtr db));
            // Only actions numbered above 101 are read, in sequence order. Before the change, only
            // After2 was there.
            var moved = DataLayer.DataHelper.FillStringList(db, "SELECT `Action` FROM `InstallExecuteSequence` WHERE `Sequence` > 101 ORDER BY `Sequence`");
            MSIAPI.MsiCloseHandle(db);
            // CostFinalize and both later actions have moved past 101 and kept their order, while
            // CostInitialize stayed behind.
            Assert.Equal(new[] { "CostFinalize", "After1", "After2" }, moved);
            // Setting run-from-source on an attribute value must read back as run-from-source.
            Assert.True(FeatureHelper.IsRunFromSource(FeatureHelper.SetRunFromSource(6)));
        }

        [Fact]
        public void PackageIdentityNamesTakeOnlyAsciiLettersAndDigits()
        {
            // The accented letter and the space are dropped, leaving only ASCII letters and
            // digits.
            Assert.Equal("CafApp", AppXPackageInitializeHelper.InitPackageName("Café App"));
            Assert.False(ApplicationModelHelper.CheckReservedSymbols("Café"));
        }

        [Fact]
        public void InstallDirChoicesCountTheDepthOfEachFolderBesideAStandardOne()
        {
            var diff = new DiffFile { LocalDrives = new TLocalDrives() };
            // Program Files is the only standard folder here, and Tools is not under any standard
            // folder.
            diff.MachineConfig.CustomDirectories.Add(new MachineDirectory("ProgramFilesFolder", @"C:\Program Files"));
            var drive = new TDirectory("C:");
            diff.LocalDrives.Drives.Add(drive);
            drive.AddDirectory(new TDirectory("Program Files")).AddDirectory(new TDirectory("Vendor")).AddDirectory(new TDirectory("Bin"));
            drive.AddDirectory(new TDirectory("Tools")).AddDirectory(new TDirectory("Sub")).AddDirectory(new TDirectory("Deep"));

            // With depth 2, Vendor and Bin are counted below Program Files, while Tools and Sub
            // are counted from the drive. Deep is at depth 3, and the standard folder itself is
            // left out.
            Assert.Equal(new[] { @"C:\Program Files\Vendor", @"C:\Program Files\Vendor\Bin", @"C:\Tools", @"C:\Tools\Sub" },
                diff.GetNonStandardSubdirs(2).Select(directory => directory.FullPath));
        }

        [Fact]
        public void DirectoryValuesAreEncodedOnlyUnderAWholeCustomFolder()
        {
            var msi = Path.Combine(folder, "encode.msi");
            CreatePackage(msi, new[] { "CREATE TABLE `InstallExecuteSequence` (`Action` CHAR(72) NOT NULL, `Condition` CHAR(255), `Sequence` SHORT PRIMARY KEY `Action`)",
                "INSERT INTO `InstallExecuteSequence` (`Action`, `Sequence`) VALUES ('CostFinalize', 1000)" });
            // This is the shared configuration list. The custom folder goes in at the front and is
            // removed in finally.
            var directories = Configurations.GeneralConfiguration.CurrentMachineCustomDirectories;
            var vendor = new MachineDirectory("VendorFolder", @"C:\Vendor");
            directories.Insert(0, vendor);
            try
            {
                using (var database = new Database(msi, DatabaseOpenMode.Transact))
                {
                    // Passing true asks for directory values to be written with custom folder
                    // references.
                    MstBuilder.WriteDirectoriesChanges(database, new[]
                    {
                        new PropertyItem { Name = "INSTALLDIR", NewValue = @"C:\Vendor\App" },
                        new PropertyItem { Name = "DATADIR", NewValue = @"C:\Vendor Data\App" },
                        new PropertyItem { Name = "ROOTDIR", NewValue = @"C:\Vendor" }
                    }, true);
                    database.Commit();
                }
            }
            finally
            {
                directories.Remove(vendor);
            }

            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiOpenDatabase(msi, MSIDBOPEN.MSIDBOPEN_READONLY, out IntPtr db));
            var targets = new[] { "INSTALLDIR", "DATADIR", "ROOTDIR" }.Select(name =>
                DataLayer.DataHelper.FillStringList(db, "SELECT `Target` FROM `CustomAction` WHERE `Source` = '" + name + "'").Single()).ToList();
            MSIAPI.MsiCloseHandle(db);
            // C:\Vendor\App becomes [VendorFolder]App and C:\Vendor becomes [VendorFolder].
            // C:\Vendor Data\App stays as it is, because "Vendor Data" only starts with the
            // folder's name.
            Assert.Equal(new[] { "[VendorFolder]App", @"C:\Vendor Data\App", "[VendorFolder]" }, targets);
        }

        [Fact]
        public void IniKeysBeforeTheFirstSectionAreCompared()
        {
            var before = Path.Combine(folder, "before.ini");
            var after = Path.Combine(folder, "after.ini");
            // Mode, Old and New sit before the first section header.
            File.WriteAllLines(before, new[] { "Mode=basic", "Old=1", "[Main]", "Path=C:\\App" });
            File.WriteAllLines(after, new[] { "Mode=full", "New=2", "[Main]", "Path=C:\\App" });
            var element = new XElement("file");

            IniFileParser.CompareIniFiles(before, after, element, "iniFile");

            // Keys outside any section are reported under the section name Root, in the order
            // added, changed, deleted.
            Assert.Equal(new[] { "Root New added", "Root Mode changed", "Root Old deleted" },
                element.Elements("values").Select(v => v.Attribute("section").Value + " " + v.Attribute("key").Value + " " + v.Attribute("action").Value));
        }
    }
}
