/*
 * Exercises the project editor's tab view models without WPF: registry trees built and marked for
 * the include or exclusion side, export of a key to a .reg file, permissions dropped for an
 * excluded node, the environment variable grid, a mapped network drive, cancelling and a service's
 * start type. Each test writes a small project file into its own temp folder and sets
 * GeneralConfiguration.DiffFileLocation before it reads
 * PackageContextManager.Instance.GetContext().DiffModel, so the file and the path must be in place
 * before the context is read. The constructor's registry project serves the export theory; the
 * other tests replace it with their own file.
 */
using System;
using System.IO;
using BusinessLayer;
using BusinessLayer.Configurations;
using BusinessLayer.TreeProcessing.ImportExport;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.DataModels;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;
using Xunit;

namespace MSIGenerator.Tests
{
    /// <summary>
    /// The project editor's tabs as CreateMSIWrapper builds them (the editor's root view model
    /// itself needs WPF types, which Mono lacks): the registry tree's include and exclusion sides,
    /// the permissions and the environment variables.
    /// </summary>
    public class ProjectEditorTabsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test has its own folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "editor-" + Guid.NewGuid().ToString("N"));

        public ProjectEditorTabsTests()
        {
            Directory.CreateDirectory(folder);
            // Two values under HKEY_CURRENT_USER\Vendor: Kept with incl='1' and Left with
            // incl='0', so each side of the tree should hold just one of them.
            File.WriteAllText(Path.Combine(folder, "diff.mgp"), "<diffFile machineArch='x86'><localdrives />" +
                "<registry><key incl='1' path='HKEY_CURRENT_USER'><key incl='1' si='2' path='Vendor'>" +
                "<value incl='1' si='2' name='Kept' type='1'>in</value><value incl='0' si='2' name='Left' type='1'>out</value>" +
                "</key></key></registry></diffFile>");
            GeneralConfiguration.DiffFileLocation = Path.Combine(folder, "diff.mgp");
            GeneralConfiguration.ProfilesFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles");
            GeneralConfiguration.DefaultProfileName = "default";
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Each row gives the side to build, the line expected in the .reg file and the value name
        /// that must be absent: the include side writes "Kept"="in" without Left, and the exclusion
        /// side writes "Left"="out" without Kept.
        /// </summary>
        [Theory]
        [InlineData(true, "\"Kept\"=\"in\"", "Left")]
        [InlineData(false, "\"Left\"=\"out\"", "Kept")]
        public void KeyExportedFromEachSideHoldsThatSidesValues(bool includeSide, string written, string left)
        {
            // Each side's tree as CreateMSIWrapper.RefreshTrees builds and marks it.
            var keys = PackageContextManager.Instance.GetContext().DiffModel.Registry.RootKeys;
            var side = CreateMsiViewModelHelper.GetRegistryTreeViewItemsFromModel(keys);
            // Marks the tree's items for the chosen side; the IsVisibleIncl flag read below then
            // picks Incl or Excl for the export.
            CreateMsiViewModelHelper.SetVisibleItems(side, includeSide);
            var key = CreateMsiViewModelHelper.FindItemInTreeByPath("HKEY_CURRENT_USER\\Vendor", side);
            var reg = Path.Combine(folder, "key.reg");

            // CreateMsiViewModelHelper.Export's key export, past its save dialog (WPF).
            ((TRegKey)key.DiffFileNode).Export(reg, key.IsVisibleIncl ? IncExcl.Incl : IncExcl.Excl).Dispose();

            var text = File.ReadAllText(reg);
            Assert.Contains("[HKEY_CURRENT_USER\\Vendor]", text);
            Assert.Contains(written, text);
            Assert.DoesNotContain(left, text);
        }

        [Fact]
        public void ExclusionSideKeepsAKeyItsOwnStateShowsWhenTheFilterHidesItsValue()
        {
            // The assignment inside the call both changes DiffFileLocation and supplies the path
            // to write. Here the key itself has incl='0', and so does its one value.
            File.WriteAllText(GeneralConfiguration.DiffFileLocation = Path.Combine(folder, "excl.mgp"), "<diffFile machineArch='x86'><localdrives />" +
                "<registry><key incl='1' path='HKEY_CURRENT_USER'><key incl='0' si='3' path='Vendor'>" +
                "<value incl='0' si='2' name='Added' type='1'>new</value></key></key></registry></diffFile>");
            var side = CreateMsiViewModelHelper.GetRegistryTreeViewItemsFromModel(PackageContextManager.Instance.GetContext().DiffModel.Registry.RootKeys);
            var key = CreateMsiViewModelHelper.FindItemInTreeByPath("HKEY_CURRENT_USER\\Vendor", side);
            // First filter pass with its first argument true; the comment below ties that argument
            // to created items, so the added value shows.
            side[0].TreeViewItemShortNewVisible(true, true, true, false);
            Assert.True(Assert.Single(key.Children).IsVisibleExcl);

            // the filter again without created items: the added value hides, the changed key stays
            side[0].TreeViewItemShortNewVisible(false, true, true, false);

            // With that argument false the value is hidden, but the key stays visible on the
            // exclusion side.
            Assert.False(Assert.Single(key.Children).IsVisibleExcl);
            Assert.True(key.IsVisibleExcl);
        }

        /// <summary>
        /// Each row gives the node to exclude, text the template must keep and text it must lose.
        /// Excluding c:\App\a.exe keeps the directory's "c:\App\",0 entry. Excluding the registry
        /// key drops the entry that holds MACHINE. Excluding c:\App drops only the directory's
        /// entry and keeps a.exe's.
        /// </summary>
        [Theory]
        [InlineData("c:\\App\\a.exe", "\"c:\\App\\\",0", "a.exe")]
        [InlineData("HKEY_LOCAL_MACHINE\\SOFTWARE\\App", "\"c:\\App\\a.exe\",0", "MACHINE")]
        [InlineData("c:\\App", "\"c:\\App\\a.exe\",0", "\"c:\\App\\\",0")]
        public void ExcludedNodeLeavesOnlyItsOwnPermissionsOutOfTheTemplate(string node, string kept, string left)
        {
            // The same rule is attached to three places (the directory, the file and the registry
            // key), so a lost entry shows which node was dropped.
            const string rule = "<rule incl='1' si='2' sid='S-1-5-32-545' rights='FullControl' sddl='(A;;FA;;;BU)' />";
            File.WriteAllText(GeneralConfiguration.DiffFileLocation = Path.Combine(folder, "perms.mgp"), "<diffFile machineArch='x86'><localdrives>" +
                "<dir incl='1' si='3' id='c:' path='c:'><dir incl='1' si='2' id='App' path='App'><file incl='1' si='2' id='a.exe' name='a.exe' /></dir></dir></localdrives>" +
                "<registry><key incl='1' path='HKEY_LOCAL_MACHINE'><key incl='1' si='2' path='SOFTWARE'><key incl='1' si='2' path='App' /></key></key></registry><permissions><localdrives>" +
                "<filedir path='c:\\App\\' type='Directory'>" + rule + "</filedir><filedir path='c:\\App\\a.exe' type='File'>" + rule + "</filedir></localdrives>" +
                "<registry><key path='HKEY_LOCAL_MACHINE\\SOFTWARE\\App' type='RegKey'>" + rule + "</key></registry></permissions></diffFile>");
            var diff = PackageContextManager.Instance.GetContext().DiffModel;
            var permissions = new PermissionsTabWrapper(diff);
            // Paths starting with c: are looked up in the file tree; anything else is looked up in
            // the registry tree.
            var trees = node.StartsWith("c:") ? CreateMsiViewModelHelper.GetFileTreeViewItemsFromModel(diff.LocalDrives.Drives)
                : CreateMsiViewModelHelper.GetRegistryTreeViewItemsFromModel(diff.Registry.RootKeys);
            // The model node supplies the item type and full path that UncheckPermissions needs.
            var excluded = CreateMsiViewModelHelper.FindItemInTreeByPath(node, trees).DiffFileNode;

            // What TreeViewItemShortNew.IsIncluded = false does with the editor open.
            permissions.UncheckPermissions(excluded.ItemType, excluded.FullPath);

            var template = diff.Permissions.InfFile();
            Assert.Contains(kept, template);
            Assert.DoesNotContain(left, template);
        }

        [Fact]
        public void VariableGridKeepsAnExcludedVariableOutAndTakesInACreatedOne()
        {
            // One machine variable, Left, with incl='0', so the grid should show it unchecked.
            File.WriteAllText(GeneralConfiguration.DiffFileLocation = Path.Combine(folder, "env.mgp"), "<diffFile machineArch='x86'><localdrives /><registry />" +
                "<env_vars><machine><var id='left' name='Left' si='2' incl='0'><case si='1'>out</case></var></machine><user /></env_vars></diffFile>");
            var diff = PackageContextManager.Instance.GetContext().DiffModel;
            var tab = new SystemResourcesTabWrapper(diff);
            // Starts a new variable; the name and value are then filled in as the grid's entry
            // boxes would be.
            tab.AddEnvVarCommand.Execute(null);
            tab.NameNewEnvVar = "Added";
            tab.ValueNewEnvVar = "in";

            Assert.False(Assert.Single(tab.EnvVariables).IsChecked); // the grid reads the box
            // Once created, the new row should sit beside Left, which stays excluded in the model,
            // and the new-variable mode should be off.
            tab.CreateNewEnvVarCommand.Execute(null);

            Assert.False(diff.EnvironmentVariables.Machine[0].IsIncluded);
            Assert.False(tab.NewEnvVar);
            var created = Assert.Single(tab.EnvVariables, variable => variable.Name == "Added");
            Assert.Equal((int)EnvironmentVariableItemWrapper.VariablesTypes.Machine, created.SelectedType);
            // Removing the created row's model item leaves just Left in the machine list.
            created.ModelItem.RemoveFromModel(); // DeleteEnvVar's step for each row, past its grid and question (WPF)
            Assert.Single(diff.EnvironmentVariables.Machine);
        }

        [Fact]
        public void LoadedNetworkDriveIsNotReportedChanged()
        {
            // One mapped drive, Z:, with an incl of 1 and a UNC location.
            File.WriteAllText(GeneralConfiguration.DiffFileLocation = Path.Combine(folder, "drive.mgp"), "<diffFile machineArch='x86'><localdrives /><registry />" +
                "<mappedNetworkDrives><drive id='z' name='Z:' si='2' incl='1' location='\\\\server\\share' /></mappedNetworkDrives></diffFile>");
            var tab = new SystemResourcesTabWrapper(PackageContextManager.Instance.GetContext().DiffModel);

            // Expects one resource group with one child, whose first parameter holds the location;
            // loading alone must not set IsDataChanged.
            Assert.Equal("\\\\server\\share", Assert.Single(Assert.Single(tab.SystemResources).Children).Parametres[0].Value);
            Assert.False(tab.IsDataChanged);
        }

        [Fact]
        public void CancelTakesOutAVariableCreatedSinceTheLastSave()
        {
            // A single included machine variable, Kept, which the saved project already holds.
            File.WriteAllText(GeneralConfiguration.DiffFileLocation = Path.Combine(folder, "cancel.mgp"), "<diffFile machineArch='x86'><localdrives /><registry />" +
                "<env_vars><machine><var id='kept' name='Kept' si='2' incl='1'><case si='1'>in</case></var></machine><user /></env_vars></diffFile>");
            var diff = PackageContextManager.Instance.GetContext().DiffModel;
            var tab = new SystemResourcesTabWrapper(diff);
            tab.AddEnvVarCommand.Execute(null);
            tab.NameNewEnvVar = "Added";
            tab.ValueNewEnvVar = "new";
            tab.CreateNewEnvVarCommand.Execute(null);

            // Cancel should take the variable created since the last save out of both the grid and
            // the model, leaving only Kept.
            tab.CancelChangesCommand.Execute(null);

            Assert.Equal("Kept", Assert.Single(tab.EnvVariables).Name);
            Assert.Equal("Kept", Assert.Single(diff.EnvironmentVariables.Machine).Name);
        }

        [Fact]
        public void ServiceStartTypeThatIsNotANumberLeavesTheStartModeAsItWas()
        {
            // One service whose start mode is Manual.
            File.WriteAllText(GeneralConfiguration.DiffFileLocation = Path.Combine(folder, "service.mgp"), "<diffFile machineArch='x86'><localdrives /><registry />" +
                "<services><service id='svc' name='Svc' si='2' incl='1' startMode='Manual' /></services></diffFile>");
            var diff = PackageContextManager.Instance.GetContext().DiffModel;
            // A parent group is built by hand with its own Children collection, because the
            // service item below is added under it.
            var services = new SystemResourcesItem(SystemResourcesItem.SystemResourceType.Service, "Services", "Services", new SystemResourcesTabWrapper(diff))
            {
                Children = new MSIGeneratorWPF.Collections.DispatchedObservableCollection<SystemResourcesItem>()
            };
            // The service's item takes the model's first service and the group as its parent.
            var service = new SystemResourcesItem(diff.Services[0], services);
            services.Children.Add(service);

            // Parameter 3 holds the start mode; the text Auto is not a number, so StartMode is
            // expected to stay Manual.
            service.Parametres[3].Value = "Auto";

            Assert.Equal(BusinessLayer.DiffModel.Service.StartModeType.Manual, diff.Services[0].StartMode);
            // The numeric text 2 is expected to set StartMode to Auto.
            service.Parametres[3].Value = "2";
            Assert.Equal(BusinessLayer.DiffModel.Service.StartModeType.Auto, diff.Services[0].StartMode);
        }
    }
}
