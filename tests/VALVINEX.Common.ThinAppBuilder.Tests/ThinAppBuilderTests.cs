/*
 * Runs the ThinApp 5.1 builder against a project kept in a fresh temporary folder, either whole or
 * one step at a time, and checks the files it leaves there. MakeProject writes a small capture
 * under gen/App_files and also describes that same folder, its registry keys and its entry point
 * as project data. Build hands the project to a ThinAppDirector and records each status event in
 * statuses, whose last entry shows how the build ended. Other tests call single builder steps
 * after SetInputData. PathExtentendHelperTests checks how captured Windows paths become macro
 * paths once a builder has been given a 64-bit capture.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using VALVINEX.Common.ThinAppBuilder.BuilderByVersion;
using VALVINEX.Common.ThinAppBuilder.Common;
using VALVINEX.Common.ThinAppBuilder.Configurations;
using VALVINEX.Common.ThinAppBuilder.Core;
using VALVINEX.Common.ThinAppBuilder.Exceptions;
using VALVINEX.Common.ThinAppBuilder.Helpers;
using VALVINEX.Common.ThinAppBuilder.Project;
using VALVINEX.Common.ThinAppBuilder.Registry;
using Xunit;

namespace VALVINEX.Common.ThinAppBuilder.Tests
{
    public class ThinAppDirectorTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test and disposes it afterwards, so every test
        /// gets its own root folder, and Dispose removes it with everything the build wrote.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "thinapp-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds the status and exception of every StatusEvent in the order they were raised; the
        /// tests judge the outcome by the last entry.
        /// </summary>
        private readonly List<Tuple<BuildStatus, CommonThinAppExeption>> statuses = new List<Tuple<BuildStatus, CommonThinAppExeption>>();

        public void Dispose()
        {
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
        }

        private string ProjectPath => Path.Combine(root, "thinapp");

        /// <summary>
        /// The files on disk sit under root/gen/App_files, matching MsiGeneratorProjectPath and
        /// MsiGeneratorProjectName in Build, and the project data names the same two files so the
        /// builder can copy them.
        /// </summary>
        private ThinAppProjectData MakeProject(IsolationMode isolation)
        {
            // the capture: C:\Program Files\App\app.exe and readme.txt, as the generator keeps them in App_files
            var captured = Path.Combine(root, "gen", "App_files", "C", "Program Files", "App");
            Directory.CreateDirectory(captured);
            File.WriteAllText(Path.Combine(captured, "app.exe"), "program");
            File.WriteAllText(Path.Combine(captured, "readme.txt"), "read me");

            return new ThinAppProjectData
            {
                ThinAppParams = new ThinAppParams
                {
                    InventoryName = "App", SandboxName = "App", DirectoryIsolation = isolation, CompressionType = CompressionState.Fast
                },
                Filesystem = new ProjectDataFilesystem
                {
                    Folders =
                    {
                        new ProjectDataFilesystem
                        {
                            Path = @"C:\Program Files\App",
                            Files =
                            {
                                new ProjectDataFilesystem { Path = @"C:\Program Files\App\app.exe" },
                                new ProjectDataFilesystem { Path = @"C:\Program Files\App\readme.txt" }
                            }
                        }
                    }
                },
                Registry = new ProjectDataRegistry
                {
                    SubKeys =
                    {
                        Key("HKEY_LOCAL_MACHINE", Key("Software", Key("Vendor", @"HKEY_LOCAL_MACHINE\Software\Vendor"))),
                        Key("HKEY_CURRENT_USER", Key("Software", Key("Classes", Key(".app", @"HKEY_CURRENT_USER\Software\Classes\.app"))))
                    }
                },
                EntryPointListItems =
                {
                    new EntryPointItem
                    {
                        EntryPointName = "app.exe", EntryPointSource = @"C:\Program Files\App\app.exe",
                        IsSelected = true, IsPrimaryDataContainer = true
                    }
                }
            };
        }

        /// <summary>
        /// Wraps one child key under a named key, so nested calls spell out a registry path one
        /// level at a time.
        /// </summary>
        private static ProjectDataRegistry Key(string name, ProjectDataRegistry subKey) =>
            new ProjectDataRegistry { Item = name, SubKeys = { subKey } };

        /// <summary>
        /// Makes a leaf key with one REG_SZ value; the Name and Value strings, leading spaces
        /// included, come out unchanged as lines of the hive file (see the HKEY_LOCAL_MACHINE.txt
        /// check).
        /// </summary>
        private static ProjectDataRegistry Key(string name, string fullPath) =>
            new ProjectDataRegistry
            {
                Item = name,
                Values = { new RegValue { Name = "  Value=Version", Type = RegistryItemType.REG_SZ, FullPath = fullPath, Value = "  REG_SZ~1.0#00" } }
            };

        /// <summary>
        /// Runs a full build through the director with ThinAppBuilder51 and IsNativeBuild set; the
        /// builder executable is looked up in toolsFolder, and the tests read statuses right after
        /// this call returns.
        /// </summary>
        private void Build(ThinAppProjectData project, string toolsFolder, string builderExe = "vregtool.exe")
        {
            var director = new ThinAppDirector();
            director.SetBuilder<ThinAppBuilder51>();
            director.StatusEvent += (status, exception, message) => statuses.Add(Tuple.Create(status, exception));
            director.BuildThinApp(project, new ThinAppBuilderOptions
            {
                ThinAppProjectPath = ProjectPath,
                MsiGeneratorProjectPath = Path.Combine(root, "gen"),
                MsiGeneratorProjectName = "App",
                ThinAppBuilderExePath = Path.Combine(toolsFolder, builderExe),
                IsNativeBuild = true
            }, new BackgroundWorker());
        }

        /// <summary>
        /// Joins the parts into one path and returns the whole file text, so the checks below match
        /// substrings anywhere in an ini file.
        /// </summary>
        private static string Ini(params string[] path) => File.ReadAllText(Path.Combine(path));

        [Fact]
        public void BuildsTheProjectFolderAndThePackage()
        {
            // The test output folder is passed as the tools folder, so vregtool.exe is looked up
            // next to the test assembly.
            Build(MakeProject(IsolationMode.Merged), AppDomain.CurrentDomain.BaseDirectory);

            Assert.Equal(BuildStatus.Finish, statuses.Last().Item1);
            Assert.DoesNotContain(statuses, s => s.Item1 == BuildStatus.Warning || s.Item1 == BuildStatus.Error);

            var packageIni = Ini(ProjectPath, "Package.ini");
            // The captured C:\Program Files path appears in Package.ini as %ProgramFilesDir%
            // because this project sets no capture architecture.
            Assert.Contains(@"Source=%ProgramFilesDir%\App\app.exe", packageIni);
            Assert.Contains("ReadOnlyData=Package.ro.tvr", packageIni);
            Assert.Contains("InventoryName=App", packageIni);
            Assert.Contains("CompressionType=Fast", packageIni);
            Assert.Contains("CapturedUsingVersion=5.1", packageIni);

            // the macro folder takes the package's Merged mode, the application's folder below it is Full
            Assert.Contains("DirectoryIsolationMode=Merged", Ini(ProjectPath, "%ProgramFilesDir%", "##Attributes.ini"));
            Assert.Contains("DirectoryIsolationMode=Full", Ini(ProjectPath, "%ProgramFilesDir%", "App", "##Attributes.ini"));
            // %SystemRoot% is WriteCopy even though the package is Merged, so the project folder
            // holds attribute files for macro folders that the capture never listed.
            Assert.Contains("DirectoryIsolationMode=WriteCopy", Ini(ProjectPath, "%SystemRoot%", "##Attributes.ini"));
            Assert.Equal("program", File.ReadAllText(Path.Combine(ProjectPath, "%ProgramFilesDir%", "App", "app.exe")));
            Assert.True(File.Exists(Path.Combine(ProjectPath, "%ProgramFilesDir%", "App", "readme.txt")));

            var hklm = File.ReadAllLines(Path.Combine(ProjectPath, "HKEY_LOCAL_MACHINE.txt"));
            // The hive file begins with an empty line, then one line giving the key's isolation
            // and full path, then the value's name line and data line.
            Assert.Equal(new[] { "", @"isolation_Full HKEY_LOCAL_MACHINE\Software\Vendor", "  Value=Version", "  REG_SZ~1.0#00" }, hklm);
            Assert.Contains(@"isolation_WriteCopy HKEY_CURRENT_USER\Software\Classes\.app", File.ReadAllLines(Path.Combine(ProjectPath, "HKEY_CURRENT_USER.txt")));

            // the tools ran: the entry point is built, the intermediate .tvr is gone
            var bin = Path.Combine(ProjectPath, "bin");
            // readme.txt holds "read me", which is 7 characters, so the built entry point lists
            // that file with size 7; slashes are turned into backslashes so the check works
            // whichever separator the output uses.
            Assert.Contains(@"%ProgramFilesDir%\App\readme.txt 7", File.ReadAllText(Path.Combine(bin, "app.exe")).Replace('/', '\\'));
            Assert.Empty(Directory.GetFiles(bin, "*.tvr"));
        }

        [Fact]
        public void WriteCopyPackageKeepsTheUsersDocumentsMerged()
        {
            var project = MakeProject(IsolationMode.WriteCopy);
            Build(project, AppDomain.CurrentDomain.BaseDirectory);

            // With a WriteCopy package the user's documents folder still comes out Merged, while
            // the application folder stays Full as in the Merged case.
            Assert.Contains("DirectoryIsolationMode=Merged", Ini(ProjectPath, "%Personal%", "##Attributes.ini"));
            Assert.Contains("DirectoryIsolationMode=WriteCopy", Ini(ProjectPath, "%ProgramFilesDir%", "##Attributes.ini"));
            Assert.Contains("DirectoryIsolationMode=Full", Ini(ProjectPath, "%ProgramFilesDir%", "App", "##Attributes.ini"));
        }

        [Fact]
        public void MissingThinAppToolFailsWithItsFolder()
        {
            // This folder is never created, so the builder executable path points into a folder
            // that does not exist.
            var tools = Path.Combine(root, "no-thinapp");
            Build(MakeProject(IsolationMode.Merged), tools);

            var last = statuses.Last();
            Assert.Equal(BuildStatus.Error, last.Item1);
            var error = Assert.IsType<ExecutableThinAppException>(last.Item2);
            Assert.Equal("VregToolError", error.TranslationId);
            // The error reports the folder that was searched, not the full executable path.
            Assert.Equal(tools, error.FolderPath);
        }

        [Fact]
        public void ToolErrorOutputFailsTheBuildWithItsMessage()
        {
            // tlink named as the builder gets the builder's arguments and prints its usage to stderr
            Build(MakeProject(IsolationMode.Merged), AppDomain.CurrentDomain.BaseDirectory, "tlink.exe");

            var last = statuses.Last();
            Assert.Equal(BuildStatus.Error, last.Item1);
            // The tool's stderr text reaches the caller as the message of the error's
            // InnerException.
            Assert.Equal("usage: tlink <Package.ini> -OutDir <folder>", last.Item2.InnerException.Message);
        }

        [Fact]
        public void SubfolderOfAForcedWriteCopyRootIsWriteCopy()
        {
            // IsolationModeConfig is static, so the directory added here stays in the shared
            // configuration, where other tests in the same process can see it.
            ThinAppBuilderConfig.LoadConfigurations();
            ThinAppBuilderConfig.IsolationModeConfig.ForcedWriteCopyDirectories.Add("%ProgramFilesDir(x64)%");
            var project = MakeProject(IsolationMode.Merged);
            // An Amd64 capture makes the x64 Program Files macro the one in use.
            project.ThinAppParams.CaptureProcessorArchitecture = ThinAppParams.ProcessorArchitectureAmd64;
            var builder = new ThinAppBuilder51();
            builder.SetInputData(project, new ThinAppBuilderOptions { ThinAppProjectPath = ProjectPath }, new BackgroundWorker());

            // Only the folder step runs here, without the director or the external tools.
            builder.BuildFolders();

            // The builder writes an attributes file for Common Files under the forced root even
            // though the project lists no such folder, and that subfolder inherits WriteCopy.
            Assert.Contains("DirectoryIsolationMode=WriteCopy", Ini(ProjectPath, "%ProgramFilesDir(x64)%", "Common Files", "##Attributes.ini"));
        }

        [Fact]
        public void OnlyAListedKeyAndTheKeysBelowItAreWriteCopy()
        {
            // BuildRegistrty is called on its own here, so the project folder is created first for
            // the hive files to be written into.
            Directory.CreateDirectory(ProjectPath);
            var project = MakeProject(IsolationMode.Merged);
            project.Registry = new ProjectDataRegistry
            {
                SubKeys =
                {
                    new ProjectDataRegistry
                    {
                        Item = "HKEY_LOCAL_MACHINE",
                        SubKeys = { Key("Microsoft Games", @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft Games\App"), Key("Microsoft", @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\App") }
                    }
                }
            };
            var builder = new ThinAppBuilder51();
            builder.SetInputData(project, new ThinAppBuilderOptions { ThinAppProjectPath = ProjectPath }, new BackgroundWorker());

            builder.BuildRegistrty();

            var hklm = File.ReadAllLines(Path.Combine(ProjectPath, "HKEY_LOCAL_MACHINE.txt"));
            Assert.Contains(@"isolation_Full HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft Games\App", hklm);
            Assert.Contains(@"isolation_WriteCopy HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\App", hklm);
        }

        [Fact]
        public void EntryPointsOfOneNameGetUniqueSections()
        {
            var project = MakeProject(IsolationMode.Merged);
            // A second entry point with the same name and source, not selected, to force a name
            // clash.
            project.EntryPointListItems.Add(new EntryPointItem { EntryPointName = "app.exe", EntryPointSource = @"C:\Program Files\App\app.exe" });
            var builder = new ThinAppBuilder51();
            builder.SetInputData(project, new ThinAppBuilderOptions(), new BackgroundWorker());

            builder.GetExeFileDescription();

            // The first entry keeps its name and the duplicate gets a number before the extension:
            // app.exe, app1.exe.
            Assert.Equal(new[] { "app.exe", "app1.exe" }, project.EntryPointListItems.Select(e => e.EntryPointSelectorName));
        }
    }

    public class PathExtentendHelperTests
    {
        /// <summary>
        /// PathExtentendHelper is static and takes its path mapping from a builder's input, so each
        /// test starts by giving a throwaway builder a 64-bit capture.
        /// </summary>
        private static void MapFor64BitCapture()
        {
            new ThinAppBuilder51().SetInputData(
                new ThinAppProjectData { ThinAppParams = new ThinAppParams { CaptureProcessorArchitecture = ThinAppParams.ProcessorArchitectureAmd64 } },
                new ThinAppBuilderOptions(), new BackgroundWorker());
        }

        [Fact]
        public void ProgramDataPathGetsItsAllUsersDuplicate()
        {
            MapFor64BitCapture();
            var duplicate = string.Empty;

            var path = PathExtentendHelper.PathToRelativePathWithDublicate(@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\App\App.lnk", ref duplicate);

            Assert.Equal(@"%Common Programs%\App\App.lnk", path);
            // A Start Menu path under ProgramData maps to %Common Programs%, and its copy under
            // the All Users folder of drive C comes back through the ref argument.
            Assert.Equal(@"%drive_C%\Users\All Users\Microsoft\Windows\Start Menu\Programs\App\App.lnk", duplicate);
        }

        [Fact]
        public void FolderMatchesOnlyWholeNames()
        {
            MapFor64BitCapture();

            // "c:\program files" is a prefix of the string but not a folder of the path
            Assert.Equal(@"%ProgramFilesDir%\App\a.exe", PathExtentendHelper.PathToRelativePath(@"C:\Program Files (x86)\App\a.exe"));
            // On a 64-bit capture the plain Program Files folder is the x64 one.
            Assert.Equal(@"%ProgramFilesDir(x64)%\App\a.exe", PathExtentendHelper.PathToRelativePath(@"C:\Program Files\App\a.exe"));
        }

        [Fact]
        public void UnmappedDriveGoesBelowItsDriveMacro()
        {
            MapFor64BitCapture();
            var duplicate = string.Empty;

            // A lowercase drive letter still maps to its uppercase drive macro, and a path with no
            // known folder leaves the duplicate empty.
            Assert.Equal(@"%drive_D%\Data\a.txt", PathExtentendHelper.PathToRelativePathWithDublicate(@"d:\Data\a.txt", ref duplicate));
            Assert.Equal(string.Empty, duplicate);
        }
    }
}
