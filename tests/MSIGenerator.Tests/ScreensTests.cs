using System;
using System.IO;
using System.Linq;
using BusinessLayer.Configurations;
using MSIGeneratorWPF;
using MSIGeneratorWPF.BAL.Wrappers;
using Xunit;

namespace MSIGenerator.Tests
{
    /// <summary>
    /// The generator's screens through their view models (their windows need WPF, which Mono lacks:
    /// the pool makes the view model, then the window fails to load).
    /// </summary>
    public class ScreensTests : IDisposable
    {
        private readonly string profiles = Path.Combine(Path.GetTempPath(), "profiles-" + Guid.NewGuid().ToString("N"));
        private readonly string shippedProfiles = GeneralConfiguration.ProfilesFolder;

        public ScreensTests()
        {
            Directory.CreateDirectory(profiles);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles", "default.profile"), Path.Combine(profiles, "default.profile"));
            GeneralConfiguration.ProfilesFolder = profiles;
            GeneralConfiguration.DefaultProfileName = "default";
        }

        public void Dispose()
        {
            Pools.Wrappers.Clear();
            GeneralConfiguration.ProfilesFolder = shippedProfiles;
            Directory.Delete(profiles, true);
        }

        internal static void Open(Action open)
        {
            try
            {
                open();
            }
            catch (Exception ex) when (ex is TypeLoadException || ex is FileNotFoundException || ex is BadImageFormatException)
            {
                // Pools.Show and the windows need WPF, which Mono lacks
            }
        }

        [Fact]
        public void SettingsAddAndCopyAProfileOnDisk()
        {
            Open(() => Pools.Create(FormName.Configuration));
            var settings = Assert.IsType<ConfigurationWrapper>(Pools.GetWrapper(FormName.Configuration));

            Open(() => settings.AddProfileCommand.Execute(null));
            Open(() => Pools.Create(FormName.ProfileSettings)); // what the command's Pools.Show does first
            var added = Assert.IsType<ProfileSettingsWrapper>(Pools.GetWrapper(FormName.ProfileSettings));
            added.ProfileName = "Added";
            added.ShortcutRegExps.Add(new MSIGeneratorWPF.BAL.RegularExpression(BusinessLayer.Common.RegExpType.Shortcuts, "Exclusion", "Desktop", "uninstall", string.Empty));
            added.Persist(); // Save, as the window's Save button does before it closes
            Pools.Wrappers.Remove(FormName.ProfileSettings);
            Assert.True(File.Exists(Path.Combine(profiles, "Added.profile")));

            settings.ConfigModel.SelectedProfile = settings.ConfigModel.Profiles.Single(profile => profile.Name == "Added");
            Open(() => settings.CopyProfileCommand.Execute(null));
            Open(() => Pools.Create(FormName.ProfileSettings));
            var copied = Assert.IsType<ProfileSettingsWrapper>(Pools.GetWrapper(FormName.ProfileSettings));
            copied.ProfileName = "Copied";
            copied.Persist();

            Assert.Contains("uninstall", File.ReadAllText(Path.Combine(profiles, "Copied.profile")));
            Assert.Contains("uninstall", File.ReadAllText(Path.Combine(profiles, "Added.profile")));
            Assert.Equal(new[] { "Added", "Copied", "default" }, settings.ConfigModel.Profiles.Select(profile => profile.Name).OrderBy(name => name));
        }

        [Fact]
        public void ExclusionListEditorSavesEveryRuleOfTheList()
        {
            // The middle rule carries only the attributes the capture's filter reads (action, resource, location, name).
            var list = Path.Combine(profiles, "base.exl");
            File.WriteAllText(list, "<excl_incl priority='0'><items>" +
                "<item action='Exclusion' resource='directory' location='c:\\temp' name='' value='' location_text='c:\\temp' name_text='' value_text='' />" +
                "<item action='Exclusion' resource='file' location='.*' name='^Readme\\.TXT$' />" +
                "<item action='Inclusion' resource='registry' location='HKEY_CURRENT_USER\\Software\\Vendor' name='' value='' location_text='HKEY_CURRENT_USER\\Software\\Vendor' name_text='' value_text='' />" +
                "</items></excl_incl>");
            Open(() => Pools.Create(FormName.Configuration));
            var settings = Assert.IsType<ConfigurationWrapper>(Pools.GetWrapper(FormName.Configuration));
            settings.ConfigModel.ExclusionFolder = profiles;
            settings.ConfigModel.UpdateExcList();
            settings.ConfigModel.SelectedExcList = settings.ConfigModel.ExcLists.Single();

            Open(() => settings.EditExcCommand.Execute(null));
            Open(() => Pools.Create(FormName.StandardExclusionFileAddEdit)); // what the command's Pools.Show does first
            var editor = Assert.IsType<StandardExclusionFileEditWrapper>(Pools.GetWrapper(FormName.StandardExclusionFileAddEdit));
            editor.Flush(); // the window's Save

            var rules = System.Xml.Linq.XDocument.Load(list).Descendants("item");
            Assert.Equal(new[] { "directory", "file", "registry" }, rules.Select(rule => (string)rule.Attribute("resource")));
            Assert.Equal("^Readme\\.TXT$", (string)rules.ElementAt(1).Attribute("name"));
        }

        [Fact]
        public void MergeModuleCheckListsThePoolModuleHoldingACapturedFile()
        {
            // A pool folder holding shared.msm (msibuild), which installs app.dll; a project that captured app.dll.
            var pool = Path.Combine(profiles, "pool");
            Directory.CreateDirectory(pool);
            File.WriteAllText(Path.Combine(pool, "Directory.idt"), "Directory\tDirectory_Parent\tDefaultDir\r\ns72\tS72\tl255\r\nDirectory\tDirectory\r\nTARGETDIR\t\tSourceDir\r\n");
            File.WriteAllText(Path.Combine(pool, "Component.idt"), "Component\tComponentId\tDirectory_\tAttributes\tCondition\tKeyPath\r\ns72\tS38\ts72\ti2\tS255\tS72\r\nComponent\tComponent\r\nShared\t\tTARGETDIR\t0\t\t\r\n");
            File.WriteAllText(Path.Combine(pool, "File.idt"), "File\tComponent_\tFileName\tFileSize\tVersion\tLanguage\tAttributes\tSequence\r\ns72\ts72\tl255\ti4\tS72\tS20\tI2\ti2\r\nFile\tFile\r\napp.dll\tShared\tapp.dll\t7\t\t\t\t1\r\n");
            var msibuild = new System.Diagnostics.ProcessStartInfo("msibuild", "shared.msm -i Directory.idt Component.idt File.idt -s Shared Vendor ;1033 " + Guid.NewGuid().ToString("B").ToUpper()) { WorkingDirectory = pool, UseShellExecute = false };
            using (var process = System.Diagnostics.Process.Start(msibuild))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            Directory.CreateDirectory(Path.Combine(profiles, "app", "files"));
            File.WriteAllText(Path.Combine(profiles, "app", "files", "app.dll"), "library");
            File.WriteAllText(Path.Combine(profiles, "app", "app.mgp"), "<diffFile machineArch='x86'><targetconfig><customdirs /></targetconfig><localdrives>" +
                "<dir incl='1' si='3' id='c:' path='c:'><file incl='1' si='2' id='app.dll' name='app.dll' cp='.\\files\\app.dll' /></dir></localdrives></diffFile>");

            // The profile window's Merge modules tab: the switch and the pool location, saved (the window's close needs WPF).
            ProfileConfiguration.SetCurrentPropfile(null); // this test's default profile, not one an earlier test read
            var profile = Assert.IsType<ProfileSettingsWrapper>(Pools.GetWrapper(FormName.ProfileSettings));
            profile.PoolLocation.Location = pool;
            profile.AddPoolLocationCommand.Execute(null);
            profile.ScanForMsm = true;
            Open(() => profile.SaveCommand.Execute(null));
            ProfileConfiguration.Save(); // as the settings window's Save rewrites the current profile
            Pools.Wrappers.Remove(FormName.ProfileSettings);

            // The editor's open reads the view model the pool holds, read back with the profile. MsmChecker.FindMsm's steps
            // over its enabled pool locations (its FoundMsmItem holds a WPF ListCollectionView, which Mono can't load):
            var held = Assert.IsType<ProfileSettingsWrapper>(Pools.GetWrapper(FormName.ProfileSettings));
            Assert.True(held.ScanForMsm);
            var modules = new BusinessLayer.MsmPool.MsmPoolCollection(held.MsmPoolList.Where(item => item.IsEnabled).Select(item => item.Path).ToList(), null);
            modules.Load();
            GeneralConfiguration.DiffFileLocation = Path.Combine(profiles, "app", "app.mgp");

            var found = new BusinessLayer.MsiMsmCompare().FindMsmItemsFromDiff(modules, System.Xml.Linq.XDocument.Load(GeneralConfiguration.DiffFileLocation));

            Assert.Equal("shared.msm", Assert.Single(found).Name);
        }
    }
}
