/*
 * Builds file type association, ProgID and URL protocol models from the registry held in a
 * DiffFile. On first use, the per-machine and per-user Software\Classes subkeys are merged into
 * one case-insensitive map, and per-user entries replace per-machine ones of the same name. Every
 * later lookup reads that map. ProgIds, Ftas and UrlProtocols each build a new dictionary from the
 * map on every read, using small static helpers that read one named value or subkey of a class key
 * and return null when it is absent or does not parse. Building the FTAs depends on the ProgIDs:
 * resolving each extension reads ProgIds, which scans the whole map again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BusinessLayer.TreeProcessing.ImportExport;

namespace BusinessLayer.DiffModel.AppV.Fta
{
    public class FtaAndUrlProvider
    {
        /// <summary>
        /// Source of the captured registry; only its Registry is read, and only inside InitClasses.
        /// </summary>
        private readonly DiffFile diffFile;

        /// <summary>
        /// Merged map from class key name to key, compared case-insensitively; null until
        /// InitClasses runs, and non-null (possibly empty) after it, which is what the null checks
        /// in the builders rely on.
        /// </summary>
        private Dictionary<string, TRegKey> classesRoot;
        /// <summary>
        /// Per-user classes root, left null when the captured registry has no such key.
        /// </summary>
        private TRegKey userClassesKey;
        private TRegKey machineClassesKey;

        private Dictionary<string, ProgIDModel> progIdsCache;
        private Dictionary<string, FileTypeAssociation> ftasCache;
        private Dictionary<string, UrlProtocol> urlProtocolCache;

        /// <summary>
        /// Each read runs the full ProgID scan and returns a new dictionary, so code that reads
        /// this several times pays for several scans and gets distinct instances.
        /// </summary>
        public Dictionary<string, ProgIDModel> ProgIds => GetProgIDs();
        public Dictionary<string, FileTypeAssociation> Ftas => GetFtas();
        public Dictionary<string, UrlProtocol> UrlProtocols => GetUrlProtocols();

        public FtaAndUrlProvider(DiffFile diffFile)
        {
            this.diffFile = diffFile;
        }

        private Dictionary<string, UrlProtocol> GetUrlProtocols()
        {
            if (classesRoot == null)
                InitClasses();

            Dictionary<string, UrlProtocol> urlProtocols = new Dictionary<string, UrlProtocol>();
            if (classesRoot == null)
                InitClasses();

            // Only class keys that report a "URL Protocol" value are treated as protocols; the key
            // name becomes the protocol name.
            foreach (var item in classesRoot.Where(c => c.Value.ContainsValue("URL Protocol")))
            {
                var protocol = new UrlProtocol
                {
                    Name = item.Key
                };

                protocol.ShellCommands = GetShellCommands(protocol.Name, classesRoot);
                protocol.ClassId = GetClassId(protocol.Name, classesRoot);

                // A protocol must have either a shell subkey or a CLSID default value that parses
                // as a Guid. A shell key whose verbs all lack commands still counts, because
                // GetShellCommands then returns an empty list, not null.
                if (protocol.ShellCommands == null
                    && !protocol.ClassId.HasValue)

                    continue;

                protocol.Description = GetDescription(protocol.Name, classesRoot);
                protocol.EditFlags = GetEditFlags(protocol.Name, classesRoot);
                protocol.DefaultIcon = GetProgIdDefaultIcon(protocol.Name, classesRoot);
                // Explorer flags are combined from the shell commands, so this must run after
                // ShellCommands is set.
                protocol.ExplorerFlags = InitExplorerFlags(protocol);
                protocol.AppUserModelId = GetAppUserModelId(protocol.Name, classesRoot);
                protocol.FriendlyTypeName = GetFriendlyTypeName(protocol.Name, classesRoot) ?? protocol.Description; //if no FriendlyTypeName try to default to Description
                protocol.InfoTip = GetInfoTip(protocol.Name, classesRoot);

                protocol.UseOriginalUrlEncoding = GetUseOriginalUrlEncoding(protocol.Name, classesRoot);
                protocol.ShellFolder = GetShellFolder(protocol.Name, classesRoot);
                protocol.SourceFilter = GetSourceFilter(protocol.Name, classesRoot);
                protocol.AsyncPluggableProtocol = GetAsyncPluggableProtocol(protocol.Name, classesRoot);

                if (protocol.ShellCommands != null)
                {
                    // The shell key's default value names the default verb; the match below is
                    // case-sensitive and leaves DefaultShellCommand null when no verb has exactly
                    // that name.
                    protocol.DefaultShellCommandName = GetDefaultShellCommandName(protocol.Name, classesRoot);
                    if (protocol.DefaultShellCommandName != null)
                        protocol.DefaultShellCommand = protocol.ShellCommands.FirstOrDefault(c => c.Name == protocol.DefaultShellCommandName);
                }

                urlProtocols.Add(protocol.Name, protocol);
            }

            return urlProtocols;
        }

        private Dictionary<string, FileTypeAssociation> GetFtas()
        {
            if (classesRoot == null)
                InitClasses();

            Dictionary<string, FileTypeAssociation> ftas = new Dictionary<string, FileTypeAssociation>();
            // Every class key whose name begins with a dot is treated as an extension, for example
            // ".txt"; extensions whose ProgID cannot be resolved are left out of the result.
            foreach (var classPair in classesRoot.Where(k => k.Key.StartsWith(".")))
            {
                FileTypeAssociation fta = new FileTypeAssociation();
                fta.Extension = classPair.Key;
                string progId = GetProgIdName(classPair.Value);
                fta.ProgIDName = progId;
                if (fta.ProgIDName != null)
                {
                    // When the resolved name is not among the ProgIDs found by the scan, only a
                    // bare model carrying the name is attached, and content type and perceived
                    // type are not read for that extension.
                    if (!ProgIds.ContainsKey(progId))
                    {
                        fta.ProgID = new ProgIDModel();
                        fta.ProgID.Name = fta.ProgIDName;
                        ProgIds.Add(fta.ProgIDName, fta.ProgID);
                        ftas.Add(fta.Extension, fta);
                    }
                    else
                    {
                        // Known ProgID: the extension shares the ProgIDModel built by this read of
                        // ProgIds and also picks up the extension key's "Content Type" and
                        // "PerceivedType" values.
                        fta.ProgID = ProgIds[progId];
                        fta.ContentType = GetContentType(fta.Extension, classesRoot);
                        fta.PerceivedType = GetPerceivedType(fta.Extension, classesRoot);
                        ftas.Add(fta.Extension, fta);
                    }
                }
            }

            return ftas;
        }

        private static UrlAsyncPluggableProtocolModel GetAsyncPluggableProtocol(string urlName, Dictionary<string, TRegKey> classesRoot)
        {

            // The lookup walks PROTOCOLS\Handler\<protocol name> and needs a CLSID value that
            // parses as a Guid. Any missing step or a bad Guid gives null, so a protocol without a
            // pluggable handler simply has none.
            if (!classesRoot.ContainsKey("PROTOCOLS") ||
                !classesRoot["PROTOCOLS"].TryGetSubKey("Handler", out TRegKey handlerKey) ||
                !handlerKey.TryGetSubKey(urlName, out TRegKey protocolNameKey) ||
                !protocolNameKey.TryGetValue("CLSID", out TRegValue valueClsid) ||
                !Guid.TryParse(valueClsid.Text, out Guid clsid))
            {
                return null;
            }

            // The handler key's default value, if any, becomes the description; a missing default
            // value leaves Description null, not the whole model.
            var defaultValue = protocolNameKey.GetValueOrDefault(string.Empty);
            return new UrlAsyncPluggableProtocolModel()
            {
                Description = defaultValue?.Text,
                ClassId = clsid
            };
        }

        private static string GetContentType(string ftaExt, Dictionary<string, TRegKey> classesRoot)
        {
            // classesRoot[ftaExt] throws if the key is absent; the caller only passes extension
            // names taken from classesRoot itself.
            TRegValue value = GetKeyValueByName("Content Type", classesRoot[ftaExt]);
            return value?.Text;
        }

        private static string GetPerceivedType(string ftaExt, Dictionary<string, TRegKey> classesRoot)
        {
            TRegValue value = GetKeyValueByName("PerceivedType", classesRoot[ftaExt]);
            return value?.Text;
        }

        private string GetProgIdName(TRegKey extension)
        {
            // The extension key's default value, when present, is taken as the ProgID name as-is;
            // the fallbacks below run only when there is no default value.
            TRegValue value = GetKeyValueByName(string.Empty, extension);
            if (value == null)
            {
                //ProgIDName not detected
                //Meanin it is probably implicitly defined using the .ext root subkey
                var possibleProgIdKeys = extension.SubKeys.Select(k => k.Name).Intersect(ProgIds.Keys);
                if (possibleProgIdKeys != null && possibleProgIdKeys.Count() > 0)
                    return possibleProgIdKeys.First();

                //is it in OpenWithProgIds key wit a value (c) != and matching progId?
                TRegKey openWithProgIdsKey = GetKeySubKeyByName("OpenWithProgids", extension);
                if (openWithProgIdsKey != null && openWithProgIdsKey.Values != null)
                {
                    var possibleProgIdVals = openWithProgIdsKey.Values.Select(v=>v.Name).Intersect(ProgIds.Keys);
                    if (possibleProgIdVals.Count() > 0)
                        return possibleProgIdVals.First();
                }

                //is the file extension key name the same as progId.Key?
                return ProgIds.Keys.FirstOrDefault(keyToCheck => string.Equals(keyToCheck, extension.Name, StringComparison.OrdinalIgnoreCase));
            }
            return value.Text;
        }

        private Dictionary<string, ProgIDModel> GetProgIDs()
        {
            Dictionary<string, ProgIDModel> progIDs = new Dictionary<string, ProgIDModel>();
            if (classesRoot == null)
                InitClasses();

            // Every class key is tried, extension keys included, so an extension key that has its
            // own shell or CLSID subkey also becomes a ProgID.
            foreach (KeyValuePair<string, TRegKey> classPair in classesRoot)
            {
                ProgIDModel progId = new ProgIDModel();
                progId.Name = classPair.Key;

                progId.ShellCommands= GetShellCommands(progId.Name, classesRoot);
                progId.ClassId = GetClassId(progId.Name, classesRoot);

                // Keys with neither a shell subkey nor a parsable CLSID are not ProgIDs and are
                // skipped.
                if ((progId.ShellCommands == null)
                    && !progId.ClassId.HasValue)
                    continue;

                progId.Description = GetDescription(progId.Name, classesRoot);
                progId.EditFlags = GetEditFlags(progId.Name, classesRoot);
                progId.DefaultIcon = GetProgIdDefaultIcon(progId.Name, classesRoot);
                progId.BrowserFlags = GetBrowserFlags(progId.Name, classesRoot);
                progId.AppUserModelId = GetAppUserModelId(progId.Name, classesRoot);
                progId.FriendlyTypeName = GetFriendlyTypeName(progId.Name, classesRoot) ?? progId.Description; //if no FriendlyTypeName try to default to Description
                progId.InfoTip = GetInfoTip(progId.Name, classesRoot);
                progId.CurrentVersionProgIdName = GetCurrentVersionName(progId.Name, classesRoot);
                progId.Protocol = GetProtocol(progId.Name, classesRoot);

                if (progId.ShellCommands != null)
                {
                    progId.DefaultShellCommandName = GetDefaultShellCommandName(progId.Name, classesRoot);
                    if (progId.DefaultShellCommandName != null)
                        progId.DefaultShellCommand = progId.ShellCommands.FirstOrDefault(c => c.Name == progId.DefaultShellCommandName);
                }

                // Insertable is only looked up for ProgIDs with a CLSID; otherwise IsInsertable
                // stays at its default.
                if (progId.ClassId.HasValue)
                    progId.IsInsertable = IsInsertable(progId.Name, classesRoot);

                progIDs.Add(progId.Name, progId);
            }
            // CurVer links are resolved only after all ProgIDs exist, because a ProgID can point
            // to one that appears later in the map.
            InitCurVer(progIDs.Values);

            return progIDs;
        }

        /// <summary>
        /// Sets CurrentVersionProgId by exact, case-sensitive name match among the given models. It
        /// stays null when the named ProgID was skipped for lacking both shell and CLSID.
        /// </summary>
        private void InitCurVer(IEnumerable<ProgIDModel> progIDs)
        {
            var hasCurrentProgId = progIDs.Where(p => !string.IsNullOrEmpty(p.CurrentVersionProgIdName));
            foreach (var pid in hasCurrentProgId)
                pid.CurrentVersionProgId = progIDs.FirstOrDefault(p => p.Name == pid.CurrentVersionProgIdName);
        }

        private static Guid? GetClassId(string progId, Dictionary<string, TRegKey> classesRoot)
        {
            // Reads the default value of the CLSID subkey, for example a key holding a braced Guid
            // string; text that Guid.TryParse rejects gives null.
            TRegKey clsidKey = GetKeySubKeyByName("CLSID", classesRoot[progId]);
            if (clsidKey == null)
                return null;

            TRegValue val = GetKeyValueByName(string.Empty, clsidKey);
            if (val == null || !Guid.TryParse(val.Text, out var clsid))
                return null;
            return clsid;
        }

        private static Guid? GetShellFolder(string progId, Dictionary<string, TRegKey> classesRoot)
        {
            // The ShellFolder value must parse as a Guid, or the result is null.
            TRegValue value = GetKeyValueByName("ShellFolder", classesRoot[progId]);
            if (value == null || !Guid.TryParse(value.Text, out var shellFolder))
                return null;
            return shellFolder;
        }

        private static Guid? GetSourceFilter(string progId, Dictionary<string, TRegKey> classesRoot)
        {
            TRegValue value = GetKeyValueByName("Source Filter", classesRoot[progId]);
            if (value == null || !Guid.TryParse(value.Text, out var sourceFilter))
                return null;
            return sourceFilter;
        }

        private static string GetDescription(string progId, Dictionary<string, TRegKey> classesRoot)
        {
            // The description is the class key's own default value, which is also the fallback for
            // FriendlyTypeName.
            TRegValue value = GetKeyValueByName(string.Empty, classesRoot[progId]);
            if (value == null)
                return null;
            return value.Text;
        }

        private static string GetFriendlyTypeName(string progId, Dictionary<string, TRegKey> classesRoot)
        {
            TRegValue value = GetKeyValueByName("FriendlyTypeName", classesRoot[progId]);
            if (value == null)
                return null;
            return value.Text;
        }

        /// <summary>
        /// Reads protocol\StdFileEditing under the ProgID. Both the server and verb subkeys are
        /// required, and null is returned if any level is missing.
        /// </summary>
        private static ComStdFileEditingProtocolModel GetProtocol(string progId, Dictionary<string, TRegKey> classesRoot)
        {
            ComStdFileEditingProtocolModel protocol = new ComStdFileEditingProtocolModel();
            TRegKey protocolKey = GetKeySubKeyByName("protocol", classesRoot[progId]);
            if (protocolKey == null)
                return null;

            TRegKey stdFileEditingKey = GetKeySubKeyByName("StdFileEditing", protocolKey);
            if (stdFileEditingKey == null)
                return null;

            TRegKey serverKey = GetKeySubKeyByName("server", stdFileEditingKey);
            TRegKey verbsKey = GetKeySubKeyByName("verb", stdFileEditingKey);
            if (serverKey == null || verbsKey == null)
                return null;

            TRegValue serverValue = GetKeyValueByName(string.Empty, serverKey);
            // The server path is the server key's default value and may be null even when a model
            // is returned.
            protocol.ServerPath = serverValue?.Text;

            foreach (TRegKey subKey in verbsKey.SubKeys)
            {
                // Only verb subkeys with integer names become OLE verbs. For example, a subkey "0"
                // with default value "Edit" gives verb 0 named "Edit", and a subkey "open" is
                // skipped. A numeric subkey without a default value gives a verb with a null name.
                if (long.TryParse(subKey.Name, out long verbId))
                {
                    TRegValue verbValue = GetKeyValueByName(string.Empty, subKey);
                    string verbName = verbValue?.Text;
                    protocol.Verbs.Add(new OleVerbModel(verbId, verbName));
                }
            }

            return protocol;
        }

        private static string GetAppUserModelId(string progId, Dictionary<string, TRegKey> classesRoot)
        {
            TRegValue value = GetKeyValueByName("AppUserModelID", classesRoot[progId]);
            if (value == null)
                return null;
            return value.Text;
        }

        private static bool? IsInsertable(string progId, Dictionary<string, TRegKey> classesRoot)
        {
            // Insertable is shown by the presence of a subkey with that name. Its contents are not
            // read.
            if (GetKeySubKeyByName("Insertable", classesRoot[progId]) == null)
                return false;
            return true;
        }

        private static string GetCurrentVersionName(string progId, Dictionary<string, TRegKey> classesRoot)
        {
            // A CurVer subkey's default value wins; otherwise a value named CurVer directly on the
            // ProgID key is used, and null when neither exists.
            TRegKey curVerKey = GetKeySubKeyByName("CurVer", classesRoot[progId]);
            if ((curVerKey != null)
                && (GetKeyValueByName(string.Empty, curVerKey) is TRegValue curVerValue))
            {
                return curVerValue.Text;
            }
            TRegValue value = GetKeyValueByName("CurVer", classesRoot[progId]);
            if (value != null)
                return value.Text;
            return null;
        }

        private static string GetDefaultShellCommandName(string progId, Dictionary<string, TRegKey> classesRoot)
        {
            // The default verb name lives in the default value of the shell subkey, not on the
            // ProgID key.
            TRegKey shellKey = GetKeySubKeyByName("shell", classesRoot[progId]);
            if (shellKey == null)
                return null;
            TRegValue value = GetKeyValueByName(string.Empty, shellKey);
            if (value == null)
                return null;
            return value.Text;
        }

        private static string GetInfoTip(string progId, Dictionary<string, TRegKey> classesRoot)
        {
            TRegValue value = GetKeyValueByName("InfoTip", classesRoot[progId]);
            if (value == null)
                return null;
            return value.Text;
        }

        private static uint? GetEditFlags(string progId, Dictionary<string, TRegKey> classesRoot)
        {
            TRegValue flags = GetKeyValueByName("EditFlags", classesRoot[progId]);
            // EditFlags text must parse as an unsigned decimal integer; negative or non-numeric
            // text gives null, not zero.
            if ((flags == null) || !uint.TryParse(flags.Text, out var editFlags))
                return null;
            return editFlags;
        }

        private static bool? GetUseOriginalUrlEncoding(string progId, Dictionary<string, TRegKey> classesRoot)
        {
            TRegValue flags = GetKeyValueByName("UseOriginalUrlEncoding", classesRoot[progId]);
            // Any integer other than 0 means true, so "1" and "2" both give true and "0" gives
            // false; missing or non-numeric text gives null.
            if (flags == null || !int.TryParse(flags.Text, out int numericFlag))
                return null;
            return numericFlag != 0;
        }

        private static uint? GetBrowserFlags(string progId, Dictionary<string, TRegKey> classesRoot)
        {
            TRegValue flags = GetKeyValueByName("BrowserFlags", classesRoot[progId]);
            if ((flags == null) || !uint.TryParse(flags.Text, out var browserFlags))
                return null;
            return browserFlags;
        }

        /// <summary>
        /// ORs the ExplorerFlags of all shell commands, so commands with 1 and 4 give 5. Null means
        /// no command carries flags at all, which is kept apart from a real combined value of 0.
        /// </summary>
        private static uint? InitExplorerFlags(UrlProtocol protocol)
        {
            if (protocol.ShellCommands == null
                || protocol.ShellCommands.Count == 0
                || protocol.ShellCommands.All(c => c.ExplorerFlags == null))
                    return null;

            uint flags = 0;
            foreach (var cmd in protocol.ShellCommands)
                flags |= cmd.ExplorerFlags ?? 0;
            return flags;
        }

        private static string GetProgIdDefaultIcon(string progId, Dictionary<string, TRegKey> classesRoot)
        {
            // The DefaultIcon subkey is found ignoring case, and its first value is used whatever
            // that value is named.
            var defaultIconKey = classesRoot[progId].SubKeys.FirstOrDefault(v => v.Name.Equals("DefaultIcon", StringComparison.InvariantCultureIgnoreCase));
            if (defaultIconKey == null)
                return null;
            var defValue = defaultIconKey.Values.FirstOrDefault();
            if (defValue == null)
                return null;
            return defValue.Text;
        }

        private static List<ShellCommandModel> GetShellCommands(string progId, Dictionary<string, TRegKey> classesRoot)
        {
            List<ShellCommandModel> commands = new List<ShellCommandModel>();

            // Null means no shell subkey, which callers use to decide whether the key is a ProgID
            // or protocol. An empty list means a shell subkey whose verbs yielded no commands.
            if (!classesRoot[progId].TryGetSubKey("shell", out TRegKey shell))
                return null;

            foreach (TRegKey commandKey in shell.SubKeys)
            {
                // Verbs without a usable command subkey come back null and are dropped, so the
                // list can be shorter than the shell key's subkey count.
                ShellCommandModel cmd = InitShellCommand(commandKey);
                if (cmd != null)
                    commands.Add(cmd);
            }

            return commands;
        }


        private static ShellCommandModel InitShellCommand(TRegKey key)
        {
            ShellCommandModel cmd = new ShellCommandModel();
            cmd.Name = key.Name;
            
            // The command subkey is found ignoring case, and its first value, whatever its name,
            // is the command line; a command key with no values drops the verb.
            var commandKey = key.SubKeys.FirstOrDefault(v => v.Name.Equals("command", StringComparison.InvariantCultureIgnoreCase));
            if (commandKey == null
                || commandKey.Values.Count == 0)
                    return null;
            cmd.Command = ApplicationModelHelper.RemoveDualSlashes(commandKey.Values[0].Text);
            // The executable path is taken from the already cleaned command text, so it depends on
            // RemoveDualSlashes running first.
            cmd.ApplicationPath = BusinessLayer.Helpers.CommandParser.GetCommandExecutable(cmd.Command);

            // ExplorerFlags is optional on the verb key; text that does not parse as uint leaves
            // the flags null.
            if (key.TryGetValue("ExplorerFlags", out var explorerFlags))
            {
                if (uint.TryParse(explorerFlags.Text, out var flags))
                    cmd.ExplorerFlags = flags;
            }

            return cmd;
        }

        private Dictionary<string, TRegKey> InitClasses()
        {
            // Either lookup may fail and leave its field null; the merge below works with one,
            // both or neither key.
            diffFile.Registry.TryGetKey(@"HKEY_CURRENT_USER\Software\Classes", out userClassesKey);
            diffFile.Registry.TryGetKey(@"HKEY_LOCAL_MACHINE\SOFTWARE\Classes", out machineClassesKey);

            //Scenario:
            //Computer has .ext reg pointing to progID
            //Computer does not have progID reg key
            //.ext and other's keys could refer to this progID

            classesRoot = new Dictionary<string, TRegKey>(StringComparer.InvariantCultureIgnoreCase);
            if (machineClassesKey != null)
            {
                // The machine classes replace the empty map but keep the case-insensitive
                // comparer, so later lookups such as ".TXT" and ".txt" reach the same entry.
                classesRoot = machineClassesKey.SubKeys.ToDictionary(k => k.Name, k => k, StringComparer.InvariantCultureIgnoreCase);
            }

            if (userClassesKey != null)
            {
                // Per-user keys are applied after the machine keys, so on a name clash the user
                // key replaces the machine key as a whole rather than being merged with it.
                foreach (TRegKey root in userClassesKey.SubKeys)
                {
                    if (classesRoot.ContainsKey(root.Name))
                        classesRoot[root.Name] = root;
                    else
                        classesRoot.Add(root.Name, root);
                }
            }

            // Callers rely on the classesRoot field being set; the returned reference is the same
            // map.
            return classesRoot;
        }

        /// <summary>
        /// Callers treat a null result as "value absent"; string.Empty selects the key's default
        /// value.
        /// </summary>
        private static TRegValue GetKeyValueByName(string name, TRegKey root)
        {
            return root.GetValueOrDefault(name);
        }

        /// <summary>
        /// Returns the named subkey or null, and callers check for null before going deeper.
        /// </summary>
        private static TRegKey GetKeySubKeyByName(string name, TRegKey root)
        {
            return root.GetSubKeyOrDefault(name);
        }
    }
}
