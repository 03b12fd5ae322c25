using System;
using System.IO;
using BusinessLayer;
using BusinessLayer.Configurations;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;
using Xunit;

namespace MSIGenerator.Tests
{
    /// <summary>
    /// The project editor's application tab (ApplicationTabWrapper, as CreateMSIWrapper makes it; the
    /// editor's root view model itself needs WPF types, which Mono lacks): the package type chosen on
    /// the tab is the one CreatePackage builds.
    /// </summary>
    public class ProjectEditorTabsTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "editor-" + Guid.NewGuid().ToString("N"));
        private readonly PackageType packageType = GeneralConfiguration.PackageType;

        public ProjectEditorTabsTests()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "diff.mgp"), "<diffFile machineArch='x86'><localdrives /><registry /></diffFile>");
            GeneralConfiguration.DiffFileLocation = Path.Combine(folder, "diff.mgp");
            GeneralConfiguration.ProfilesFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles");
            GeneralConfiguration.DefaultProfileName = "default";
            GeneralConfiguration.PackageType = PackageType.Msi;
        }

        public void Dispose()
        {
            GeneralConfiguration.PackageType = packageType;
            Directory.Delete(folder, true);
        }

        [Fact]
        public void PackageTypeChosenOnTheApplicationTabIsBuiltAndShownAgain()
        {
            var tab = new ApplicationTabWrapper();
            Assert.True(tab.IsMsiChecked);

            tab.IsAppXChecked = true; // the AppX / MSIX radio button
            Assert.Equal(PackageType.AppX, GeneralConfiguration.PackageType); // what CreatePackage switches on

            var reopened = new ApplicationTabWrapper(); // the project opened again
            Assert.True(reopened.IsAppXChecked);
            Assert.Equal(PackageType.AppX, GeneralConfiguration.PackageType);
        }
    }
}
