// Stands in for mergemod.dll's merge engine (MsmMerge2), which COM cannot create under Mono: the tables through
// Debian's libmsi (libmsi_database_merge), the module's cabinet through 7-Zip (p7zip-full) and gcab.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MsmMergeTypeLib;

namespace MsmMergeEngine
{
    public class MsmMerge2 : IMsmMerge2
    {
        private const string ErrorTable = "_MsmMergeErrors";
        private IntPtr database, module;
        private string modulePath;
        private StreamWriter log;
        private readonly MsmErrors errors = new MsmErrors();

        public void OpenDatabase(string Path) { database = Libmsi.Open(Native(Path), Libmsi.Transact); }

        public void OpenModule(string Path, short Language)
        {
            modulePath = Native(Path);
            module = Libmsi.Open(modulePath, Libmsi.ReadOnly);
        }

        public void CloseDatabase(bool Commit)
        {
            if (Commit)
                Libmsi.Commit(database);
            Libmsi.Unref(ref database);
        }

        public void CloseModule() { Libmsi.Unref(ref module); }

        public void OpenLog(string Path) { log = new StreamWriter(Path, true); }

        public void CloseLog()
        {
            log?.Dispose();
            log = null;
        }

        public IMsmErrors Errors => errors;

        public IMsmStrings ModuleFiles => new MsmStrings(Libmsi.Query(module, "SELECT `File` FROM `File`").Select(row => row[0]));

        /// <summary>
        /// Merges the module's tables into the database row by row (a row whose keys the database holds with other
        /// values stays as the database has it and is an error naming its table and keys) and puts the module's
        /// components into the feature. The module keeps its own root directory.
        /// </summary>
        public void Merge(string Feature, string RedirectDir)
        {
            var merged = module;
            string copy = null;
            try
            {
                WithoutConflicts(ref merged, ref copy);
                if (!Libmsi.Merge(database, merged, ErrorTable))
                {
                    foreach (var row in Libmsi.Query(database, "SELECT `Table` FROM `" + ErrorTable + "`"))
                        errors.Add(new MsmError(row[0]));
                    Libmsi.Query(database, "DROP TABLE `" + ErrorTable + "`");
                }
            }
            finally
            {
                if (merged != module)
                    Libmsi.Unref(ref merged);
                if (copy != null)
                    File.Delete(copy);
            }

            foreach (var row in Libmsi.Query(module, "SELECT `Component` FROM `ModuleComponents`"))
            {
                try
                {
                    Libmsi.Query(database, "INSERT INTO `FeatureComponents` (`Feature_`, `Component_`) VALUES (?, ?)", Feature, row[0]);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    errors.Add(new MsmError("FeatureComponents", Feature, row[0]));
                }
            }
            log?.WriteLine("Merged " + modulePath + " into feature " + Feature + ": " + errors.Count + " error(s)");
        }

        /// <summary>
        /// The module to hand to libmsi's merge, which leaves out a whole table over one conflicting row (and takes any
        /// row with a stream, Binary or Icon, for one): each row whose keys the database holds is dropped from a copy of
        /// the module, which is merged instead, and is an error (table and keys) where its values differ.
        /// </summary>
        private void WithoutConflicts(ref IntPtr merged, ref string copy)
        {
            var tables = Libmsi.Query(database, "SELECT `Name` FROM `_Tables`").Select(row => row[0]).ToList();
            foreach (var table in Libmsi.Query(module, "SELECT `Name` FROM `_Tables`").Select(row => row[0]).Where(tables.Contains))
            {
                var keys = Libmsi.PrimaryKeys(module, table);
                var where = " FROM `" + table + "` WHERE " + string.Join(" AND ", keys.Select(key => "`" + key + "` = ?"));
                foreach (var row in Libmsi.Query(module, "SELECT `" + string.Join("`, `", keys) + "` FROM `" + table + "`"))
                {
                    var ours = Libmsi.Query(database, "SELECT *" + where, row);
                    if (ours.Count == 0)
                        continue;
                    if (!ours[0].SequenceEqual(Libmsi.Query(module, "SELECT *" + where, row)[0]))
                        errors.Add(new MsmError(table, row));
                    if (copy == null)
                    {
                        copy = System.IO.Path.GetTempFileName();
                        File.Copy(modulePath, copy, true);
                        merged = Libmsi.Open(copy, Libmsi.Transact);
                    }
                    Libmsi.Query(merged, "DELETE" + where, row);
                }
            }
        }

        /// <summary>Writes the module's cabinet stream (MergeModule.CABinet) to a file.</summary>
        public void ExtractCAB(string FileName)
        {
            FileName = Native(FileName);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FileName));
            using (var cab = File.Create(FileName))
            using (var sevenZip = Process.Start(new ProcessStartInfo("7z", "e -so \"" + modulePath + "\" MergeModule.CABinet")
                       { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                sevenZip.StandardOutput.BaseStream.CopyTo(cab);
                sevenZip.WaitForExit();
                if (sevenZip.ExitCode != 0)
                    throw new IOException(sevenZip.StandardError.ReadToEnd());
            }
        }

        /// <summary>Unpacks the module's files (gcab) into their directories under <paramref name="Path"/>.</summary>
        public void ExtractFilesEx(string Path, bool LongFileNames, out IMsmStrings FilePaths)
        {
            var temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            ExtractCAB(System.IO.Path.Combine(temp, "module.cab"));
            Process.Start(new ProcessStartInfo("gcab", "-x -C \"" + temp + "\" \"" + System.IO.Path.Combine(temp, "module.cab") + "\"") { UseShellExecute = false }).WaitForExit();

            var directories = Libmsi.Query(module, "SELECT `Directory`, `Directory_Parent`, `DefaultDir` FROM `Directory`").ToDictionary(row => row[0]);
            var paths = new List<string>();
            Path = Native(Path);
            foreach (var row in Libmsi.Query(module, "SELECT `File`.`File`, `File`.`FileName`, `Component`.`Directory_` FROM `File`, `Component` WHERE `File`.`Component_` = `Component`.`Component`"))
            {
                var target = System.IO.Path.Combine(DirectoryPath(Path, row[2], directories, LongFileNames), Name(row[1], LongFileNames));
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                File.Copy(System.IO.Path.Combine(temp, row[0]), target, true);
                paths.Add(target);
            }
            Directory.Delete(temp, true);
            FilePaths = new MsmStrings(paths);
        }

        private static string DirectoryPath(string root, string key, Dictionary<string, string[]> directories, bool longNames)
        {
            if (!directories.TryGetValue(key, out var row) || string.IsNullOrEmpty(row[1]) || row[1] == key)
                return root;
            var name = Name(row[2].Split(':')[0], longNames);
            var parent = DirectoryPath(root, row[1], directories, longNames);
            return name == "." ? parent : System.IO.Path.Combine(parent, name);
        }

        /// <summary>The path as native code (libmsi, 7z, gcab) takes it: MONO_IOMAP does not reach there.</summary>
        private static string Native(string path) => path.Replace('\\', System.IO.Path.DirectorySeparatorChar);

        private static string Name(string value, bool longNames)
        {
            var names = value.Split('|');
            return longNames ? names[names.Length - 1] : names[0];
        }

        // The interop's slot keepers: C# does not ask for them, Mono's type loader does.
        public virtual void _VtblGap1_1() { }
        public virtual void _VtblGap2_1() { }
        public virtual void _VtblGap3_1() { }
        public virtual void _VtblGap4_2() { }
        public virtual void _VtblGap5_2() { }
    }

    /// <summary>A 1-based string collection, as the merge engine's collections are.</summary>
    public class MsmStrings : IMsmStrings
    {
        private readonly List<string> items;

        public MsmStrings(IEnumerable<string> items) { this.items = items.ToList(); }

        public string this[int Item] => items[Item - 1];
        public int Count => items.Count;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class MsmErrors : IMsmErrors
    {
        private readonly List<IMsmError> items = new List<IMsmError>();

        public void Add(IMsmError error) { items.Add(error); }
        public IMsmError this[int Item] => items[Item - 1];
        public int Count => items.Count;
    }

    public class MsmError : IMsmError
    {
        public MsmError(string table, params string[] keys)
        {
            DatabaseTable = table;
            DatabaseKeys = new MsmStrings(keys);
        }

        public string DatabaseTable { get; }
        public IMsmStrings DatabaseKeys { get; }
        public virtual void _VtblGap1_3() { }
    }
}
