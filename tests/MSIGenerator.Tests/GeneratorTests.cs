/*
 * Checks the generator's start-up pieces without opening any windows: CmdArgs.Parse turning
 * argument forms into command objects, the report for a missing file, the snapshot copy option, a
 * headless transform build, the licence check and the form pool. The constructor writes a small
 * project (diff.mgp plus the file it names under files) into a fresh temp folder and points the
 * profile settings at the Profiles folder beside the test assembly. Dispose deletes that folder.
 * The tests set static GeneralConfiguration and Pools state, so the assembly attribute turns off
 * parallel runs, and most tests put that state back in finally blocks.
 */
using System;
using System.IO;
using System.Threading;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Configurations;
using MSIGeneratorWPF;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.DataModels;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.Configurations;
using MSIGeneratorWPF.Configurations.Commands;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MSIGenerator.Tests
{
    /// <summary>
    /// MSI Generator's start without its windows (WPF does not load under Mono): the command line,
    /// the licence check and the form pool.
    /// </summary>
    public class GeneratorTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder; the "N"
        /// format gives 32 hex digits with no dashes.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "generator-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// One included file under c:\Program Files\Vendor and one registry value; the file's cp
        /// attribute is the relative path of the copy the constructor writes to files\app.exe.
        /// </summary>
        private const string Diff =
            "<diffFile machineArch='x86'>" +
            "<targetconfig><customdirs><dir id='ProgramFilesFolder' path='c:\\Program Files' /></customdirs></targetconfig>" +
            "<localdrives><dir incl='1' si='3' id='c:' path='c:'><dir incl='1' si='3' id='Program Files' path='Program Files'>" +
            "<dir incl='1' si='2' id='Vendor' path='Vendor'>" +
            "<file incl='1' si='2' id='app.exe' name='app.exe' cp='.\\files\\app.exe' parsed='1' />" +
            "</dir></dir></dir></localdrives>" +
            "<registry><key incl='1' path='HKEY_LOCAL_MACHINE'><key incl='1' path='SOFTWARE'><key incl='1' path='Vendor'>" +
            "<value incl='1' si='2' name='Path' type='1'>c:\\Program Files\\Vendor</value>" +
            "</key></key></key></registry>" +
            "</diffFile>";

        public GeneratorTests()
        {
            // Creating files also creates the folder above it, so the two writes below have
            // somewhere to go.
            Directory.CreateDirectory(Path.Combine(folder, "files"));
            File.WriteAllText(Path.Combine(folder, "files", "app.exe"), "not really a program");
            File.WriteAllText(Path.Combine(folder, "diff.mgp"), Diff);
            // Profiles come from the Profiles folder copied beside the test assembly, and default
            // is the profile name.
            GeneralConfiguration.ProfilesFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles");
            GeneralConfiguration.DefaultProfileName = "default";
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Each row names the expected command type and the raw arguments; {0} becomes the temp
        /// folder, so every path points into this test's project.
        /// </summary>
        [Theory]
        [InlineData(typeof(CreateMsiFromExisting), "-p", "{0}/diff.mgp", "{0}/out.msi")]
        [InlineData(typeof(ShowConfig), "/config")]
        [InlineData(typeof(WaitingUserAction), "-s2")]
        [InlineData(typeof(AutoMonitoring), "-m", "{0}/monitoring")]
        [InlineData(typeof(OpenDiffFile), "{0}/diff.mgp")]
        public void EachArgumentFormGivesItsCommand(Type command, params string[] args)
        {
            // Arguments without {0} pass through string.Format unchanged.
            var parsed = CmdArgs.Parse(Array.ConvertAll(args, arg => string.Format(arg, folder)));

            Assert.IsType(command, parsed);
        }

        [Fact]
        public void MissingFileOpensNothingAndIsReported()
        {
            var missing = Path.Combine(folder, "gone.mgp");

            // A lone path to a file that does not exist yields null instead of an OpenDiffFile
            // command, and the path is recorded in the access-denied fields.
            Assert.Null(CmdArgs.Parse(new[] { missing }));
            Assert.True(GeneralConfiguration.IsAccessDenied);
            Assert.Equal(missing, GeneralConfiguration.PathToFileIsAccessDenied);
            // Six arguments starting with -p are expected to end in ArgumentOutOfRangeException
            // rather than a command.
            Assert.Throws<ArgumentOutOfRangeException>(() => CmdArgs.Parse(new[] { "-p", "a", "b", "c", "-s", "d" }));
        }

        [Fact]
        public void SnapshotModeKeepsTheCopyOptionGiven()
        {
            // Both snapshot folders lie under the temp folder, so the snapshot mode works only
            // inside this test's folder.
            SnapshotConfiguration.SnapShotFolder = Path.Combine(folder, "capture");
            SnapshotConfiguration.SnapShotFolderSysTracer = Path.Combine(folder, "snapshots");
            try
            {
                CmdArgs.Parse(new[] { "-snapshot", "false" });

                Assert.False(GeneralConfiguration.CopyFiles);
            }
            finally
            {
                // CopyFiles is static, so it is set back to true whether or not the assertion
                // passed.
                GeneralConfiguration.CopyFiles = true;
            }
        }

        [Fact]
        public void HeadlessTransformBuildThatFailsIsReportedToItsCaller()
        {
            // The global flag is saved here and restored in finally, so it is the same afterwards
            // whatever BuildMst does with it.
            bool silent = GeneralConfiguration.IsSilenceMode;
            try
            {
                // the vendor package named does not exist, so no transform is written
                Assert.ThrowsAny<Exception>(() => MstMaker.BuildMst(null, Path.Combine(folder, "diff.mgp"), Path.Combine(folder, "vendor.msi"), Path.Combine(folder, "out.mst")));
            }
            finally
            {
                GeneralConfiguration.IsSilenceMode = silent;
            }
        }

        [Fact]
        public void LicenceCheckWithoutLicenceKeepsTheRestrictions()
        {
            // The wrapper is put in the pool by hand because its window cannot be made here; the
            // asserts then read this same instance.
            var wrapper = new LicenseFormWrapper();
            Pools.Wrappers[FormName.LicenseForm] = wrapper;
            LicenseFormWrapper.IsShowingOnStart = false;
            var shown = new ManualResetEventSlim();
            try
            {
                // The callback may run on another thread, so the wait below blocks for up to 30
                // seconds and fails the test if Set is never called.
                LicenseChecker.CheckLicense(shown.Set);

                Assert.True(shown.Wait(TimeSpan.FromSeconds(30)));
                Assert.False(wrapper.IsLicensed);
                // It was set to false above, so true here shows the check turned it back on.
                Assert.True(LicenseFormWrapper.IsShowingOnStart);
            }
            finally
            {
                Pools.Wrappers.Remove(FormName.LicenseForm);
            }
        }

        [Fact]
        public void PoolMakesTheViewModelOfAFormName()
        {
            // The pool must not hold a licence view model yet, which depends on the other tests
            // removing theirs.
            Assert.Null(Pools.GetWrapper(FormName.LicenseForm));
            ScreensTests.Open(() => Pools.Create(FormName.LicenseForm));

            try
            {
                Assert.IsType<LicenseFormWrapper>(Pools.GetWrapper(FormName.LicenseForm));
            }
            finally
            {
                Pools.Wrappers.Remove(FormName.LicenseForm);
            }
        }
    }
}
