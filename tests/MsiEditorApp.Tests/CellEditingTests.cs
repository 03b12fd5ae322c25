/*
 * Tests how table-tab cells change a package and what survives a save. Each test builds its own
 * package with msibuild in a temporary folder, opens it through MainWindowViewModel and picks a
 * cell with Cell. It then edits the cell, saves, disposes the open database and reopens the file
 * to read the result back. Binary data goes in and out of the Binary table's Data stream only
 * through files, while key edits and soft foreign-key checks go through the cell's Value.
 */
namespace MsiEditorApp.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Tordadex.MsiEditor.Wpf.ViewModels;
    using Tordadex.MsiEditor.Wpf.ViewModels.TablesTab.CellViewModels;
    using Xunit;

    /// <summary>
    /// Cells as the tables tab's editors change them (the binary editor's Load/Save, a typed value), on a package made
    /// with msitools' msibuild, through the msi.dll stand-in.
    /// </summary>
    public class CellEditingTests : IDisposable
    {
        /// <summary>
        /// A new Guid per test-class instance, and xUnit makes one instance per test, so tests
        /// never share package files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "msieditor-cell-tests-" + Guid.NewGuid().ToString("N"));

        public CellEditingTests()
        {
            // msibuild reads the Binary table's v0 column values as names of files in a subfolder
            // named after the table, so MakePackage needs this folder.
            Directory.CreateDirectory(Path.Combine(folder, "Binary"));
            // This path is static, so it is set before any view model is made; opening a file
            // records it in this list, which then stays inside the test folder.
            MainWindowViewModel.RecentFilesPath = Path.Combine(folder, "RecentFiles.xml");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void BinaryCellIsSetFromAFileAndReadBackAfterSave()
        {
            var path = MakePackage();
            var model = Open(path);
            var cell = Cell(model, "Binary", "Data");
            // A binary cell refuses typed text; its data changes only through UpdateBinaryInMsi.
            Assert.Throws<InvalidOperationException>(() => cell.Value = "typed text");
            cell.SaveBinaryToFile(Path.Combine(folder, "stored.out"));
            Assert.Equal("stored data", File.ReadAllText(Path.Combine(folder, "stored.out")));

            File.WriteAllBytes(Path.Combine(folder, "new.bin"), new byte[] { 0, 1, 2, 255 });
            cell.UpdateBinaryInMsi(Path.Combine(folder, "new.bin"), null);
            model.SaveMsi().Wait();
            model.CurrentView.Msi.Dispose();

            model = Open(path);
            Cell(model, "Binary", "Data").SaveBinaryToFile(Path.Combine(folder, "saved.out"));
            model.CurrentView.Msi.Dispose();
            Assert.Equal(new byte[] { 0, 1, 2, 255 }, File.ReadAllBytes(Path.Combine(folder, "saved.out")));
        }

        [Fact]
        public void BinaryRowGivenANewKeyKeepsItsData()
        {
            var path = MakePackage();
            var model = Open(path);
            // Changes the key from Logo to Logo2; after save and reopen, the row's Data stream
            // must still hold the bytes of Logo.bin.
            Cell(model, "Binary", "Name").Value = "Logo2";
            model.SaveMsi().Wait();
            model.CurrentView.Msi.Dispose();

            model = Open(path);
            Assert.Equal("Logo2", Cell(model, "Binary", "Name").Value);
            Cell(model, "Binary", "Data").SaveBinaryToFile(Path.Combine(folder, "kept.out"));
            model.CurrentView.Msi.Dispose();
            Assert.Equal("stored data", File.ReadAllText(Path.Combine(folder, "kept.out")));
        }

        [Fact]
        public void ForeignKeyToNoRowIsMarkedBySoftValidation()
        {
            var model = Open(MakePackage());
            var cell = Cell(model, "Directory", "Directory_Parent");

            // NOWHERE is no key of the Directory table, so the cell is flagged and the message
            // names the value; TARGETDIR is a key and clears the flag.
            cell.Value = "NOWHERE";
            Assert.True(cell.HasSoftError);
            Assert.Contains("NOWHERE", cell.SoftValidationMessage);
            cell.Value = "TARGETDIR";
            Assert.False(cell.HasSoftError);
            model.CurrentView.Msi.Dispose();
        }

        private static MainWindowViewModel Open(string path)
        {
            var model = new MainWindowViewModel();
            model.OpenFileCommand.Execute(path);
            return model;
        }

        /// <summary>The cell of the table's last row in the column, as the tables tab shows it.</summary>
        private static StandardCellViewModel Cell(MainWindowViewModel model, string table, string column)
        {
            var tables = model.CurrentView.TablesEditorViewModel;
            // Setting CurrentTable refills Rows; for Directory the last row is INSTALLDIR, the one
            // with a parent.
            tables.CurrentTable = tables.Tables.First(t => t.TableName == table);
            return tables.Rows.Last().Cells.Single(c => c.ColumnInfo.ColumnName == column);
        }

        private string MakePackage()
        {
            File.WriteAllText(Path.Combine(folder, "Binary", "Logo.bin"), "stored data");
            return MsiEditorAppTests.MakePackage(folder,
                ("Directory", "Directory\tDirectory_Parent\tDefaultDir\r\ns72\tS72\tl255\r\nDirectory\tDirectory\r\nTARGETDIR\t\tSourceDir\r\nINSTALLDIR\tTARGETDIR\tApp\r\n"),
                ("Binary", "Name\tData\r\ns72\tv0\r\nBinary\tName\r\nLogo\tLogo.bin\r\n"));
        }
    }
}
