using System;
using System.IO;
using BusinessLayer.Common;
using BusinessLayer.Configurations;
using MSIGeneratorWPF;
using MSIGeneratorWPF.BAL.Wrappers;
using Xunit;

namespace MSIGenerator.Tests
{
    /// <summary>
    /// The view models the form pool holds for their callers, as the program joins them (the
    /// windows need WPF, which Mono lacks: the pool makes the view model, then the window fails).
    /// </summary>
    public class PoolsTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "pools-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Pools.Wrappers.Clear();
            GeneralConfiguration.DiffFileLocation = null;
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void RegularExpressionListOpenedFromTheSettingsHoldsItsRules()
        {
            ScreensTests.Open(() => Pools.Create(FormName.Configuration));
            var settings = Assert.IsType<ConfigurationWrapper>(Pools.GetWrapper(FormName.Configuration));

            ScreensTests.Open(() => settings.IniFilesRegExpCommand.Execute(null));

            var list = Assert.IsType<RegularExpressionListWrapper>(Pools.GetWrapper(FormName.RegularExpressionList));
            Assert.Same(settings.ConfigModel.IniFileRegExps, list.RegExps);
            Assert.Equal(RegExpType.IniFile, list.FormType);
        }

        [Fact]
        public void NewProjectsTemplateOpensAsAnEmptyProject()
        {
            // CreateNewMgp past its name box (the box's and the editor's view models need WPF): the
            // shipped template copied to <packages>/App/App.mgp, then read as the editor reads it.
            var path = Path.Combine(folder, "App", "App.mgp");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(GeneralConfiguration.NewMgpTemplatePath, path, true);
            GeneralConfiguration.DiffFileLocation = path;

            var project = PackageContextManager.Instance.GetContext().DiffModel;

            Assert.Empty(project.LocalDrives.Drives);
            Assert.Empty(project.Registry.RootKeys);
        }
    }
}
