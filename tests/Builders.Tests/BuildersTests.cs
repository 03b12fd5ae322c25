/*
 * Runs the package builders end to end on one small capture. MakeDiff writes real source files
 * into a fresh temporary folder and builds a DiffFile whose file tree, firewall registry value and
 * AppX properties point at them. Each test hands that diff to a converter, parser or mapper and
 * checks the files, XML, registry values or errors that come out. The AppX tests call
 * ValidatePackagePropertiesAndBuildFileSystem before GenerateManifestFile and CreateAppInstaller.
 * GeneralConfiguration is static and shared by every test, so MakeDiff and the App-V import test
 * set the fields they rely on themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AppV5Builder;
using AppXBuilder;
using AppXBuilder.Mapper;
using BusinessLayer;
using BusinessLayer.Common;
using BusinessLayer.Common.AppX;
using BusinessLayer.Common.AppX.Manifest;
using BusinessLayer.Common.BaseConverter;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.DiffModel.AppX;
using BusinessLayer.TreeProcessing.ImportExport;
using Microsoft.Win32;
using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;
using Xunit;

namespace Builders.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so root names a fresh folder per test and Dispose
    /// removes it after that test.
    /// </summary>
    public class BuildersTests : IDisposable
    {
        /// <summary>
        /// The registry path of the captured firewall rule values; MakeDiff puts one rule under it
        /// for FirewallRulesParser to read.
        /// </summary>
        private const string FirewallKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules";
        private readonly string root = Path.Combine(Path.GetTempPath(), "builders-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// Writes a source file under root\capture, creating the folder first, and returns its path
        /// for use as a captured file's SourcePath or a logo path, so the converters copy real
        /// bytes from disk.
        /// </summary>
        private string WriteFile(string name, string text)
        {
            string path = Path.Combine(root, "capture", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A capture: C:\Program Files\App\app.exe and readme.txt, one firewall rule value, and the
        /// application with its logos.
        /// </summary>
        private DiffFile MakeDiff()
        {
            // GeneralConfiguration is static and outlives the test instance, so each call points
            // DiffFileLocation at this test's folder instead of leaving an earlier test's value.
            Directory.CreateDirectory(root);
            GeneralConfiguration.DiffFileLocation = Path.Combine(root, "app.mgp");
            var diff = new DiffFile { Architecture = MachineArchitecture.x64, LocalDrives = new TLocalDrives(), Registry = new TRegistry() };

            // The captured tree is C:\Program Files\App; it matches ApplicationRootFolder below,
            // so app.exe and readme.txt belong at the package root rather than in a VFS folder.
            var drive = new TDirectory("C:");
            diff.LocalDrives.Drives.Add(drive);
            var app = drive.AddDirectory(new TDirectory("Program Files")).AddDirectory(new TDirectory("App"));
            app.AddFile(new TFile { Name = "app.exe", SourcePath = WriteFile("app.exe", "program"), IsIncluded = true });
            app.AddFile(new TFile { Name = "readme.txt", SourcePath = WriteFile("readme.txt", "read me"), IsIncluded = true });

            // The value text is in the pipe-separated rule format; the parser test expects Dir=In,
            // Protocol=6 (TCP), Profile=Private, LPort=8080 and App= to come back as direction,
            // protocol, profile, port and executable.
            diff.Registry.GetOrCreateKey(FirewallKey).Values.Add(new TRegValue
            {
                Name = "{rule}", Text = @"v2.10|Action=Allow|Active=TRUE|Dir=In|Protocol=6|Profile=Private|LPort=8080|App=C:\Program Files\App\app.exe|Name=App|",
                IsIncluded = true
            });

            var props = diff.AppXProperties;
            props.AppName = "Contoso.App";
            props.AppDisplayName = "Contoso App";
            props.Publisher = "CN=Contoso";
            props.PublisherDisplayName = "Contoso";
            props.AppDescription = "App";
            props.Version = "1.2.3.0";
            props.ApplicationRootFolder = @"C:\Program Files\App";
            props.Scale100LogoSettings.LogoFilePath = WriteFile("logo.png", "png");
            props.AppInstaller = new AppInstallerProperties { PublishUrl = "https://example.test/", DownloadUrl = "https://example.test/files/" };

            // FullPath lies under the root folder, so the manifest names the executable as the
            // bare app.exe; with a root of C:\Tools it becomes VFS\ProgramFilesX64\App\app.exe
            // instead.
            var application = new AppxApplication("App") { FullPath = @"C:\Program Files\App\app.exe" };
            // These source logos are expected under Assets\App in the package, named by tile and
            // scale, such as Square44x44Logo.scale-100.png.
            application.Scale100LogoSettings.SetAppListLogo44x44(WriteFile("app44.png", "png"));
            application.Scale100LogoSettings.SetMediumLogo150x150(WriteFile("app150.png", "png"));
            props.Applications = new List<AppxApplication> { application };
            return diff;
        }

        /// <summary>
        /// Turns '/' into '\' so expected paths can be written in Windows form whichever separator
        /// the code under test joined with.
        /// </summary>
        private static string Normalize(string path) => path.Replace('/', '\\');

        [Fact]
        public void AppXConverterLaysOutPackageAndWritesManifestAndAppInstaller()
        {
            var diff = MakeDiff();
            string output = Path.Combine(root, "Output");
            var converter = new MgpToAppXConverter(diff, output, new System.Threading.CancellationTokenSource());

            // Below Windows 10 1607 the package properties are refused (this host is not Windows).
            Assert.Throws<Exception>(() => converter.ValidatePackageProperties());

            // The test expects this combined call to lay out PackageRoot even though
            // ValidatePackageProperties alone threw just above.
            converter.ValidatePackagePropertiesAndBuildFileSystem();
            string packageRoot = Path.Combine(output, MgpToAppXConverter.PackageRootFolderName);
            Assert.Equal("program", File.ReadAllText(Path.Combine(packageRoot, "app.exe")));
            Assert.True(File.Exists(Path.Combine(packageRoot, "readme.txt")));

            // Runs after the file system is built and returns the path of the manifest it wrote,
            // which is read with the Windows 10 foundation namespace.
            string manifestPath = converter.GenerateManifestFile(AppxArchitectureEnum.x64, Path.Combine(output, "Manifest_x64.xml"));
            var manifest = XDocument.Load(manifestPath).Root;
            XNamespace ns = "http://schemas.microsoft.com/appx/manifest/foundation/windows10";
            var identity = manifest.Element(ns + "Identity");
            Assert.Equal("Contoso.App", (string)identity.Attribute("Name"));
            Assert.Equal("1.2.3.0", (string)identity.Attribute("Version"));
            Assert.Equal("x64", (string)identity.Attribute("ProcessorArchitecture"));
            var application = manifest.Element(ns + "Applications").Element(ns + "Application");
            Assert.Equal("App", (string)application.Attribute("Id"));
            Assert.Equal("app.exe", (string)application.Attribute("Executable"));
            Assert.True(File.Exists(Path.Combine(packageRoot, "Assets", "App", "Square44x44Logo.scale-100.png")));

            // Only the x64 package is listed, so one .appinstaller named after AppName and
            // architecture is expected; the .msix file is never created, and the call is expected
            // to succeed without it.
            var packages = new List<PackageArchitectureInfo> { new PackageArchitectureInfo { Architecture = AppxArchitectureEnum.x64, PackageFilePath = Path.Combine(output, "Contoso.App_x64.msix") } };
            converter.CreateAppInstaller(null, packages);
            var appInstaller = XDocument.Load(Path.Combine(output, "Contoso.App_x64.appinstaller")).Root;
            Assert.Equal("https://example.test/Contoso.App_x64.appinstaller", (string)appInstaller.Attribute("Uri"));
            Assert.Equal("https://example.test/files/Contoso.App_x64.msix", (string)appInstaller.Elements().First(e => e.Name.LocalName == "MainPackage").Attribute("Uri"));
        }

        [Fact]
        public void AppXBuildStopsWhenACapturedFileIsNotCopied()
        {
            var diff = MakeDiff();
            // Removing a source file leaves the capture pointing at nothing; the build is expected
            // to throw rather than leave readme.txt out of the package.
            File.Delete(Path.Combine(root, "capture", "readme.txt"));
            var converter = new MgpToAppXConverter(diff, Path.Combine(root, "Output"), new System.Threading.CancellationTokenSource());

            Assert.Throws<Exception>(() => converter.ValidatePackagePropertiesAndBuildFileSystem());
        }

        [Fact]
        public void AppXPackageFilesOutsideTheApplicationRootGoToTheirVfsFolders()
        {
            var diff = MakeDiff();
            // Moving the root away from C:\Program Files\App makes app.exe an outside file, placed
            // by architecture: on x64 plain Program Files maps to VFS\ProgramFilesX64.
            diff.AppXProperties.ApplicationRootFolder = @"C:\Tools";
            string output = Path.Combine(root, "Output");
            var converter = new MgpToAppXConverter(diff, output, new System.Threading.CancellationTokenSource());
            converter.ValidatePackagePropertiesAndBuildFileSystem();
            Assert.True(File.Exists(Path.Combine(output, "PackageRoot", "VFS", "ProgramFilesX64", "App", "app.exe")));

            var manifest = XDocument.Load(converter.GenerateManifestFile(AppxArchitectureEnum.x64, Path.Combine(output, "m.xml"))).Root;
            var application = manifest.Descendants().First(e => e.Name.LocalName == "Application");
            Assert.Equal(@"VFS\ProgramFilesX64\App\app.exe", Normalize((string)application.Attribute("Executable")));
        }

        [Fact]
        public void AppVBuildEndsInTheLicenceRefusalReportedAsProgress()
        {
            var diff = MakeDiff();
            // Names the App-V output, so the absence of App.appv can be checked below.
            diff.AppVGenerator.Appv5PackageName = "App";
            var converter = new MgpToLibVConverter(diff, Path.Combine(root, "appv"));
            var messages = new List<ConversionProgressEventArgs>();
            converter.ConversionProgressChanged += (s, e) => messages.Add(e);

            // The conversion is expected both to throw and to have reported exactly one Error
            // message; "licen" matches both licence and license.
            Assert.ThrowsAny<Exception>(() => converter.ConvertPackage());
            var error = messages.Single(m => m.MessageType == ProgressMessageType.Error);
            Assert.Contains("licen", error.ConversionStep, StringComparison.OrdinalIgnoreCase);
            Assert.False(File.Exists(Path.Combine(root, "appv", "App.appv")));
        }

        [Fact]
        public void AppVImportEndsInTheLicenceRefusalAndKeepsNoPackage()
        {
            // The file's text is no App-V package; the licence check is expected to throw before
            // the content matters.
            string appv = WriteFile("App.appv", "not read past the licence gate");
            // AppvPackage is static, so it is cleared first; it must still be null after the
            // refused import, showing no package was kept.
            GeneralConfiguration.AppvPackage = null;

            Assert.Throws<Lorvevo.LibV.Exceptions.LicenseException>(() => new AppVToDiffFileConverter().Convert(appv, Path.Combine(root, "App.mgp")));
            Assert.Null(GeneralConfiguration.AppvPackage);
        }

        [Fact]
        public void FirewallRulesParserTurnsCapturedRulesIntoManifestRules()
        {
            var rules = new FirewallRulesParser(MakeDiff()).GetFirewallRules();

            // One executable entry holding one rule is expected for the single captured value.
            var rule = Assert.Single(Assert.Single(rules).Rule);
            Assert.Equal(@"C:\Program Files\App\app.exe", rules[0].Executable);
            Assert.Equal(FirewallRuleDirection.In, rule.Direction);
            Assert.Equal(FirewallRuleIPProtocol.TCP, rule.IPProtocol);
            Assert.Equal(FirewallRuleProfile.Private, rule.Profile);
            Assert.Equal("8080", rule.LocalPortMin);
        }

        [Fact]
        public void FoldersMapperMapsKnownFoldersByArchitecture()
        {
            // The arguments are the application root, the package folder and the machine
            // architecture; only the architecture differs between the two mappers.
            var x64 = new FoldersMapper(@"C:\App", "pkg", MachineArchitecture.x64);
            var x86 = new FoldersMapper(@"C:\App", "pkg", MachineArchitecture.x86);

            // Files under the root keep their relative path; known system folders go to named VFS
            // folders, plain Program Files becoming ProgramFilesX64 on x64 and ProgramFilesX86 on
            // x86, and an unknown folder such as C:\Tools goes under AppVPackageDrive without its
            // drive letter.
            Assert.Equal(@"pkg\bin\a.exe", Normalize(x64.MapFolderPath(@"C:\App\bin\a.exe")));
            Assert.Equal(@"pkg\VFS\ProgramFilesX64\X\a.exe", Normalize(x64.MapFolderPath(@"C:\Program Files\X\a.exe")));
            Assert.Equal(@"pkg\VFS\ProgramFilesX86\X\a.exe", Normalize(x86.MapFolderPath(@"C:\Program Files\X\a.exe")));
            Assert.Equal(@"pkg\VFS\ProgramFilesCommonX86\X", Normalize(x64.MapFolderPath(@"C:\Program Files (x86)\Common Files\X")));
            Assert.Equal(@"pkg\VFS\SystemX86\a.dll", Normalize(x64.MapFolderPath(@"C:\Windows\SysWOW64\a.dll")));
            Assert.Equal(@"pkg\VFS\AppVPackageDrive\Tools\t.exe", Normalize(x64.MapFolderPath(@"C:\Tools\t.exe")));
        }

        [Fact]
        public void AppXValidationRefusesAMissingLogo()
        {
            var diff = MakeDiff();
            diff.AppXProperties.Scale100LogoSettings.LogoFilePath = null;
            var converter = new MgpToAppXConverter(diff, Path.Combine(root, "Output"), new System.Threading.CancellationTokenSource());

            // On a full diff this call throws for the Windows version, so this exact message means
            // the logo check is expected to come first.
            var ex = Assert.Throws<Exception>(() => converter.ValidatePackageProperties());
            Assert.Equal("Logo file is not selected", ex.Message);
        }

        /// <summary>The converters' common copy into a registry key (a hive is mounted only on Windows).</summary>
        private class KeyWriter : RegistryConverter
        {
            /// <summary>
            /// The progress callback discards every message.
            /// </summary>
            public KeyWriter(DiffFile diff) : base((message, type) => { }, diff)
            {
            }

            public override void Convert(string targetKeyPath)
            {
                using (var key = Registry.CurrentUser.CreateSubKey(targetKeyPath))
                {
                    // Copies the first root key into the new key; every key MakeDiff and the test
                    // add lies under HKEY_LOCAL_MACHINE, and the third argument names the subtree
                    // to leave out.
                    CopyMgpToRegistryKey(diffFile.Registry.RootKeys[0], key, @"HKEY_LOCAL_MACHINE\SOFTWARE\Classes");
                }
            }
        }

        [Fact]
        public void RegistryConverterCopiesValueKindsAndLeavesTheExcludedSubtreeOut()
        {
            var diff = MakeDiff();
            var software = diff.Registry.GetOrCreateKey(@"HKEY_LOCAL_MACHINE\SOFTWARE\Vendor");
            // 4294967295 is 0xFFFFFFFF, which Microsoft.Win32 reads back as the int -1; "[~]"
            // separates the strings of a multi-string; binary text is base64, so "AQI=" gives
            // bytes 1 and 2.
            software.Values.Add(new TRegValue { Name = "Count", RegType = RegistryDataType.REG_DWORD, Text = "4294967295", State = State.Added });
            software.Values.Add(new TRegValue { Name = "List", RegType = RegistryDataType.REG_MULTI_SZ, Text = "a[~]b", State = State.Added });
            software.Values.Add(new TRegValue { Name = "Data", RegType = RegistryDataType.REG_BINARY, Text = "AQI=", State = State.Added });
            diff.Registry.GetOrCreateKey(@"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\.app").Values.Add(new TRegValue { Name = "@", RegType = RegistryDataType.REG_SZ, Text = "x", State = State.Added });
            // Marks every root and key included, so only the excluded path passed by KeyWriter can
            // keep Classes\.app out.
            diff.Registry.RootKeys.ForEach(k => k.IsIncluded = true);
            diff.Registry.GetAllKeys().ToList().ForEach(k => k.IsIncluded = true);
            // A fresh key name per run, removed in the finally block whether or not the asserts
            // pass.
            string target = @"Software\BuildersTests-" + Guid.NewGuid().ToString("N");

            using (var writer = new KeyWriter(diff))
            {
                writer.Convert(target);
            }

            try
            {
                using (var vendor = Registry.CurrentUser.OpenSubKey(target + @"\SOFTWARE\Vendor"))
                {
                    Assert.Equal(-1, (int)vendor.GetValue("Count"));
                    Assert.Equal(new[] { "a", "b" }, (string[])vendor.GetValue("List"));
                    Assert.Equal(new byte[] { 1, 2 }, (byte[])vendor.GetValue("Data"));
                }
                // SOFTWARE\Classes must be missing altogether, not just empty.
                Assert.Null(Registry.CurrentUser.OpenSubKey(target + @"\SOFTWARE\Classes"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(target);
            }
        }

        [Fact]
        public void AddedAppXApplicationGetsTheTemplateTiles()
        {
            // As the AppX tab's Add application does for a captured executable (its path resolved through the capture).
            var diff = MakeDiff();
            var application = new AppxApplication("Tool");

            // Passes the captured path of app.exe, not a disk path; the tiles are expected in a
            // folder named after the application id under AssetsFolder.
            string assets = application.InitAppLogos(diff, @"C:\Program Files\App\app.exe", diff.AppXProperties.AssetsFolder);

            Assert.Equal(Path.Combine(diff.AppXProperties.AssetsFolder, "Tool"), assets);
            Assert.All(new[] { TilesGenerator.AllApps44x44, TilesGenerator.StartScreenMedium150x150, TilesGenerator.PackageLogo50x50 },
                tile => Assert.True(File.Exists(Path.Combine(assets, tile)), tile));
        }
    }
}
