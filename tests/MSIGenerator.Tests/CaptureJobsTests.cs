/*
 * These tests drive the command-line entry through CmdArgs.Parse and Execute inside the test
 * process, so every test shares static configuration. The constructor sets that configuration up
 * and Dispose puts it back: a per-test temp folder made current, a C: subfolder registered as a
 * scanned drive, and only HKEY_CURRENT_USER selected. The commands are joined once by the class
 * fixture. A typical test takes a snapshot, runs Install to write files and registry values, takes
 * another, then checks the marker files, the diff XML or the built MSI tables. Screens come from
 * the wrapper pool, which Dispose empties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Configurations;
using BusinessLayer.Snapshots;
using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
using Microsoft.Win32;
using MSIGeneratorWPF;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.Configurations;
using MSILayer;
using Xunit;

namespace MSIGenerator.Tests
{
    /// <summary>
    /// The command line's capture modes and the build of their diff as the start joins them
    /// (CmdArgs.Parse, CmdCommands.Join, Execute), over the snapshot program's stand-in: a small
    /// application in "C:\Program Files\ChainVendor\ChainApp\bin" (the drive "C:/", a folder of the
    /// current folder: Mono maps no relative path written with backslashes) and under
    /// HKEY_CURRENT_USER\Software\ChainVendor\ChainApp.
    /// </summary>
    public class CaptureJobsTests : IDisposable, IClassFixture<CaptureJobsTests.JoinedCommands>
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "capturejobs-" + Guid.NewGuid().ToString("N"));
        private readonly string currentDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// Added to LocalDrives in the constructor and removed in Dispose; its scan path C:/
        /// reaches the C: subfolder only once the current folder has been switched.
        /// </summary>
        private readonly SnapshotConfiguration.ScannedItem drive = new SnapshotConfiguration.ScannedItem("C:/", @"C:\");
        /// <summary>
        /// Holds each scanned item's IsSelected as it was before the test, so Dispose can put it
        /// back.
        /// </summary>
        private readonly Dictionary<SnapshotConfiguration.ScannedItem, bool> selected;

        public CaptureJobsTests()
        {
            // The C: folder must exist before any snapshot scans the drive entry.
            Directory.CreateDirectory(Path.Combine(folder, "C:"));
            // Switching the current folder is what points the drive entry into this test's folder;
            // Dispose switches it back before deleting the folder.
            Environment.CurrentDirectory = folder;
            GeneralConfiguration.ProfilesFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles");
            GeneralConfiguration.DefaultProfileName = "default";
            // The selection is recorded before anything changes; ServicesSnapshot is included so
            // it can be deselected and restored like the rest.
            selected = SnapshotConfiguration.LocalDrives.Concat(SnapshotConfiguration.RegistryRoots).Concat(new[] { SnapshotConfiguration.ServicesSnapshot })
                .ToDictionary(item => item, item => item.IsSelected);
            foreach (var item in selected.Keys)
                item.IsSelected = item.Name == "HKEY_CURRENT_USER";
            SnapshotConfiguration.LocalDrives.Add(drive);
            ExternalSnapshotTool.Configure(); // as the start does before it reads the command line
        }

        /// <summary>The commands joined once, as the start joins them (CmdCommands.Join).</summary>
        public class JoinedCommands
        {
            public JoinedCommands()
            {
                // As a class fixture this runs once for the whole class, before its first test.
                CmdCommands.Join();
            }
        }

        public void Dispose()
        {
            // Empties the wrapper pool so screens created in one test are not found by the next.
            Pools.Wrappers.Clear();
            SnapshotConfiguration.LocalDrives.Remove(drive);
            foreach (var item in selected)
                item.Key.IsSelected = item.Value;
            // Passing false means no error if the key was never created, as in tests that skip
            // Install.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\ChainVendor", false);
            // Restored first, so the process no longer points into the folder being deleted.
            Environment.CurrentDirectory = currentDirectory;
            Directory.Delete(folder, true);
        }

        private static void Run(params string[] args)
        {
            // This takes the same parse-then-execute path as the program's start, without a
            // separate process.
            CmdArgs.Parse(args).Execute();
        }

        private void Install()
        {
            // The layout sits under the C: subfolder, so the scanned drive sees C:\Program
            // Files\...; the three files and four values are what the assertions count.
            string bin = Path.Combine(folder, "C:", "Program Files", "ChainVendor", "ChainApp", "bin");
            Directory.CreateDirectory(bin);
            foreach (string file in new[] { "ChainApp.exe", "Chain.Core.dll", "Readme.TXT" })
                File.WriteAllText(Path.Combine(bin, file), "contents of " + file);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\ChainVendor\ChainApp"))
            {
                key.SetValue("Version", "1.2.3");
                key.SetValue("Level", 7, RegistryValueKind.DWord);
                // Stored as REG_EXPAND_SZ because of the ExpandString kind.
                key.SetValue("Home", @"C:\Program Files\ChainVendor\ChainApp\bin", RegistryValueKind.ExpandString);
                key.SetValue("Channel", "stable");
            }
        }

        [Fact]
        public void CommandLineCaptureKeepsItsFolderAndItsDiffBuildsTheWholeApplication()
        {
            string capture = Path.Combine(folder, "capture"), diff = Path.Combine(capture, "ChainApp.xml"), msi = Path.Combine(folder, "out", "ChainApp.msi");

            // -a1 takes the first snapshot into capture; -a2 takes the second, compares, and names
            // the diff ChainApp, which is where ChainApp.xml comes from.
            Run("-a1", capture);
            Install();
            Run("-a2", capture, capture, "ChainApp");

            // .sections.xml files are left out, and ordinal sorting keeps the list stable: the
            // diff, the success marker and both snapshots.
            Assert.Equal(new[] { "ChainApp.xml", "result.ok", "snapshot1.mgsn", "snapshot2.mgsn" },
                Directory.GetFiles(capture).Select(Path.GetFileName).Where(name => !name.EndsWith(".sections.xml")).OrderBy(name => name, StringComparer.Ordinal));

            // -p builds the MSI from the diff.
            Run("-p", diff, msi);

            using (var facade = Facade.CreateFacade(msi, true))
            {
                var files = facade.Select("File").ToList();
                // FileName may hold short|long names, so the part after the last | is the long
                // name; a name with no | is taken whole.
                Assert.Equal(new[] { "Chain.Core.dll", "ChainApp.exe", "Readme.TXT" },
                    files.Select(row => row["FileName"].StringData.Split('|').Last()).OrderBy(name => name, StringComparer.Ordinal));
                var featured = facade.Select("FeatureComponents").Select(row => row["Component_"].StringData).ToList();
                // Every file's component must appear in FeatureComponents; a component missing
                // there belongs to no feature.
                Assert.All(files, row => Assert.Contains(row["Component_"].StringData, featured));
                // Only rows under the application's key are counted, compared without regard to
                // case, so other Registry rows do not affect the list.
                Assert.Equal(new[] { "Channel", "Home", "Level", "Version" },
                    facade.Select("Registry").Where(row => row["Key"].StringData.EndsWith(@"ChainVendor\ChainApp", StringComparison.OrdinalIgnoreCase)).Select(row => row["Name"].StringData).OrderBy(name => name, StringComparer.Ordinal));
            }
        }

        [Fact]
        public void CommandLineTakesTheNamedExclusionListTheSilentSwitchAndClearsTheMarkersWhereTheBuildWritesIt()
        {
            string capture = Path.Combine(folder, "capture"), diff = Path.Combine(capture, "ChainApp.xml"), output = Path.Combine(folder, "out"), exclusions = Path.Combine(folder, "exclusions");
            Directory.CreateDirectory(exclusions);
            // A priority-0 exclusion for files in any location whose name is exactly Readme.TXT.
            File.WriteAllText(Path.Combine(exclusions, "base.exl"), @"<excl_incl priority='0'><items><item action='Exclusion' resource='file' location='.*' name='^Readme\.TXT$' /></items></excl_incl>");
            string standard = GeneralConfiguration.StandardExclusionFilesFolder;
            // The setting is static, so it is swapped for the capture only and restored in
            // finally.
            GeneralConfiguration.StandardExclusionFilesFolder = exclusions;
            try
            {
                Run("-a1", capture);
                Install();
                // The trailing base names base.exl in the swapped exclusion folder.
                Run("-a2", capture, capture, "ChainApp", "base");
            }
            finally
            {
                GeneralConfiguration.StandardExclusionFilesFolder = standard;
            }
            // Entries whose incl attribute is "0" are dropped before comparing, so Readme.TXT must
            // be either absent or marked "0".
            Assert.Equal(new[] { "Chain.Core.dll", "ChainApp.exe" },
                System.Xml.Linq.XDocument.Load(diff).Descendants("file").Where(file => (string)file.Attribute("incl") != "0").Select(file => (string)file.Attribute("name")).OrderBy(name => name, StringComparer.Ordinal));

            // It is reset first, so the assertion shows that Parse alone, without Execute, turns
            // on silent mode for -s.
            GeneralConfiguration.IsSilenceMode = false;
            CmdArgs.Parse(new[] { "-p", diff, Path.Combine(output, "ChainApp.msi"), "-s" });
            Assert.True(GeneralConfiguration.IsSilenceMode);

            // a marker of an earlier run beside the MSI; this build stops at the integrity check
            Directory.CreateDirectory(output);
            File.WriteAllText(Path.Combine(output, "result.ok"), string.Empty);
            // -a3 builds from the diff to the given MSI path.
            Run("-a3", diff, Path.Combine(output, "ChainApp.msi"));
            // The whole listing is compared: the old result.ok is gone, result.failed was written
            // and no MSI was left beside them.
            Assert.Equal(new[] { "result.failed" }, Directory.GetFiles(output).Select(Path.GetFileName));
        }

        [Fact]
        public void SavedSnapshotsCompareIntoTheDiffGiven()
        {
            // Two folders, each with its own snapshot1.mgsn, since both come from -a1.
            string before = Path.Combine(folder, "before"), after = Path.Combine(folder, "after"), diff = Path.Combine(folder, "diff", "ChainApp.mgp");
            Run("-a1", before);
            Install();
            Run("-a1", after);

            // -std compares two saved snapshot files into the given diff path, and the marker is
            // written in that diff's folder.
            Run("-std", Path.Combine(before, "snapshot1.mgsn"), Path.Combine(after, "snapshot1.mgsn"), diff);

            Assert.True(File.Exists(Path.Combine(folder, "diff", "result.ok")));
            var names = System.Xml.Linq.XDocument.Load(diff).Descendants("file").Select(file => (string)file.Attribute("name"));
            Assert.Equal(new[] { "Chain.Core.dll", "ChainApp.exe", "Readme.TXT" }, names.OrderBy(name => name, StringComparer.Ordinal));
        }

        [Fact]
        public void FullCaptureEndsWithTheBuildOfItsResultTypeBehindTheIntegrityCheck()
        {
            string capture = Path.Combine(folder, "full");
            // Only parsed here; Execute runs inside ScreensTests.Open along with the screen
            // creation below.
            var command = CmdArgs.Parse(new[] { "-a4", capture, Path.Combine(folder, "setup"), "ChainApp", "1" });
            ScreensTests.Open(command.Execute);
            ScreensTests.Open(() => Pools.Create(FormName.WaitingForUserAction));
            // The notifier comes from the waiting screen the pool created, so snapshots reported
            // through it reach the capture started above.
            var notify = ((WaitingForUserActionWrapper)Pools.GetWrapper(FormName.WaitingForUserAction)).SnapshotWrapper;

            // what the capture's windows do around the installation (their snapshots' ends start the compare)
            new SnapshotFacade(notify).CreateSnapshot(capture, 1, false);
            Install();
            new SnapshotFacade(notify).CreateSnapshot(capture, 2, false);

            string failed = Path.Combine(capture, "result.failed");
            // The build completes off this thread, so the test polls for result.failed up to 600 ×
            // 100 ms, that is 60 s.
            for (int i = 0; i < 600 && !File.Exists(failed); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(failed));
            Assert.False(File.Exists(Path.Combine(capture, "result.ok")));
            // The diff still holds all three files, though the build stopped at the integrity
            // check.
            Assert.Equal(3, System.Xml.Linq.XDocument.Load(Path.Combine(capture, "ChainApp.xml")).Descendants("file").Count());
        }

        [Fact]
        public void FailedCompareOfTheWaitingScreenShowsItsError()
        {
            ScreensTests.Open(() => Pools.Create(FormName.WaitingForUserAction));
            // The compare below uses a folder that was never created, so it can only fail; only
            // the error state on the notifier's context is checked.
            var notify = ((WaitingForUserActionWrapper)Pools.GetWrapper(FormName.WaitingForUserAction)).SnapshotWrapper;

            // a compare of a folder holding no snapshots fails in the snapshot program
            new SnapshotFacade(notify).CompareSnapshots(Path.Combine(folder, "empty"), Path.Combine(folder, "ChainApp.xml"), null, null, null, false);

            Assert.True(notify.Context.HasError);
        }

        [Fact]
        public void SnapshotModeStopsAtTheIntegrityCheck()
        {
            // Both folders are static settings; the capture folder is where the markers are
            // written.
            SnapshotConfiguration.SnapShotFolder = Path.Combine(folder, "capture");
            SnapshotConfiguration.SnapShotFolderSysTracer = Path.Combine(folder, "snapshots");

            // -snapshot true ends at the integrity check: result.failed and no result.ok appear,
            // and nothing is saved at the last-saved snapshot path.
            Run("-snapshot", "true");

            Assert.True(File.Exists(Path.Combine(folder, "capture", "result.failed")));
            Assert.False(File.Exists(Path.Combine(folder, "capture", "result.ok")));
            Assert.False(File.Exists(GeneralConfiguration.LastSysTracerSavedSnapshotPath));
        }
    }
}
