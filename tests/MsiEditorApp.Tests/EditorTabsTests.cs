// The editor's view models share static state (MainWindowViewModel.RecentFilesPath, GeneralContext): the test classes run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MsiEditorApp.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;
    using Tordadex.MsiEditor.Wpf.ViewModels;
    using Xunit;

    /// <summary>
    /// The main window's tabs (Properties, Shortcuts) and the gated menu job that runs with no package,
    /// through MainWindowViewModel and MsiViewModel as the window joins them, on a package made with msitools' msibuild.
    /// </summary>
    public class EditorTabsTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance; Dispose deletes it with everything the package and the
        /// view model wrote.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "msieditor-tabs-tests-" + Guid.NewGuid().ToString("N"));
        private readonly MainWindowViewModel model;

        public EditorTabsTests()
        {
            Directory.CreateDirectory(folder);
            MainWindowViewModel.RecentFilesPath = Path.Combine(folder, "RecentFiles.xml");
            // Made only after RecentFilesPath points into the test folder, so the model reads and
            // writes its recent-files list there.
            model = new MainWindowViewModel();
        }

        public void Dispose()
        {
            // CurrentView is null when no package got opened, as after a test that failed early.
            model.CurrentView?.Msi.Dispose();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void PropertiesTabShowsThePropertyRows()
        {
            model.OpenFileCommand.Execute(MakePackage());
            var tab = model.CurrentView.PropertyTabViewModel;

            Assert.Contains(tab, model.CurrentView.Tabs);
            // Rows come in the order of the Property .idt text: ProductName first, then
            // Manufacturer.
            Assert.Equal(new[] { "ProductName=Demo", "Manufacturer=Acme" }, tab.Properties.Select(p => p.MapItemId + "=" + p.Value));
        }

        [Fact]
        public void ShortcutsTabListsShortcutsAndInternetShortcuts()
        {
            model.OpenFileCommand.Execute(MakePackage());
            var tab = model.CurrentView.ShortcutTabViewModel;

            Assert.Contains(tab, model.CurrentView.Tabs);
            // Three IniFile rows give just one entry: only Site.url's URL row is listed, not its
            // IconIndex row nor the app.ini row.
            Assert.Equal(2, tab.Shortcuts.Count);
            // The name comes from the long part of APP~1|App, after the bar that separates the
            // short and long file names.
            Assert.Equal("App", Assert.IsType<ShortcutMapItem>(tab.Shortcuts[0].MapItem).Name);
            var url = Assert.IsType<IniFileMapItem>(tab.Shortcuts[1].MapItem);
            Assert.Equal("Site.url", url.FileName);
            Assert.Equal("http://localhost/", url.Value);
        }

        [Fact]
        public void PropertiesTabFollowsRowsAddedAndDeletedInTheTablesTab()
        {
            model.OpenFileCommand.Execute(MakePackage());
            var tables = model.CurrentView.TablesEditorViewModel;
            tables.CurrentTable = tables.Tables.First(t => t.TableName == "Property");
            // The same collection is checked after each edit, so the tab must update it in place
            // rather than replace it.
            var properties = model.CurrentView.PropertyTabViewModel.Properties;

            // AddRow on Property makes a row keyed NewProperty, which appears last in the tab.
            tables.AddRowCommand.Execute(null);
            Assert.Equal(new[] { "ProductName", "Manufacturer", "NewProperty" }, properties.Select(p => p.MapItemId));
            tables.SelectedRow = tables.Rows.Single(r => r.Row["Property"].Equals("Manufacturer"));
            // Deleting Manufacturer in the tables tab drops it from the Properties tab too.
            tables.DeleteRowCommand.Execute(null);
            Assert.Equal(new[] { "ProductName", "NewProperty" }, properties.Select(p => p.MapItemId));
        }

        [Fact]
        public void GeneratePackageDocumentRunsAsTheMenuEnablesIt()
        {
            // With no package open the command is enabled, and running it throws
            // ArgumentOutOfRangeException; once a package is open it is disabled.
            Assert.True(model.GeneratePackageDocumentCommand.CanExecute(null));
            Assert.Throws<ArgumentOutOfRangeException>(() => model.GeneratePackageDocumentCommand.Execute(null));

            model.OpenFileCommand.Execute(MakePackage());
            Assert.False(model.GeneratePackageDocumentCommand.CanExecute(null));
        }

        private string MakePackage()
        {
            // Each .idt text gives column names, then column types (s = string, S = nullable
            // string, l = localizable, i2 = short integer, the number a width), then the table
            // name with its key columns, then one line per row.
            return MsiEditorAppTests.MakePackage(folder,
                ("Property", "Property\tValue\r\ns72\tl0\r\nProperty\tProperty\r\nProductName\tDemo\r\nManufacturer\tAcme\r\n"),
                ("Shortcut", "Shortcut\tDirectory_\tName\tComponent_\tTarget\r\ns72\ts72\tl128\ts72\ts72\r\nShortcut\tShortcut\r\n" +
                             "AppLnk\tProgramMenuFolder\tAPP~1|App\tMain\t[#app.exe]\r\n"),
                ("IniFile", "IniFile\tFileName\tDirProperty\tSection\tKey\tValue\tAction\tComponent_\r\ns72\tl255\tS72\tl96\tl128\tl255\ti2\ts72\r\nIniFile\tIniFile\r\n" +
                            "SiteUrl\tSite.url\tDesktopFolder\tInternetShortcut\tURL\thttp://localhost/\t0\tMain\r\n" +
                            "SiteIcon\tSite.url\tDesktopFolder\tInternetShortcut\tIconIndex\t0\t0\tMain\r\n" +
                            "Settings\tapp.ini\tINSTALLDIR\tMain\tURL\tnone\t0\tMain\r\n"));
        }
    }
}
