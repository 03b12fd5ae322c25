/*
 * Drives the editor's view models as its windows would, against a package msibuild makes from .idt
 * texts in a per-instance temporary folder. The tests cover the command line through
 * CmdCommandManager, cell edits with undo, redo and save, key clashes, row add and delete, the
 * feature tree, Find, MsiComparer and a gated menu job. Most tests open the package through
 * OpenFileCommand, then check the view models or reopen the saved file with Msi.Open. The other
 * test classes also use MakePackage(folder, tables), passing their own tables.
 */
namespace MsiEditorApp.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using Tordadex.MsiEditor.MsiDataModel;
    using Tordadex.MsiEditor.Wpf;
    using Tordadex.MsiEditor.Wpf.CmdCommand;
    using Tordadex.MsiEditor.Wpf.ViewModels;
    using Xunit;

    /// <summary>
    /// The editor's view models as its windows drive them (WPF itself does not load under Mono), on a small
    /// package made with msitools' msibuild, through the msi.dll stand-in.
    /// </summary>
    public class MsiEditorAppTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "msieditor-app-tests-" + Guid.NewGuid().ToString("N"));

        public MsiEditorAppTests()
        {
            Directory.CreateDirectory(folder);
            // Every MainWindowViewModel reads and writes its recent files here, so each test has
            // its own list.
            MainWindowViewModel.RecentFilesPath = Path.Combine(folder, "RecentFiles.xml");
        }

        public void Dispose()
        {
            // DataContextModel is static and set only by the command-line test, so it can be null
            // here.
            CmdCommandManager.DataContextModel?.CurrentView?.Msi.Dispose();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void CommandLineChoosesTheCommand()
        {
            var path = MakePackage();
            var model = CmdCommandManager.DataContextModel = new MainWindowViewModel();

            // With no arguments it returns false and opens nothing.
            Assert.False(CmdCommandManager.ParseCmdCommand(new string[0]));
            Assert.Null(model.CurrentView);

            // A lone path opens that package with no transform and adds it to the recent files,
            // which a fresh view model then reads back.
            Assert.True(CmdCommandManager.ParseCmdCommand(new[] { path }));
            Assert.Equal(path, model.CurrentView.Msi.FilePath);
            Assert.Null(model.CurrentView.Msi.TransformPath);
            Assert.Equal(path, new MainWindowViewModel().RecentFiles.Single().FilePath);

            // -openclean replaces the open package with a new one that has no tables.
            Assert.True(CmdCommandManager.ParseCmdCommand(new[] { "-openclean" }));
            Assert.NotEqual(path, model.CurrentView.Msi.FilePath);
            Assert.Empty(model.CurrentView.Msi.Tables);

            // -mst followed by a path, and -openclean with an extra argument, both throw
            // ArgumentOutOfRangeException instead of returning false.
            Assert.Throws<ArgumentOutOfRangeException>(() => CmdCommandManager.ParseCmdCommand(new[] { "-mst", path }));
            Assert.Throws<ArgumentOutOfRangeException>(() => CmdCommandManager.ParseCmdCommand(new[] { "-openclean", path }));
        }

        [Fact]
        public void CellEditUndoRedoAndSave()
        {
            var path = MakePackage();
            var model = new MainWindowViewModel();
            model.OpenFileCommand.Execute(path);
            var tables = model.CurrentView.TablesEditorViewModel;
            tables.CurrentTable = tables.Tables.First(t => t.TableName == "Property");
            var value = tables.Rows.Single(r => r.Row["Property"].Equals("ProductName")).Cells.Single(c => c.ColumnInfo.ColumnName == "Value");
            // Nothing has changed yet, so saving is not offered.
            Assert.False(model.CanSaveMsi(true));

            value.Value = "Demo 2";
            Assert.True(model.CanSaveMsi(true));
            Assert.True(model.CanUndo());
            // Undo writes Demo back into the row, and Redo puts Demo 2 in again.
            model.Undo();
            Assert.Equal("Demo", value.Row["Value"]);
            Assert.True(model.CanRedo());
            model.Redo();
            Assert.Equal("Demo 2", value.Row["Value"]);

            // SaveMsi returns a Task; Wait makes the save finish before the state is checked. A
            // save clears both the pending changes and the undo history.
            model.SaveMsi().Wait();
            Assert.False(model.CanSaveMsi(true));
            Assert.False(model.CanUndo());
            // The view model's database is disposed before the file is reopened to read what was
            // written.
            model.CurrentView.Msi.Dispose();
            using (var msi = Msi.Open(path, true))
            {
                Assert.Equal("Demo 2", msi.Tables["Property"].Rows.GetByKeys("ProductName")["Value"]);
            }
        }

        [Fact]
        public void SaveAfterAFailedSaveWritesEachAddedRowOnce()
        {
            var model = new MainWindowViewModel();
            var path = MakePackage();
            model.OpenFileCommand.Execute(path);
            var tables = model.CurrentView.TablesEditorViewModel;
            tables.CurrentTable = tables.Tables.First(t => t.TableName == "Property");
            // One new row goes into Property, with its Value still empty, and one into Directory,
            // so the save has added rows in two tables.
            tables.AddRowCommand.Execute(null);
            var value = tables.Rows.Last().Cells.Single(c => c.ColumnInfo.ColumnName == "Value");
            tables.CurrentTable = tables.Tables.First(t => t.TableName == "Directory");
            tables.AddRowCommand.Execute(null);
            tables.Rows.Last().Cells.Single(c => c.ColumnInfo.ColumnName == "DefaultDir").Value = "Data";

            // The window shows this failure in its message box (WPF, which doesn't load here).
            Assert.Throws<IOException>(() => model.CurrentView.Msi.Save());
            // The first Save, called on the Msi itself, fails; after the new Property row gets a
            // Value, saving again must write the Directory row only once, and GetByKeys then finds
            // it with DefaultDir Data.
            value.Value = "1";
            model.SaveMsi().Wait();
            Assert.False(model.CanSaveMsi(true));
            model.CurrentView.Msi.Dispose();
            using (var msi = Msi.Open(path, true))
            {
                Assert.Equal("Data", msi.Tables["Directory"].Rows.GetByKeys("NewDirectory")["DefaultDir"]);
                Assert.Equal("1", msi.Tables["Property"].Rows.GetByKeys("NewProperty")["Value"]);
            }
        }

        [Fact]
        public void KeyTakenByAnotherRowIsRefusedDeleteAndAddAreUndone()
        {
            var model = new MainWindowViewModel();
            model.OpenFileCommand.Execute(MakePackage());
            var tables = model.CurrentView.TablesEditorViewModel;
            tables.CurrentTable = tables.Tables.First(t => t.TableName == "Property");
            // Property has one key column, so Single finds the key cell of the ProductName row.
            var key = tables.Rows.Single(r => r.Row["Property"].Equals("ProductName")).Cells.Single(c => c.ColumnInfo.IsKeyColumn);
            var refused = false;
            key.CanceledEditingKeyFieldEvent += (s, e) => refused = true;

            // Manufacturer is already another row's key, so the edit is refused:
            // CanceledEditingKeyFieldEvent is raised and the row keeps ProductName.
            key.Value = "Manufacturer";
            Assert.True(refused);
            Assert.Equal("ProductName", key.Row["Property"]);

            tables.SelectedRow = tables.Rows.Single(r => r.Row["Property"].Equals("Manufacturer"));
            // Delete only marks the row Deleted, so SelectedRow still holds it; Undo turns it back
            // to Unchanged.
            tables.DeleteRowCommand.Execute(null);
            Assert.Equal(Tordadex.MsiEditor.Constants.Enums.MsiRowState.Deleted, tables.SelectedRow.Row.RowState);
            model.Undo();
            Assert.Equal(Tordadex.MsiEditor.Constants.Enums.MsiRowState.Unchanged, tables.SelectedRow.Row.RowState);

            // Two adds give NewProperty and then NewProperty1, since the first key is taken; one
            // Undo removes only the later row, and the earlier one stays Added.
            tables.AddRowCommand.Execute(null);
            tables.AddRowCommand.Execute(null);
            Assert.NotNull(tables.CurrentTable.Rows.GetByKeys("NewProperty1"));
            model.Undo();
            Assert.Null(tables.CurrentTable.Rows.GetByKeys("NewProperty1"));
            Assert.Equal(Tordadex.MsiEditor.Constants.Enums.MsiRowState.Added, tables.CurrentTable.Rows.GetByKeys("NewProperty").RowState);
        }

        [Fact]
        public void AddRowStepsToTheNextFreeNumberKey()
        {
            var model = new MainWindowViewModel();
            // The Media text has only DiskId keys 2 and 3; the added row gets 4, not the unused 1.
            model.OpenFileCommand.Execute(MakePackage(folder, ("Media", "DiskId\tLastSequence\tDiskPrompt\tCabinet\tVolumeLabel\tSource\r\ni2\ti4\tL64\tS255\tS32\tS72\r\nMedia\tDiskId\r\n2\t1\t\t\t\t\r\n3\t2\t\t\t\t\r\n")));
            var tables = model.CurrentView.TablesEditorViewModel;
            tables.CurrentTable = tables.Tables.First(t => t.TableName == "Media");

            tables.AddRowCommand.Execute(null);
            Assert.Equal("4", tables.CurrentTable.Rows.Last()["DiskId"].ToString());
        }

        [Fact]
        public void FeatureTreeFromFeatureAndComponentTables()
        {
            var model = new MainWindowViewModel();
            model.OpenFileCommand.Execute(MakePackage());
            // Complete has no parent and is the only root; Tools names Complete as its
            // Feature_Parent; FeatureComponents puts component Main under Tools.
            var tree = model.CurrentView.FeatureComponentTabViewModel.FeatureComponentTree;

            var root = Assert.Single(tree);
            Assert.IsType<FeatureTreeItem>(root);
            Assert.Equal("Complete", root.Name);
            var child = Assert.Single(root.Children);
            Assert.Equal("Tools", child.Name);
            var component = Assert.IsType<ComponentTreeItem>(Assert.Single(child.Children));
            Assert.Equal("Main", component.Name);
        }

        [Fact]
        public void FindGoesThroughTheTablesBothWays()
        {
            var model = new MainWindowViewModel();
            model.OpenFileCommand.Execute(MakePackage());
            var tables = model.CurrentView.TablesEditorViewModel;
            tables.CurrentTable = tables.Tables.First(t => t.TableName == "Directory");

            // Matching ignores case, so acme finds Acme. Starting in Directory, a search with
            // false lands on the Property row, and one with true goes back to Directory's
            // TARGETDIR row, whose DefaultDir is SourceDir; no match returns false.
            Assert.True(tables.Find("acme", false));
            Assert.Equal("Property", tables.CurrentTable.TableName);
            Assert.Equal("Manufacturer", tables.SelectedRow.Row["Property"]);
            Assert.True(tables.Find("sourcedir", true));
            Assert.Equal("Directory", tables.CurrentTable.TableName);
            Assert.Equal("TARGETDIR", tables.SelectedRow.Row["Directory"]);
            Assert.False(tables.Find("nowhere", false));
        }

        [Fact]
        public void CompareListsTablesRowsAndCellsThatDiffer()
        {
            var first = MakePackage();
            var second = Path.Combine(folder, "second.msi");
            File.Copy(first, second);
            // The copy gets one changed cell, one added row and one removed row, so each kind of
            // difference shows up once.
            using (var msi = Msi.Open(second))
            {
                msi.Tables["Property"].Rows.GetByKeys("ProductName")["Value"] = "Other";
                msi.Tables["Property"].AddRow("ARPCONTACT", "Support");
                msi.Tables["Directory"].RemoveRow(msi.Tables["Directory"].Rows.GetByKeys("INSTALLDIR"));
                msi.Save();
            }

            using (var a = Msi.Open(first, true))
            using (var b = Msi.Open(second, true))
            {
                // Differences come as lines: one per removed or added row and one per changed
                // cell, with both values quoted. Here Directory comes before Property, and within
                // Property the changed row comes before the added one.
                Assert.Equal(new[]
                {
                    "Directory [INSTALLDIR]: only in the first package",
                    "Property [ProductName] Value: \"Demo\" / \"Other\"",
                    "Property [ARPCONTACT]: only in the second package"
                }, MsiComparer.Compare(a, b));
            }
        }

        [Fact]
        public void GatedJobsStopWithoutTheirStoredCode()
        {
            var model = new MainWindowViewModel();
            model.OpenFileCommand.Execute(MakePackage());

            // Even with a package open, the ImportReg job throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => model.ImportReg.Execute(null));
        }

        private string MakePackage()
        {
            // Component Main lives in INSTALLDIR; the Feature and FeatureComponents tables give
            // the two-level tree the feature test expects.
            return MakePackage(folder,
                ("Directory", "Directory\tDirectory_Parent\tDefaultDir\r\ns72\tS72\tl255\r\nDirectory\tDirectory\r\nTARGETDIR\t\tSourceDir\r\nINSTALLDIR\tTARGETDIR\tApp\r\n"),
                ("Property", "Property\tValue\r\ns72\tl0\r\nProperty\tProperty\r\nProductName\tDemo\r\nManufacturer\tAcme\r\n"),
                ("Component", "Component\tComponentId\tDirectory_\tAttributes\tCondition\tKeyPath\r\ns72\tS38\ts72\ti2\tS255\tS72\r\nComponent\tComponent\r\n" +
                              "Main\t{0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0}\tINSTALLDIR\t0\t\t\r\n"),
                ("Feature", "Feature\tFeature_Parent\tTitle\tDescription\tDisplay\tLevel\tDirectory_\tAttributes\r\ns38\tS38\tL64\tL255\tI2\ti2\tS72\ti2\r\nFeature\tFeature\r\n" +
                            "Tools\tComplete\tTools\t\t2\t1\t\t0\r\nComplete\t\tApp\t\t1\t1\tINSTALLDIR\t0\r\n"),
                ("FeatureComponents", "Feature_\tComponent_\r\ns38\ts72\r\nFeatureComponents\tFeature_\tComponent_\r\nTools\tMain\r\n"));
        }

        /// <summary>Builds folder/test.msi with msitools' msibuild from the tables' .idt texts.</summary>
        internal static string MakePackage(string folder, params (string Table, string Idt)[] tables)
        {
            // Each .idt file is named after its table, as msibuild's -i list below expects, and is
            // written next to test.msi.
            foreach (var table in tables)
                File.WriteAllText(Path.Combine(folder, table.Table + ".idt"), table.Idt);
            // msibuild must be found on the PATH; it runs in the folder so the .idt names and the
            // Binary subfolder resolve there.
            var start = new ProcessStartInfo("msibuild", "test.msi -i " + string.Join(" ", tables.Select(table => table.Table + ".idt")))
                { WorkingDirectory = folder, UseShellExecute = false };
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                // A failed build stops the test here, before any view model opens a half-made
                // file.
                Assert.Equal(0, process.ExitCode);
            }

            return Path.Combine(folder, "test.msi");
        }
    }
}
