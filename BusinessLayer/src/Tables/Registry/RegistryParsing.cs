using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using BusinessLayer.Common.Events;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.Registry.ComponentRules;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// Holds only static members and the ODBC key constant; every stage reads and writes the shared
    /// DB tables, and a record counts as unassigned while its Component_ equals
    /// RegistryBase.DefaultComponentId.
    /// </summary>
    class RegistryParsing
    {
        /// <summary>
        /// Registry.key for ODBC
        /// </summary>
        private const string ODBCKey = "software\\odbc\\odbc.ini\\";

        /// <summary>
        /// Set Component for Registry.Key with \software\odbc\odbc.ini
        /// </summary>
        private static void SetComponentsODBCDataSources()
        {
            // Walks unassigned records under the ODBC.INI key other than the value named "driver".
            // The Where filter runs lazily, record by record, so once SetOdbcDataSource has given
            // a data source's records a component, its later records fail the unassigned test and
            // no second component is requested for the same data source.
            foreach (var record in
                DB.Registry
                    .Values
                    .Where(record =>
                           record.Key.ToString().StartsWith(ODBCKey, StringComparison.OrdinalIgnoreCase))
                    .Where(element => element.Component_ == RegistryBase.DefaultComponentId && !element.Name.ToString().Equals("driver", StringComparison.OrdinalIgnoreCase)))
            {
                string odbc;
                // The data source name comes from one of two places. Under the "ODBC Data Sources"
                // list key it is the value name, e.g. a value named "Sales". Anywhere else it is
                // the first key segment after the prefix: "software\odbc\odbc.ini\Sales\Engines"
                // becomes "Sales\Engines" once the prefix is cut and then "Sales" at the first
                // backslash; a remainder with no backslash is kept whole.
                if (record.Key.ToString().EndsWith(
                    "odbc data sources", StringComparison.OrdinalIgnoreCase))
                {
                    odbc = record.Name.ToString();
                }
                else
                {
                    odbc = record.Key.ToString().Substring(
                        ODBCKey.Length);
                    var firstDelimiter = odbc.IndexOf(
                        "\\", StringComparison.Ordinal);
                    if (firstDelimiter != -1)
                    {
                        odbc = odbc.Substring(0, firstDelimiter);
                    }
                }

                var compAttibute = ComponentAttributes.REGISTRY_KEY_PATH;
                // When the source is 64-bit, native (non-WOW6432Node) machine keys get the
                // X64 attribute. SetComponents later reads this flag to decide whether the
                // WOW6432Node or the native records match.
                if (DB.IsSourceX64 && !record.IsUnderWow6432Node &&
                    record.Root != RegistryRoots.HKCU)
                {
                    compAttibute |= ComponentAttributes.X64;
                }

                // The component is named after the data source and is passed this record's
                // Registry identifier; the identifier AddRecord returns is what the data source's
                // records are bound to below.
                var comp =
                    DB.Component.AddRecord(
                        odbc,
                        Identifier.TARGETDIR,
                        record.Registry,
                        compAttibute);

                // SetOdbcDataSource binds both the list entry and the data source's own subtree,
                // overwriting whatever component they had.
                SetOdbcDataSource(odbc, comp);
            }
        }

        /// <summary>
        /// Runs over every record and applies rules in a fixed order; the first rule whose
        /// conditions all hold ends processing of the record with continue, except the service rule
        /// at the end, which only records a name. Most rules start from a record that already has a
        /// component and spread it to related keys; the AppID and assembly rules instead look up
        /// the owning file.
        /// </summary>
        private static void SetComponentsFirstStage()
        {
            foreach (var record in DB.Registry)
            {
                // key
                var root = record.Value.Root;
                string key = record.Value.Key.ToString();
                // keyLow is the lowercase copy used for prefix and suffix tests, while substrings
                // are cut from key to keep the original case; positions found in keyLow are used
                // to index key, which relies on both having the same length.
                string keyLow = key.ToLower();
                // name
                string name = record.Value.Name.ToString();
                // value
                string value = record.Value.Value.ToString();

                // skip rule
                Identifier compSet = RegistryBase.DefaultComponentId;
                // An exception from any rule, such as Substring receiving -1 when an expected
                // delimiter is absent, is caught below and logged, and the loop moves on to the
                // next record.
                try
                {
                    // skip rule classes\clsid\{}\inprocserver32
                    if (
                        (root == RegistryRoots.HKCR) &&
                        keyLow.StartsWith(
                            "clsid\\{", StringComparison.OrdinalIgnoreCase) &&
                        string.IsNullOrEmpty(name) &&
                        record.Value.Component_ != RegistryBase.DefaultComponentId)
                    {
                        if (keyLow.EndsWith(
                                "}\\inprocserver32",
                                StringComparison.OrdinalIgnoreCase) ||
                            keyLow.EndsWith(
                                "}\\localserver32",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            // Worked example: for "CLSID\{G}\InprocServer32", "clsid\\{".Length -
                            // 1 is 6, so the cut starts at the brace and gives
                            // "{G}\InprocServer32"; the next line keeps text up to and including
                            // the first "}", giving "{G}". SetClsid then claims that CLSID's keys
                            // and the ProgID, TypeLib, AppID and category keys they name.
                            string clsid =
                                key.Substring("clsid\\{".Length - 1);
                            clsid = clsid.Substring(0, clsid.IndexOf("}", StringComparison.Ordinal) + 1);
                            SetClsid(clsid, record.Value.Component_);

                            continue;
                        }
                    }

                    // skip rule classes\typelib\{}\*\win32
                    if (root == RegistryRoots.HKCR &&
                        record.Value.Component_ != RegistryBase.DefaultComponentId &&
                        string.IsNullOrEmpty(name) &&
                        keyLow.StartsWith("typelib\\{") &&
                        keyLow.EndsWith("\\win32"))
                    {
                        // For "TypeLib\{G}\1.0\0\win32" the cut at "\win32" gives
                        // "TypeLib\{G}\1.0\0", and cutting at the last backslash gives
                        // "TypeLib\{G}\1.0", so the whole version key and everything below it is
                        // claimed, not only the win32 entry.
                        var typelib = key.Substring(
                            0,
                            keyLow.LastIndexOf("\\win32", StringComparison.OrdinalIgnoreCase));
                        typelib = typelib.Substring(0, typelib.LastIndexOf(
                            "\\", StringComparison.Ordinal));
                        SetComponents(RegistryRoots.HKCR, typelib, record.Value.Component_);

                        continue;
                    }

                    if (name != null && value != null)
                    {
                        // Lowercased so the "version=" and "culture=" searches below find the
                        // tokens in any case; the AppID key built from this value still matches
                        // its record because SetComponents compares keys ignoring case.
                        value = value.ToLower();
                        // The last backslash must be at index 5, i.e. the key is exactly
                        // "AppID\<name>". This means the AppID entry is keyed by an executable
                        // name, not by a GUID; its AppID value holds the GUID.
                        if (root== RegistryRoots.HKCR && !string.IsNullOrEmpty(value)
                            && record.Value.Component_ == RegistryBase.DefaultComponentId
                            && keyLow.StartsWith(@"appid\")
                            && key.LastIndexOf(@"\") == 5)
                        {
                            // Only names ending in .exe or .dll are taken as file names; other
                            // AppID keys fall through to the later rules.
                            if (keyLow.EndsWith(
                                    ".exe") ||
                                       keyLow.EndsWith(".dll"))
                            {

                                if (name.Equals(
                                    "appid", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Substring(6) is the name after the backslash, e.g.
                                    // "app.exe". It is compared against file identifiers exactly
                                    // as it stands.
                                    if (CompByFile(
                                        key.Substring(6), ref compSet, "", ""))
                                    {
                                        // Claims both the "AppID\app.exe" key and the
                                        // "AppID\{GUID}" key that its AppID value points to.
                                        SetComponents(RegistryRoots.HKCR, key, compSet);
                                        SetComponents(RegistryRoots.HKCR, @"AppID\" + value, compSet);
                                    }
                                    // Runs even when no file was found, so an AppID value record
                                    // of this shape is never passed on to the other rules.
                                    continue;
                                }
                            }

                        }
                        // skip rule classes\record\{}\*\assembly
                        if (root == RegistryRoots.HKCR &&
                            !string.IsNullOrEmpty(value) &&
                            record.Value.Component_ == RegistryBase.DefaultComponentId &&
                            keyLow.StartsWith("record\\{") &&
                            name.Equals(
                                "assembly", StringComparison.OrdinalIgnoreCase))
                        {
                            string filename = value.Substring(
                                0, value.IndexOf(','))
                                              + ".dll";
                            var tail = value.Substring(
                                value.IndexOf("version=") + 8);
                            string version = tail.Substring(0,
                                                                tail.IndexOf(
                                                                    ','));
                            tail = value.Substring(
                                value.IndexOf("culture=") + 8);
                            string culture = tail.Substring(0,
                                                                tail.IndexOf(
                                                                    ','));

                            // With a version given, CompByFile matches on file name, version and
                            // culture rather than on the exact file identifier; on success this
                            // record's key and its subkeys are claimed.
                            if (CompByFile(
                                filename, ref compSet,
                                version, culture))
                            {
                                SetComponents(RegistryRoots.HKCR, key, compSet);
                            }

                            continue;
                        }
                    }

                    // skip rule classes\*\shell\*\command
                    if (root == RegistryRoots.HKCR &&
                        record.Value.Component_ != RegistryBase.DefaultComponentId &&
                        keyLow.EndsWith("\\command") &&
                        keyLow.Contains("\\shell\\"))
                    {
                        // The verb key above "command" is claimed, e.g.
                        // "txtfile\shell\open\command" gives "txtfile\shell\open", so other
                        // records under the verb share the command's component.
                        string parentKey = key.Substring(
                            0, keyLow.IndexOf("\\command"));
                        SetComponents(RegistryRoots.HKCR, parentKey,
                                      record.Value.Component_);

                        continue;
                    }

                    // skip rule classes\*\defaulticon
                    if (root == RegistryRoots.HKCR &&
                        record.Value.Component_ != RegistryBase.DefaultComponentId &&
                        keyLow.EndsWith("\\defaulticon"))
                    {
                        // Unlike the command rule this claims the whole parent, e.g.
                        // "txtfile\DefaultIcon" gives "txtfile", so every still-unassigned record
                        // of that file type follows the icon's component.
                        string parentKey = key.Substring(
                            0, keyLow.IndexOf("\\defaulticon"));
                        SetComponents(RegistryRoots.HKCR, parentKey,
                                      record.Value.Component_);

                        continue;
                    }

                    // Collects service names without claiming anything and without continue.
                    // StartsWith here is case-sensitive, so only keys spelled
                    // "SYSTEM\CurrentControlSet\Services\" count. Example:
                    // "SYSTEM\CurrentControlSet\Services\MySvc\Parameters" yields "MySvc"; a key
                    // with no further backslash yields its last segment whole.
                    if (root == RegistryRoots.HKLM &&
                        key.StartsWith(@"SYSTEM\CurrentControlSet\Services\"))
                    {
                        string serviceSubKey = key.Substring(@"SYSTEM\CurrentControlSet\Services\".Length);

                        int slashIndex = serviceSubKey.IndexOf('\\');
                        string keyService = slashIndex == -1 ?
                            serviceSubKey :
                            serviceSubKey.Substring(0, slashIndex);

                        RegistryBase.Services.Add(keyService);
                    }
                }
                catch (Exception e)
                {
                    Messenger.Default.Send(new CreateMsiLogEvent(
                        BasicLogEvent.LogType.ERROR,
                        string.Format("{0}\n{1}\n", e.Message, e.StackTrace)));
                }
            }
        }

        /// <summary>
        /// Works only on records marked Detect and ties unassigned ones to a component through
        /// something they reference: a CLSID, ProgID, type library, file, MIME type or handler. The
        /// lookup helpers search the table on each call, so records assigned earlier in this loop
        /// can already serve later lookups in the same pass.
        /// </summary>
        private static void SetComponentsSecondStage()
        {
            foreach (var record in DB.Registry.Where(
                item => item.Value.PersistAction == RecordAction.Detect))
            {
                // key
                var root = record.Value.Root;
                string key = record.Value.Key.ToString();
                string keyLow = key.ToLower();
                // name
                string name = record.Value.Name.ToString();
                // value
                string value = record.Value.Value.ToString();

                // skip rule
                Identifier compSet = RegistryBase.DefaultComponentId;
                try
                {
                    // skip rule classes\*\clsid = {}
                    if (root == RegistryRoots.HKCR &&
                        record.Value.Component_ == RegistryBase.DefaultComponentId &&
                        keyLow.EndsWith("\\clsid") &&
                        key.IndexOf("\\") == keyLow.IndexOf("\\clsid") &&
                        string.IsNullOrEmpty(name) &&
                        !string.IsNullOrEmpty(value))
                    {
                        // The slice ends before the backslash, e.g. "Word.Doc", so SetComponents
                        // claims the ProgId key and its subkeys.
                        string parentKey = key.Substring(
                            0, keyLow.IndexOf("\\clsid"));
                        // CompClsid succeeds when any assigned HKCR key begins with "CLSID\{G}".
                        // The first-backslash test in the condition limits this rule to ProgID
                        // keys at the top of HKCR.
                        if (CompClsid("CLSID\\" + value, ref compSet))
                        {
                            SetComponents(RegistryRoots.HKCR,
                                          parentKey, compSet);
                        }

                        continue;
                    }

                    // skip rule classes\*\curver = val
                    if (root == RegistryRoots.HKCR &&
                        record.Value.Component_ == RegistryBase.DefaultComponentId &&
                        keyLow.EndsWith("\\curver") &&
                        key.IndexOf("\\") == keyLow.IndexOf("\\curver") &&
                        string.IsNullOrEmpty(name) &&
                        !string.IsNullOrEmpty(value))
                    {
                        // For "Word.Doc\CurVer" = "Word.Doc.8" the value itself is the lookup
                        // prefix: the ProgID is claimed if any assigned HKCR key begins with
                        // "Word.Doc.8".
                        string parentKey = key.Substring(
                            0, keyLow.IndexOf("\\curver"));
                        if (CompClsid(value, ref compSet))
                        {
                            SetComponents(RegistryRoots.HKCR,
                                          parentKey, compSet);
                        }

                        continue;
                    }

                    // skip rule
                    // interface\*\typelib = {}
                    if (root == RegistryRoots.HKCR &&
                        record.Value.Component_ == RegistryBase.DefaultComponentId &&
                        string.IsNullOrEmpty(name) &&
                        keyLow.StartsWith("interface\\{") &&
                        keyLow.EndsWith("}\\typelib"))
                    {
                        // "Interface\{I}\TypeLib" = "{T}" claims "Interface\{I}" when an assigned
                        // key begins with "TypeLib\{T}".
                        string parentKey = key.Substring(
                            0, keyLow.LastIndexOf("\\typelib"));
                        if (CompClsid("TypeLib\\" + value, ref compSet))
                        {
                            SetComponents(RegistryRoots.HKCR,
                                          parentKey, compSet);
                        }

                        continue;
                    }

                    // skip rule interface\*\forward = {}
                    if (root == RegistryRoots.HKCR &&
                        record.Value.Component_ == RegistryBase.DefaultComponentId &&
                        string.IsNullOrEmpty(name) &&
                        keyLow.StartsWith("interface\\{") &&
                        keyLow.EndsWith("}\\forward"))
                    {
                        string parentKey = key.Substring(
                            0, keyLow.LastIndexOf("\\forward"));
                        // InterfaceForward decides from the first HKCR "Interface\{...}\TypeLib"
                        // record with a default value anywhere in the table, looking its value up
                        // under TypeLib\; on success the interface key above "\Forward" is
                        // claimed.
                        if (InterfaceForward(value, ref compSet))
                        {

                            SetComponents(RegistryRoots.HKCR,
                                          parentKey, compSet);
                        }

                        continue;
                    }

                    // Positions used by the shell-extension rules: indShellex finds "\shellex\",
                    // indShellexGuid finds "\shellex\{", and the two "handlers" searches find a
                    // handler list followed by a GUID or by any name. A value of -1 means absent,
                    // so a test such as indShellex < indShellexCLSID means the handler list sits
                    // below shellex.
                    int indShellex = keyLow.IndexOf(@"\shellex\");
                    int indShellexGuid = keyLow.IndexOf(@"\shellex\{");
                    int indShellexCLSID = keyLow.IndexOf(@"handlers\{");
                    int indShellexHandler = keyLow.IndexOf(@"handlers\");

                    // skip rule skip rule <FileType> {<Sh Rahndler Guid>}
                    //
                    if (root == RegistryRoots.HKCR &&
                        record.Value.Component_ == RegistryBase.DefaultComponentId
                        && key.EndsWith("}")
                        && indShellex >= 0
                        && indShellexCLSID >= 0
                        && indShellex < indShellexCLSID)
                    {
                        // The offset 9 skips "handlers\", so
                        // "txtfile\shellex\ContextMenuHandlers\{G}" gives "{G}", and the handler
                        // key is claimed if any assigned key starts with "CLSID\{G}".
                        string guid = key.Substring(indShellexCLSID + 9);
                        if (CompClsid("CLSID\\" + guid, ref compSet))
                        {
                            SetComponents(RegistryRoots.HKCR, key, compSet);
                        }

                        continue;
                    }

                    // skip rule skip rule <FileType> <Sh Handler Name>
                    //
                    if (root == RegistryRoots.HKCR &&
                        string.IsNullOrEmpty(name) &&
                        !string.IsNullOrEmpty(value) &&
                        record.Value.Component_ == RegistryBase.DefaultComponentId
                        && indShellex >= 0
                        && indShellexHandler >= 0
                        && indShellexCLSID < 0
                        && indShellex < indShellexHandler)
                    {
                        // Handler keys named by text rather than a GUID, e.g.
                        // "txtfile\shellex\ContextMenuHandlers\MyExt" = "{G}": the default value
                        // holds the CLSID looked up, and only the handler key itself and its
                        // subkeys are claimed.
                        if (CompClsid("CLSID\\" + value, ref compSet))
                        {
                            SetComponents(RegistryRoots.HKCR, key, compSet);
                        }

                        continue;
                    }

                    // {<HandlerGuid>} in <FileType>\shellex\<IfaceName>
                    if (value != null && root == RegistryRoots.HKCR &&
                        record.Value.Component_ == RegistryBase.DefaultComponentId
                        && indShellexGuid >= 0 && key.EndsWith("}") &&
                        RegistryBase.TestGuid.Match(value).Success)
                    {
                        // "<FileType>\shellex\{IID}" = "{handler}": on success everything before
                        // "\shellex\{" is claimed, e.g. ".txt\shellex\{IID}" claims ".txt" and its
                        // remaining unassigned subkeys.
                        if (CompClsid("CLSID\\" + value, ref compSet))
                        {
                            SetComponents(RegistryRoots.HKCR, key.Substring(0, indShellexGuid), compSet);
                        }
                        continue;
                    }

                    // <FileType>\PersistentHandler = {<HandlerGuid>}
                    if (value != null && root == RegistryRoots.HKCR &&
                        record.Value.Component_ == RegistryBase.DefaultComponentId
                        && keyLow.EndsWith(@"\persistenthandler") && RegistryBase.TestGuid.Match(value).Success)
                    {

                        // PersistentHandler follows "CLSID\{P}\PersistentAddinsRegistered\{...}"
                        // to an add-in CLSID and succeeds when that CLSID is assigned; then both
                        // the handler's own CLSID key and the file type above "\PersistentHandler"
                        // are claimed.
                        if (PersistentHandler(value, ref compSet))
                        {
                            SetComponents(RegistryRoots.HKCR, "CLSID\\" + value, compSet);
                            SetComponents(RegistryRoots.HKCR, key.Substring(0, keyLow.IndexOf(@"\persistenthandler")), compSet);
                        }
                        continue;
                    }

                    if (root == RegistryRoots.HKCR &&
                        record.Value.Component_ == RegistryBase.DefaultComponentId
                        && keyLow.Contains(@"\openwithlist\"))
                    {
                        // 14 is the length of "\openwithlist\", so ".txt\OpenWithList\app.exe"
                        // gives "app.exe", which must equal a file identifier; on success ".txt"
                        // is claimed.
                        if (CompByFile(key.Substring(keyLow.IndexOf(@"\openwithlist\") + 14), ref compSet, "", ""))
                        {
                            SetComponents(RegistryRoots.HKCR, key.Substring(0, keyLow.IndexOf(@"\openwithlist\")), compSet);
                        }
                        continue;
                    }
                    if (root == RegistryRoots.HKCR &&
                        record.Value.Component_ == RegistryBase.DefaultComponentId
                        && keyLow.EndsWith(@"\openwithprogids"))
                    {
                        // The record's value is used as the lookup prefix, and the key above
                        // "\OpenWithProgids" is claimed on success.
                        if (CompClsid(value, ref compSet))
                        {
                            SetComponents(RegistryRoots.HKCR, key.Substring(0, keyLow.IndexOf(@"\openwithprogids")), compSet);
                        }
                        continue;
                    }

                    // skip rule,  reginfo.txt 24338
                    // <FileType> <ProgId> {<shell?>} command
                    if (root == RegistryRoots.HKCR &&
                        record.Value.Component_ == RegistryBase.DefaultComponentId
                        && string.IsNullOrEmpty(name)
                        && !string.IsNullOrEmpty(value)
                        && keyLow.EndsWith(@"\shell"))
                    {
                        // "<ProgId>\shell" = "open" is resolved by looking for an assigned
                        // "<ProgId>\shell\open\command" key; the ProgID is then claimed from the
                        // start of the key up to the first "\shell".
                        if (CompClsid(key + "\\" + value + "\\command", ref compSet))
                        {
                            SetComponents(RegistryRoots.HKCR, key.Substring(0, keyLow.IndexOf(@"\shell")), compSet);
                        }

                        continue;
                    }

                    // skip rule, reginfo.txt 27918
                    // <.FileExt> <progid>
                    if (root == RegistryRoots.HKCR &&
                        record.Value.Component_ == RegistryBase.DefaultComponentId
                        && string.IsNullOrEmpty(name)
                        && !string.IsNullOrEmpty(value)
                        && key.StartsWith(@".")
                        && !key.Contains(@"\"))
                    {
                        // ".txt" = "txtfile": the extension is claimed when any assigned HKCR key
                        // begins with "txtfile". Only a top-level extension key qualifies, since
                        // it may contain no backslash.
                        if (CompClsid(value, ref compSet))
                        {
                            SetComponents(RegistryRoots.HKCR, key, compSet);
                        }

                        continue;
                    }
                    //  skip rule .FileExt   ContentType
                    if (name != null && root == RegistryRoots.HKCR &&
                        key.StartsWith(@".") && !key.Contains(@"\")
                        && name.Equals(@"content type",
                                         StringComparison.OrdinalIgnoreCase))
                    {
                        // This rule also runs for assigned records: an assigned extension pushes
                        // its component to the MIME key named by its Content Type value, e.g.
                        // "text/plain" gives "MIME\Database\Content Type\text/plain". An
                        // unassigned one takes the component found by CompMime for that type and
                        // claims both the extension and the MIME key.
                        if (record.Value.Component_ != RegistryBase.DefaultComponentId)
                        {
                            SetComponents(RegistryRoots.HKCR,
                                    @"MIME\Database\Content Type\" + value, record.Value.Component_);
                        }
                        else if (CompMime(value, ref compSet))
                        {
                            SetComponents(RegistryRoots.HKCR, key, compSet);
                            SetComponents(RegistryRoots.HKCR,
                                    @"MIME\Database\Content Type\" + value, compSet);
                        }
                        continue;
                    }

                    // skip rule
                    // <FileType> <ProgId> {<protocol>} server
                    //
                    if (root == RegistryRoots.HKCR &&
                        string.IsNullOrEmpty(name)
                        && !string.IsNullOrEmpty(value)
                        && keyLow.EndsWith(@"\server")
                        && keyLow.Contains(@"\protocol\"))
                    {
                        // An assigned "<ProgId>\protocol\<name>\server" record pushes its
                        // component to the key above "\server"; an unassigned one is matched
                        // through the file named in its value.
                        if (record.Value.Component_ != RegistryBase.DefaultComponentId)
                        {
                            SetComponents(RegistryRoots.HKCR,
                                key.Substring(0, keyLow.LastIndexOf(@"\server")),
                                record.Value.Component_);
                            continue;
                        }

                        // The file name is the text before the first space, e.g. "app.exe
                        // /automation" gives "app.exe"; without a space the whole value is used
                        // only if it contains a dot, otherwise there is no file and the record is
                        // skipped.
                        var filename = value.Contains(" ")
                                               ? value.Substring(0,
                                                                 value.IndexOf(" "))
                                               : value.Contains(".")
                                                     ? value
                                                     : null;
                        if (!string.IsNullOrEmpty(filename))
                        {
                            if (CompByFile(filename, ref compSet, "", ""))
                            {
                                SetComponents(RegistryRoots.HKCR,
                                        key.Substring(0, keyLow.LastIndexOf(@"\server")),
                                        compSet);
                            }
                        }
                        continue;
                    }

                    // <MimeType> CLSID
                    if (name != null && value != null && root == RegistryRoots.HKCR &&
                        keyLow.StartsWith(@"mime\database\content type\") &&
                        !keyLow
                             .Replace(@"mime\database\content type\", "")
                             .Contains(@"\"))
                    {
                        // Only the MIME type key itself qualifies, since no backslash may follow
                        // the prefix. A GUID-shaped "CLSID" value is first tried as a key prefix
                        // as it stands and, failing that, as "CLSID\{G}"; on success the MIME key
                        // is claimed.
                        if (record.Value.Component_ == RegistryBase.DefaultComponentId &&
                            name.Equals(@"clsid", StringComparison.OrdinalIgnoreCase) &&
                            RegistryBase.TestGuid.Match(value).Success)
                        {
                            if (CompClsid(value, ref compSet))
                            {
                                SetComponents(RegistryRoots.HKCR, key, compSet);
                            }
                            else if (value.StartsWith("{"))
                            {
                                if (CompClsid(@"CLSID\" + value, ref compSet))
                                {
                                    SetComponents(RegistryRoots.HKCR, key, compSet);
                                }
                            }
                            continue;
                        }

                        // <Mime type> Extension
                        if (name.Equals(@"extension", StringComparison.OrdinalIgnoreCase) &&
                            value.StartsWith(".") &&
                            record.Value.Component_ == RegistryBase.DefaultComponentId)
                        {
                            // The regex strips the prefix ignoring case, e.g.
                            // "MIME\Database\Content Type\text/plain" gives "text/plain"; CompMime
                            // then finds the component behind that type's CLSID, which is given to
                            // the MIME key and to the extension key named by the value, e.g.
                            // ".txt".
                            var mimeRegex = new Regex(@"MIME\\Database\\Content Type\\",
                                                      RegexOptions.Compiled |
                                                      RegexOptions.IgnoreCase |
                                                      RegexOptions.CultureInvariant);

                            if (CompMime(mimeRegex.Replace(key, ""), ref compSet))
                            {
                                SetComponents(RegistryRoots.HKCR, key, compSet);
                                SetComponents(RegistryRoots.HKCR, value, compSet);
                            }
                            continue;
                        }
                    }

                    // skip rule, reginfo.txt 24339
                    // SOFTWARE\ODBC\ODBCINST.INI\*\Driver|Setup|UsageCount
                    if (name != null && root == RegistryRoots.HKLM &&
                        !string.IsNullOrEmpty(value) && key.StartsWith(@"SOFTWARE\ODBC\ODBCINST.INI\",
                                    StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the Driver and Translator values, whose data is a file path, drive
                        // this rule; other values under ODBCINST.INI fall through. An assigned
                        // record pushes its component to its key, while an unassigned one is
                        // matched through CompByFile on the whole value.
                        if (name.Equals(@"driver",
                                       StringComparison.OrdinalIgnoreCase) ||
                           name.Equals(@"translator",
                                       StringComparison.OrdinalIgnoreCase))
                        {
                            if (record.Value.Component_ != RegistryBase.DefaultComponentId)
                            {
                                SetComponents(RegistryRoots.HKLM, key, record.Value.Component_);
                                if (name.Equals(@"translator",
                                                StringComparison.OrdinalIgnoreCase))
                                {
                                    var odbcdriversRegex = new Regex(@"SOFTWARE\\ODBC\\ODBCINST.INI\\",
                                                       RegexOptions.Compiled |
                                                       RegexOptions.IgnoreCase |
                                                       RegexOptions.CultureInvariant);

                                    string translatorsKey = odbcdriversRegex.Replace(key, @"HKEY_LOCAL_MACHINE\SOFTWARE\ODBC\ODBCINST.INI\ODBC Translators");
                                    // For a translator, a value in the translators list is bound
                                    // as well; its value name is the key with the ODBCINST.INI
                                    // prefix removed, e.g. "SOFTWARE\ODBC\ODBCINST.INI\MyTrans"
                                    // gives "MyTrans".
                                    SetValueComponent(RegistryRoots.HKLM, translatorsKey, odbcdriversRegex.Replace(key, ""), record.Value.Component_);
                                }
                            }
                            else if (CompByFile(value, ref compSet, "", ""))
                            {
                                SetComponents(RegistryRoots.HKLM, key, compSet);
                                if (name.Equals(@"translator",
                                                StringComparison.OrdinalIgnoreCase))
                                {
                                    var odbcdriversRegex = new Regex(@"SOFTWARE\\ODBC\\ODBCINST.INI\\",
                                                       RegexOptions.Compiled |
                                                       RegexOptions.IgnoreCase |
                                                       RegexOptions.CultureInvariant);

                                    string translatorsKey = odbcdriversRegex.Replace(key, @"HKEY_LOCAL_MACHINE\SOFTWARE\ODBC\ODBCINST.INI\ODBC Translators");
                                    SetValueComponent(RegistryRoots.HKLM, translatorsKey, odbcdriversRegex.Replace(key, ""), compSet);
                                }
                            }

                            continue;
                        }
                    }

                    if (name != null && root == RegistryRoots.HKLM &&
                        !string.IsNullOrEmpty(value) && keyLow.StartsWith(@"system\currentcontrolset\services\"))
                    {
                        // ImagePath carries the service binary; only its last path segment is
                        // matched as a file identifier, e.g. "C:\Windows\System32\drivers\x.sys"
                        // gives "x.sys", and a value with no backslash is used whole because
                        // LastIndexOf's -1 plus one is 0.
                        if (name.Equals(@"imagepath",
                                       StringComparison.OrdinalIgnoreCase))
                        {
                            if (record.Value.Component_ != RegistryBase.DefaultComponentId)
                            {
                                SetComponents(RegistryRoots.HKLM, key, record.Value.Component_);
                            }
                            else if (CompByFile(value.Substring(value.LastIndexOf(@"\") + 1),
                                            ref compSet, "", ""))
                            {
                                SetComponents(RegistryRoots.HKLM, key, compSet);
                            }

                        }
                    }
                }
                catch (Exception e)
                {
                    Messenger.Default.Send(new CreateMsiLogEvent(
                        BasicLogEvent.LogType.ERROR,
                        string.Format("{0}\n{1}\n", e.Message, e.StackTrace)));
                }
            }
        }

        /// <summary>
        /// Groups records by every GUID they mention, then lets an assigned record in a group hand
        /// its component to the unassigned ones. The dictionary ignores case, so upper- and
        /// lowercase spellings of one GUID form a single group.
        /// </summary>
        private static void SetComponentsThirdStage()
        {
            //Key: CLSID\{}(InProcServer32 or LocalServer32) value {},  Value: List of records (with indication if detected HKLM)
            var allPossibleClsId = new Dictionary<string, List<RegistryRecord>>(StringComparer.OrdinalIgnoreCase);
            //Detect Clsid
            foreach (var record in DB.Registry)
            {
                string key = record.Value.Key.ToString();
                string name = record.Value.Name.ToString();
                string value = record.Value.Value.ToString();
                string clsId = "";

                try
                {
                    // The first "{...}" pair is found by assignments inside the condition; a
                    // missing "}" gives -1 and fails the test. Unassigned records also try a
                    // second pair after it, e.g. "CLSID\{C}\Implemented Categories\{K}" is listed
                    // under both "{C}" and "{K}".
                    int posOpenBrace = -1;
                    int posCloseBrace = -1;
                    //Checking Key
                    if ((posOpenBrace = key.IndexOf("{")) != -1 && posOpenBrace < (posCloseBrace = key.IndexOf("}")))
                    {
                        clsId = key.Substring(posOpenBrace, posCloseBrace - posOpenBrace + 1);
                        if (RegistryBase.TestGuid.Match(clsId).Success)
                        {
                            AddClsIdRecord(clsId, record.Value, allPossibleClsId);
                        }
                        //Detect second guid
                        if (record.Value.Component_ == RegistryBase.DefaultComponentId && posCloseBrace < key.Length - 1)
                        {
                            //Trying to detect second guid
                            if ((posOpenBrace = key.IndexOf("{", posCloseBrace + 1)) != -1 && posOpenBrace < (posCloseBrace = key.IndexOf("}", posCloseBrace + 1)))
                            {
                                clsId = key.Substring(posOpenBrace, posCloseBrace - posOpenBrace + 1);
                                if (RegistryBase.TestGuid.Match(clsId).Success)
                                {
                                    AddClsIdRecord(clsId, record.Value, allPossibleClsId);
                                }
                            }
                        }
                    }
                    //Cheking Name
                    if (RegistryBase.TestGuid.Match(name).Success)
                    {
                        AddClsIdRecord(name, record.Value, allPossibleClsId);
                    }
                    //Cheking Value
                    if (RegistryBase.TestGuid.Match(value).Success)
                    {
                        AddClsIdRecord(value, record.Value, allPossibleClsId);
                    }
                    // Values in "clsid:" form are rebuilt into braces, e.g. "clsid:1234-..."
                    // becomes "{1234-...}" after lowercasing, and kept only if the GUID test
                    // passes.
                    if (value.IndexOf("clsid:", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        clsId = value.ToLower().Replace("clsid:", "{") + "}";
                        if (RegistryBase.TestGuid.Match(clsId).Success)
                        {
                            AddClsIdRecord(clsId, record.Value, allPossibleClsId);
                        }
                    }

                }
                catch (Exception e)
                {
                    Messenger.Default.Send(new CreateMsiLogEvent(
                        BasicLogEvent.LogType.ERROR,
                        string.Format("{0}\n{1}\n", e.Message, e.StackTrace)));
                }
            }
            //Set Components
            foreach (var clsId in allPossibleClsId.Keys)
            {
                // isHklm starts true and is changed only when DetectClsid finds an assigned
                // record; it decides whether the group's HKCU or non-HKCU records receive the
                // component.
                bool isHklm = true;
                Identifier compSet = RegistryBase.DefaultComponentId;
                // DetectClsid picks the first assigned, non-deleted record in the group;
                // SetDetectedClsid then gives that component to the group's unassigned records on
                // the same hive side and bitness.
                if (DetectClsid(allPossibleClsId[clsId], clsId, ref compSet, ref isHklm))
                {
                    SetDetectedClsid(allPossibleClsId[clsId], clsId, compSet, isHklm);
                }
            }
        }

        /// <summary>
        /// Builds the GUID-to-records map: the first sighting of a GUID creates its list, and a
        /// record already listed under that GUID is not added again, so a record naming the same
        /// GUID in its key and its value appears once.
        /// </summary>
        private static void AddClsIdRecord(string clsId, RegistryRecord newRecord, Dictionary<string, List<RegistryRecord>> clsIdMap)
        {
            if (!clsIdMap.ContainsKey(clsId))
            {
                clsIdMap[clsId] = new List<RegistryRecord>();
                clsIdMap[clsId].Add(newRecord);
            }
            else if (!clsIdMap[clsId].Contains(newRecord))
            {
                clsIdMap[clsId].Add(newRecord);
            }
        }

        /// <summary>
        /// Each unassigned record takes the component of the first assigned record, in any root,
        /// whose key starts with its own key, then claims its own key and subkeys in its root.
        /// Example: unassigned "Software\Foo" with assigned "Software\Foo\Bar" binds the
        /// "Software\Foo" subtree. The filter is evaluated lazily, so records claimed along the way
        /// are skipped later in the loop.
        /// </summary>
        private static void SetComponentsFourthStage()
        {
            foreach (var record in DB.Registry.Values.Where(record => record.Component_ == RegistryBase.DefaultComponentId))
            {
                Identifier compSet = RegistryBase.DefaultComponentId;
                if (CompByKey(record.Key.ToString(), ref compSet))
                {
                    SetComponents(record.Root, record.Key.ToString(), compSet);

                }
            }
        }

        /// <summary>
        /// Gives remaining unassigned records components named after what they describe, creating
        /// each component once by name and reusing it afterwards. The first loop handles service,
        /// software and top-level COM, extension and ProgID keys; the second handles leftover
        /// ProgID subkeys and bare extension keys.
        /// </summary>
        private static void SetComponentsFifthStage()
        {
            foreach (var record in DB.Registry)
            {
                var root = record.Value.Root;
                string key = record.Value.Key.ToString();
                string keyLow = key.ToLower();
                string name = record.Value.Name.ToString();
                string value = record.Value.Value.ToString();

                try
                {
                    // Tested once per record; the key patterns of the blocks below do not overlap,
                    // so at most one of them applies to any record.
                    if (record.Value.Component_ == RegistryBase.DefaultComponentId)
                    {
                        string keyComp;

                        // SYSTEM\CurrentControlSet\(Control|Enum|Services)\<Name>
                        if (root == RegistryRoots.HKLM)
                        {
                            if (keyLow.StartsWith(@"system\currentcontrolset\control\") ||
                                keyLow.StartsWith(@"system\currentcontrolset\enum\") ||
                                keyLow.StartsWith(@"system\currentcontrolset\services\"))
                            {
                                // Example: "SYSTEM\CurrentControlSet\Services\MySvc\Parameters"
                                // loses the prefix to "MySvc\Parameters", is cut to "MySvc", and
                                // keyComp becomes "SYSTEM\CurrentControlSet\Services\MySvc". The
                                // Control and Enum branches work the same way on their own next
                                // segment.
                                var systemRegex = new Regex(@"^SYSTEM\\CurrentControlSet\\(Control|Enum|Services)\\",
                                                   RegexOptions.Compiled |
                                                   RegexOptions.IgnoreCase |
                                                   RegexOptions.CultureInvariant);
                                string system = systemRegex.Replace(key, "");
                                if (system.IndexOf(@"\") > 0)
                                {
                                    system = system.Substring(0, system.IndexOf(@"\"));
                                }

                                keyComp = key.Substring(0, key.LastIndexOf(system) + system.Length);
                                // Names of 68 characters or fewer are kept whole, so the result is
                                // at most 72 characters; longer names keep only their last 66,
                                // giving exactly 70.
                                string sysName = system.Length > 68
                                    ? "Sys_" + system.Substring(system.Length - 66, 66)
                                    : "Sys_" + system;

                                // Records whose first segment is the same name, under Control,
                                // Enum or Services, map to one "Sys_" component; a newly made
                                // component copies the triggering record's attributes.
                                var sysComp = RegistryBase.GetIdentifier(sysName);
                                if (!DB.Component.ContainsKey(sysComp))
                                {
                                    sysComp = DB.Component.AddRecord(sysName,
                                        Identifier.TARGETDIR, record.Key);
                                    DB.Component[sysComp].Attributes = record.Value.ComponentAttributes;
                                }

                                // The triggering record is bound directly, so it is assigned even
                                // if the bitness filter in SetComponents would pass it over;
                                // SetComponents then claims the rest of the subtree.
                                record.Value.Component_ = sysComp;
                                SetComponents(root, keyComp, sysComp);
                            }
                        }

                        // SOFTWARE\<Company>\<Product>
                        if (root == RegistryRoots.HKLM && keyLow.StartsWith(@"software\"))
                        {
                            // 9 is the length of "software\". Examples:
                            // "SOFTWARE\Acme\Widget\Settings" gives "Widget" and keyComp
                            // "SOFTWARE\Acme\Widget"; "SOFTWARE\Acme\Widget" also gives "Widget",
                            // with keyComp the whole key; "SOFTWARE\Acme" has no second segment,
                            // so "Acme" is used and keyComp is the key itself. The component is
                            // then named "SW_" plus that segment.
                            string software = key.Substring(9);
                            if (software.Contains(@"\"))
                            {
                                if (software.Substring(software.IndexOf(@"\") + 1).Contains(@"\"))
                                {
                                    software = software.Substring(software.IndexOf(@"\") + 1);
                                    software = software.Substring(0, software.IndexOf(@"\"));
                                }
                                else
                                {
                                    software = software.Substring(software.IndexOf(@"\") + 1);
                                }

                                keyComp = key.Substring(0, key.LastIndexOf(software) + software.Length);
                            }
                            else
                            {
                                keyComp = key;
                            }

                            // When both bitnesses are captured, X64 (native) records get a
                            // separate "_x64" component, so 32-bit and 64-bit keys never share
                            // one.
                            if (GeneralConfiguration.IsDiff64Bit &&
                                record.Value.ComponentAttributes.HasFlag(ComponentAttributes.X64))
                            {
                                software = string.Format("{0}_x64", software);
                            }

                            var swComp = RegistryBase.GetIdentifier("SW_" + software);
                            if (!DB.Component.ContainsKey(swComp))
                            {
                                swComp = DB.Component.AddRecord("SW_" + software,
                                    Identifier.TARGETDIR, record.Key);
                                // Software components carry REGISTRY_KEY_PATH in addition to the
                                // triggering record's own attributes.
                                DB.Component[swComp].Attributes = ComponentAttributes.REGISTRY_KEY_PATH | record.Value.ComponentAttributes;
                            }

                            record.Value.Component_ = swComp;
                            SetComponents(root, keyComp, swComp);
                        }

                        // TypeLib\{<Guid>}\*
                        if (root == RegistryRoots.HKCR &&
                            string.IsNullOrEmpty(name) &&
                            !string.IsNullOrEmpty(value) &&
                            keyLow.StartsWith(@"typelib\{") &&
                            keyLow.Contains(@"}\"))
                        {
                            // 8 is the length of "TypeLib\", so "TypeLib\{G}\1.0" gives "{G}". The
                            // component is named from the record's value, not from the GUID, and
                            // only this record's key and subkeys are claimed.
                            string typelib = key.Substring(8);
                            typelib = typelib.Substring(0, typelib.IndexOf(@"}\"));
                            if (RegistryBase.TestGuid.Match(typelib).Success)
                            {
                                var typeLibComp = RegistryBase.GetIdentifier("TypeLib_" + value);
                                if (!DB.Component.ContainsKey(typeLibComp))
                                {
                                    typeLibComp = DB.Component.AddRecord("TypeLib_" + value,
                                        Identifier.TARGETDIR, record.Key);
                                    DB.Component[typeLibComp].Attributes = record.Value.ComponentAttributes;
                                }

                                SetComponents(root, key, typeLibComp);
                            }
                        }

                        // Interface\{<Guid>}
                        if (root == RegistryRoots.HKCR &&
                            string.IsNullOrEmpty(name) &&
                            !string.IsNullOrEmpty(value) &&
                            keyLow.StartsWith(@"interface\{") &&
                            !keyLow.Contains(@"}\") &&
                            RegistryBase.TestGuid.Match(key.Substring(10)).Success)
                        {
                            // 10 is the length of "Interface\"; the GUID test applies to the rest
                            // of the key, and the component is named from the default value rather
                            // than the GUID.
                            var interfaceComp = RegistryBase.GetIdentifier("Interface_" + value);
                            if (!DB.Component.ContainsKey(interfaceComp))
                            {
                                interfaceComp = DB.Component.AddRecord("Interface_" + value,
                                    Identifier.TARGETDIR, record.Key);
                                DB.Component[interfaceComp].Attributes = record.Value.ComponentAttributes;
                            }

                            SetComponents(root, key, interfaceComp);
                        }

                        // CLSID\{<Guid>}
                        if (root == RegistryRoots.HKCR &&
                            string.IsNullOrEmpty(name) &&
                            !string.IsNullOrEmpty(value) &&
                            keyLow.StartsWith(@"clsid\{") &&
                            !key.Contains(@"}\") &&
                            RegistryBase.TestGuid.Match(key.Substring(6)).Success)
                        {
                            // 6 is the length of "CLSID\"; as with interfaces, the class component
                            // is named from the default value and claims only this key and its
                            // subkeys.
                            var classComp = RegistryBase.GetIdentifier("Class_" + value);
                            if (!DB.Component.ContainsKey(classComp))
                            {
                                classComp = DB.Component.AddRecord("Class_" + value,
                                    Identifier.TARGETDIR, record.Key);
                                DB.Component[classComp].Attributes = record.Value.ComponentAttributes;
                            }

                            SetComponents(root, key, classComp);
                        }

                        // <.FileExt>
                        if (root == RegistryRoots.HKCR && key.StartsWith(".") && !key.Contains(@"\"))
                        {
                            // ".txt" gives "FileExt_txt", while any other top-level key, e.g.
                            // "Word.Document", is taken as a ProgID in the next block and gives
                            // "ProgID_Word.Document".
                            string extension = key.Substring(1);
                            var fileExtComp = RegistryBase.GetIdentifier("FileExt_" + extension);
                            if (!DB.Component.ContainsKey(fileExtComp))
                            {
                                fileExtComp = DB.Component.AddRecord("FileExt_" + extension,
                                    Identifier.TARGETDIR, record.Key);
                                DB.Component[fileExtComp].Attributes = record.Value.ComponentAttributes;
                            }

                            SetComponents(root, key, fileExtComp);
                        }

                        // <ProgId>
                        if (root == RegistryRoots.HKCR && !key.StartsWith(".") && !key.Contains(@"\"))
                        {
                            var progIdComp = RegistryBase.GetIdentifier("ProgID_" + key);
                            if (!DB.Component.ContainsKey(progIdComp))
                            {
                                progIdComp = DB.Component.AddRecord("ProgID_" + key,
                                    Identifier.TARGETDIR, record.Key);
                                DB.Component[progIdComp].Attributes = record.Value.ComponentAttributes;
                            }

                            SetComponents(root, key, progIdComp);
                        }
                    }
                }
                catch (Exception e)
                {
                    Messenger.Default.Send(new CreateMsiLogEvent(
                        BasicLogEvent.LogType.ERROR,
                        string.Format("{0}\n{1}\n", e.Message, e.StackTrace)));
                }
            }

            // Matches extension, CLSID, TypeLib and Interface keys; the !Match test below passes
            // for the other keys, which are taken as ProgIDs.
            var parseForProgId = new Regex(
                "^(\\.|CLSID|TypeLib|Interface).*$",
                RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase |
                    RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
            // Matches a key that begins with a dot, e.g. ".txt".
            var parseExt = new Regex(
                "^\\..*$",
                RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase |
                    RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

            // Selects unassigned HKCR records whose keys begin with none of ".", "CLSID",
            // "TypeLib" or "Interface", i.e. ProgID keys at any depth, plus bare extension keys
            // left over from the loop above. Extension subkeys such as ".txt\ShellNew" pass
            // neither test and are left to later stages.
            foreach (var record in from record in DB.Registry.Values where record.Component_ == RegistryBase.DefaultComponentId where record.Root == RegistryRoots.HKCR where !parseForProgId.Match(record.Key.ToString()).Success || (parseExt.Match(record.Key.ToString()).Success && !record.Key.ToString().Contains(@"\")) select record)
            {
                RegistryRoots root = record.Root;
                string key = record.Key.ToString();

                try
                {
                    // <FileExt>Properties
                    if (parseExt.Match(key).Success)
                    {
                        string extension = key.Substring(1);
                        if (extension.Contains(@"\"))
                        {
                            extension = extension.Substring(0, extension.IndexOf(@"\"));
                        }

                        var fileExtComp =
                        RegistryBase.GetIdentifier("FileExt_" + extension);
                        if (!DB.Component.ContainsKey(fileExtComp))
                        {
                            fileExtComp =
                                DB.Component.AddRecord("FileExt_" + extension,
                                    Identifier.TARGETDIR, record.Registry);
                            DB.Component[fileExtComp].Attributes = record.ComponentAttributes;
                        }

                        SetComponents(root, key, fileExtComp);
                    }

                    // ProgID Properties
                    if (!parseForProgId.Match(key).Success)
                    {
                        // Only the first segment names the ProgID, e.g. "MyApp.Doc\shell\open"
                        // gives "ProgID_MyApp.Doc", so subkeys left over from the first loop still
                        // share one component per ProgID.
                        string progid = key;
                        if (progid.Contains(@"\"))
                        {
                            progid = progid.Substring(0, progid.IndexOf(@"\"));
                        }

                        var progIdComp =
                            RegistryBase.GetIdentifier("ProgID_" + progid);
                        if (!DB.Component.ContainsKey(progIdComp))
                        {
                            progIdComp =
                                DB.Component.AddRecord("ProgID_" + progid,
                                    Identifier.TARGETDIR, record.Registry);
                            DB.Component[progIdComp].Attributes = record.ComponentAttributes;
                        }

                        SetComponents(root, key, progIdComp);
                    }
                }
                catch (Exception e)
                {
                    Messenger.Default.Send(new CreateMsiLogEvent(
                        BasicLogEvent.LogType.ERROR,
                        string.Format("{0}\n{1}\n", e.Message, e.StackTrace)));
                }
            }
        }

        /// <summary>
        /// Final pass over what is still unassigned: ProgID CurVer and CLSID subkeys borrow from
        /// their ProgID, CLSID and Interface subtrees inherit from their detected top keys, and
        /// every remaining record goes to a per-root catch-all component.
        /// </summary>
        private static void SetComponentsSixthStage()
        {
            string compName = "";
            foreach (var record in DB.Registry.Values.Where(record =>
            {
                string key = record.Key.ToString();
                return record.Component_ == RegistryBase.DefaultComponentId && record.Root == RegistryRoots.HKCR &&
                       !key.StartsWith(".") && key.Contains(@"\") &&
                       (key.EndsWith(@"\curver", StringComparison.OrdinalIgnoreCase) ||
                        key.EndsWith(@"\clsid", StringComparison.OrdinalIgnoreCase));
            }))
            {
                string key = record.Key.ToString();
                // Example: "Word.Doc\CurVer" gives ProgID "Word.Doc". The record takes the
                // component of an assigned HKCR record whose key equals "Word.Doc" exactly and
                // case-sensitively; failing that, a CurVer record may take it from an assigned
                // "Word.Doc\CLSID". Only this record is set, not a subtree.
                string progid = key.Substring(0, key.IndexOf(@"\"));

                var progIdRecords = DB.Registry.Values.Where(record_ => record_.Root == RegistryRoots.HKCR && record_.Component_ != RegistryBase.DefaultComponentId && record_.Key.ToString().Equals(progid));
                if (progIdRecords.Count() > 0)
                {
                    record.Component_ = progIdRecords.FirstOrDefault().Component_;
                }
                else if (key.EndsWith(@"\CurVer", StringComparison.OrdinalIgnoreCase))
                {
                    var clsidRecords = DB.Registry.Values.Where(record_ => record_.Root == RegistryRoots.HKCR && record_.Component_ != RegistryBase.DefaultComponentId && record_.Key.ToString().Equals(progid + @"\clsid", StringComparison.OrdinalIgnoreCase));
                    if (clsidRecords.Count() > 0)
                    {
                        record.Component_ = clsidRecords.FirstOrDefault().Component_;
                    }
                }
            }


            //Records under a detected HKCR\CLSID\{<Guid>} without component
            foreach (var record in DB.Registry.Values.Where(record =>
            {
                string key = record.Key.ToString().ToLower();
                return record.PersistAction == RecordAction.Detect && record.Component_ != RegistryBase.DefaultComponentId &&
                       record.Root == RegistryRoots.HKCR && key.StartsWith(@"clsid\") &&
                       RegistryBase.TestGuid.Match(key.Replace(@"clsid\", "")).Success;
            }))
            {
                // Each detected, assigned "CLSID\{G}" record gives its component to every
                // unassigned HKCR record whose key starts with its key, compared case-sensitively;
                // no bitness check is made here.
                string clsidKey = record.Key.ToString();
                foreach (var found in DB.Registry.Values.Where(record_ => record_.Root == RegistryRoots.HKCR && record_.Component_ == RegistryBase.DefaultComponentId && record_.Key.ToString().StartsWith(clsidKey)))
                {
                    found.Component_ = record.Component_;
                }
            }

            //Records under a detected HKCR\Interface\{<Guid>} without component
            foreach (var interfaceRecord in DB.Registry.Values.Where(record =>
            {
                string key = record.Key.ToString().ToLower();
                return record.Root == RegistryRoots.HKCR && record.PersistAction == RecordAction.Detect &&
                       record.Component_ != RegistryBase.DefaultComponentId &&
                       key.StartsWith(@"interface\") &&
                       RegistryBase.TestGuid.Match(key.Replace(@"interface\", string.Empty)).Success;
            }))
            {
                // Same hand-down for "Interface\{G}" keys, except that only records on the same
                // side of WOW6432Node as the interface key are taken.
                string interfaceKey = interfaceRecord.Key.ToString();
                foreach (var found in DB.Registry.Values
                    .Where(record_ => record_.Root == RegistryRoots.HKCR && record_.Component_ == RegistryBase.DefaultComponentId
                        && record_.Key.ToString().StartsWith(interfaceKey))
                    .Where(record_ => interfaceRecord.IsUnderWow6432Node == record_.IsUnderWow6432Node))
                {
                    found.Component_ = interfaceRecord.Component_;
                }
            }

            // Runs after the CLSID and Interface passes and before the catch-all below, so any
            // record it leaves with a component is not moved into the shared fallback components.
            X64ComponentRegistryHelper.SetDefaultRegistryComponents();

            //Rest records without component
            foreach (var record in DB.Registry.Values.Where(record => record.Component_ == RegistryBase.DefaultComponentId))
            {
                // HKCR records go to "Classes", HKLM records to "LocalMachine", and records of any
                // other root to the profile's user-part component; each fallback component is
                // created on first use with REGISTRY_KEY_PATH and reused afterwards.
                if (record.Root == RegistryRoots.HKCR)
                {
                    compName = "Classes";
                }
                else if (record.Root == RegistryRoots.HKLM)
                {
                    compName = "LocalMachine";
                }
                else
                {
                    compName = ProfileConfiguration.CurrentProfile.UserPartComponentName;
                }

                Identifier comp = RegistryBase.GetIdentifier(compName);
                if (!DB.Component.ContainsKey(comp))
                {
                    comp = DB.Component.AddRecord(compName,
                                    Identifier.TARGETDIR, record.Registry);
                    DB.Component[comp].Attributes = ComponentAttributes.REGISTRY_KEY_PATH;
                }

                record.Component_ = comp;
            }
        }

        /// <summary>
        /// Moves detected HKCU records out of components whose key path is set but does not start
        /// with RegistryBase.DefaultRegistry and whose directory is not per-user. The record goes
        /// to the first component whose name starts with its current component's name and whose key
        /// path starts with DefaultRegistry, or else to a new component created under that name.
        /// </summary>
        private static void SetComponentsSeventhStage()
        {
            foreach (var record in DB.Registry.Values
                .Where(record => record.Root == RegistryRoots.HKCU && record.PersistAction == RecordAction.Detect
                    && !string.IsNullOrEmpty(DB.Component[record.Component_].KeyPath.ToString())
                    && !DB.Component[record.Component_].KeyPath.ToString().StartsWith(RegistryBase.DefaultRegistry)
                    && !DB.Directory.IsPerUser(DB.Component[record.Component_].Directory)))
            {
                //Finding virtual component
                var virtualKey = record.Component_.ToString();
                Identifier comp = RegistryBase.DefaultComponentId;
                bool isCreatedComp = false;
                foreach (var component in DB.Component.Values.Where(record_ => record_.Component.ToString().StartsWith(virtualKey) && record_.KeyPath.ToString().StartsWith(RegistryBase.DefaultRegistry)))
                {
                    isCreatedComp = true;
                    comp = component.Component;
                    break; //Only for reducing file registry. Have no meaning msi install one component.
                }

                //If not found create new
                if (!isCreatedComp)
                {
                    comp = DB.Component.AddRecord(virtualKey,
                                    Identifier.TARGETDIR, record.Registry);
                    DB.Component[comp].Attributes = ComponentAttributes.REGISTRY_KEY_PATH;
                }

                //Setting  Component
                record.Component_ = comp;
            }
        }

        /// <summary>
        /// Entry point; does nothing unless the AddRegistry transform option is applied. Order
        /// matters because most assignments only touch unassigned records, so an earlier step wins
        /// and moving a step changes which component a record ends up in. Each step's elapsed time
        /// is logged at DEBUG level.
        /// </summary>
        public static void SetComponents()
        {
            var sw = new Stopwatch();
            sw.Start();
            if (!DB.IsOptionApplied(TransformUpdate.AddRegistry))
            {
                return;
            }


            SetComponentsODBCDataSources();
            sw.Stop();
            Logger.Log(LogLevel.DEBUG, $"SetComponentsODBCDataSources: {sw.Elapsed}");

            sw.Restart();
            SetComponentsFirstStage();
            sw.Stop();
            Logger.Log(LogLevel.DEBUG, $"SetComponentsFirstStage: {sw.Elapsed}");

            // Links extensions to ProgIDs whose verb command is assigned: for a key like
            // "txtfile\shell\open\command", where the first backslash is the one before "shell",
            // ProgID "txtfile" is passed to SetExtByProgId.
            sw.Restart();
            //Partially fatal erroe On Microsoft.Office.Interop.Word Programmatic Identifier HKCR\<ProgId>\shell\[Edit]\command
            foreach (var record in DB.Registry.Values.Where(record =>
                                                            {
                                                                string key = record.Key.ToString().ToLower();
                                                                return record.Root == RegistryRoots.HKCR &&
                                                                    record.Component_ != RegistryBase.DefaultComponentId &&
                                                                    string.IsNullOrEmpty(record.Name.ToString()) &&
                                                                    !key.StartsWith(".") && key.Contains(@"\shell\") && key.EndsWith(@"\command") &&
                                                                    key.IndexOf(@"\") == key.IndexOf(@"\shell\");
                                                            }
                                                        ))
            {
                string key = record.Key.ToString();
                string progId = key.Substring(0, key.IndexOf(@"\"));
                SetExtByProgId(progId, record.Component_);
            }
            sw.Stop();
            Logger.Log(LogLevel.DEBUG, $"HKEY_CLASSES_ROOT\\<ProgId>\\shell\\<cmd>\\command -> HKEY_CLASSES_ROOT\\<.Ext> . <ProgId>: {sw.Elapsed}");

            sw.Restart();
            //<.Ext> <MimeType>
            foreach (var record in DB.Registry.Values.Where(record =>
                                                            {
                                                                string key = record.Key.ToString().ToLower();
                                                                return record.PersistAction == RecordAction.Detect &&
                                                                    record.Component_ != RegistryBase.DefaultComponentId &&
                                                                    !string.IsNullOrEmpty(record.Value.ToString()) &&
                                                                    key.StartsWith(".") && !key.Contains(@"\") &&
                                                                    key.CompareTo(@"content type") == 0;
                                                            }
                                                        ))
            {
                // The record's value names the MIME type whose key receives the record's
                // component, e.g. "text/plain" gives "MIME\Database\Content Type\text/plain".
                string value = record.Value.ToString();
                SetComponents(record.Root, @"MIME\Database\Content Type\" + value, record.Component_);
            }
            sw.Stop();
            Logger.Log(LogLevel.DEBUG, $"Set Components to MIME by Content Type: {sw.Elapsed}");

            sw.Restart();
            SetComponentsSecondStage();
            sw.Stop();
            Logger.Log(LogLevel.DEBUG, $"SetComponentsSecondStage: {sw.Elapsed}");

            sw.Restart();
            SetComponentsThirdStage();
            sw.Stop();
            Logger.Log(LogLevel.DEBUG, $"SetComponentsThirdStage: {sw.Elapsed}");

            sw.Restart();
            SetComponentsFourthStage();
            sw.Stop();
            Logger.Log(LogLevel.DEBUG, $"SetComponentsFourthStage: {sw.Elapsed}");

            sw.Restart();
            SetComponentsFifthStage();
            sw.Stop();
            Logger.Log(LogLevel.DEBUG, $"SetComponentsFifthStage: {sw.Elapsed}");

            sw.Restart();
            SetComponentsSixthStage();
            sw.Stop();
            Logger.Log(LogLevel.DEBUG, $"SetComponentsSixthStage: {sw.Elapsed}");

            sw.Restart();
            SetComponentsSeventhStage();
            sw.Stop();
            Logger.Log(LogLevel.DEBUG, $"SetComponentsSeventhStage: {sw.Elapsed}");
            sw.Restart();
        }

        /// <summary>
        /// Gives a component to a class's CLSID keys and to the keys they reference. One pass over
        /// all records assigns unassigned HKCR keys starting with "CLSID\" plus clsid, compared
        /// case-sensitively, whose KEY_PATH_REGISTRY_X64 flag matches the component's, and collects
        /// the VersionIndependentProgID, ProgID, TypeLib and AppID default values plus a category
        /// GUID; the second part claims those keys.
        /// </summary>
        public static void SetClsid(string clsid, Identifier compSet)
        {
            string key;
            string value;

            string verIndProgId = String.Empty;
            string progId = String.Empty;
            string typeLib = String.Empty;
            string appId = String.Empty;
            string category = String.Empty;

            var comp = DB.Component[compSet];
            foreach (var record in DB.Registry)
            {
                RegistryRoots root = record.Value.Root;
                key = record.Value.Key.ToString();
                string name = record.Value.Name.ToString();
                value = record.Value.Value.ToString();

                if (root == RegistryRoots.HKCR && key.StartsWith(@"CLSID\" + clsid))
                {
                    if (record.Value.Component_ == RegistryBase.DefaultComponentId
                        && comp.Attributes.IsAttributeSet(ComponentAttributes.KEY_PATH_REGISTRY_X64)
                            == DB.Registry[record.Key].ComponentAttributes.IsAttributeSet(ComponentAttributes.KEY_PATH_REGISTRY_X64))
                    {
                        DB.Registry[record.Key].Component_ = compSet;
                    }
                    // Each later match overwrites the earlier one, so when several records qualify
                    // only the last one seen is used; for categories this means a single category
                    // is claimed.
                    if (string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value)
                        && key.Equals(@"CLSID\" + clsid + @"\VersionIndependentProgID"))
                    {
                        verIndProgId = value;
                    }
                    else if (string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value)
                        && key.Equals(@"CLSID\" + clsid + @"\ProgID"))
                    {
                        progId = value;
                    }
                    else if (string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value)
                        && key.Equals(@"CLSID\" + clsid + @"\TypeLib"))
                    {
                        typeLib = value;
                    }
                    else if (string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value)
                        && key.Equals(@"CLSID\" + clsid + @"\AppID"))
                    {
                        appId = value;
                    }
                    else if (key.StartsWith(@"CLSID\" + clsid + @"\Implemented Categories\{"))
                    {
                        // Example: "CLSID\{C}\Implemented Categories\{K}\x" becomes "{K}\x" and
                        // then "{K}", later claimed as "Component Categories\{K}".
                        category = key.Replace(@"CLSID\" + clsid + @"\Implemented Categories\", "");
                        category = category.Substring(0, category.IndexOf("}") + 1);
                    }
                }
            }

            if (!String.IsNullOrEmpty(verIndProgId))
            {
                SetComponents(RegistryRoots.HKCR, verIndProgId, compSet);
            }
            if (!String.IsNullOrEmpty(progId))
            {
                SetComponents(RegistryRoots.HKCR, progId, compSet);
            }
            if (!String.IsNullOrEmpty(typeLib))
            {
                SetComponents(RegistryRoots.HKCR, @"TypeLib\" + typeLib, compSet);
            }
            if (!String.IsNullOrEmpty(appId))
            {
                SetComponents(RegistryRoots.HKCR, @"AppID\" + appId, compSet);
            }
            if (!String.IsNullOrEmpty(category))
            {
                SetComponents(RegistryRoots.HKCR, @"Component Categories\" + category, compSet);
            }
        }

        /// <summary>
        /// Binds a data source to a component in two passes, ignoring root and overwriting any
        /// component already set: the value named after the data source in the "ODBC Data Sources"
        /// list, and every key starting with the ODBC.INI prefix plus the name, e.g.
        /// "software\odbc\odbc.ini\Sales" and its subkeys.
        /// </summary>
        public static void SetOdbcDataSource(string odbc, Identifier compSet)
        {
            foreach (var record in
                DB.Registry
                    .Values
                    .Where(record =>
                                 record.Key.ToString().Equals(
                                     ODBCKey + "odbc data sources",
                                     StringComparison.OrdinalIgnoreCase)
                             && record.Name.ToString().Equals(odbc,
                                StringComparison.OrdinalIgnoreCase)))
            {
                record.Component_ = compSet;
            }

            foreach (var record in
                DB.Registry
                    .Values
                    .Where(record =>
                           record.Key.ToString().StartsWith(
                               ODBCKey + odbc, StringComparison.OrdinalIgnoreCase)))
            {
                record.Component_ = compSet;
            }
        }

        /// <summary>
        /// A general key-prefix lookup, called with CLSID, ProgID, TypeLib and command keys. It
        /// returns the component of the first assigned HKCR record whose key starts with the
        /// argument, ignoring case, and leaves comp unchanged when none exists. An empty argument
        /// matches the first assigned HKCR record.
        /// </summary>
        public static bool CompClsid(string clsid, ref Identifier comp)
        {
            bool found = false;
            foreach (var record in
                DB.Registry
                    .Values
                    .Where(record =>
                                 record.Root == RegistryRoots.HKCR
                                 && record.Component_ != RegistryBase.DefaultComponentId
                                 && record.Key.ToString().StartsWith(clsid,
                                                           StringComparison.OrdinalIgnoreCase)))
            {
                found = true;
                comp = record.Component_;
                break;
            }

            return found;
        }

        /// <summary>
        /// Claims unassigned records at the key or below it; a boundary is required, so "Foo" does
        /// not claim "Foo2". The side is chosen from the component's X64 flag: non-X64
        /// components take WOW6432Node records when both bitnesses are captured. Shared records
        /// always match. First() throws if compSet is not in the Component table.
        /// </summary>
        public static void SetComponents(RegistryRoots rootLike, string regkeyLike, Identifier compSet)
        {
            // Picks the bitness side. When IsDiff64Bit is set, a component without X64 claims only
            // WOW6432Node records and one with X64 only native ones; when it is not set, isWow6432
            // is false and only non-WOW6432Node records match. Shared records pass either way.
            bool isWow6432 = GeneralConfiguration.IsDiff64Bit && !DB.Component.First(x => x.Key == compSet).Value.Attributes
                                                       .HasFlag(ComponentAttributes.X64);

            foreach (var record in DB.Registry.Values.Where(record => record.Root == rootLike
                                                                    && record.Component_ == RegistryBase.DefaultComponentId && ((record.IsUnderWow6432Node == isWow6432) || record.IsShared)
                                                                    && (record.Key.ToString().StartsWith(regkeyLike + "\\", StringComparison.OrdinalIgnoreCase)
                                                                    || regkeyLike.Equals(record.Key.ToString(), StringComparison.OrdinalIgnoreCase))))
            {
                record.Component_ = compSet;
            }
        }

        /// <summary>
        /// Binds one value: an unassigned record in the given root whose key and value name both
        /// equal the arguments, ignoring case. No bitness filter applies.
        /// </summary>
        public static void SetValueComponent(RegistryRoots rootLike, string regkeyLike, string value, Identifier compSet)
        {
            foreach (var record in DB.Registry.Values.Where(record => record.Root == rootLike
                                                                    && record.Component_ == RegistryBase.DefaultComponentId
                                                                    && record.Key.ToString().Equals(regkeyLike, StringComparison.OrdinalIgnoreCase)
                                                                    && record.Name.ToString().Equals(value, StringComparison.OrdinalIgnoreCase)))
            {
                record.Component_ = compSet;
            }
        }


        /// <summary>
        /// The result comes from the first HKCR record anywhere of the form
        /// "Interface\{...}\TypeLib" with an empty name and a value, e.g. "{T}"; it is true only if
        /// an assigned key starts with "TypeLib\{T}", and comp is then that record's component.
        /// </summary>
        public static bool InterfaceForward(string clsid, ref Identifier comp)
        {
            var result = false;
            var field = "";
            foreach (var record in
                DB.Registry
                    .Values
                    .Where(record =>
                           {
                               return record.Root == RegistryRoots.HKCR &&
                                       string.IsNullOrEmpty(record.Name.ToString()) &&
                                       !string.IsNullOrEmpty(record.Value.ToString()) &&
                                       record.Key.ToString().StartsWith(@"Interface\{") &&
                                       record.Key.ToString().EndsWith("}\\TypeLib");
                           }))
            {
                result = true;
                field = record.Value.ToString();
                break;
            }


            if (result)
            {
                result = CompClsid(@"TypeLib\" + field, ref comp);
            }
            return result;
        }

        /// <summary>
        /// With no version, the file is matched by exact identifier and the first match wins. With
        /// a version, name, version and culture must all agree, and the first file that passes
        /// supplies the component.
        /// </summary>
        public static bool CompByFile(string filename, ref Identifier comp, string version, string culture)
        {
            bool found = false;
            var identifier = new Identifier(filename, false);
            foreach (var record in DB.File.Values)
            {
                if (string.IsNullOrEmpty(version))
                {
                    if (record.File != identifier)
                    {
                        continue;
                    }
                    comp = record.Component_;
                    found = true;
                    break;

                }
                // Chooses which name to compare: when the dot sits past index 8 the base name is
                // longer than eight characters, so the long name is used, otherwise the short one.
                // Example: "verylongname.dll" (dot at 12) uses Long, while "mylib.dll" (dot at 5)
                // and names without a dot use Short. Missing names compare as empty.
                var nameMatches = (filename.IndexOf('.') > 8 ? (record.FileName.Long ?? "") : (record.FileName.Short ?? ""))
                    .Equals(filename, StringComparison.OrdinalIgnoreCase);
                if (nameMatches)
                {
                    // A file with no version accepts any version; otherwise the strings must be
                    // equal, case-sensitively. Culture passes when none is asked for, when it is
                    // "neutral" or when the file has no language.
                    if (record.Version == null ||
                        record.Version.ToString().Equals(version))
                    {
                        if (string.IsNullOrEmpty(culture) ||
                            culture.Equals("neutral", StringComparison.OrdinalIgnoreCase) ||
                            record.Language == null)
                        {
                            found = true;
                        }
                        else
                        {
                            found = record.Language.Equals(culture,
                                                           StringComparison.
                                                               OrdinalIgnoreCase);
                        }
                    }
                }
                if (found)
                {
                    comp = record.Component_;
                    break;
                }
            }

            return found;
        }

        /// <summary>
        /// Finds the first HKCR record under "MIME\Database\Content Type\" plus mime whose value
        /// name is exactly "CLSID" and whose data is braced, then reports the component of an
        /// assigned key starting with "CLSID\" plus that data. Example: "text/plain" with CLSID
        /// "{G}" leads to a lookup of "CLSID\{G}".
        /// </summary>
        public static bool CompMime(string mime, ref Identifier comp)
        {
            var result = false;
            var field = "";
            foreach (var record in
                DB.Registry
                    .Values
                    .Where(record =>
                               record.Root == RegistryRoots.HKCR &&
                               record.Key.ToString().StartsWith(
                                   @"MIME\Database\Content Type\" + mime)
                               && record.Name.ToString().Equals("CLSID")
                               && record.Value.ToString().StartsWith("{")
                               && record.Value.ToString().EndsWith("}")))
            {
                result = true;
                field = record.Value.ToString();
                break;
            }


            if (result)
            {
                result = CompClsid(@"CLSID\" + field, ref comp);
            }

            return result;
        }

        /// <summary>
        /// Example: for "{P}" the prefix "CLSID\{P}\PersistentAddinsRegistered\{" finds a key such
        /// as "CLSID\{P}\PersistentAddinsRegistered\{IID}" whose default value "{F}" names the
        /// add-in; the result is whether an assigned key starts with "CLSID\{F}".
        /// </summary>
        public static bool PersistentHandler(string clsid, ref Identifier comp)
        {
            var found = false;
            var field = "";
            var persistentAddinsRegistered = "CLSID" + "\\" + clsid + "\\" + "PersistentAddinsRegistered" + "\\" + "{";

            foreach (var record in
                DB.Registry
                    .Values
                    .Where(record =>
                           {
                               string key = record.Key.ToString();
                               return record.Root == RegistryRoots.HKCR &&
                                      string.IsNullOrEmpty(record.Name.ToString()) &&
                                      !string.IsNullOrEmpty(record.Value.ToString()) &&
                                      key.StartsWith(persistentAddinsRegistered, StringComparison.OrdinalIgnoreCase) &&
                                      key.EndsWith("}");
                           }))
            {
                found = true;
                field = record.Value.ToString();
                break;
            }

            if (found)
            {
                found = CompClsid(@"CLSID\" + field, ref comp);
            }

            return found;
        }

        /// <summary>
        /// Takes the first record of the group that is not marked Delete and already has a
        /// component. isHklm becomes false only when that record is in HKCU, and is left untouched
        /// when nothing is found.
        /// </summary>
        public static bool DetectClsid(List<RegistryRecord> recordsWithComponent, string clsid, ref Identifier comp, ref bool isHklm)
        {
            var found = false;
            bool isHklm_ = true;
            foreach (var record in recordsWithComponent.Where(record => record.PersistAction != RecordAction.Delete
                && record.Component_ != RegistryBase.DefaultComponentId))
            {
                comp = record.Component_;
                isHklm_ = record.Root != RegistryRoots.HKCU;
                found = true;
                break;
            }

            if (found)
            {
                isHklm = isHklm_;
            }

            return found;
        }

        public static bool SetDetectedClsid(List<RegistryRecord> recordsHklm, string clsid, Identifier compSet, bool isHklm)
        {
            var found = false;

            // Same bitness choice as SetComponents, but read from the component's
            // KEY_PATH_REGISTRY_X64 attribute.
            bool isWow6432 = GeneralConfiguration.IsDiff64Bit && !DB.Component.First(x => x.Key == compSet).Value.Attributes
                                                                                  .IsAttributeSet(ComponentAttributes.KEY_PATH_REGISTRY_X64);

            //HKLM CLSID\{<CLSID>}\InProcServer32 or LocalServer32
            foreach (var record in recordsHklm.Where(record => record.Component_ == RegistryBase.DefaultComponentId
                && (isHklm ? record.Root != RegistryRoots.HKCU : record.Root == RegistryRoots.HKCU)
                && ((record.IsUnderWow6432Node == isWow6432) || record.IsShared)))
            {
                // Only unassigned records on the chosen hive side and bitness are set; the return
                // value tells whether any were.
                record.Component_ = compSet;
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Unlike CompClsid this searches every root and compares case-sensitively; the first
        /// assigned record whose key starts with key decides.
        /// </summary>
        public static bool CompByKey(string key, ref Identifier comp)
        {
            var found = false;

            foreach (var record in
            DB.Registry
                .Values
                .Where(record =>
                                     record.Component_ != RegistryBase.DefaultComponentId
                                     && record.Key.ToString().StartsWith(key)))
            {
                comp = record.Component_;
                found = true;
                break;
            }

            return found;
        }
        /// <summary>
        /// Finds detected extension records that point at the ProgID, either as the default value
        /// (".txt" = "txtfile") or as a value name under "\OpenWithProgids". Each such record is
        /// set to compSet even if it had another component, and the extension's top key, e.g.
        /// ".txt" from ".txt\OpenWithProgids", is then claimed through SetComponents.
        /// </summary>
        public static void SetExtByProgId(string progId, Identifier compSet)
        {
            foreach (var record in
                DB.Registry
                    .Values
                    .Where(record =>
                    {
                        string name = record.Name.ToString();
                        string key = record.Key.ToString();
                        return record.PersistAction == RecordAction.Detect && key.StartsWith(".") &&
                             (string.IsNullOrEmpty(name) &&
                             record.Value.ToString().Equals(progId)
                                ||
                             key.EndsWith(@"\openwithprogids", StringComparison.OrdinalIgnoreCase) &&
                             name.Equals(progId));
                    }
                    ))
            {
                string key = record.Key.ToString();
                if (key.Contains(@"\"))
                {
                    key = key.Substring(0, key.IndexOf(@"\"));
                }

                record.Component_ = compSet;
                SetComponents(record.Root, key, compSet);
            }
        }
    }
}
