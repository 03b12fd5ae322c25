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
    }
}
