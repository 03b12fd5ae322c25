/*
 * Builds driver event records by hand in unmanaged memory and parses them through RegistryEvent
 * and FilesystemEvent. The parsed events then go through DiffFileEventsQueue into a saved XML diff
 * file. One test runs a full mix of creates, modifies and deletes and checks which net changes
 * survive in the file. Other tests cover records for keys outside the hives, a queue whose intake
 * is stopped, and the platform check. Each test instance owns a uniquely named temp folder, and
 * Dispose removes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using SystemMonitoring;
using SystemMonitoring.Common;
using SystemMonitoring.FilesystemMonitoring;
using Xunit;

namespace SystemMonitoring.Tests
{
    public class MonitoringEventsQueueTests : IDisposable
    {
        /// <summary>
        /// The folder name includes a new Guid, so each test instance gets its own folder; the
        /// folder is only created when a test writes into it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "smtest_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Only delete when something was written, because some tests never create the folder.
            if (Directory.Exists(_dir))
                Directory.Delete(_dir, true);
        }

        // A driver record: six 32-bit fields, then the UTF-16 strings and the data
        private static byte[] Record(int operation, int third, string first, string second, byte[] last)
        {
            byte[] a = Encoding.Unicode.GetBytes(first), b = Encoding.Unicode.GetBytes(second);
            var body = new List<byte>();
            // The first field is the total record length, counting the 24 header bytes. For
            // example, Fs(Created, @"C:\a.txt") has 8 characters, which gives 16 UTF-16 bytes, so
            // the length is 24 + 16 = 40.
            foreach (int field in new[] { 24 + a.Length + b.Length + last.Length, operation, third, a.Length, b.Length, last.Length })
                body.AddRange(BitConverter.GetBytes(field));
            body.AddRange(a);
            body.AddRange(b);
            body.AddRange(last);
            return body.ToArray();
        }

        /// <summary>
        /// For registry records, the third field carries the value's data type number, and the data
        /// bytes go last.
        /// </summary>
        private static byte[] Reg(RegistryOperation op, string key, string value = "", uint type = 0, byte[] data = null)
            => Record((int)op, (int)type, key, value, data ?? new byte[0]);

        /// <summary>
        /// For file records, the copy name rides in the trailing data field as UTF-16, and the
        /// second string stays empty.
        /// </summary>
        private static byte[] Fs(FileOperation op, string path, string copyName = "")
            => Record((int)op, 0, path, "", Encoding.Unicode.GetBytes(copyName));

        // Reads the events from one driver buffer as the drivers' threads do
        private static List<T> Read<T>(Func<T> create, Func<T, IntPtr, uint, uint> read, params byte[][] records) where T : MonitoringEvent
        {
            // All records are joined into one buffer, so each read must start where the previous
            // record ended.
            byte[] buffer = records.SelectMany(r => r).ToArray();
            IntPtr data = Marshal.AllocHGlobal(buffer.Length);
            var events = new List<T>();
            try
            {
                Marshal.Copy(buffer, 0, data, buffer.Length);
                for (uint processed = 0; processed < buffer.Length;)
                {
                    T evt = create();
                    uint before = processed;
                    // read returns the new offset, and the assertion that it grew stops a record
                    // that fails to advance from looping forever.
                    processed = read(evt, data, processed);
                    Assert.True(processed > before);
                    events.Add(evt);
                }
            }
            finally
            {
                // The unmanaged buffer is freed even when a parse assertion fails.
                Marshal.FreeHGlobal(data);
            }
            return events;
        }

        [Fact]
        public void RegistryAndFileEventsBecomeTheDiffFile()
        {
            string iniOriginals = Path.Combine(_dir, "ini");
            Directory.CreateDirectory(iniOriginals);
            // Original copies of ini files live in this folder under names like "1_app.ini". A
            // file event refers to such a copy by name.
            File.WriteAllText(Path.Combine(iniOriginals, "1_app.ini"), "[s]\r\nk=old\r\n");

            // There are 10 registry records. The Temp key is created, given a value and deleted,
            // so it should leave no trace in the diff.
            var registry = Read(() => new RegistryEvent(), (e, d, p) => { Assert.True(e.GetFromData(d, ref p)); return p; },
                Reg(RegistryOperation.CreateKey, @"\REGISTRY\MACHINE\SOFTWARE\Vendor"),
                Reg(RegistryOperation.SetValue, @"\REGISTRY\MACHINE\SOFTWARE\Vendor", "Version", 1, Encoding.Unicode.GetBytes("1.0\0")),
                Reg(RegistryOperation.SetValue, @"\REGISTRY\MACHINE\SOFTWARE\Vendor", "Count", 4, BitConverter.GetBytes(7)),
                Reg(RegistryOperation.SetValue, @"\REGISTRY\MACHINE\SOFTWARE\Vendor", "", 3, new byte[] { 1, 2 }),
                Reg(RegistryOperation.SetValue, @"\REGISTRY\MACHINE\SOFTWARE\Vendor", "Dirs", 7, Encoding.Unicode.GetBytes("a[b]c\0d\0\0")),
                Reg(RegistryOperation.CreateKey, @"\REGISTRY\MACHINE\SOFTWARE\Vendor\Temp"),
                Reg(RegistryOperation.SetValue, @"\REGISTRY\MACHINE\SOFTWARE\Vendor\Temp", "x", 1, Encoding.Unicode.GetBytes("y\0")),
                Reg(RegistryOperation.DeleteKey, @"\REGISTRY\MACHINE\SOFTWARE\Vendor\Temp"),
                Reg(RegistryOperation.ModifyValue, @"\REGISTRY\USER\.DEFAULT\Environment", "Path", 2, Encoding.Unicode.GetBytes("%a%\0")),
                Reg(RegistryOperation.DeleteValue, @"\REGISTRY\USER\.DEFAULT\Environment", "Path"));
            // There are 7 file records. setup.tmp is created then deleted, so it should drop out,
            // while old.dll is deleted then created again.
            var files = Read(() => new FilesystemEvent(), (e, d, p) => { Assert.True(e.GetFromData(d, ref p)); return p; },
                Fs(FileOperation.Created, @"C:\Program Files\App\app.exe"),
                Fs(FileOperation.Modified, @"C:\Program Files\App\app.exe"),
                Fs(FileOperation.Modified, @"C:\Windows\app.ini", "1_app.ini"),
                Fs(FileOperation.Created, @"C:\Windows\Temp\setup.tmp"),
                Fs(FileOperation.Deleted, @"C:\Windows\Temp\setup.tmp"),
                Fs(FileOperation.Deleted, @"C:\Windows\old.dll"),
                Fs(FileOperation.Created, @"C:\Windows\old.dll"));

            var queue = new DiffFileEventsQueue();
            queue.DF.IniFilesPath = iniOriginals;
            queue.DF.IniFilesExts = new List<string> { "ini" };
            // Intake must be started before AddEvent, or the events are dropped, as the
            // stopped-intake test shows.
            queue.StartAddingEventsToQueue();
            foreach (MonitoringEvent evt in registry.Cast<MonitoringEvent>().Concat(files))
                queue.AddEvent(evt);
            queue.ProcessEvents();
            // All 17 queued events are processed: 10 registry events plus 7 file events, including
            // those whose net effect vanishes.
            Assert.Equal(17, queue.GetProcessedEventsAmount());
            string fileName = Path.Combine(_dir, "Monitoring", "monitoring.xml");
            // Save creates the Monitoring folder beside the diff file and writes the ini copies
            // under it.
            queue.Save(fileName);

            XElement root = XDocument.Load(fileName).Root;
            XElement vendor = root.Element("registry").Descendants("key").Single(k => (string)k.Attribute("path") == "Vendor");
            // \REGISTRY\MACHINE is written as HKEY_LOCAL_MACHINE, with one nested key element per
            // path part.
            Assert.Equal(new[] { "HKEY_LOCAL_MACHINE", "SOFTWARE", "Vendor" }, vendor.AncestorsAndSelf("key").Reverse().Select(k => (string)k.Attribute("path")));
            Assert.Equal("2", (string)vendor.Attribute("si"));
            // The created-then-deleted Temp subkey leaves no child key behind.
            Assert.Empty(vendor.Elements("key"));
            var values = vendor.Elements("value").ToDictionary(v => (string)v.Attribute("name"));
            // A value with an empty name is written as "@".
            Assert.Equal(new[] { "@", "Count", "Dirs", "Version" }, values.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal("1.0", values["Version"].Value);
            Assert.Equal("7", values["Count"].Value);
            Assert.Equal("4", (string)values["Count"].Attribute("type"));
            // In the multi-string data, literal brackets are escaped as [\[] and [\]], and each
            // NUL separator becomes [~]. The closing double NUL adds nothing.
            Assert.Equal(@"a[\[]b[\]]c[~]d", values["Dirs"].Value);
            // The two binary bytes come back base64-encoded, flagged by enc="1".
            Assert.Equal(("AQI=", "1"), (values["@"].Value, (string)values["@"].Attribute("enc")));
            XElement path = root.Element("registry").Descendants("value").Single(v => (string)v.Attribute("name") == "Path");
            Assert.Equal("1", (string)path.Attribute("si"));
            // \REGISTRY\USER maps to HKEY_USERS. The modified-then-deleted Path value is kept with
            // si "1".
            Assert.Equal(@"HKEY_USERS\.DEFAULT\Environment", string.Join("\\", path.Ancestors("key").Reverse().Select(k => (string)k.Attribute("path"))));

            var diffFiles = root.Element("localdrives").Descendants("file").ToDictionary(f => (string)f.Attribute("cp"));
            // Files are keyed by their cp attribute. setup.tmp is absent because it was created
            // and deleted within the run.
            Assert.Equal(new[] { @"C:\Program Files\App\app.exe", @"C:\Windows\app.ini", @"C:\Windows\old.dll" }, diffFiles.Keys.OrderBy(k => k));
            Assert.Equal("2", (string)diffFiles[@"C:\Program Files\App\app.exe"].Attribute("si"));
            // old.dll, deleted then created again, gets si "3", while app.exe, created then
            // modified, gets si "2".
            Assert.Equal("3", (string)diffFiles[@"C:\Windows\old.dll"].Attribute("si"));
            XElement ini = diffFiles[@"C:\Windows\app.ini"];
            Assert.Equal(("3", "1_app.ini"), ((string)ini.Attribute("si"), (string)ini.Attribute("cp1")));
            // The ini original named in the event is copied into txt_files beside the diff file.
            Assert.True(File.Exists(Path.Combine(_dir, "Monitoring", "txt_files", "1_app.ini")));
            // The file element sits two levels below the element for its drive.
            Assert.Equal(@"C:\", (string)ini.Parent.Parent.Attribute("path"));
        }

        [Fact]
        public void KeysOutsideTheHivesAreNotQueued()
        {
            // The key is under \REGISTRY\A rather than MACHINE or USER, so it lies outside the
            // recognised hives.
            byte[] record = Reg(RegistryOperation.CreateKey, @"\REGISTRY\A\{guid}\Software");
            IntPtr data = Marshal.AllocHGlobal(record.Length);
            try
            {
                Marshal.Copy(record, 0, data, record.Length);
                uint processed = 0;
                // GetFromData refuses the record but still advances past it by its full length, so
                // a reader can go on to the next record.
                Assert.False(new RegistryEvent().GetFromData(data, ref processed));
                Assert.Equal((uint)record.Length, processed);
            }
            finally
            {
                Marshal.FreeHGlobal(data);
            }
        }

        [Fact]
        public void StoppedIntakeDropsEventsAndSaveWithoutFileWritesNothing()
        {
            var queue = new DiffFileEventsQueue();
            var evt = Read(() => new FilesystemEvent(), (e, d, p) => { e.GetFromData(d, ref p); return p; }, Fs(FileOperation.Created, @"C:\a.txt")).Single();
            queue.StartAddingEventsToQueue();
            queue.StopAddingEventsToQueue();
            // Once intake is stopped, AddEvent drops the event: nothing is queued and the wait
            // handle is not signalled.
            queue.AddEvent(evt);
            Assert.Equal(0, queue.GetEventsInQueAmount());
            Assert.False(queue.EventAddedWaitHandler.WaitOne(0));
            // Save with a null file name must return without throwing or writing anything.
            queue.Save(null);
        }

        [Fact]
        public void SystemMonitoringIsNotSupportedOffWindows()
        {
            // The assertion expects IsSupported to return false on the machine running the tests.
            Assert.False(SystemMonitor.IsSupported());
        }
    }
}
