/*
 * Checks the shared BusinessLayer.Common services the way the program calls them: text lookups,
 * profile save and load, log events sent through an MVVM Light messenger, AppX manifest
 * serialisation, and the regular-expression rules for snapshot files and shortcuts. Tests that
 * change static configuration (the current profile, the INI rule list, the profile's shortcut
 * rules) copy it first and restore it in a finally block, so later tests see the original values.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using BusinessLayer.Common;
using BusinessLayer.Common.AppX.Manifest;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.Utils;
using GalaSoft.MvvmLight.Messaging;
using Xunit;

namespace BusinessLayer.Tests
{
    /// <summary>
    /// The BusinessLayer.Common layer as the program uses it: texts from the shipped table,
    /// profiles, log events, the AppX manifest, and the rules they rest on.
    /// </summary>
    public class CommonLayerTests
    {
        [Fact]
        public void TextKeyResolvesFromTheShippedTable()
        {
            Assert.Equal("MSI Generator", Messages.GetText("APP_NAME"));
            Assert.Contains("setup.msi", string.Format(Messages.GetText("CAN_NOT_OPEN_FILE"), "setup.msi"));
            // An unknown key gives an empty string, not an exception or the key itself.
            Assert.Equal(string.Empty, Messages.GetText("NO_SUCH_TEXT_KEY"));
        }

        [Fact]
        public void ProfileSavedAndLoadedKeepsItsSettings()
        {
            string name = "test-" + Guid.NewGuid().ToString("N");
            string path = Path.Combine(GeneralConfiguration.ProfilesFolder, name + ".profile");
            // Copies the shipped default profile under a unique name, so saving never touches the
            // default file.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles", "default.profile"), path);
            var previous = ProfileConfiguration.CurrentProfile;
            try
            {
                // Constructing a profile makes it the current one, which is why the previous
                // profile is kept and restored.
                var profile = new ProfileConfiguration(name);
                Assert.Same(profile, ProfileConfiguration.CurrentProfile);
                profile.CodePage = 1251;
                profile.IniFileMode = MsiGenerator.Configuration.Enums.IniFileMode.Extract;
                profile.TransformUpdateOptions[TransformUpdate.Features] = false;
                // Save is static and writes the current profile, here the one just created.
                ProfileConfiguration.Save();

                var loaded = new ProfileConfiguration(name);
                Assert.Equal(1251, loaded.CodePage);
                Assert.Equal(MsiGenerator.Configuration.Enums.IniFileMode.Extract, loaded.IniFileMode);
                Assert.False(loaded.TransformUpdateOptions[TransformUpdate.Features]);
                // Settings that were not changed keep the default profile's values after the round
                // trip.
                Assert.True(loaded.TransformUpdateOptions[TransformUpdate.AddOrDropFiles]);
                Assert.Contains(loaded.Properties, property => property.Name == "ALLUSERS" && property.Value == "1");
            }
            finally
            {
                ProfileConfiguration.SetCurrentPropfile(previous);
                File.Delete(path);
            }
        }

        [Fact]
        public void MissingProfileFileIsReported()
        {
            Assert.Throws<FileNotFoundException>(() => new ProfileConfiguration("no-such-profile-" + Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public void LogEventSentIsReceivedWithItsLevel()
        {
            // A private Messenger keeps this registration away from the program's default
            // instance.
            var messenger = new Messenger();
            CreateMsiLogEvent received = null;
            messenger.Register<CreateMsiLogEvent>(this, message => received = message);

            messenger.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.ERROR, "Table File", "details"));

            Assert.Equal(BasicLogEvent.LogType.Error, received.Type);
            Assert.Equal("Table File", received.Step);
        }

        [Fact]
        public void ManifestSerialisesToTheSchemasXml()
        {
            var package = new Package
            {
                Identity = new Identity { Name = "App", Version = "1.0.0.0", Publisher = "CN=Test", ProcessorAppxArchitectureEnum = AppxArchitectureEnum.x64 },
                Capabilities = new Capabilities { Capability = new[] { new Capability { Name = "runFullTrust" }, new Capability { Name = "internetClient" } } },
                Applications = new[]
                {
                    new Application
                    {
                        Id = "App",
                        VisualElements = new VisualElements { DisplayName = "App" },
                        Extensions = new[] { new Extension { Category = ApplicationExtensionCategory.fileTypeAssociation, Item = new FileTypeAssociation { Name = "txt", SupportedFileTypes = new[] { new FileTypeAssociationFileType { Value = ".txt" } } } } }
                    }
                }
            };
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                // Empty XmlSerializerNamespaces are passed, yet the test expects the elements to
                // carry the manifest namespaces.
                new TSerializer<Package>().Save(package, file, new XmlSerializerNamespaces(), System.Text.Encoding.UTF8);
                XElement root = XDocument.Load(file).Root;

                XNamespace foundation = ManifestNamespaces.Foundation, uap = ManifestNamespaces.Uap, rescap = ManifestNamespaces.Rescap;
                Assert.Equal(foundation + "Package", root.Name);
                Assert.Equal("x64", (string)root.Element(foundation + "Identity").Attribute("ProcessorArchitecture"));
                // Each capability goes into the namespace of its kind, foundation ones first.
                var capabilities = root.Element(foundation + "Capabilities").Elements().ToList();
                // internetClient lands in foundation and runFullTrust in rescap, with the
                // foundation entry first even though runFullTrust comes first in the array.
                Assert.Equal(new XName[] { foundation + "Capability", rescap + "Capability" }, capabilities.Select(element => element.Name));
                var extension = root.Descendants(uap + "Extension").Single();
                // The enum member is written with a "windows." prefix.
                Assert.Equal("windows.fileTypeAssociation", (string)extension.Attribute("Category"));
                Assert.Equal(".txt", extension.Descendants(uap + "FileType").Single().Value);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void FileRegExpListsIncludeAndExclude()
        {
            // IniFileRegExps is static, so its contents are copied here and restored afterwards.
            var rules = SnapshotConfiguration.IniFileRegExps;
            var saved = rules.ToList();
            try
            {
                rules.Clear();
                rules.Add(new RegExpData(true, "FileExtention", @"^\.ini$", "INI files"));
                rules.Add(new RegExpData(false, "FileName", "^desktop", "Explorer's own"));

                // The inclusion rule matches the .ini extension.
                Assert.True(SnapshotConfiguration.CheckFileRegExp("ini", "app.ini", ".ini"));
                // The name matches both rules, and the exclusion wins.
                Assert.False(SnapshotConfiguration.CheckFileRegExp("ini", "desktop.ini", ".ini"));
                // A file that no inclusion rule matches is rejected.
                Assert.False(SnapshotConfiguration.CheckFileRegExp("ini", "app.txt", ".txt"));
            }
            finally
            {
                rules.Clear();
                rules.AddRange(saved);
            }
        }

        [Fact]
        public void ShortcutRulesOfTheProfileDecideWhichShortcutsStay()
        {
            var profile = ProfileConfiguration.CurrentProfile;
            var saved = profile.ShortcutRegExps.ToList();
            try
            {
                profile.ShortcutRegExps.Clear();
                // The exclusion pattern "." matches every path, and the inclusion rule lets paths
                // containing "Keep" back in.
                profile.ShortcutRegExps.Add(new ProfileConfiguration.ShortcutRegExp { AppliedTo = AppliedToTypeForShotcuts.Desktop, Incl = "Exclusion", RegExp = "." });
                profile.ShortcutRegExps.Add(new ProfileConfiguration.ShortcutRegExp { AppliedTo = AppliedToTypeForShotcuts.Desktop, Incl = "Inclusion", RegExp = "Keep" });

                Assert.False(profile.CheckShortcutRegExp(AppliedToTypeForShotcuts.Desktop, @"C:\Users\Public\Desktop\App.lnk"));
                Assert.True(profile.CheckShortcutRegExp(AppliedToTypeForShotcuts.Desktop, @"C:\Users\Public\Desktop\Keep.lnk"));
                // Rules apply only to their own shortcut location, so with no QuickLaunch rules
                // this shortcut stays.
                Assert.True(profile.CheckShortcutRegExp(AppliedToTypeForShotcuts.QuickLaunch, @"C:\Quick Launch\App.lnk"));
            }
            finally
            {
                profile.ShortcutRegExps.Clear();
                profile.ShortcutRegExps.AddRange(saved);
            }
        }
    }
}
