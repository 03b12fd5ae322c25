/*
 * These tests exercise the package library one piece at a time. They cover licence refusal on
 * create and load and folder-token encoding of paths through VariableParser. They also save a
 * virtual file tree to an .appv stream and read it back with its block map, and parse registry
 * values. The rest check extension equality and ordering, culture-independent registry path
 * matching and ComGuid ordering. Tests that change process-wide state, such as environment
 * variables or the thread culture, put it back in finally blocks. BuildTree, AddFile and Read are
 * shared helpers that make a small tree and pull file bytes back out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Lorvevo.LibV;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Lorvevo.LibV.IntegrationSubsystems;
using Lorvevo.LibV.PackageFiles;
using Xunit;

namespace Lorvevo.Tests
{
    public class LibVTests
    {
        // The licence stays in force: the placeholder key 001 supplies is refused, and nothing
        // makes or opens a package.
        [Fact]
        public void PlaceholderKeyIsRefusedOnCreateAndLoad()
        {
            LibV.LibV.SupplyLicense("LIBV-LICENSE-KEY-PLACEHOLDER");
            Assert.Throws<LicenseException>(() => AppVPackage.Create("Tool", @"C:\Tool", false, AppVFormatVersion.Version51));

            // A real container is written straight through AppVFile, which is not refused here, so
            // the load below fails on the licence and not on a missing or malformed file.
            string appv = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".appv");
            // ChangeExtension replaces .appv and adds the missing dot, so the configuration sits
            // beside the package as <guid>._DeploymentConfig.xml.
            string config = Path.ChangeExtension(appv, "_DeploymentConfig.xml");
            try
            {
                using (var stream = new FileStream(appv, FileMode.Create, FileAccess.ReadWrite))
                    new AppVFile(stream, false).WriteContents(BuildTree(), null, AppVSaveOptions.Defaults, null);
                Assert.Throws<LicenseException>(() => AppVPackage.Load(appv, false, AppVLoadOptions.Defaults, null));

                // A refused load leaves no configuration file open.
                File.WriteAllText(config, "<DeploymentConfiguration />");
                Assert.Throws<LicenseException>(() => AppVPackage.Load(appv, new[] { config }));
                // Opening with FileShare.None throws while any other handle to the file is open,
                // so this line is the check that the refused load released it.
                new FileStream(config, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            }
            finally
            {
                // File.Delete does not throw for a file that does not exist, so cleanup also works
                // when an earlier step failed before the file was made.
                File.Delete(appv);
                File.Delete(config);
            }
        }

        [Fact]
        public void PathsAreEncodedToTokensAndDecodedBack()
        {
            // The three folder variables are saved first and restored in finally, because they are
            // process-wide and other tests read them too.
            var saved = new Dictionary<string, string>();
            foreach (string name in new[] { "USERPROFILE", "APPDATA", "LOCALAPPDATA" })
                saved[name] = Environment.GetEnvironmentVariable(name);
            try
            {
                // The expected tokens depend on these three values; LocalAppData lies inside the
                // profile folder, so both match the first path.
                Environment.SetEnvironmentVariable("USERPROFILE", @"C:\Users\pat");
                Environment.SetEnvironmentVariable("APPDATA", @"C:\Users\pat\AppData\Roaming");
                Environment.SetEnvironmentVariable("LOCALAPPDATA", @"C:\Users\pat\AppData\Local");
                VariableParser parser = VariableParser.CreateParser(null);

                // Worked case: the quoted exe path starts with both the profile folder and
                // LocalAppData, and the longer one gives [{LocalAppData}]\Vendor\tool.exe;
                // notes.txt matches only the profile folder.
                string plain = "\"C:\\Users\\pat\\AppData\\Local\\Vendor\\tool.exe\" /log C:\\Users\\pat\\notes.txt";
                string encoded = parser.EncodeString(plain);
                // the longest folder wins; a path that only shares a prefix (pat2) stays
                Assert.Equal("\"[{LocalAppData}]\\Vendor\\tool.exe\" /log [{Profile}]\\notes.txt", encoded);
                Assert.Equal(@"C:\Users\pat2\x", parser.EncodeString(@"C:\Users\pat2\x"));
                // Decoding gives back the exact original, quotes and switch included, so for these
                // folders the encoding loses nothing.
                Assert.Equal(plain, parser.DecodeString(encoded));
                // Given token text, Unencoded expands it through the same parser, here [{AppData}]
                // to the roaming folder set above.
                Assert.Equal(@"C:\Users\pat\AppData\Roaming\x.ini",
                    new ParseableString(@"[{AppData}]\x.ini", true, parser, ParseContext.VirtualFilesystem).Unencoded);
                // a token with no folder here stays as it is
                Assert.Equal(@"[{NoSuchFolder}]\a", parser.DecodeString(@"[{NoSuchFolder}]\a"));
            }
            finally
            {
                // A variable that was unset is saved as null, and setting it to null removes it
                // again, so the environment returns to its exact earlier state.
                foreach (var pair in saved)
                    Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// 70000 bytes is more than one 64 KiB block (65536), so data.bin spans a full block plus a
        /// 4464-byte tail; i * 7 wraps modulo 256, so the bytes differ from block to block.
        /// </summary>
        private static readonly byte[] Big = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
        /// <summary>
        /// A minimal manifest placed at the top of the container; after loading it is compared back
        /// character for character.
        /// </summary>
        private const string Manifest = "<Package xmlns=\"http://schemas.microsoft.com/appx/2010/manifest\"><Identity Name=\"Tool\" /></Package>";

        private static void AddFile(VirtualizedDirectory directory, string name, byte[] content)
        {
            // The content is written through the file's own stream, which is closed before the
            // file is added to the directory.
            var file = new VirtualizedFile(name, null);
            using (Stream stream = file.GetStream(FileAccess.ReadWrite))
                stream.Write(content, 0, content.Length);
            directory.Add(file);
        }

        // The container's top holds the manifest; Root\VFS\ProgramFilesX86\My App holds two files.
        private static VirtualizedDirectory BuildTree()
        {
            // The unnamed top directory is the container root; the later levels are reached
            // through backslash paths, so GetDirectory resolves several levels at once.
            var top = new VirtualizedDirectory(null, null);
            var app = new VirtualizedDirectory("My App", null);
            top.Add(new VirtualizedDirectory("Root", null));
            top.GetDirectory("Root").Add(new VirtualizedDirectory("VFS", null));
            top.GetDirectory(@"Root\VFS").Add(new VirtualizedDirectory("ProgramFilesX86", null));
            top.GetDirectory(@"Root\VFS\ProgramFilesX86").Add(app);
            // The space and the % in this name must come back unchanged, as the name check after
            // loading requires.
            AddFile(app, "read me 100%.txt", Encoding.UTF8.GetBytes("hello"));
            AddFile(app, "data.bin", Big);
            AddFile(top, "AppxManifest.xml", Encoding.UTF8.GetBytes(Manifest));
            return top;
        }

        private static byte[] Read(VirtualizedFile file)
        {
            using (Stream stream = file.GetStream(FileAccess.Read))
            using (var copy = new MemoryStream())
            {
                // Copies the whole content into a new array; the file's stream is closed before
                // the bytes are returned.
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        [Fact]
        public void FileTreeIsSavedToContainerAndLoadedBack()
        {
            var stream = new MemoryStream();
            // The same MemoryStream is written and then read through a second AppVFile, with no
            // seek in between.
            new AppVFile(stream, false).WriteContents(BuildTree(), null, AppVSaveOptions.Defaults, null);

            VirtualizedDirectory loaded = new AppVFile(stream, false).ReadContents(null);
            VirtualizedDirectory app = loaded.GetDirectory(@"Root\VFS\ProgramFilesX86\My App");
            // Names are sorted before comparing, so the order in which Files returns them does not
            // matter.
            Assert.Equal(new[] { "data.bin", "read me 100%.txt" }, app.Files.Select(f => f.Name).OrderBy(n => n));
            // The upper-case name finds the file, so GetFile matches names without regard to case.
            Assert.Equal("hello", Encoding.UTF8.GetString(Read(app.GetFile("READ ME 100%.TXT"))));
            Assert.Equal(Big, Read(app.GetFile("data.bin")));
            Assert.Equal(Manifest, Encoding.UTF8.GetString(Read(loaded.GetFile("AppxManifest.xml"))));
            // [Content_Types].xml was never added to the tree, so it was generated on save and
            // shows up when the container is read back.
            Assert.True(loaded.ContainsFile("[Content_Types].xml"));

            // the block map: one SHA-256 per 64 KiB block of each file
            var blockMap = new XmlDocument();
            using (Stream blockMapStream = loaded.GetFile("AppxBlockMap.xml").GetStream(FileAccess.Read))
                blockMap.Load(blockMapStream);
            var ns = new XmlNamespaceManager(blockMap.NameTable);
            ns.AddNamespace("b", "http://schemas.microsoft.com/appx/2010/blockmap");
            // Three File entries, as many as BuildTree added.
            Assert.Equal(3, blockMap.SelectNodes("/b:BlockMap/b:File", ns).Count);
            // Files are named by their full backslash path inside the container.
            XmlNode big = blockMap.SelectSingleNode(@"/b:BlockMap/b:File[@Name='Root\VFS\ProgramFilesX86\My App\data.bin']", ns);
            Assert.Equal("70000", big.Attributes["Size"].Value);
            using (var sha = SHA256.Create())
            {
                // The expected hashes are the SHA-256 of bytes 0 to 65535 and of the 4464-byte
                // remainder, each Base64-encoded and in file order.
                Assert.Equal(new[]
                    {
                        Convert.ToBase64String(sha.ComputeHash(Big, 0, 65536)),
                        Convert.ToBase64String(sha.ComputeHash(Big, 65536, Big.Length - 65536))
                    },
                    big.SelectNodes("b:Block", ns).Cast<XmlNode>().Select(n => n.Attributes["Hash"].Value));
            }

            // the registry tree beside it (Registry.dat itself is written through the Windows hive API)
            VariableParser parser = VariableParser.CreateParser(null);
            // Keys have no package and take their names through the parser in the registry
            // context.
            Func<string, VirtualizedRegistryKey> key = name => new VirtualizedRegistryKey((AppVPackage)null)
            {
                Name = new ReadOnlyParseableString(name, true, parser, ParseContext.VirtualRegistry)
            };
            VirtualizedRegistryKey registry = key("REGISTRY"), machine = key("MACHINE"), vendor = key("Vendor");
            registry.Add(machine);
            machine.Add(vendor);
            // Lookup ignores case at every level: machine finds MACHINE and VENDOR finds Vendor.
            Assert.Same(vendor, registry.GetKey("machine").GetKey("VENDOR"));
            // Renaming a key that is already under a parent re-indexes it: the old name no longer
            // finds it and the new one does, again without regard to case.
            vendor.Name = new ReadOnlyParseableString("Vendor2", true, parser, ParseContext.VirtualRegistry);
            Assert.False(machine.ContainsKey("vendor"));
            Assert.Same(vendor, machine.GetKey("vendor2"));
        }

        // What the writers put down is read back as it was: a REG_MULTI_SZ as the hive export
        // writes it ("a\0b\0\0"), and an Explorer bar's BarSize as BytesToHex writes it.
        [Fact]
        public void WrittenMultiStringAndBarSizeAreReadBack()
        {
            // This builds a REG_MULTI_SZ value from UTF-16 text, reads Data back as
            // ParseableString[] and returns each string's Unencoded form.
            Func<string, string[]> multiString = text => ((ParseableString[])new VirtualizedRegistryValue("v",
                (uint)VirtualizedRegistryValueKind.REG_MULTI_SZ, Encoding.Unicode.GetBytes(text), null).Data).Select(p => p.Unencoded).ToArray();
            // "a\0b\0\0" gives two strings; the closing double null ends the list and adds no
            // empty entry.
            Assert.Equal(new[] { "a", "b" }, multiString("a\0b\0\0"));
            // A lone double null is an empty list, not one empty string.
            Assert.Empty(multiString("\0\0"));
            // the hive export writes each string's encoded form, which is read back as it is
            string appData = Environment.GetEnvironmentVariable("APPDATA");
            Environment.SetEnvironmentVariable("APPDATA", @"C:\Users\pat\AppData\Roaming");
            try
            {
                // APPDATA is set to this path's own folder, so the test shows that even a string
                // matching a known folder comes back from Encoded unchanged.
                Assert.Equal(@"C:\Users\pat\AppData\Roaming\x.ini", ((ParseableString[])new VirtualizedRegistryValue("v", (uint)VirtualizedRegistryValueKind.REG_MULTI_SZ,
                    Encoding.Unicode.GetBytes("C:\\Users\\pat\\AppData\\Roaming\\x.ini\0\0"), null).Data)[0].Encoded);
            }
            finally
            {
                Environment.SetEnvironmentVariable("APPDATA", appData);
            }

            var manifest = new XmlDocument();
            // BarSize holds the hex of the 8 bytes of the long 200 in the machine's byte order, as
            // BytesToHex writes them; Size must decode them back to 200.
            manifest.LoadXml("<x86 xmlns=\"http://schemas.microsoft.com/appv/2013/manifest\"><BarSize>"
                + Helpers.ByteEncoding.BytesToHex(BitConverter.GetBytes(200L)) + "</BarSize></x86>");
            var ns = new XmlNamespaceManager(manifest.NameTable);
            ns.AddNamespace("appv1.1", "http://schemas.microsoft.com/appv/2013/manifest");
            Assert.Equal(200L, new ExplorerBarBrowserPluginConfiguration(null, manifest.DocumentElement, ns).Size);
        }

        // The App-V build makes a capability without a ProgId for an application with no name
        // and looks it up among the capabilities already added (equal by ProgId name).
        [Fact]
        public void CapabilityWithoutProgIdIsLookedUpAmongOthers()
        {
            var added = new List<ApplicationCapabilitiesExtension> { new ApplicationCapabilitiesExtension(null) };
            // A separately built instance with no ProgId is found, so Contains matches by value,
            // not by reference.
            Assert.Contains(new ApplicationCapabilitiesExtension(null), added);
        }

        // A null extension sorts after any other and equals none.
        [Fact]
        public void NullExtensionSortsLastAndEqualsNone()
        {
            var metadataHandler = new MetadataHandlerShellExtension(null);
            Assert.True(metadataHandler.CompareTo(null) > 0);
            // The cast selects the typed Equals overload instead of Equals(object).
            Assert.False(metadataHandler.Equals((MetadataHandlerShellExtension)null));
            // Typed as the generic interface, so the call goes to IComparable<T>.CompareTo and not
            // to a non-generic overload.
            IComparable<ApplicationCapabilitiesExtension> capability = new ApplicationCapabilitiesExtension(null);
            Assert.True(capability.CompareTo(null) > 0);
        }

        // A dynamic configuration's registry key is read on a machine whose culture lowercases I
        // otherwise (Turkish): the \REGISTRY\MACHINE path is taken, not refused.
        [Fact]
        public void ConfigurationRegistryKeyIsReadUnderTurkishCulture()
        {
            VariableParser parser = VariableParser.CreateParser(null);
            Func<string, VirtualizedRegistryKey> key = name => new VirtualizedRegistryKey((AppVPackage)null)
            {
                Name = new ReadOnlyParseableString(name, true, parser, ParseContext.VirtualRegistry)
            };
            VirtualizedRegistryKey machine = key("MACHINE"), vendor = key("Vendor");
            machine.Add(vendor);
            var document = new XmlDocument();
            // The path begins with \REGISTRY\MACHINE and names Vendor, which already exists under
            // machine.
            document.LoadXml(@"<Key Path=""\REGISTRY\MACHINE\Vendor"" />");

            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("tr-TR");
            try
            {
                var ns = new XmlNamespaceManager(document.NameTable);
                ns.AddNamespace("appv", "http://schemas.microsoft.com/appv/2010/deploymentconfiguration");
                Helpers.RegistryXmlSerializer.ReadKey(document.DocumentElement, ns, machine, false);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
            // Exactly one subkey remains and it is the same Vendor object, so the read matched the
            // existing key instead of adding a second one.
            Assert.Same(vendor, Assert.Single(machine.Keys));
        }

        // COM maps are sorted dictionaries keyed by ComGuid: an id read as text finds the entry
        // made from the same Guid.
        [Fact]
        public void ComGuidFromTextFindsTheSameGuidInASortedMap()
        {
            var guid = new Guid("6B29FC40-CA47-1067-B31D-00DD010662DA");
            // A second entry, for Guid.Empty, makes the lookup depend on ComGuid's ordering as
            // well as on its equality.
            var map = new SortedDictionary<ComGuid, string> { { new ComGuid(Guid.Empty), "empty" }, { new ComGuid(guid), "tool" } };
            // The text form has braces and upper-case hex, and must compare equal to the value
            // made from the Guid.
            Assert.Equal("tool", map[new ComGuid("{6B29FC40-CA47-1067-B31D-00DD010662DA}")]);
        }
    }
}
