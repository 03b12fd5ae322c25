/*
 * Covers the common configuration loader, the log4net-backed Logger and the .reg file parser. Each
 * parser test writes its text to a file in a per-instance temp folder, then calls
 * SetAndCheckRegistryFile before ParseRegistryFile, and inspects the flat and tree views of the
 * repository. The cases include removed keys, values continued over several lines, sibling names
 * sharing a prefix, special value names, and each kind of rejected file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Layout;
using Hierarchy = log4net.Repository.Hierarchy.Hierarchy;
using VALVINEX.Common.Configuration;
using VALVINEX.Common.Logging;
using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;
using VALVINEX.Common.RegistryParser.DataModel.RegistryKeyBase;
using VALVINEX.CommonRegistryFileParser.BaseRealization.BaseRegistryParser;
using VALVINEX.CommonRegistryFileParser.BaseRealization.Exceptions;
using VALVINEX.CommonRegistryFileParser.BaseRealization.Repository;
using Xunit;

namespace VALVINEX.Common.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void LoadsTheShippedCommonConfiguration()
        {
            var configuration = new CommonConfigLoader().LoadCommonConfiguration();

            Assert.NotNull(configuration);
            // The licence path is resolved against the application base folder.
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license.lic"), configuration.LicensePath);
            Assert.StartsWith("http://localhost", configuration.ZendeskApiUrl);
        }
    }

    public class LoggerTests
    {
        [Fact]
        public void WritesALineAtItsLevel()
        {
            var appender = new MemoryAppender { Layout = new PatternLayout("%level %message") };
            // Initialize runs first. The memory appender is then added to the root with level All,
            // and the repository is marked configured so the events reach it.
            Logger.Initialize();
            ((Hierarchy)LogManager.GetRepository()).Root.AddAppender(appender);
            ((Hierarchy)LogManager.GetRepository()).Root.Level = log4net.Core.Level.All;
            ((Hierarchy)LogManager.GetRepository()).Configured = true;

            // Format arguments are applied before logging, so the rendered message is "disk C is
            // full".
            Logger.Log(LogLevel.Error, "disk {0} is full", "C");
            // The WARN alias maps to log4net's Warn level.
            Logger.Log(LogLevel.WARN, "alias level");

            var events = appender.GetEvents();
            var error = events.Single(e => e.RenderedMessage == "disk C is full");
            Assert.Equal(log4net.Core.Level.Error, error.Level);
            Assert.Equal(log4net.Core.Level.Warn, events.Single(e => e.RenderedMessage == "alias level").Level);
        }
    }

    public class RegistryFileParserTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder, which
        /// Dispose removes.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "regtests-" + Guid.NewGuid().ToString("N"));

        public RegistryFileParserTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private CommonRegistryRepository Parse(string content)
        {
            var file = Path.Combine(dir, "test.reg");
            File.WriteAllText(file, content);
            var repository = new CommonRegistryRepository();
            var parser = new BaseRegistryFileParser(repository, CancellationToken.None);
            // The file must be set and checked before ParseRegistryFile; this step throws for a
            // missing file.
            parser.SetAndCheckRegistryFile(file);
            parser.ParseRegistryFile();
            return repository;
        }

        // Keys are split on the platform's directory separator, as the parser does.
        private static string Key(params string[] parts) => string.Join(Path.DirectorySeparatorChar.ToString(), parts);

        [Fact]
        public void ParsesKeysAndValuesIntoTheTree()
        {
            // There are two keys: one to create, HKLM\SOFTWARE\Vendor with a string and a DWORD
            // value, and one, HKCU\Old, whose [-...] form marks it for removal.
            var repository = Parse("Windows Registry Editor Version 5.00\r\n\r\n[" + Key("HKEY_LOCAL_MACHINE", "SOFTWARE", "Vendor") + "]\r\n\"Name\"=\"App\"\r\n\"Count\"=dword:0000000a\r\n\r\n[-" + Key("HKEY_CURRENT_USER", "Old") + "]\r\n");

            var keys = repository.GetCollection().ToList();
            var vendor = keys.Single(k => k.Name == "Vendor");
            // The parent path is stored with backslashes even though keys are split on the
            // platform separator.
            Assert.Equal(@"HKEY_LOCAL_MACHINE\SOFTWARE", vendor.ParentRegistryKey);
            Assert.Equal(new[] { "Count", "Name" }, vendor.GetValues().Select(v => v.Name).OrderBy(n => n));
            Assert.True(keys.Single(k => k.Name == "Old").IsRemove);

            var roots = repository.GetTreeCollection().ToList();
            Assert.Contains(roots, r => r.FullPath.StartsWith("HKEY_LOCAL_MACHINE"));
        }

        [Fact]
        public void JoinsContinuedHexLinesOfAFileWithLfLineEnds()
        {
            // The file uses LF line ends only, and the trailing backslash continues the hex list
            // onto the next line.
            var repository = Parse("Windows Registry Editor Version 5.00\n\n[" + Key("HKEY_LOCAL_MACHINE", "SOFTWARE", "Vendor") + "]\n\"Data\"=hex:01,02,\\\n03,04\n");

            var data = repository.GetCollection().Single().GetValues().Single();
            // The joined binary data comes back base64-encoded in Text, as the four bytes 1 to 4.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, Convert.FromBase64String(data.Text));
        }

        [Fact]
        public void KeepsTheSubkeyOfASiblingWhoseNameExtendsAnother()
        {
            // App2 begins with "App", so this checks that App2 is not folded under App and keeps
            // its own node.
            var repository = Parse("Windows Registry Editor Version 5.00\r\n\r\n[" + Key("HKEY_LOCAL_MACHINE", "SOFTWARE", "App") + "]\r\n\r\n[" + Key("HKEY_LOCAL_MACHINE", "SOFTWARE", "App2", "Sub") + "]\r\n");

            IEnumerable<string> Paths(CommonRegistryTreeViewKey k) => new[] { k.FullPath }.Concat(k.RegistryKeys.Cast<CommonRegistryTreeViewKey>().SelectMany(Paths));
            Assert.Contains(@"HKEY_LOCAL_MACHINE\SOFTWARE\App2", repository.GetTreeCollection().SelectMany(Paths));
        }

        [Fact]
        public void KeepsValueNamesAndEmptyTypedValuesOfAKeyRemovedThenCreatedAgain()
        {
            var app = Key("HKEY_CURRENT_USER", "Software", "App");
            // The key is removed and then created again. Its values cover an empty hex(0), an
            // empty hex(2), escaped quotes in a name, a quoted "@" name and a bare @ default.
            var repository = Parse("Windows Registry Editor Version 5.00\r\n\r\n[-" + app + "]\r\n\r\n[" + app + "]\r\n"
                + "\"txtfile\"=hex(0):\r\n\"path\"=hex(2):\r\n\"say \\\"hi\\\"\"=\"x\"\r\n\"@\"=\"at\"\r\n@=\"default\"\r\n"
                + "\r\n[" + Key(app, "Indented") + "]\r\n  @=\"in\"\r\n");

            var values = repository.GetCollection().Single(k => !k.IsRemove && k.Name == "App").GetValues().ToDictionary(v => v.Name);
            // A bare @ becomes the empty name, while a quoted "@" stays a literal name.
            Assert.Equal(new[] { "", "@", "path", "say \"hi\"", "txtfile" }, values.Keys.OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(RegistryDataType.REG_NONE, values["txtfile"].RegType);
            Assert.Equal(RegistryDataType.REG_EXPAND_SZ, values["path"].RegType);
            // An empty hex(2) keeps its type and gives empty text.
            Assert.Equal("", values["path"].Text);
            // An indented @ is the default value too.
            Assert.Equal("", repository.GetCollection().Single(k => k.Name == "Indented").GetValues().Single().Name);

            // A key removed and then created again still gives a tree.
            IEnumerable<string> Paths(CommonRegistryTreeViewKey k) => new[] { k.FullPath }.Concat(k.RegistryKeys.Cast<CommonRegistryTreeViewKey>().SelectMany(Paths));
            Assert.Contains(@"HKEY_CURRENT_USER\Software", repository.GetTreeCollection().SelectMany(Paths));
        }

        [Fact]
        public void RejectsAFileWithoutHeader()
        {
            // A file without the editor header line is rejected before any key is read.
            Assert.Throws<WrongRegistryEditorVersionException>(() => Parse("[HKEY_LOCAL_MACHINE]\r\n\"a\"=\"b\"\r\n"));
        }

        [Fact]
        public void RejectsAnEmptyFileAndAFileWithoutKeys()
        {
            // Whitespace-only content counts as empty. A REGEDIT4 header with a value but no key
            // line yields nothing parsed.
            Assert.Throws<RegistryFileIsClearException>(() => Parse("   "));
            Assert.Throws<RegistryFileNotParsedException>(() => Parse("REGEDIT4\r\n\"a\"=\"b\"\r\n"));
        }

        [Fact]
        public void RefusesAMissingFile()
        {
            var parser = new BaseRegistryFileParser(new CommonRegistryRepository(), CancellationToken.None);
            // A missing file is refused at SetAndCheckRegistryFile, before any parsing.
            Assert.Throws<FileNotFoundException>(() => parser.SetAndCheckRegistryFile(Path.Combine(dir, "none.reg")));
        }
    }
}
