/*
 * Runs MsmApply.exe in its -extract and -apply modes and checks the exit codes, the list XML it
 * writes back and the tables of the resulting package. Each test builds its own packages and merge
 * modules with the msibuild, gcab and msiinfo command-line tools through Tool, which fails the
 * test on any nonzero exit code. List writes an msmlist document with the given attributes and msm
 * entries, Module builds a cabinet of two files and a module database with one component, and
 * Package builds a database holding the feature Main. The constructor creates a TypeLib key under
 * HKEY_CLASSES_ROOT before each test.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace ConsolePrograms.Tests
{
    public class MsmApplyTests
    {
        private const string Exe = "MsmApply.exe";
        /// <summary>
        /// These table definitions hide the System.IO names Directory and File inside the class,
        /// which is why the rest of the class writes System.IO.File and System.IO.Directory in
        /// full.
        /// </summary>
        private const string Directory = "CREATE TABLE `Directory` (`Directory` CHAR(72) NOT NULL, `Directory_Parent` CHAR(72), `DefaultDir` CHAR(255) NOT NULL PRIMARY KEY `Directory`)";
        private const string Component = "CREATE TABLE `Component` (`Component` CHAR(72) NOT NULL, `Directory_` CHAR(72) NOT NULL PRIMARY KEY `Component`)";
        private const string File = "CREATE TABLE `File` (`File` CHAR(72) NOT NULL, `Component_` CHAR(72) NOT NULL, `FileName` CHAR(255) NOT NULL, `Sequence` SHORT NOT NULL PRIMARY KEY `File`)";
        private const string Feature = "CREATE TABLE `Feature` (`Feature` CHAR(38) NOT NULL, `Level` SHORT NOT NULL PRIMARY KEY `Feature`)";

        /// <summary>
        /// List, Package and Module write fixed file names into this folder, so calling one of them
        /// twice in a test overwrites the earlier result.
        /// </summary>
        private readonly string folder = Runner.NewFolder();

        public MsmApplyTests()
        {
            // The merge engine's stand-in is registered once on a machine, as regsvr32 registers mergemod.dll.
            Registry.ClassesRoot.CreateSubKey(@"TypeLib\{0ADDA82F-2C26-11D2-AD65-00A0C9AF11A6}").Close();
        }

        [Fact]
        public void ExtractUnpacksEachModuleAndWritesItsSequencesBack()
        {
            var msm = Module();
            var missing = Path.Combine(folder, "missing.msm");
            var xml = List(new XAttribute("extractpath", Path.Combine(folder, "out")), msm, missing);

            // Exits with 0 even though one listed module does not exist.
            Assert.Equal(0, Runner.Run(Exe, "-extract " + xml, out var output));

            var root = XDocument.Load(xml).Root;
            var extracted = root.Element("extracted").Elements("msm").Single();
            Assert.Equal(msm, (string)extracted.Attribute("msm"));
            // The files are listed in sequence order: b.txt.M has sequence 1 and comes before
            // a.txt.M with sequence 2.
            Assert.Equal(new[] { "b.txt.M:1", "a.txt.M:2" }, extracted.Elements("file").Select(f => f.Attribute("id").Value + ":" + f.Attribute("seq").Value));
            Assert.Equal(missing, (string)root.Element("hasError").Element("msm").Attribute("msm"));
            Assert.Equal("hello", System.IO.File.ReadAllText(Path.Combine(folder, "out", "a.txt.M")));
            Assert.Equal("world", System.IO.File.ReadAllText(Path.Combine(folder, "out", "b.txt.M")));
            // The intermediate cabinet must not remain; the tool output serves as the failure
            // message.
            Assert.False(System.IO.File.Exists(Path.Combine(folder, "out", "MergeModuleExtractedCAB.cab")), output);
        }

        [Fact]
        public void ApplyMergesTheModuleIntoTheFeatureAndListsAModuleWithoutLanguage()
        {
            var msi = Package();
            var unsigned = Path.Combine(folder, "unsigned.msm");
            // This module has only a Feature table and no ModuleSignature, so no language can be
            // read and it is listed with CanNotGetMsmLanguage and its path as the text.
            Msibuild(unsigned, Feature);
            var xml = List(new[] { new XAttribute("msi", msi), new XAttribute("feature", "Main") }, Module(), unsigned);

            Assert.Equal(0, Runner.Run(Exe, "-apply " + xml, out var output));

            var err = XDocument.Load(xml).Root.Element("errs").Elements("err").Single();
            Assert.Equal("CanNotGetMsmLanguage", (string)err.Attribute("err"));
            Assert.Equal(unsigned, err.Value);
            // msiinfo exports tab-separated rows, so each check looks for a whole row.
            Assert.Contains("Main\tModComp", Export(msi, "FeatureComponents"));
            Assert.Contains("a.txt.M\tModComp\ta.txt\t2", Export(msi, "File"));
            Assert.Contains("ModDir\tTARGETDIR\tMODULE|Module", Export(msi, "Directory"));
        }

        [Fact]
        public void ApplyOfAModuleWithAConflictingRowEndsWithWarningsAndListsNoError()
        {
            // The package and the module define ProgramFilesFolder with different DefaultDir
            // values, which is the conflicting row.
            var msi = Package("INSERT INTO `Directory` (`Directory`, `Directory_Parent`, `DefaultDir`) VALUES ('ProgramFilesFolder', 'TARGETDIR', 'PFiles')");
            var msm = Module("INSERT INTO `Directory` (`Directory`, `Directory_Parent`, `DefaultDir`) VALUES ('ProgramFilesFolder', 'TARGETDIR', '.')");
            var copy = Path.Combine(folder, "copy.msi");
            // The copy is taken before -apply changes msi, so the direct Apply call below merges
            // into an unmerged package.
            System.IO.File.Copy(msi, copy);
            var xml = List(new[] { new XAttribute("msi", msi), new XAttribute("feature", "Main") }, msm);

            Assert.Equal(0, Runner.Run(Exe, "-apply " + xml, out var output));
            // -apply lists no module that merged with warnings (the conflict), as 007's Apply answers for it
            Assert.Empty(XDocument.Load(xml).Root.Element("errs").Elements());
            Assert.Equal(MsmApply.MsmApplyResult.OkWithWarnings, MsmApply.MsmApply.Apply(copy, msm, "Main", "TARGETDIR"));
        }

        [Fact]
        public void ApplyIntoAMissingPackageFails()
        {
            var xml = List(new[] { new XAttribute("msi", Path.Combine(folder, "missing.msi")), new XAttribute("feature", "Main") }, Module());

            // A missing package gives a nonzero exit code and leaves the list without an errs
            // element.
            Assert.NotEqual(0, Runner.Run(Exe, "-apply " + xml, out var output));
            Assert.Null(XDocument.Load(xml).Root.Element("errs")); // the list is not written back
        }

        [Fact]
        public void ExtractNeedsTheExtractPath()
        {
            // Exit code 3 means a required attribute is missing from the list.
            Assert.Equal(3, Runner.Run(Exe, "-extract " + List(new XAttribute("feature", "Main"), Module()), out var output));
            Assert.Contains("Extract path is missing in XML", output);
        }

        [Fact]
        public void ApplyNeedsTheFeature()
        {
            Assert.Equal(3, Runner.Run(Exe, "-apply " + List(new XAttribute("msi", Path.Combine(folder, "package.msi")), Module()), out var output));
            Assert.Contains("Feature name is missing in XML file", output);
        }

        [Fact]
        public void WithoutArgumentShowsTheUsage()
        {
            // With no argument, the usage text is printed and the exit code is 0.
            Assert.Equal(0, Runner.Run(Exe, "", out var output));
            Assert.Contains("-extract <path_to_xml_msm_list>", output);
        }

        private string List(object attributes, params string[] msms)
        {
            var xml = Path.Combine(folder, "msms.xml");
            // attributes may be a single XAttribute or an array of them; XElement content accepts
            // either.
            new XDocument(new XElement("msmlist", attributes, new XElement("msms", msms.Select(m => new XElement("msm", m))))).Save(xml);
            return xml;
        }

        /// <summary>A package with the feature Main and the given rows.</summary>
        private string Package(params string[] rows)
        {
            var msi = Path.Combine(folder, "package.msi");
            // The extra rows come after the tables and the TARGETDIR and Main rows, so they can
            // refer to them.
            Msibuild(msi, new[] { Directory, Feature, "CREATE TABLE `FeatureComponents` (`Feature_` CHAR(38) NOT NULL, `Component_` CHAR(72) NOT NULL PRIMARY KEY `Feature_`, `Component_`)",
                "INSERT INTO `Directory` (`Directory`, `DefaultDir`) VALUES ('TARGETDIR', 'SourceDir')", "INSERT INTO `Feature` (`Feature`, `Level`) VALUES ('Main', 1)" }.Concat(rows).ToArray());
            return msi;
        }

        /// <summary>A merge module: one component with two files in its cabinet (named by their File keys), and the given rows.</summary>
        private string Module(params string[] rows)
        {
            var cab = Path.Combine(folder, "module");
            System.IO.Directory.CreateDirectory(cab);
            System.IO.File.WriteAllText(Path.Combine(cab, "a.txt.M"), "hello");
            System.IO.File.WriteAllText(Path.Combine(cab, "b.txt.M"), "world");
            // gcab runs inside the module folder so the cabinet stores the bare File keys as
            // names.
            Tool("gcab", "-c \"" + cab + ".cab\" a.txt.M b.txt.M", cab);
            var msm = Path.Combine(folder, "module.msm");
            Msibuild(msm, new[] { Directory, Component, File,
                "CREATE TABLE `ModuleSignature` (`ModuleID` CHAR(72) NOT NULL, `Language` SHORT NOT NULL, `Version` CHAR(32) NOT NULL PRIMARY KEY `ModuleID`, `Language`)",
                "CREATE TABLE `ModuleComponents` (`Component` CHAR(72) NOT NULL, `ModuleID` CHAR(72) NOT NULL, `Language` SHORT NOT NULL PRIMARY KEY `Component`, `ModuleID`, `Language`)",
                "INSERT INTO `Directory` (`Directory`, `DefaultDir`) VALUES ('TARGETDIR', 'SourceDir')",
                "INSERT INTO `Directory` (`Directory`, `Directory_Parent`, `DefaultDir`) VALUES ('ModDir', 'TARGETDIR', 'MODULE|Module')",
                "INSERT INTO `Component` (`Component`, `Directory_`) VALUES ('ModComp', 'ModDir')",
                "INSERT INTO `File` (`File`, `Component_`, `FileName`, `Sequence`) VALUES ('a.txt.M', 'ModComp', 'a.txt', 2)",
                "INSERT INTO `File` (`File`, `Component_`, `FileName`, `Sequence`) VALUES ('b.txt.M', 'ModComp', 'b.txt', 1)",
                "INSERT INTO `ModuleSignature` (`ModuleID`, `Language`, `Version`) VALUES ('Module.M', 1033, '1.0')",
                "INSERT INTO `ModuleComponents` (`Component`, `ModuleID`, `Language`) VALUES ('ModComp', 'Module.M', 1033)" }.Concat(rows).ToArray());
            // The cabinet is added to the module as the MergeModule.CABinet stream.
            Tool("msibuild", "\"" + msm + "\" -a MergeModule.CABinet \"" + cab + ".cab\"", folder);
            return msm;
        }

        private void Msibuild(string path, params string[] queries)
        {
            // Each query becomes its own -q argument in double quotes.
            Tool("msibuild", "\"" + path + "\"" + string.Concat(queries.Select(q => " -q \"" + q + "\"")), folder);
        }

        private static string Export(string msi, string table) => Tool("msiinfo", "export \"" + msi + "\" " + table, null);

        private static string Tool(string tool, string arguments, string directory)
        {
            // A null directory becomes an empty string, which starts the process in the current
            // directory.
            var info = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = directory ?? "" };
            using (var process = Process.Start(info))
            {
                // Standard output is read to the end before WaitForExit, so a full output pipe
                // cannot block the child process.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, tool + " " + arguments);
                return output;
            }
        }
    }
}
