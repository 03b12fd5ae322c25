using System;
using System.IO;
using BusinessLayer;
using BusinessLayer.Configurations;
using BusinessLayer.TreeProcessing.ImportExport;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.DataModels;
using MSIGeneratorWPF.BAL.Wrappers;
using Xunit;

namespace MSIGenerator.Tests
{
    /// <summary>
    /// The project editor's registry tab as CreateMSIWrapper builds it (the editor's root view model
    /// itself needs WPF types, which Mono lacks): the include and exclusion sides.
    /// </summary>
    public class ProjectEditorTabsTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "editor-" + Guid.NewGuid().ToString("N"));

        public ProjectEditorTabsTests()
        {
            Directory.CreateDirectory(folder);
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

        [Theory]
        [InlineData(true, "\"Kept\"=\"in\"", "Left")]
        [InlineData(false, "\"Left\"=\"out\"", "Kept")]
        public void KeyExportedFromEachSideHoldsThatSidesValues(bool includeSide, string written, string left)
        {
            // Each side's tree as CreateMSIWrapper.RefreshTrees builds and marks it.
            var keys = PackageContextManager.Instance.GetContext().DiffModel.Registry.RootKeys;
            var side = CreateMsiViewModelHelper.GetRegistryTreeViewItemsFromModel(keys);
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
    }
}
