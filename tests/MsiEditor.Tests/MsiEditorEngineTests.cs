/*
 * Runs the MSI editor's engine against small packages built on the fly with msitools' msibuild,
 * and with msiinfo reading one back. Most tests call MakePackage to write three .idt tables and
 * build test.msi in a fresh temp folder. They open it with Msi.Open, edit and save, then open it
 * again with true as a second argument to check what reached the file. Run starts a tool in that
 * folder, captures its standard output and asserts a zero exit code, so a missing tool or a failed
 * build stops the test at once.
 */
namespace MsiEditor.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using Tordadex.MsiEditor.Constants;
    using Tordadex.MsiEditor.Constants.Enums;
    using Tordadex.MsiEditor.Lookup;
    using Tordadex.MsiEditor.MsiDataModel;
    using Tordadex.MsiEditor.MsiDataModel.Helpers;
    using Tordadex.MsiEditor.Wpf.Helpers.Validators;
    using Xunit;

    /// <summary>
    /// The editor's engine on a small package made with msitools' msibuild, through the msi.dll stand-in.
    /// </summary>
    public class MsiEditorEngineTests : IDisposable
    {
        /// <summary>
        /// A new folder for each test instance, so package files never clash.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "msieditor-tests-" + Guid.NewGuid().ToString("N"));

        public MsiEditorEngineTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The recursive delete also removes the built packages and the imported tables.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void OpenChangeAddSaveAndReopen()
        {
            var path = MakePackage();
            using (var msi = Msi.Open(path))
            {
                var property = msi.Tables["Property"];
                // The key columns come from the third line of Property.idt.
                Assert.Equal(new[] { "Property" }, property.KeyColumns.Select(c => c.ColumnName));
                Assert.Equal("Demo", property.Rows.GetByKeys("ProductName")["Value"]);

                property.Rows.GetByKeys("ProductName")["Value"] = "Demo 2";
                property.AddRow("ARPCONTACT", "Support");
                // Edits set IsChanged, and Save clears it.
                Assert.True(msi.IsChanged);
                msi.Save();
                Assert.False(msi.IsChanged);
            }

            using (var msi = Msi.Open(path, true))
            {
                var property = msi.Tables["Property"];
                Assert.Equal("Demo 2", property.Rows.GetByKeys("ProductName")["Value"]);
                Assert.Equal("Support", property.Rows.GetByKeys("ARPCONTACT")["Value"]);
                // After reopening, the added row comes from the file, so it reads as Unchanged
                // rather than Added.
                Assert.Equal(MsiRowState.Unchanged, property.Rows.GetByKeys("ARPCONTACT").RowState);
            }
        }

        [Fact]
        public void NewPackageSavedAs()
        {
            var path = Path.Combine(folder, "clean.msi");
            using (var msi = Msi.CreateNew())
            {
                // A new package starts with no tables at all.
                Assert.Empty(msi.Tables);
                // AddPredefinedTable returns the table it adds. AddRow takes the column values in
                // order: Directory, a null Directory_Parent, then DefaultDir.
                msi.AddPredefinedTable(MsiStandartTables.MsiStandardTables.Directory).AddRow("TARGETDIR", null, "SourceDir");
                msi.SaveAs(path);
                Assert.Equal(path, msi.FilePath);
            }

            using (var msi = Msi.Open(path, true))
            {
                Assert.Equal("SourceDir", msi.Tables["Directory"].Rows.GetByKeys("TARGETDIR")["DefaultDir"]);
                // A null column reads back as MsiNull.Value, not as a C# null.
                Assert.Equal(MsiNull.Value, msi.Tables["Directory"].Rows.GetByKeys("TARGETDIR")["Directory_Parent"]);
            }
        }

        [Fact]
        public void ImportedTablesAndSummaryInformationAreSaved()
        {
            var path = MakePackage();
            var import = Path.Combine(folder, "import");
            Directory.CreateDirectory(import);
            // The column types i2 and i4 decide the value types read back: DiskId comes back as a
            // short and LastSequence as an int.
            File.WriteAllText(Path.Combine(import, "Media.idt"), "DiskId\tLastSequence\tDiskPrompt\tCabinet\tVolumeLabel\tSource\r\ni2\ti4\tL64\tS255\tS32\tS72\r\nMedia\tDiskId\r\n1\t3\t\t#data.cab\t\t\r\n");
            // Importing Property replaces Manufacturer, which MakePackage set to Acme, with Other
            // Corp, and adds NEWPROP.
            File.WriteAllText(Path.Combine(import, "Property.idt"), "Property\tValue\r\ns72\tl0\r\nProperty\tProperty\r\nManufacturer\tOther Corp\r\nNEWPROP\t1\r\n");
            using (var msi = Msi.Open(path))
            {
                msi.ImportTables(new[] { Path.Combine(import, "Media.idt"), Path.Combine(import, "Property.idt") });
                // A summary information edit counts as a change too.
                msi.SummaryInfo.Title = "Edited title";
                Assert.True(msi.IsChanged);
                msi.Save();
            }

            using (var msi = Msi.Open(path, true))
            {
                Assert.Equal((short)1, msi.Tables["Media"].Rows.Single()["DiskId"]);
                Assert.Equal(3, msi.Tables["Media"].Rows.Single()["LastSequence"]);
                Assert.Equal("Other Corp", msi.Tables["Property"].Rows.GetByKeys("Manufacturer")["Value"]);
                Assert.Equal("1", msi.Tables["Property"].Rows.GetByKeys("NEWPROP")["Value"]);
                Assert.Equal("Edited title", msi.SummaryInfo.Title);
            }
        }

        [Fact]
        public void KeyEditAndDeleteAreSaved()
        {
            var path = MakePackage();
            using (var msi = Msi.Open(path))
            {
                var directory = msi.Tables["Directory"];
                // Editing the key column renames the row, so after the save BIN is gone and BINDIR
                // keeps DefaultDir bin.
                directory.Rows.GetByKeys("BIN")["Directory"] = "BINDIR";
                directory.RemoveRow(directory.Rows.GetByKeys("ProgramFilesFolder"));
                msi.Save();
            }

            using (var msi = Msi.Open(path, true))
            {
                var rows = msi.Tables["Directory"].Rows;
                Assert.Null(rows.GetByKeys("BIN"));
                Assert.Equal("bin", rows.GetByKeys("BINDIR")["DefaultDir"]);
                Assert.Null(rows.GetByKeys("ProgramFilesFolder"));
                // Four rows, one deleted and one renamed, leaves 3.
                Assert.Equal(3, rows.Count);
            }
        }

        [Fact]
        public void IconImportCreatesTheTableAndStoresTheFile()
        {
            var path = MakePackage();
            var icon = Path.Combine(folder, "app.ico");
            // These bytes are written to disk and compared with what is extracted after the save;
            // their length is passed as the stored size.
            var bytes = new byte[] { 0, 0, 1, 0, 1, 0, 16, 16, 0, 0, 1, 0, 32, 0, 4, 0, 0, 0, 22, 0, 0, 0, 1, 2, 3, 4 };
            File.WriteAllBytes(icon, bytes);
            using (var msi = Msi.Open(path))
            {
                // The package has no Icon table, so AddRowToIconTable must create it.
                Assert.False(msi.Tables.Contains("Icon"));
                TableHelper.AddRowToIconTable(msi, "app.ico", icon, bytes.Length);
                Assert.Single(msi.LookupMaps.IconMap["app.ico"].Icons);
                msi.Save();
            }

            // msiinfo writes the stream Icon.app.ico to standard output, which Run captures.
            Run("msiinfo", "extract test.msi Icon.app.ico", out var extracted);
            Assert.Equal(bytes, extracted);
        }

        [Fact]
        public void LookupMapsResolveTargetPaths()
        {
            using (var msi = Msi.Open(MakePackage(), true))
            {
                var directories = msi.LookupMaps.DirectoryMap;
                Assert.True(msi.IsLookupLoaded);
                // BIN's parent INSTALLDIR has DefaultDir MYAPP|My App, so the long name after the
                // bar is used. INSTALLDIR sits under ProgramFilesFolder, whose "." adds no folder,
                // and the test expects that to resolve to C:\Program Files (x86).
                Assert.Equal(@"C:\Program Files (x86)\My App\bin", directories["BIN"].FullTargetPath);
                // Component Main's directory is INSTALLDIR, so its info is that folder's path.
                Assert.Equal(@"C:\Program Files (x86)\My App", msi.LookupMaps.ComponentMap["Main"].ComponentInfo);
                // An unknown key gives null rather than throwing.
                Assert.Null(directories["MISSING"]);
            }
        }

        [Fact]
        public void BinaryLookupLeavesOutDeletedRowsAndADroppedTable()
        {
            var path = MakePackage();
            Directory.CreateDirectory(Path.Combine(folder, "Binary"));
            File.WriteAllText(Path.Combine(folder, "Binary", "a.bin"), "a");
            // The v0 column holds stream data, which msibuild reads from the Binary subfolder;
            // both rows use a.bin.
            File.WriteAllText(Path.Combine(folder, "Binary.idt"), "Name\tData\r\ns72\tv0\r\nBinary\tName\r\nLogo\ta.bin\r\nSetup\ta.bin\r\n");
            Run("msibuild", "test.msi -i Binary.idt", out _);
            using (var msi = Msi.Open(path))
            {
                var binary = msi.Tables["Binary"];
                // The lookup is taken before the edits, and the asserts expect it to reflect a
                // later row removal and a dropped table.
                var lookup = new LookupHelper(msi).SpecialLookupStorage;
                binary.RemoveRow(binary.Rows.GetByKeys("Logo"));
                Assert.Equal(new[] { "Setup" }, lookup[SpecialLookupType.Binary].Select(i => i.Text));
                msi.DropTable(binary);
                Assert.Empty(lookup[SpecialLookupType.Binary]);
            }
        }

        [Fact]
        public void ValidatorRejectsBadGuidAndSpacedIdentifier()
        {
            using (var msi = Msi.Open(MakePackage(), true))
            {
                var component = msi.Tables["Component"];
                var guid = MsiValueValidator.GetValidator(component.Columns["ComponentId"]);
                // ComponentId needs a full braced GUID; the short one fails.
                Assert.True(guid.CheckIsValid("{0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0}"));
                Assert.False(guid.CheckIsValid("{0F1E2D3C-4B5A}"));

                var identifier = MsiValueValidator.GetValidator(component.Columns["Component"]);
                Assert.True(identifier.CheckIsValid("Main_2"));
                // An identifier column rejects spaces and the empty string.
                Assert.False(identifier.CheckIsValid("Main 2"));
                Assert.False(identifier.CheckIsValid(string.Empty));
                // Attributes is an i2 column, and 70000 is above 32767, the largest 16-bit signed
                // value.
                Assert.False(MsiValueValidator.GetValidator(component.Columns["Attributes"]).CheckIsValid("70000"));
            }
        }

        [Fact]
        public void RowStatesFollowEdits()
        {
            using (var msi = Msi.Open(MakePackage(), true))
            {
                var property = msi.Tables["Property"];
                var name = property.Rows.GetByKeys("ProductName");
                name["Value"] = "Other";
                // An edit marks the row Updated and flags the edited cell.
                Assert.Equal(MsiRowState.Updated, name.RowState);
                Assert.True(name.GetCell("Value").IsModified);

                var added = property.AddRow("NEWPROP", "1");
                Assert.Equal(RowStateTypeEnum.Added, added.RowStateType);
                // A row added and then removed disappears entirely instead of staying behind as
                // Removed.
                property.RemoveRow(added);
                Assert.Null(property.Rows.GetByKeys("NEWPROP"));

                var manufacturer = property.Rows.GetByKeys("Manufacturer");
                property.RemoveRow(manufacturer);
                // Removing a row that came from the file keeps it in DefaultView as Removed, and
                // it can no longer be edited.
                Assert.Equal(RowStateTypeEnum.Removed, property.DefaultView.Single(v => v.Row == manufacturer).RowStateType);
                Assert.Throws<InvalidOperationException>(() => manufacturer["Value"] = "x");

                // Setting Property to Manufacturer would clash with an existing key, so the
                // assignment throws and the old value stays.
                Assert.True(property.IsPKDuplicated(name, "Property", "Manufacturer"));
                Assert.Throws<InvalidOperationException>(() => name["Property"] = "Manufacturer");
                Assert.Equal("ProductName", name["Property"]);
            }
        }

        /// <summary>
        /// Each .idt file holds column names, then column types (s string, S nullable string, l
        /// localized, i integer), then the table name and key columns, then tab-separated rows. The
        /// Directory rows form a chain: TARGETDIR, ProgramFilesFolder, INSTALLDIR and BIN.
        /// </summary>
        private string MakePackage()
        {
            File.WriteAllText(Path.Combine(folder, "Directory.idt"),
                "Directory\tDirectory_Parent\tDefaultDir\r\ns72\tS72\tl255\r\nDirectory\tDirectory\r\n" +
                "TARGETDIR\t\tSourceDir\r\nProgramFilesFolder\tTARGETDIR\t.\r\nINSTALLDIR\tProgramFilesFolder\tMYAPP|My App\r\nBIN\tINSTALLDIR\tbin\r\n");
            File.WriteAllText(Path.Combine(folder, "Property.idt"),
                "Property\tValue\r\ns72\tl0\r\nProperty\tProperty\r\nProductName\tDemo\r\nManufacturer\tAcme\r\n");
            File.WriteAllText(Path.Combine(folder, "Component.idt"),
                "Component\tComponentId\tDirectory_\tAttributes\tCondition\tKeyPath\r\ns72\tS38\ts72\ti2\tS255\tS72\r\nComponent\tComponent\r\n" +
                "Main\t{0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0}\tINSTALLDIR\t0\t\t\r\n");
            // msibuild writes test.msi into the temp folder that the returned path names.
            Run("msibuild", "test.msi -i Directory.idt Property.idt Component.idt", out _);
            return Path.Combine(folder, "test.msi");
        }

        private void Run(string program, string arguments, out byte[] output)
        {
            // UseShellExecute must be false for standard output to be redirected.
            var start = new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            using (var buffer = new MemoryStream())
            {
                // The output is read to the end before WaitForExit, since waiting first could
                // stall once the pipe's buffer fills.
                process.StandardOutput.BaseStream.CopyTo(buffer);
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                output = buffer.ToArray();
            }
        }
    }
}
