/*
 * Exercises the snapshot capture pipeline from end to end. It covers switching the packaging
 * method, which changes both the external tool and the snapshot folder, and merging a monitoring
 * recording into a summary diff document. It also takes two snapshots of a temporary folder,
 * compares them asynchronously into a diff file, and loads that file through TSerializer as the
 * DiffFile model, and it tests shortcut parsing and exclusion expressions. Each test works in its
 * own temp directory, created by the constructor and deleted with everything in it by Dispose.
 * Asynchronous outcomes reach the Notify recorder, and the test waits on its event with a timeout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using BusinessLayer;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.DiffModel;
using BusinessLayer.Utils;
using BusinessLayer.Snapshots;
using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
using BusinessLayer.Snapshots.Snapshots.Filtering;
using BusinessLayer.Snapshots.Snapshots.Parsing;
using SystemMonitoring.Common;
using Xunit;

namespace BusinessLayerSnapshots.Tests
{
    // One class: the capture method and the snapshot settings are process-wide
    public class CaptureTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, and the "N" GUID format gives 32 hex digits
        /// without hyphens, so every test gets its own directory.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "captest_" + Guid.NewGuid().ToString("N"));

        public CaptureTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // The recursive delete removes snapshots, diff files and generated shortcuts; it
            // throws if any of them is still open.
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Records every callback as a string in call order so tests can compare the exact
        /// sequence; the synchronous and BackgroundWorker overloads get different texts ("started"
        /// vs "started async", "compare" vs "compare async").
        /// </summary>
        private class Notify : INotifySnapshotProcess
        {
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// Starts unset and is set by the diff-created, canceled and error callbacks, the three
            /// ways a compare can end, so WaitOne returns on whichever arrives.
            /// </summary>
            public readonly ManualResetEvent Finished = new ManualResetEvent(false);
            public void SnapshotStarted(int snapshotId) => Calls.Add("started " + snapshotId);
            public void SnapshotStarted(int snapshotId, BackgroundWorker snapshotWorker) => Calls.Add("started async " + snapshotId);
            public void SnapshotCreated(int snapshotId) => Calls.Add("created " + snapshotId);
            public void CompareStarted() => Calls.Add("compare");
            public void CompareStarted(BackgroundWorker compareWorker) => Calls.Add("compare async");
            public void DiffFileCreated(string diffFilePath) { Calls.Add("diff " + diffFilePath); Finished.Set(); }
            public void ProcessCanceled() { Calls.Add("canceled"); Finished.Set(); }
            /// <summary>
            /// Only the exception message is kept, so an error test can assert on a text such as
            /// "error Start failed".
            /// </summary>
            public void ProcessError(Exception error) { Calls.Add("error " + error.Message); Finished.Set(); }
        }

        [Fact]
        public void PackagingMethodSwitchesTheToolAndTheSnapshotFolder()
        {
            // One static setter changes both Current and SnapShotFolder; each method's folder is
            // the SysTracer folder plus its own subfolder.
            ExternalSnapshotTool.PackagingMethod = ExternalSnapshotTool.PackagingMethodEnum.SystemMonitoring;
            Assert.IsType<MonitoringSnapshotTool>(ExternalSnapshotTool.Current);
            Assert.Equal(SnapshotConfiguration.SnapShotFolderSysTracer + "\\Monitoring", SnapshotConfiguration.SnapShotFolder);

            // The setting persists for the whole process, so every other test that depends on it
            // sets it explicitly first.
            ExternalSnapshotTool.PackagingMethod = ExternalSnapshotTool.PackagingMethodEnum.Snapshotting;
            Assert.IsType<SsMakeExternalSnapshotTool>(ExternalSnapshotTool.Current);
            Assert.Equal(SnapshotConfiguration.SnapShotFolderSysTracer + "\\SetupCapture", SnapshotConfiguration.SnapShotFolder);
        }

        [Fact]
        public void MonitoringDiffMergesIntoTheSummary()
        {
            // monitoring.xml as the system monitor's Stop writes it
            var recording = new DiffFileEventsQueue();
            // The expected types show that the extension decides the type for added files: app.exe
            // gets none, App.lnk gets "lnk", app.ini gets "ini".
            foreach (string file in new[] { @"C:\App\app.exe", @"C:\App\App.lnk", @"C:\App\app.ini" })
                recording.DF.FileChanged(file, ChangeState.Added, false, null);
            // A removed shortcut ends up with no type, while the changed settings.ini still gets
            // "ini".
            recording.DF.FileChanged(@"C:\App\old.lnk", ChangeState.Removed, false, null);
            recording.DF.FileChanged(@"C:\App\settings.ini", ChangeState.Changed, false, null);
            recording.DF.KeyChanged(@"HKEY_LOCAL_MACHINE\SOFTWARE\App", ChangeState.Added);
            // The data is UTF-16 "x" followed by a null terminator; the loaded model later reports
            // its text as just "x".
            recording.DF.ValueChanged(@"HKEY_LOCAL_MACHINE\SOFTWARE\App", "v", ChangeState.Added, 1, Encoding.Unicode.GetBytes("x\0"));
            recording.Save(Path.Combine(_dir, "monitoring.xml"));
            // The summary already holds machineArch, a services section and an empty localdrives
            // element; the merge must keep them all and fill the existing localdrives instead of
            // adding a second one.
            var summary = XDocument.Parse("<diffFile machineArch='x64'><services><service name='svc' id='svc' si='2' /></services><localdrives /></diffFile>");

            new MonitoringSnapshotTool().MergeDiffFile(ref summary, _dir);

            Assert.Equal("x64", (string)summary.Root.Attribute("machineArch"));
            Assert.Equal("svc", (string)summary.Root.Element("services").Element("service").Attribute("name"));
            Assert.Single(summary.Root.Elements("localdrives"));
            var types = summary.Descendants("file").ToDictionary(f => (string)f.Attribute("name"), f => (string)f.Attribute("type"));
            Assert.Equal(new Dictionary<string, string> { { "app.exe", null }, { "App.lnk", "lnk" }, { "old.lnk", null }, { "app.ini", "ini" }, { "settings.ini", "ini" } }, types);
            // The merge consumes the recording and deletes monitoring.xml, which is why the second
            // merge below throws.
            Assert.False(File.Exists(Path.Combine(_dir, "monitoring.xml")));

            // ... and loads as the capture model
            string diffFile = Path.Combine(_dir, "package.mgp");
            summary.Save(diffFile);
            // The location is process-wide state; it points at the file being loaded before Load
            // runs.
            BusinessLayer.Configurations.GeneralConfiguration.DiffFileLocation = diffFile;
            DiffFile model = new TSerializer<DiffFile>().Load(diffFile);
            // "HKEY_LOCAL_MACHINE\SOFTWARE\App" becomes a single chain: root key, then SOFTWARE,
            // then App, whose one value holds "x".
            Assert.Equal("x", model.Registry.RootKeys.Single().SubKeys.Single().SubKeys.Single().Values.Single().Text);
            // old.lnk sits under C:\App, which gives one drive with one subdirectory, and its
            // Removed state carries into the model.
            Assert.Equal(State.Removed, model.LocalDrives.Drives.Single().SubDirectories.Single().Files.Single(f => f.Name == "old.lnk").State);

            // With monitoring.xml gone, the merge raises FileNotFoundException carrying the
            // localized EXTERNALDIFF_NOTFOUND text.
            var missing = Assert.Throws<FileNotFoundException>(() => new MonitoringSnapshotTool().MergeDiffFile(ref summary, _dir));
            Assert.Equal(Messages.GetText("EXTERNALDIFF_NOTFOUND"), missing.Message);
        }

        [Fact]
        public void SnapshotMethodCapturesThroughTheProgramAndWritesTheDiffFile()
        {
            ExternalSnapshotTool.PackagingMethod = ExternalSnapshotTool.PackagingMethodEnum.Snapshotting;
            string root = Path.Combine(_dir, "drive");
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "keep.dat"), "same");
            File.WriteAllText(Path.Combine(root, "app.ini"), "[s]\r\nk=1\r\n");
            File.WriteAllText(Path.Combine(root, "remove.dat"), "gone");
            // Deselecting every configured drive and registry root, plus the services snapshot,
            // limits the scan to the temp folder added below.
            foreach (var item in SnapshotConfiguration.LocalDrives.Concat(SnapshotConfiguration.RegistryRoots))
                item.IsSelected = false;
            SnapshotConfiguration.ServicesSnapshot.IsSelected = false;
            var drive = new SnapshotConfiguration.ScannedItem(root, root);
            SnapshotConfiguration.LocalDrives.Add(drive);
            string snapshots = Path.Combine(_dir, "snapshots"), diffFile = Path.Combine(_dir, "package", "package.mgp");
            var notify = new Notify();
            try
            {
                // Runs synchronously: Notify records the plain "started 1" rather than the async
                // variant.
                new SnapshotFacade(notify).CreateSnapshot(snapshots, 1, false);
                // Between the two snapshots, app.ini changes, remove.dat is deleted, and new.bin,
                // temp.bin and App.lnk are added; keep.dat stays the same, so it is absent from
                // the diff.
                File.WriteAllText(Path.Combine(root, "app.ini"), "[s]\r\nk=2\r\nn=3\r\n");
                File.Delete(Path.Combine(root, "remove.dat"));
                File.WriteAllText(Path.Combine(root, "new.bin"), "new");
                File.WriteAllText(Path.Combine(root, "temp.bin"), "temp");
                File.WriteAllBytes(Path.Combine(root, "App.lnk"), Lnk(@"C:\Program Files\App\app.exe", "/run \"fast mode\""));
                new SnapshotFacade(notify).CreateSnapshot(snapshots, 2, false);

                var facade = new SnapshotFacade(notify);
                // The rule matches any location and exactly the name temp.bin; the excluded file
                // still appears in the diff, but with incl="0".
                facade.SetExclusionList(new ExclusionList(XDocument.Parse(
                    @"<excl_incl priority='0'><items><item action='Exclusion' resource='file' location='.*' name='^temp\.bin$' /></items></excl_incl>")));
                // The compare runs on a background worker and returns at once, hence the wait of
                // up to 60 seconds on Finished.
                facade.CompareSnapshots(snapshots, diffFile, null, null, null);
                Assert.True(notify.Finished.WaitOne(60000));
            }
            finally
            {
                // Removes the temp drive from the shared list even when the capture fails, so
                // later tests do not scan it.
                SnapshotConfiguration.LocalDrives.Remove(drive);
            }

            Assert.Equal(new[] { "started 1", "created 1", "started 2", "created 2", "compare async", "diff " + diffFile }, notify.Calls);
            Assert.Equal(SnapshotConfiguration.ScanState.Done, drive.State);
            // Once the compare is finished, the finished-compare counter has caught up with the
            // total.
            Assert.Equal(SnapshotConfiguration.ProgressState.TotalCompareNum, SnapshotConfiguration.ProgressState.FinishedCompareNum);
            XElement diff = XDocument.Load(diffFile).Root;
            Assert.Equal("diffFile", diff.Name.LocalName);
            var files = diff.Element("localdrives").Descendants("file").ToDictionary(f => (string)f.Attribute("name"));
            // Ordinal order puts "App.lnk" before "app.ini" because uppercase sorts first.
            Assert.Equal(new[] { "App.lnk", "app.ini", "new.bin", "remove.dat", "temp.bin" }, files.Keys.OrderBy(k => k, StringComparer.Ordinal));
            XElement shortcut = files["App.lnk"].Element("shortcut");
            Assert.Equal(("1", "1"), ((string)files["App.lnk"].Attribute("parsed"), (string)files["App.lnk"].Attribute("incl")));
            Assert.Equal(@"C:\Program Files\App\app.exe", (string)shortcut.Attribute("target"));
            // The argument string /run "fast mode" splits on spaces, and the quoted part stays a
            // single argument.
            Assert.Equal(new[] { "/run", "fast mode" }, shortcut.Elements("argument").Select(a => (string)a.Attribute("value")));
            // The expected si values are 1 for removed (remove.dat), 2 for added (new.bin) and 3
            // for changed (app.ini).
            Assert.Equal(("3", "1"), ((string)files["app.ini"].Attribute("si"), (string)files["app.ini"].Attribute("parsed")));
            // The changed ini file's cp1 attribute names a copy kept under the snapshots folder's
            // txt_files directory.
            Assert.True(File.Exists(Path.Combine(snapshots, "txt_files", (string)files["app.ini"].Attribute("cp1"))));
            Assert.Equal("1", (string)files["remove.dat"].Attribute("si"));
            Assert.Equal("2", (string)files["new.bin"].Attribute("si"));
            Assert.Equal("1", (string)files["new.bin"].Attribute("incl"));
            Assert.Equal("0", (string)files["temp.bin"].Attribute("incl"));

            // The diff file loads as the capture model the MSI generator works on (its screens set the location first)
            BusinessLayer.Configurations.GeneralConfiguration.DiffFileLocation = diffFile;
            DiffFile model = new TSerializer<DiffFile>().Load(diffFile);
            // The files sit directly on the single drive because the scanned root itself is that
            // drive.
            var states = model.LocalDrives.Drives.Single().Files.ToDictionary(f => f.Name, f => f.State);
            Assert.Equal(State.Added, states["new.bin"]);
            Assert.Equal(State.Removed, states["remove.dat"]);
            Assert.Equal(State.Changed, states["app.ini"]);
        }

        /// <summary>A .lnk (MS-SHLLINK) with a local target path and arguments (and an icon location)</summary>
        private static byte[] Lnk(string target, string arguments, string icon = null, int iconIndex = 0)
        {
            // Builds the shortcut bytes in memory; the writer is not flushed, and it has no buffer
            // to flush.
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(0x4C);
            w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            // The icon flag is added only when an icon is passed, so the parser knows to read the
            // extra icon string written at the end.
            w.Write(0x2 | 0x20 | 0x80 | (icon != null ? 0x40 : 0));
            w.Write(new byte[32]);
            // The icon index goes into the fixed header; the shortcut parser later appends it
            // after a comma.
            w.Write(iconIndex);
            w.Write(1);
            w.Write(new byte[12]);
            // The target is ASCII and null-terminated; its length drives the offset fields below.
            var path = Encoding.ASCII.GetBytes(target + "\0");
            // These size and offset fields depend on the path length so they point at the path
            // written after the fixed block; any change to the layout means recomputing them.
            foreach (int field in new[] { 0x1C + 0x11 + path.Length + 1, 0x1C, 1, 0x1C, 0x1C + 0x11, 0, 0x1C + 0x11 + path.Length, 0x11 })
                w.Write(field);
            w.Write(new byte[13]);
            w.Write(path);
            w.Write((byte)0);
            // Each string is prefixed with its length in UTF-16 characters, not bytes.
            w.Write((ushort)arguments.Length);
            w.Write(Encoding.Unicode.GetBytes(arguments));
            if (icon != null)
            {
                w.Write((ushort)icon.Length);
                w.Write(Encoding.Unicode.GetBytes(icon));
            }
            // The trailing zero ends the optional data.
            w.Write(0);
            return stream.ToArray();
        }

        [Fact]
        public void ShortcutParsingKeepsTheIconIndexAndPassesOverEntriesWithoutAPath()
        {
            // A deleted shortcut has no path of its own (only the shortcuts to read get one)
            string lnk = Path.Combine(_dir, "App.lnk");
            // Empty arguments, with icon index 3, which should come back as "icons.dll,3".
            File.WriteAllBytes(lnk, Lnk(@"C:\Program Files\App\app.exe", "", @"C:\Program Files\App\icons.dll", 3));
            var files = new List<XElement>
            {
                new XElement("file", new XAttribute("name", "Old.lnk"), new XAttribute("type", "lnk"), new XAttribute("si", "1")),
                new XElement("file", new XAttribute("name", "App.lnk"), new XAttribute("type", "lnk"), new XAttribute("si", "2"), new XAttribute("cp", lnk))
            };

            // Old.lnk has no cp attribute; the call must get through it without failing, and only
            // the entry with a path is checked.
            ShortcutParser.ParseShortcuts(files, new ShortcutExclusionOptions(), Path.Combine(_dir, "snapshots"), Path.Combine(_dir, "package.mgp"));

            Assert.Equal("1", (string)files[1].Attribute("parsed"));
            Assert.Equal(@"C:\Program Files\App\icons.dll,3", (string)files[1].Element("shortcut").Attribute("icon_path"));
        }

        [Fact]
        public void MonitoringCaptureWithoutTheDriversEndsInAnError()
        {
            ExternalSnapshotTool.PackagingMethod = ExternalSnapshotTool.PackagingMethodEnum.SystemMonitoring;
            var notify = new Notify();
            // No wait follows, so the error callback arrives before CreateSnapshot returns.
            new SnapshotFacade(notify).CreateSnapshot(SnapshotConfiguration.SnapShotFolder, 1, false);

            Assert.Equal("started 1", notify.Calls.First());
            Assert.Equal("error Start failed", notify.Calls.Last());
        }

        [Fact]
        public void SavedSnapshotFilesCompareIntoADiffFile()
        {
            ExternalSnapshotTool.PackagingMethod = ExternalSnapshotTool.PackagingMethodEnum.Snapshotting;
            string root = Path.Combine(_dir, "drive");
            Directory.CreateDirectory(root);
            foreach (var item in SnapshotConfiguration.LocalDrives.Concat(SnapshotConfiguration.RegistryRoots))
                item.IsSelected = false;
            var drive = new SnapshotConfiguration.ScannedItem(root, root);
            SnapshotConfiguration.LocalDrives.Add(drive);
            // Saved inside the scanned folder: the snapshots' own folder is left out of them
            string first = Path.Combine(root, "saved", "before.mgsn"), second = Path.Combine(root, "saved", "after.mgsn");
            string diffFile = Path.Combine(_dir, "package.mgp");
            var notify = new Notify();
            try
            {
                // Here the snapshot target is a file path rather than a folder.
                new SnapshotFacade(notify).CreateSnapshot(first, 1, false);
                File.WriteAllText(Path.Combine(root, "new.bin"), "new");
                new SnapshotFacade(notify).CreateSnapshot(second, 1, false);
                // Both saved snapshot files are passed in, so the compare works from the saved
                // files.
                new SnapshotFacade(notify).CompareSnapshots(first, diffFile, string.Empty, second, diffFile);
                Assert.True(notify.Finished.WaitOne(60000));
            }
            finally
            {
                SnapshotConfiguration.LocalDrives.Remove(drive);
            }

            // The compare leaves both saved snapshot files in place.
            Assert.True(File.Exists(first) && File.Exists(second));
            XElement file = XDocument.Load(diffFile).Root.Element("localdrives").Descendants("file").Single();
            // Only new.bin appears: the saved folder was created after the first snapshot but is
            // left out, just as the existing comment says.
            Assert.Equal(("new.bin", "2"), ((string)file.Attribute("name"), (string)file.Attribute("si")));
        }

        [Fact]
        public void CompareWithoutSnapshotsEndsInAnError()
        {
            ExternalSnapshotTool.PackagingMethod = ExternalSnapshotTool.PackagingMethodEnum.Snapshotting;
            var notify = new Notify();
            string diffFile = Path.Combine(_dir, "package.mgp");
            // The folder does not exist, so the compare ends through the error callback and writes
            // no diff file.
            new SnapshotFacade(notify).CompareSnapshots(Path.Combine(_dir, "none"), diffFile, null, null, null);

            Assert.True(notify.Finished.WaitOne(60000));
            Assert.StartsWith("error ", notify.Calls.Last());
            Assert.False(File.Exists(diffFile));
        }

        [Fact]
        public void ExclusionRulesMatchLocationAndNameApart()
        {
            bool result = false;
            // The location pattern is matched against the directory part and the name pattern
            // against the file name: C:\Temp matches ^C:\\Temp$ and setup.log matches \.log$, so
            // result becomes true.
            Assert.True(FilterManager.ExpresionTest(true, @"^C:\\Temp$", @"C:\Temp\setup.log", true, @"\.log$", "setup.log", ref result));
            Assert.True(result);
            // The directory C:\Temp\sub fails the anchored location pattern, so result is false;
            // the return value stays true.
            Assert.True(FilterManager.ExpresionTest(true, @"^C:\\Temp$", @"C:\Temp\sub\setup.log", true, @"\.log$", "setup.log", ref result));
            Assert.False(result);
            // The malformed pattern "[" makes the call return false.
            Assert.False(FilterManager.ExpresionTest(false, null, "MyService", true, "[", "", ref result));
        }
    }
}
