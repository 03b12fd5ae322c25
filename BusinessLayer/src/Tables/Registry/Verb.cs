/*
 * Turns file-association registry records under the installer classes root into Verb table rows,
 * and loads existing Verb rows from a parsed MSI. Parse stores MSI rows as ReadOnly records. Fill
 * later checks those rows against matching registry command values, then scans extension keys
 * (leading ".") and ProgId shell command keys, sending each through ProgId, Ext or VerbByProgId.
 * These methods share DB.Registry, DB.Extension and this table's Values. Each registry record
 * turned into verb data is flagged ToRemove, and later passes skip flagged records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BusinessLayer.Common.Constants;
using BusinessLayer.Common.Events;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Tables.Factories;
using BusinessLayer.Tables.Interfaces;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MSILayer.ColumnDataTypes;
using MsiDataModel;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// Verb rows are keyed by VerbKey (extension plus verb), and each record carries an Identifier
    /// built from the extension. Lookups in this class compare that Identifier and the verb string
    /// to find an existing row.
    /// </summary>
    internal class Verb : TableBase<VerbKey, VerbRecord, VerbIdentifierFactory>, IFillable, IParseMsiStrategy
    {
        public override string TableName => "Verb";
        /// <summary>
        /// Runs two optional stages, each gated by a transform option: updating read-only verbs,
        /// then adding new verbs from registry records. The stages share DB.Registry through the
        /// ToRemove flag.
        /// </summary>
        public void Fill()
        {
            var sw = new Stopwatch();
            Logger.Log(LogLevel.INFO, PerfomanceTag.GetStartTag("[FillTable]", "Table: " + TableName));
            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Process, "Processing data for the " + TableName + " table", string.Empty, null));
            sw.Start();
            // Declared outside the try so the catch block can report which key was being processed
            // when an exception occurred.
            var shell = string.Empty;

            try
            {
                // With the profile's verb filling switched off, the method returns here without
                // touching any table.
                if (!ProfileConfiguration.CurrentProfile.IsFillVerb)
                    return;

                // Runs before the add stage because it flags the matched command records ToRemove,
                // and both loops below skip flagged records, so those values are not imported a
                // second time.
                if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
                    UpdateVerbs();

                if (!DB.IsOptionApplied(TransformUpdate.AddRegistry))
                    return;

                // The first pass covers only extension keys such as ".txt", ".txt\OpenWithProgids"
                // or ".txt\shell\open" that are still in their default state.
                foreach (var record in DB.Registry.Values.Where(record =>
                    record.PersistAction == RecordAction.Default &&
                    !record.ToRemove &&
                    record.Root == RegistryRoots.InstallerClassesRootHklm &&
                    record.Key.ToString().StartsWith(".")))
                {
                    shell = record.Key.ToString();
                    // The OpenWithProgids test comes first, so a key containing both
                    // "openwithprogids" and "shell" is handled here. The extension is passed as
                    // the first argument and the value name as the ProgId.
                    if (shell.ToLower().Contains("openwithprogids"))
                    {
                        // Example: ".txt\OpenWithProgids" becomes "txt\OpenWithProgids", and the
                        // cut at the first backslash below leaves "txt".
                        var progId = shell.Substring(1);      // because of "." 
                        if (progId.Contains("\\"))
                            progId = progId.Substring(0, progId.IndexOf("\\", StringComparison.Ordinal));
                        // The record is flagged through DB.Registry by its own Registry
                        // identifier, so the entry it flags is the loop's current record.
                        if (ProgId(progId, record.Name.ToString()))
                            DB.Registry[record.Registry].ToRemove = true;
                    }
                    else if (shell.ToLower().Contains("shell"))
                    {
                        var extension = shell.Substring(1);                             // because of "." 
                        // The index is taken on the key that still has its dot, hence the "- 1".
                        // Trace ".txt\shell\open": slashIndex is 4, and
                        // "txt\shell\open".Substring(0, 3) gives "txt". A key with no backslash
                        // gives an empty extension and is skipped.
                        var slashIndex = shell.IndexOf("\\");
                        extension = slashIndex > 0 ? extension.Substring(0, slashIndex - 1) : string.Empty;
                        if (!string.IsNullOrEmpty(extension) && Ext(extension, record.Name.ToString()))
                            DB.Registry[record.Registry].ToRemove = true;
                    }
                    else if (!shell.Contains("\\"))
                    {
                        var progId = shell.Substring(1);      // because of "."
                        if (ProgId(progId, record.Name.ToString()))
                            record.ToRemove = true;
                    }
                }

                // The second pass covers ProgId keys such as "MyApp.Doc\shell\open\command" that
                // the first pass did not consume.
                foreach (var record in DB.Registry.Values.Where(record =>
                    record.PersistAction == RecordAction.Default &&
                    !record.ToRemove &&
                    record.Root == RegistryRoots.InstallerClassesRootHklm &&
                    !record.Key.ToString().StartsWith(".") &&
                    record.Key.ToString().ToLower().Contains("\\shell\\") &&
                    record.Key.ToString().ToLower().EndsWith("\\command")))
                {
                    var verb = string.Empty;
                    var progId = string.Empty;

                    string seq = string.Empty;
                    // Trace "MyApp.Doc\shell\open\command": shellIndex is 9. Skipping the 7
                    // characters of "\shell\" gives "open\command", cutting at "\command" gives
                    // verb "open", and the text before shellIndex gives progId "MyApp.Doc".
                    var shellIndex = record.Key.ToString().ToLower().IndexOf("\\shell\\", StringComparison.Ordinal);
                    verb = record.Key.ToString().Substring(shellIndex + 7);
                    var commandIndex = verb.ToLower().IndexOf("\\command", StringComparison.Ordinal);
                    verb = verb.Substring(0, commandIndex);
                    progId = record.Key.ToString().Substring(0, shellIndex);
                    // Takes the program part of the command: either a quoted string or an unquoted
                    // run of at least two characters. `"C:\App\a.exe" "%1"` gives filename
                    // `"C:\App\a.exe"` and arg `"%1"`. With no match, filename is empty and the
                    // whole trimmed value becomes arg.
                    var filename = Regex.Match(record.Value.ToString(), @"^(([^""][^\s]+)|(""[^""]+""))").ToString();
                    string arg = record.Value.ToString().Remove(0, filename.Length).Trim();
                    // shellIndex + 6 keeps "\shell", giving "myapp.doc\shell". Its unnamed value
                    // names the ProgId's default verb.
                    shell = record.Key.ToString().Substring(0, shellIndex + 6).ToLower();
                    string defaultVerb = null;

                    // The same filter runs twice, once to test for a match and once to read it.
                    // The first unnamed, non-empty value of the shell key becomes defaultVerb.
                    if (DB.Registry.Values.Where(shellRecord => shellRecord.Root == RegistryRoots.InstallerClassesRootHklm
                    && shellRecord.Key.ToString().ToLower().CompareTo(shell) == 0 && string.IsNullOrEmpty(shellRecord.Name.ToString()) && !string.IsNullOrEmpty(shellRecord.Value.ToString())).Count() > 0)
                    {
                        defaultVerb = DB.Registry.Values.Where(shellRecord => shellRecord.Root == RegistryRoots.InstallerClassesRootHklm
                        && shellRecord.Key.ToString().ToLower().CompareTo(shell) == 0 && string.IsNullOrEmpty(shellRecord.Name.ToString()) && !string.IsNullOrEmpty(shellRecord.Value.ToString())).FirstOrDefault().Value.ToString();
                    }

                    // Case-sensitive comparison: a default verb of "Open" does not match the
                    // subkey "open", so seq stays empty.
                    if (!string.IsNullOrEmpty(defaultVerb) && verb.CompareTo(defaultVerb) == 0)
                    {
                        seq = "0";
                    }
                    // On success the command record is consumed. The empty placeholder keys
                    // "progId\shell" and "progId\shell\verb" (no name, no value) are flagged as
                    // well, matched case-insensitively.
                    if (VerbByProgId(progId, verb, arg, seq))
                    {
                        record.ToRemove = true;
                        foreach (var emptyKeyRecord in DB.Registry.Values.Where(emptyKeyRecord => emptyKeyRecord.Root == RegistryRoots.InstallerClassesRootHklm
                        && emptyKeyRecord.Key.ToString().ToLower() == string.Format("{0}\\shell", progId).ToLower() && string.IsNullOrEmpty(emptyKeyRecord.Name.ToString()) && string.IsNullOrEmpty(emptyKeyRecord.Value.ToString())
                        || emptyKeyRecord.Root == RegistryRoots.InstallerClassesRootHklm
                        && emptyKeyRecord.Key.ToString().ToLower() == string.Format("{0}\\shell\\{1}", progId, verb).ToLower() && string.IsNullOrEmpty(emptyKeyRecord.Name.ToString()) && string.IsNullOrEmpty(emptyKeyRecord.Value.ToString())))
                        {
                            emptyKeyRecord.ToRemove = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are reported as a log event and not rethrown. An exception ends both
                // loops, while records already flagged stay flagged, and Fill still stops the
                // timer and logs completion.
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, string.Format("{0}\n{1}\n{2}\n", ex.Message, shell, ex.StackTrace)));
            }
            sw.Stop();
            Logger.Log(LogLevel.INFO, PerfomanceTag.GetCompletedTag("[FillTable]", sw.Elapsed, "Table: " + TableName));
        }
        /// <summary>
        /// Returns false only when DB.Extension has no key whose Extension equals the argument
        /// exactly (case-sensitive). Otherwise it returns true, even if no shell record matched.
        /// </summary>
        public bool Ext(string extension, string seq)
        {
            var verb = string.Empty;
            var ext = new Identifier(extension);
            if (!DB.Extension.Any(item => item.Key.Extension == extension))
            {
                return false;
            }
            foreach (var record in DB.Registry.Values.Where(record =>
                record.Root == RegistryRoots.InstallerClassesRootHklm &&
                record.Key.ToString().ToLower().StartsWith(("." + extension + "\\shell\\").ToLower(), StringComparison.Ordinal)))
            {
                string regKey = record.Key.ToString();
                string regName = record.Name.ToString();
                string regValue = record.Value.ToString();
                string sequence = "";

                // The unnamed value of a verb key (not its command subkey) is stored as the
                // Command column.
                if (!regKey.ToLower().EndsWith("\\command") && string.IsNullOrEmpty(regName) && !string.IsNullOrEmpty(regValue))
                {
                    string command = regValue;

                    // The prefix is located case-insensitively but cut from the original key, so
                    // Replace removes it in its real casing. Example: ".txt\shell\open" gives verb
                    // "open".
                    int pos = regKey.ToLower().IndexOf(("." + extension + "\\shell\\").ToLower(), StringComparison.Ordinal);
                    string findContent = regKey.Substring(pos, ("." + extension + "\\shell\\").Length);
                    verb = regKey.Replace(findContent, "");
                    sequence = "";
                    // seq is the value name passed in by Fill. A verb equal to it, compared
                    // case-sensitively, gets sequence "0".
                    if (!string.IsNullOrEmpty(seq) && verb.CompareTo(seq) == 0)
                    {
                        sequence = "0";
                    }
                    record.ToRemove = true;
                    // The first record seen for an extension and verb creates the row. A later
                    // record for the same pair fills in its own column and overwrites Sequence,
                    // whatever order the registry yields them in.
                    if (Values.Where(rec => rec.VerbId == ext && rec.Verb == verb).Count() == 0)
                    {
                        VerbRecord newRecord = new VerbRecord(ext, extension, verb, sequence, command, string.Empty, string.Empty);
                        VerbKey verbKey = new VerbKey(extension, verb);
                        this[verbKey] = newRecord;
                    }
                    else
                    {
                        VerbKey verbKey = new VerbKey(extension, verb);
                        this[verbKey].Command = new MSILayer.ColumnDataTypes.Formatted(command);
                        this[verbKey].Sequence = sequence;
                    }
                }

                if (regKey.ToLower().EndsWith("\\command") && string.IsNullOrEmpty(regName) && !string.IsNullOrEmpty(regValue))
                {
                    // Everything after the first space becomes the argument. "notepad.exe %1"
                    // gives "%1". With no space, IndexOf returns -1, so the whole value is kept.
                    // TrimStart with an empty array trims whitespace.
                    string argument = regValue.Substring(regValue.IndexOf(" ") + 1).TrimStart(new char[] { });
                    int pos = regKey.ToLower().IndexOf(("." + extension + "\\shell\\").ToLower(), StringComparison.Ordinal);
                    string findContent = regKey.Substring(pos, ("." + extension + "\\shell\\").Length);
                    verb = regKey.Replace(findContent, "");
                    // Trace ".txt\shell\open\command": removing ".txt\shell\" gives
                    // "open\command", and the cut gives "open".
                    verb = verb.Substring(0, verb.ToLower().IndexOf("\\command", StringComparison.Ordinal));
                    sequence = "";
                    if (!string.IsNullOrEmpty(seq) && verb.CompareTo(seq) == 0)
                    {
                        sequence = "0";
                    }
                    record.ToRemove = true;
                    if (Values.Where(rec => rec.VerbId == ext && rec.Verb == verb).Count() == 0)
                    {
                        VerbRecord newRecord = new VerbRecord(ext, extension, verb, sequence, string.Empty, argument, string.Empty);
                        VerbKey verbKey = new VerbKey(extension, verb);
                        this[verbKey] = newRecord;
                    }
                    else
                    {
                        VerbKey verbKey = new VerbKey(extension, verb);
                        this[verbKey].Argument = new MSILayer.ColumnDataTypes.Formatted(argument);
                        this[verbKey].Sequence = sequence;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Despite the parameter names, the first argument is the extension used for the row key
        /// and the second is the ProgId whose shell keys are read. It returns false only when the
        /// extension is absent from DB.Extension.
        /// </summary>
        public bool ProgId(string extension, string progId)
        {
            var verb = string.Empty;
            var seq = string.Empty;
            var extId = new Identifier(extension);

            if (!DB.Extension.Any(item => item.Key.Extension == extension))
            {
                return false;
            }

            // Matches both the verb subkeys under "progId\shell\" and the "progId\shell" key
            // itself, which holds the default verb name.
            foreach (var record in DB.Registry.Values.Where(record =>
                record.Root == RegistryRoots.InstallerClassesRootHklm &&
                (record.Key.ToString().ToLower().StartsWith((progId + "\\shell\\").ToLower(), StringComparison.Ordinal) ||
                    record.Key.ToString().ToLower().CompareTo((progId + "\\shell").ToLower()) == 0)))
            {
                // Each registry record has its own try, so a failure is logged with the extension
                // and ProgId and the loop moves on to the next record.
                try
                {
                    var regKey = record.Key.ToString();
                    var regName = record.Name.ToString();
                    var regValue = record.Value.ToString();

                    if (regKey.ToLower().StartsWith((progId + "\\shell\\").ToLower(), StringComparison.Ordinal) && !regKey.ToLower().EndsWith("\\command") && string.IsNullOrEmpty(regName) && !string.IsNullOrEmpty(regValue))
                    {
                        var command = regValue;
                        var pos = regKey.ToLower().IndexOf((progId + "\\shell\\").ToLower(), StringComparison.Ordinal);
                        var findContent = regKey.Substring(pos, (progId + "\\shell\\").Length);
                        verb = regKey.Replace(findContent, string.Empty);

                        // Rows created here are keyed by the extension, and the ProgId is stored
                        // as a column. An existing row keeps its Sequence, so the default verb's
                        // "0" is not reset by a later verb record.
                        var verbKey = new VerbKey(extension, verb);
                        record.ToRemove = true;

                        if (!Values.Any(rec => rec.VerbId == extId && rec.Verb == verb))
                        {
                            var rec = new VerbRecord(extId, extension, verb, seq, command, string.Empty, progId);
                            this[verbKey] = rec;
                        }
                        else
                        {
                            this[verbKey].Command = new MSILayer.ColumnDataTypes.Formatted(command);
                            this[verbKey].ProgId = progId;
                        }
                    }

                    if (regKey.ToLower().StartsWith((progId + "\\shell\\").ToLower(), StringComparison.Ordinal) && regKey.ToLower().EndsWith("\\command") && string.IsNullOrEmpty(regName) && !string.IsNullOrEmpty(regValue))
                    {
                        // The argument is everything after the first space, or the whole value
                        // when there is no space.
                        string argument = regValue.Substring(regValue.IndexOf(" ", StringComparison.Ordinal) + 1).TrimStart(new char[] { });
                        int pos = regKey.ToLower().IndexOf((progId + "\\shell\\").ToLower(), StringComparison.Ordinal);
                        string findContent = regKey.Substring(pos, (progId + "\\shell\\").Length);
                        verb = regKey.Replace(findContent, string.Empty);
                        // The guard covers a key such as "MyApp\shell\command". It ends with
                        // "\command", but after the prefix is removed the verb is just "command",
                        // so IndexOf returns -1 and the verb stays "command".
                        if (verb.ToLower().IndexOf("\\command", StringComparison.Ordinal) > 0)
                        {
                            verb = verb.Substring(0, verb.ToLower().IndexOf("\\command", StringComparison.Ordinal));
                        }
                        var verbKey = new VerbKey(extension, verb);
                        record.ToRemove = true;
                        if (!Values.Any(rec => rec.VerbId == extId && rec.Verb == verb))
                        {
                            var rec = new VerbRecord(extId, extension, verb, seq, string.Empty, argument, progId);
                            this[verbKey] = rec;
                        }
                        else
                        {
                            this[verbKey].Argument = new MSILayer.ColumnDataTypes.Formatted(argument);
                            this[verbKey].ProgId = progId;
                        }
                    }

                    // The unnamed value of "<progId>\shell" names the default verb, which gets
                    // sequence "0". seq returns to empty for the records that come after it in this loop.
                    if (regKey.ToLower().CompareTo((progId + "\\shell").ToLower()) == 0 && string.IsNullOrEmpty(regName) && !string.IsNullOrEmpty(regValue))
                    {
                        // The value itself is the verb name. Whether the verb's own keys come
                        // before or after this record, the row ends with Sequence "0": it is
                        // either created with it or updated to it.
                        verb = regValue;
                        seq = "0";
                        var verbKey = new VerbKey(extension, verb);
                        record.ToRemove = true;
                        if (!Values.Any(rec => rec.VerbId == extId && rec.Verb == verb))
                        {
                            var rec = new VerbRecord(extId, extension, verb, seq, string.Empty, string.Empty, progId);
                            this[verbKey] = rec;
                        }
                        else
                        {
                            this[verbKey].Sequence = seq;
                            this[verbKey].ProgId = progId;
                        }
                        seq = string.Empty;
                    }
                }
                catch (Exception ex)
                {
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, string.Format("{0}\n{1} - {2}\n{3}\n", ex.Message, extension, progId, ex.StackTrace)));
                }
            }
            return true;
        }
        /// <summary>
        /// Finds every extension key that points at the ProgId, either through its unnamed value or
        /// through an OpenWithProgids value of that name (both case-insensitive), and adds one verb
        /// row per extension. The result reflects only the last matching record: false when its
        /// extension is not in DB.Extension, and false when nothing matches.
        /// </summary>
        public bool VerbByProgId(string progId, string verb, string arg, string seq)
        {
            var result = false;
            foreach (var record in DB.Registry.Values.Where(record =>
                record.Root == RegistryRoots.InstallerClassesRootHklm &&
                record.Key.ToString().StartsWith(".", StringComparison.Ordinal) && (
                  (string.IsNullOrEmpty(record.Name.ToString()) && record.Value.ToString().Equals(progId, StringComparison.InvariantCultureIgnoreCase)) ||
                  (record.Key.ToString().ToLower().Contains("openwithprogids") && record.Name.ToString().Equals(progId, StringComparison.InvariantCultureIgnoreCase)))))
            {
                result = true;
                // ".txt\OpenWithProgids" becomes "txt" and ".txt" becomes "txt". The name is then
                // resolved case-insensitively so that the extension's stored casing is used.
                string ext = record.Key.ToString().Substring(1);
                int keySlash = ext.IndexOf('\\');
                if (keySlash != -1)
                    ext = ext.Substring(0, keySlash);
                var extensionKey = DB.Extension.Keys.FirstOrDefault(key => key.Extension.Equals(ext, StringComparison.InvariantCultureIgnoreCase));

                if (extensionKey == null)
                {
                    result = false;
                }
                else
                {
                    ext = extensionKey.Extension;
                    int start = ext.IndexOf('\\');
                    var extenstion = start == -1 ? ext : ext.Substring(0, start);
                    var extId = new Identifier(extenstion);

                    // Only a missing row is created. An existing row for this extension and verb
                    // keeps its values, and the seq and arg passed in are ignored.
                    if (!Values.Where(rec => rec.VerbId == extId && rec.Verb.CompareTo(verb) == 0).Any())
                    {
                        // The command comes from the unnamed value of "progId\shell\verb". That
                        // record is flagged as consumed so later passes do not import it again.
                        var verbRecord = DB.Registry.Values.FirstOrDefault(verbKeyRecord =>
                               verbKeyRecord.Root == RegistryRoots.InstallerClassesRootHklm &&
                               verbKeyRecord.Key.ToString().Equals(progId + "\\shell\\" + verb, StringComparison.InvariantCultureIgnoreCase) &&
                               verbKeyRecord.Name.ToString() == string.Empty);

                        string command = string.Empty;

                        if (verbRecord != null)
                        {
                            command = verbRecord.Value.ToString();
                            verbRecord.ToRemove = true;
                        }

                        var newRecord = new VerbRecord(extId, extenstion, verb, seq, command, arg, progId);
                        var verbKey = new VerbKey(extenstion, verb);
                        this[verbKey] = newRecord;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Reads the MSI "Verb" table. Each row becomes a ReadOnly record, and UpdateVerbs later
        /// compares these records against the registry.
        /// </summary>
        public void Parse(MsiParser.MsiParsed msi)
        {
            MsiTable verbMsi = msi.Msi.GetTable("verb");
            if (verbMsi == null)
                return;

            // A row missing any of the five columns raises KeyNotFoundException, which is rethrown
            // as MsiColumnNotFoundException naming the file and table.
            foreach (MsiRow verbRow in verbMsi.Rows)
            {
                string extension;
                string verb;
                short? sequence;
                string command;
                string argument;
                try
                {
                    extension = verbRow["Extension_"] as string;
                    verb = verbRow["Verb"] as string;
                    sequence = verbRow["Sequence"] as short?;
                    command = verbRow["Command"] as string;
                    argument = verbRow["Argument"] as string;
                }
                catch (KeyNotFoundException ex)
                {
                    throw new MsiColumnNotFoundException(msi.Msi.FileName, "Verb", string.Empty, "Table Verb does not contains all necessary columns.", ex);
                }

                // The ProgId is taken first from the first loaded extension record matching
                // case-insensitively with a non-empty ProgId_. Only when none is found does the
                // code fall back to the MSI's own Extension table.
                string progId = string.Empty;
                if (DB.Extension != null && DB.Extension.Count > 0)
                {
                    ExtensionRecord extensionRecord = DB.Extension.Values.FirstOrDefault(item => item.Extension.Equals(extension, StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(item.ProgId_));
                    if (extensionRecord != null)
                    {
                        progId = extensionRecord.ProgId_;
                    }
                }

                if (string.IsNullOrEmpty(progId))
                {
                    foreach (MsiRow extensionRow in msi.Msi.GetTable("extension").Rows)
                    {
                        string extensionValue = extensionRow["Extension"] as string;
                        string progIdValue = extensionRow["ProgId_"] as string;
                        if (!string.IsNullOrEmpty(extensionValue) && !string.IsNullOrEmpty(progIdValue) && extensionValue.Equals(extension, StringComparison.InvariantCultureIgnoreCase))
                        {
                            progId = progIdValue;
                            break;
                        }
                    }
                }

                // A null Sequence becomes an empty string, and a value such as 1 becomes "1" in
                // invariant culture. Null Command or Argument becomes empty.
                var verbRecord = new VerbRecord(new Identifier(extension), extension, verb, sequence.HasValue ? sequence.Value.ToString(CultureInfo.InvariantCulture) : string.Empty, command ?? string.Empty, argument ?? string.Empty, progId);
                var verbKey = new VerbKey(verbRecord);
                // ReadOnly is what UpdateVerbs filters on, so only rows loaded here are checked
                // against the registry.
                verbRecord.PersistAction = RecordAction.ReadOnly;
                this[verbKey] = verbRecord;
            }
        }
        #region Update Verb
        /// <summary>
        /// For each ReadOnly verb, looks for a Default, unnamed registry value at exactly
        /// "ProgId_\shell\Verb\command" (case-sensitive Equals). Verbs whose extension is unknown
        /// are skipped.
        /// </summary>
        private void UpdateVerbs()
        {
            foreach (var verb in DB.Verb.Values.Where(item => (item.PersistAction == RecordAction.ReadOnly)))
            {
                //HKXC\SOFTWARE\Classes\{Extension_Record.ProgId}\shell\{Verb}\command?
                string ext = verb.Extension_;
                ExtensionRecord extension = DB.Extension.Values.FirstOrDefault(item => item.Extension.Equals(ext, StringComparison.InvariantCultureIgnoreCase));

                if (extension == null)
                    continue;

                RegistryRecord existedRegistry = DB.Registry.Values.FirstOrDefault(item =>
                    (item.PersistAction == RecordAction.Default) &&
                    (item.Root == RegistryRoots.InstallerClassesRootHklm) &&
                    (item.Key.ToString().Equals(extension.ProgId_ + @"\shell\" + verb.Verb + @"\command")) &&
                    string.IsNullOrEmpty(item.Name.ToString()));

                if (existedRegistry != null)
                {
                    UpdateVerbCommandAndArgument(verb, existedRegistry);
                }
            }
        }
        private void UpdateVerbCommandAndArgument(VerbRecord verb, RegistryRecord existedRegistry)
        {
            string value = existedRegistry.Value.ToString();
            // Group 1 is a quoted path or an unquoted token with no spaces or quotes, and group 2
            // is the rest after whitespace. `"C:\Tools\a.exe" /p "%1"` gives cmd `C:\Tools\a.exe`
            // (quotes trimmed) and args `/p "%1"`. An empty value or one with leading whitespace
            // fails the match, and the whole value becomes cmd.
            var regex = new Regex(@"^(""(?:[^""]+)""|(?:[^\s\""]+))\s*(.*)");
            Match match = regex.Match(value);

            string cmd;
            string args = string.Empty;
            if (!match.Success)
            {
                cmd = value;
            }
            else
            {
                cmd = match.Groups[1].Value.Trim("\"".ToCharArray());
                args = match.Groups[2].Value;
            }

            // Comparisons are ordinal and case-sensitive. Any difference in command or arguments
            // marks the row ModifyRow.
            if (!verb.Command.ToString().Equals(cmd))
            {
                verb.Command = new MSILayer.ColumnDataTypes.Formatted(cmd);
                verb.PersistAction = RecordAction.ModifyRow;
            }

            if (!verb.Argument.ToString().Equals(args))
            {
                verb.Argument = new MSILayer.ColumnDataTypes.Formatted(args);
                verb.PersistAction = RecordAction.ModifyRow;
            }

            // The registry record is consumed even when nothing changed, so the add stage in Fill
            // does not turn it into a second verb.
            existedRegistry.ToRemove = true;
        }
        #endregion
    }
}
