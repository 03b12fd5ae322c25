/*
 * These tests run the shortcut-listing console program against .lnk files built byte by byte in a
 * fresh folder. That folder is also the program's TMPDIR, so the XML list it writes lands there
 * and is read back to check each ShellLink entry. Lnk writes a minimal shortcut in which each
 * optional string, and its flag bit, is present only when the argument is non-null. One test feeds
 * a file that is not a shortcut, and one gives no argument at all.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Tordadex.MsiEditor.Utils.Shortcuts;
using Xunit;

namespace ConsolePrograms.Tests
{
    public class StartingComPointTests
    {
        private const string Exe = "Tordadex.StartingComPoint.exe";

        [Fact]
        public void WritesEveryExistingShortcutIntoTheList()
        {
            var folder = Runner.NewFolder();
            var app = Path.Combine(folder, "app.lnk");
            var tool = Path.Combine(folder, "tool.lnk");
            File.WriteAllBytes(app, Lnk(@"C:\Program Files\App\app.exe", "/run fast", null, @"C:\Program Files\App\app.ico", 2, "The app"));
            File.WriteAllBytes(tool, Lnk(@"C:\Tools\tool.exe", null, @"C:\Tools\work", null, 0, null));

            // The three paths travel as one quoted, semicolon-joined argument; missing.lnk in the
            // middle does not exist, so two entries are expected and tool's is the second.
            var code = Runner.Run(Exe, "\"" + app + ";" + Path.Combine(folder, "missing.lnk") + ";" + tool + "\"", out var output, folder);

            // The captured output is the failure message, so a nonzero exit shows what the program
            // printed.
            Assert.True(code == 0, output);
            // Only the file name of TempShortcutsListFile is used, combined with the test folder,
            // because TMPDIR sent the program's temp files there.
            var links = XDocument.Load(Path.Combine(folder, Path.GetFileName(ShortcutMain.TempShortcutsListFile))).Descendants("ShellLink").ToList();
            Assert.Equal(2, links.Count);
            Assert.Equal(app, (string)links[0].Element("ShortcutFile"));
            Assert.Equal(@"C:\Program Files\App\app.exe", (string)links[0].Element("Target"));
            Assert.Equal("/run fast", (string)links[0].Element("Arguments"));
            Assert.Equal(@"C:\Program Files\App\app.ico", (string)links[0].Element("IconPath"));
            Assert.Equal("2", (string)links[0].Element("IconIndex"));
            Assert.Equal("The app", (string)links[0].Element("Description"));
            Assert.Equal("false", (string)links[0].Element("HasError"));
            Assert.Equal(@"C:\Tools\tool.exe", (string)links[1].Element("Target"));
            Assert.Equal(@"C:\Tools\work", (string)links[1].Element("WorkingDirectory"));
            // tool was built with null arguments, so no Arguments string exists in its file; the
            // cast yields "" only if the element is present and empty (a missing element would
            // give null).
            Assert.Equal("", (string)links[1].Element("Arguments"));
        }

        [Fact]
        public void FlagsAFileThatIsNoShortcutAndKeepsIt()
        {
            var folder = Runner.NewFolder();
            var bad = Path.Combine(folder, "bad.lnk");
            File.WriteAllText(bad, "not a link");

            Assert.Equal(0, Runner.Run(Exe, "\"" + bad + "\"", out _, folder));

            // A file that cannot be parsed still leaves exit code 0 and gets an entry of its own,
            // marked with HasError and a non-empty ErrorMessage.
            var link = XDocument.Load(Path.Combine(folder, Path.GetFileName(ShortcutMain.TempShortcutsListFile))).Descendants("ShellLink").Single();
            Assert.Equal("true", (string)link.Element("HasError"));
            Assert.False(string.IsNullOrEmpty((string)link.Element("ErrorMessage")));
        }

        [Fact]
        public void ExitsWithOneWithoutArgument()
        {
            // With no shortcut list the program returns 1; no folder is passed, so TMPDIR is left
            // as it is.
            Assert.Equal(1, Runner.Run(Exe, "", out _));
        }

        /// <summary>A .lnk (MS-SHLLINK): header, ANSI LinkInfo with the local base path, Unicode StringData.</summary>
        private static byte[] Lnk(string target, string arguments, string workingDirectory, string icon, int iconIndex, string description)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            // Each optional string sets its own bit only when it is given, matching the loop below
            // that writes only the non-null strings; 0x2 and 0x80 are always set.
            var flags = 0x2 | 0x80 | (description != null ? 0x4 : 0) | (workingDirectory != null ? 0x10 : 0)
                        | (arguments != null ? 0x20 : 0) | (icon != null ? 0x40 : 0);
            // The header adds up to 76 bytes, the value written first: 4 for this int, 16 for the
            // GUID, 4 for the flags, 32 zero bytes, 4 for the icon index, 4 for the 1 and 12 zero
            // bytes.
            w.Write(0x4C);
            w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            w.Write(flags);
            w.Write(new byte[32]);
            w.Write(iconIndex);
            w.Write(1);
            w.Write(new byte[12]);
            var path = Encoding.ASCII.GetBytes(target + "\0");
            // The LinkInfo size covers a 28-byte header, a 17-byte volume block, the path with its
            // terminator and one trailing zero byte. For C:\Tools\tool.exe (17 characters, 18
            // bytes with the null) that is 28 + 17 + 18 + 1 = 64.
            w.Write(0x1C + 0x11 + path.Length + 1);
            w.Write(0x1C);
            w.Write(1);
            w.Write(0x1C);
            // The base path starts right after the volume block, at 45.
            w.Write(0x1C + 0x11);
            w.Write(0);
            // The last offset, 28 + 17 + 18 = 63 in that example, points at the single zero byte
            // written after the path, which is an empty string.
            w.Write(0x1C + 0x11 + path.Length);
            // The int 0x11 plus 13 zero bytes make exactly 17 bytes, so the path really starts at
            // offset 45 as promised above.
            w.Write(0x11);
            w.Write(new byte[13]);
            w.Write(path);
            w.Write((byte)0);
            // The strings go in the order description, working directory, arguments, icon, each as
            // a 16-bit character count followed by UTF-16 text with no terminator; null strings
            // are skipped entirely.
            foreach (var text in new[] { description, workingDirectory, arguments, icon }.Where(t => t != null))
            {
                w.Write((ushort)text.Length);
                w.Write(Encoding.Unicode.GetBytes(text));
            }
            // A four-byte zero closes the file after the strings.
            w.Write(0);
            return stream.ToArray();
        }
    }
}
