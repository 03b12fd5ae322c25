/*
 * Turns the registry section of an XML capture into Windows Installer registry records. Parse
 * selects the included keys, rebuilds each full path from the nested key elements, and normalizes
 * WOW6432Node, Classes and service-account paths through MoveKey. It drops Uninstall keys and
 * hands each remaining key to SetKey. SetKey filters values by the AddRegistry and UpdateRegistry
 * options and by vendor keys, converts the data with RegistryValueSet, and resolves component
 * references through a shared FormattedHelper. It then either adds a new record or updates a
 * matching existing one. Two per-call dictionaries index records by key path, so later values can
 * find earlier matches and skip duplicates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.Utils;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;


namespace BusinessLayer.Tables.Registry.ParseStrategies
{
    internal class MsiGeneratorRegistryParseStrategy : RegistryBase, IRegistryParseStrategy
    {
        private SharedRegKeysHelper sharedKeysHelper;
        private FormattedHelper formattedHelper;
        #region private Members

        /// <summary>
        /// Matches a short-path reference of the form [!Name], where the name starts with a letter
        /// or underscore. A stored value containing one is never overwritten during an update.
        /// </summary>
        private static readonly Regex shortPathLink = new Regex(@"\[![a-zA-Z_][\w\d_\.]*\]", RegexOptions.Compiled);
        /// <summary>
        /// Used as the value name of records created for keys that carry no values.
        /// </summary>
        private Formatted defaultRegValueName = new Formatted("+");
        /// <summary>
        /// Records created under moved keys, indexed by key text with ordinal comparison. Within
        /// one Parse call, the first value seen for a moved key, WOW6432Node flag, root and name
        /// wins.
        /// </summary>
        private Dictionary<string, List<RegistryRecord>> _movedKeys;
        /// <summary>
        /// Case-insensitive index from key path to records. It holds the existing table records
        /// plus every record added during this Parse call.
        /// </summary>
        private Dictionary<string, List<RegistryRecord>> registryRecords;
        #endregion

        #region Overridden Methods

        #region Parse

        /// <summary>
        /// Returns before touching either map when the root or its registry element is missing.
        /// Both maps are rebuilt on each call. The existing records are loaded first, so that
        /// values already in the table are found as matches rather than added again.
        /// </summary>
        public void Parse(XDocument document)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            if (document.Root == null)
                return;
            // Built from the whole document root and shared by every SetKey call of this run.
            formattedHelper = new FormattedHelper(document.Root);


            var registry = document.Root.Element("registry");
            if (registry == null)
                return;

            _movedKeys = new Dictionary<string, List<RegistryRecord>>();
            registryRecords = new Dictionary<string, List<RegistryRecord>>(StringComparer.InvariantCultureIgnoreCase);
            PreinitTempMap();

            // Keeps keys marked incl="1" that either have no child elements or have at least one
            // value child. A key whose only children are nested keys is left out here; those
            // nested keys are reached on their own through Descendants.
            var regKeys =
                registry.Descendants("key")
                        .Where(el =>
                        {
                            var incl = el.Attribute("incl");
                            var hasValueElements = el.Elements("value").Any();
                            return ((incl != null) && (incl.Value == "1") && (el.HasElements == hasValueElements));
                        });

            sharedKeysHelper = new SharedRegKeysHelper();

            // Moved paths already taken for shared keys when the source is diff64Bit, so that a
            // 32-bit copy and a 64-bit copy of the same key produce records once.
            var keysFromDiff64Bit = new List<string>();
            var diff64Bit = GeneralConfiguration.IsDiff64Bit;


            stopwatch.Stop();
            Logger.Log(LogLevel.Fatal, $"--------------------> Parse step 1 finished in: {stopwatch.Elapsed}.");

            stopwatch.Restart();

            foreach (var regKey in regKeys)
            {
                if (regKey.Attribute("path") == null)
                    continue;

                // Joins the path attributes from the outermost key down to this one, trimming
                // trailing backslashes. For example, HKEY_LOCAL_MACHINE\ above Software\Vendor
                // gives HKEY_LOCAL_MACHINE\Software\Vendor.
                var registryKey =
                    string.Join("\\",
                                regKey.AncestorsAndSelf("key")
                                      .Select(e => e.Attribute("path").Value.TrimEnd('\\'))
                                      .Reverse());
                bool move;
                bool wow6432NodeKey;
                // The value lookups and the uninstall filter use the moved path, while the
                // shared-key check and the x64 decision use the path as captured.
                var registryKeyReal = MoveKey(registryKey, out move, out wow6432NodeKey);


                var sharedKey = sharedKeysHelper.IsShared(registryKey);


                #region Filter WOW6432Node Uninstall

                // Checked on the moved path, so that WOW6432Node copies of Uninstall keys are
                // dropped as well.
                var isWinUninstall = registryKeyReal.ToLower().Contains(@"software\microsoft\windows\currentversion\uninstall");

                if (isWinUninstall)
                    continue;

                #endregion Filter WOW6432Node Uninstall

                #region If source msi is diff64Bit do some stuff

                // Only the first occurrence of a shared moved path is kept. Its WOW6432Node flag
                // then comes from the helper's AddAs64BitRegistry setting rather than from the
                // captured path.
                if (diff64Bit && sharedKey)
                {
                    if (keysFromDiff64Bit.Contains(registryKeyReal))
                        continue;

                    keysFromDiff64Bit.Add(registryKeyReal);
                    wow6432NodeKey = !sharedKeysHelper.AddAs64BitRegistry;
                }

                #endregion //If source msi is diff64Bit do some stuff

                // Unknown is a placeholder that RegistryRootSet is expected to replace along with
                // realKey.
                var regRoot = RegistryRoots.Unknown;
                var realKey = string.Empty;
                RegistryRootSet(registryKeyReal, ref realKey, ref regRoot);

                // Receives both paths: the captured one for shared and x64 checks and record
                // naming, and the resolved one for record lookup and storage.
                SetKey(regKey, registryKey, realKey, regRoot, move, wow6432NodeKey, sharedKey);
            }

            stopwatch.Stop();
            Logger.Log(LogLevel.Fatal, $"--------------------> Parse step 2 finished in: {stopwatch.Elapsed}.");

            stopwatch.Restart();

            // Runs only after every key has been turned into records.
            ActiveSetup();
            RegistryParsing.SetComponents();
            stopwatch.Stop();
            Logger.Log(LogLevel.Fatal, $"--------------------> Parse step 3 finished in: {stopwatch.Elapsed}.");

            stopwatch.Restart();
        }

        #endregion Parse

        #region SetKey

        /// <summary>
        /// registryKey is the captured path and key is the resolved path below root. A key with
        /// value children yields one record per accepted value. A key without them yields a single
        /// key-only record named "+".
        /// </summary>
        private void SetKey(XElement regKey, string registryKey, string key, RegistryRoots root, bool isMovedKey, bool isWow6432Node, bool isShared)
        {
            var keyType = RegistryValueKind.String;

            TestGuid = new Regex(ValidGuid, RegexOptions.IgnorePatternWhitespace);

            if (regKey.HasElements)
            {
                foreach (var value in regKey.Elements("value"))
                {
                    var valNameElement = value.Attribute("name");
                    if (valNameElement == null)
                        continue;
                    // A value needs both a name and an incl attribute, and incl="0" excludes it.
                    var valInclElement = value.Attribute("incl");
                    if (valInclElement == null)
                        continue;
                    if (valInclElement.Value.CompareTo("0") == 0)
                        continue;
                    var valName = valNameElement.Value;
                    var rawValName = valName;

                    #region Filter keys
                    // Finds a vendor entry with the same root, key (resolved form preferred) and
                    // value name. A value that matches such an entry needs the UpdateRegistry
                    // option; any other value needs AddRegistry.
                    var uninstallFilteredValue =
                        VendorRegKeys.FirstOrDefault(
                            item =>
                                item.Root == root &&
                                (item.ResolvedKey ?? item.Key).Equals(key, StringComparison.InvariantCultureIgnoreCase) &&
                                (item.ResolvedName ?? item.Name).Equals(value.Attribute("name").Value));

                    if (uninstallFilteredValue == null && DB.IsOptionApplied(TransformUpdate.AddRegistry) == false) continue;


                    if (uninstallFilteredValue != null && DB.IsOptionApplied(TransformUpdate.UpdateRegistry) == false)
                        continue;

                    #endregion Filter keys

                    #region Get value as string

                    var valueString = string.Empty;
                    // With child elements, the value text is taken from the direct text nodes, and
                    // the last one wins.
                    if (value.HasElements)
                    {
                        foreach (var node in value.Nodes())
                        {
                            if (node.NodeType == XmlNodeType.Text)
                            {
                                var text = node as XText;
                                valueString = text != null ? text.Value : node.ToString();
                            }
                        }
                    }
                    else
                    {
                        valueString = value.Value;
                    }

                    #endregion Get value as string

                    var valueType = string.Empty;

                    #region Component Attributes

                    // RegistryKeyPath is the default here; "si" values 3 and 4 add
                    // ComponentPermanent, and 1 drops the value.
                    var compAttr = ComponentAttributes.RegistryKeyPath;

                    // set component attributes
                    var valSi = value.Attribute("si");
                    if (valSi != null)
                    {
                        switch (valSi.Value)
                        {
                            case "3":
                            case "4":
                                compAttr = ComponentAttributes.ComponentPermanent | ComponentAttributes.RegistryKeyPath;
                                break;

                            case "1":
                                continue;
                        }
                    }

                    // Applied after the si switch, so that permanent values can also be marked
                    // 64-bit.
                    compAttr = CheckAndSetComponentX64Attribute(registryKey, isWow6432Node, compAttr);

                    #endregion Component Attributes

                    // read data for value element
                    var valType = value.Attribute("type");
                    if (valType != null)
                        valueType = valType.Value;

                    #region Value String

                    // Appended values keep only the appended part and mark where the existing data
                    // goes. For example, app=1 with "C:\bin" gives "C:\bin[~]", and app=2 gives
                    // "[~]C:\bin".
                    if (value.Attribute("app") != null)
                    {
                        try
                        {
                            if (value.HasElements)
                            {
                                //use only appended element - do not replace original value
                                valueString = value.Elements("appended").FirstOrDefault().Value;
                                if ((value.Attribute("enc") != null) && (value.Attribute("enc").Value.CompareTo("1") == 0))
                                {
                                    // enc="1" means the text is base64 of UTF-16 data.
                                    valueString = Encoding.Unicode.GetString(Convert.FromBase64String(valueString));
                                }
                            }
                            else if ((value.Attribute("enc") != null) && (value.Attribute("enc").Value.CompareTo("1") == 0))
                            {
                                valueString = Encoding.Unicode.GetString(Convert.FromBase64String(valueString));
                            }

                            var valAppend = Convert.ToInt16(value.Attribute("app").Value);

                            valueString = ((valAppend == 2) ? "[~]" : "") + valueString + ((valAppend == 1) ? "[~]" : "");
                            // Collapses a marker doubled by text that already began or ended with
                            // [~], so "x[~]" with app=1 becomes "x[~]" rather than "x[~][~]".
                            valueString = valueString.Replace("[~][~]", "[~]");
                        }
                        catch (Exception)
                        {
                            // Any failure above, such as a missing appended element, bad base64 or
                            // a non-numeric app value, falls back to the full element text. That
                            // text is decoded when enc is set and becomes empty if decoding fails.
                            valueString = value.Value;
                            try
                            {
                                if ((value.Attribute("enc") != null) && (value.Attribute("enc").Value.CompareTo("1") == 0))
                                {
                                    valueString = Encoding.Unicode.GetString(Convert.FromBase64String(valueString));
                                }
                            }
                            catch (Exception)
                            {
                                valueString = string.Empty;
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            if ((value.Attribute("enc") != null) && (value.Attribute("enc").Value.CompareTo("1") == 0))
                            {
                                // Encoded values of type 4 are dropped. Type 3 stays base64
                                // because RegistryValueSet decodes binary data itself.
                                if (valType.Value.CompareTo("4") == 0)
                                {
                                    continue;
                                }
                                if (valType.Value.CompareTo("3") != 0)
                                {
                                    valueString = Encoding.Unicode.GetString(Convert.FromBase64String(valueString));
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // A decoding failure leaves an empty value rather than skipping the
                            // entry.
                            valueString = string.Empty;
                        }
                    }

                    #endregion Value String

                    #region Convert Value String

                    // Returns the value in Windows Installer form. Along the way, "@" becomes an
                    // empty name, and binary or QWord data in valueString is replaced by its hex
                    // text.
                    var unParsedValueString = RegistryValueSet(ref valName, valueType, registryKey, ref valueString, ref keyType);

                    #endregion Convert Value String

                    // Types that RegistryValueSet does not handle are dropped.
                    if (keyType == RegistryValueKind.Unknown)
                        continue;

                    //If a wow6432node registry item already exists in the same key and has the same name, skip adding new registry item
                    if (isMovedKey && _movedKeys.ContainsKey(key) &&
                        _movedKeys[key].Any(reg => reg.IsUnderWow6432Node == isWow6432Node && reg.Root == root && reg.Name != null && valName.CompareTo(reg.Name.ToString()) == 0))
                        continue;

                    if (IsDarwinDescriptor(key, root, valName, keyType, unParsedValueString))
                        continue;

                    #region Create RegistryRecord & Insert Into Dictionary

                    // The identifier seed is limited to 70 characters before NewUniqueKey makes it
                    // unique.
                    var sid = DefaultRegistry + regKey.Attribute("path").Value;
                    if (sid.Length > 70)
                        sid = sid.Substring(0, 70);

                    var regKeyIdentifier = NewUniqueKey(sid, DefaultRegistry);
                    Identifier component = null;
                    Identifier directoryRef = null;
                    var appendParamId = value.Attribute("app_param_id") != null ? value.Attribute("app_param_id").Value : null;
                    var parsingPerMachine = root == RegistryRoots.PerMachine;
                    // Reuses a record only at the same root whose name matches case-insensitively,
                    // with two empty names counting as the default value. Only records whose
                    // PersistAction is Ignore qualify.
                    var record = registryRecords.ContainsKey(key) ? registryRecords[key].FirstOrDefault(item =>
                    {
                        if (item.Root == root &&
                            ((string.IsNullOrEmpty(valName) && string.IsNullOrEmpty(item.Name.ToString())) ||        //compare default keys
                             (!string.IsNullOrEmpty(item.Name.ToString()) && item.Name.ToString().Equals(valName, StringComparison.OrdinalIgnoreCase))))
                        {
                            return item.PersistAction == RecordAction.Ignore;
                        }

                        return false;
                    }) : null;

                    formattedHelper.SuppressCrossReferences = true;
                    if (keyType == RegistryValueKind.MultiString || keyType == RegistryValueKind.String || keyType == RegistryValueKind.ExpandString)
                    {
                        // When CheckForUnsupportedSymbols returns false, the string is parsed for
                        // references. The component or directory it points to comes back in
                        // directoryRef.
                        if (!CheckForUnsupportedSymbols(valueString, ref unParsedValueString, ProfileConfiguration.CurrentProfile.UnsupportedRegistryBehaviour, keyType == RegistryValueKind.MultiString))
                        {
                            unParsedValueString = formattedHelper.ParseString(unParsedValueString, appendParamId, parsingPerMachine, out directoryRef, keyType == RegistryValueKind.MultiString, sharedKeysHelper.IsShared(registryKey), compAttr.HasFlag(ComponentAttributes.Is64Bit));
                            component = formattedHelper.SuppressedComponent;

                            // Applies only when the value has no [# file reference. A per-machine
                            // value pointing into a non-per-user directory gets its component
                            // through GetComponent when a new record is being added. A per-machine
                            // value pointing into a per-user directory drops the reference.
                            if (!unParsedValueString.Contains("[#") &&
                                (directoryRef != null))
                            {
                                var dir = DB.Component[directoryRef].Directory;
                                if (parsingPerMachine && (DB.Directory.IsPerUser(dir) == false) &&
                                    DB.IsOptionApplied(TransformUpdate.AddRegistry) && record == null)
                                    directoryRef = GetComponent(directoryRef, false, regKeyIdentifier, compAttr);
                                else if (parsingPerMachine && DB.Directory.IsPerUser(dir))
                                    directoryRef = null;
                            }
                        }
                        else
                        {

                            // "@" stands for the default value in the logged name.
                            var regFullName = key + "\\" + (!string.IsNullOrEmpty(valName) ? valName : "@");

                            if (ProfileConfiguration.CurrentProfile.UnsupportedRegistryBehaviour == UnsupportedRegistryBehaviour.Suppress)
                            {
                                Messenger.Default.Send(new CreateMsiLogEvent(CreateMsiLogEvent.LogType.Info, string.Format(Messages.GetText("REGSYMBOL_SUPPRESS"), regFullName)));
                                continue;
                            }

                            Messenger.Default.Send(new CreateMsiLogEvent(CreateMsiLogEvent.LogType.Info, string.Format(Messages.GetText("REGSYMBOL_ADDASBINARY"), regFullName)));
                        }
                    }

                    // The value name is parsed too. Its reference is used only when the value data
                    // gave none, and after that DefaultComponentId is used.
                    valName = formattedHelper.ParseString(valName, null, parsingPerMachine, out Identifier val, false, true, false);

                    if (directoryRef == null)
                        directoryRef = val;

                    if (directoryRef == null)
                        directoryRef = DefaultComponentId;

                    var keyStringVal = RegistryStringValue(valueString);
                    // A new record is created only under AddRegistry. It is entered in the temp
                    // map, and in _movedKeys when the key was moved, so later duplicates are
                    // found.
                    if (record == null)
                    {
                        if (DB.IsOptionApplied(TransformUpdate.AddRegistry))
                        {
                            record = this[regKeyIdentifier] = new RegistryRecord(regKeyIdentifier,
                                                                                 root,
                                                                                 new RegPath(key),
                                                                                 new Formatted(valName),
                                                                                 new Formatted(unParsedValueString),
                                                                                 directoryRef,
                                                                                 rawValName,
                                                                                 PathParser.CorrectsKeys(valueString, directoryRef),
                                                                                 PathParser.CorrectsKeys(keyStringVal, directoryRef),
                                                                                 compAttr, component, isWow6432Node, isShared);
                            AddNewRecordToTempMap(record);

                            if (isMovedKey)
                            {
                                if (!_movedKeys.ContainsKey(record.Key.ToString()))
                                    _movedKeys[record.Key.ToString()] = new List<RegistryRecord>();

                                _movedKeys[record.Key.ToString()].Add(record);
                            }
                        }
                    }
                    else
                    {
                        if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
                        {
                            // An existing value is replaced only when it holds no [!...]
                            // short-path link and differs, ignoring case, from the new text. For
                            // example, "C:\App" versus "c:\app" is left alone.
                            var updateValue = (!shortPathLink.IsMatch(record.Value.ToString()) && !record.Value.ToString().Equals(valueString, StringComparison.OrdinalIgnoreCase));
                            if (updateValue)
                            {
                                record.Value = new Formatted(unParsedValueString);
                                record.PersistAction = RecordAction.Update;
                            }
                        }
                    }
                    #endregion Create RegistryRecord & Insert Into Dictionary
                }
            }
            else
            {
                #region Create Default RegistryRecord & Insert Into Dictionary

                //If a wow6432node registry item already exists in the same key with the default name, skip adding new registry item
                if (isMovedKey && _movedKeys.ContainsKey(key) &&
                    _movedKeys[key].Count(reg => reg.IsUnderWow6432Node == isWow6432Node && reg.Root == root &&
                                               (reg.Name == null || string.IsNullOrEmpty(reg.Name.ToString()) || reg.Name.Equals(defaultRegValueName))) > 0)
                    return;

                // Same 70-character seed as for values.
                var sid = DefaultRegistry + regKey.Attribute("path").Value;
                if (sid.Length > 70)
                    sid = sid.Substring(0, 70);

                var regKeyID = NewUniqueKey(sid);

                var keyComponentAttributes = ComponentAttributes.RegistryKeyPath;
                // si on the key element itself: 3 or 4 make the key permanent, and 1 skips the
                // key.
                var valSi = regKey.Attribute("si");
                if (valSi != null)
                {
                    switch (valSi.Value)
                    {
                        case "3":
                        case "4":
                            keyComponentAttributes = ComponentAttributes.ComponentPermanent | ComponentAttributes.RegistryKeyPath;
                            break;

                        case "1":
                            return;
                    }
                }

                keyComponentAttributes = CheckAndSetComponentX64Attribute(registryKey, isWow6432Node, keyComponentAttributes);
                // Any Ignore record with the same root under this key counts as a match, whatever
                // its name.
                var record = registryRecords.ContainsKey(key) ? registryRecords[key].FirstOrDefault(item =>
                {
                    return item.Root == root && item.PersistAction == RecordAction.Ignore;
                }) : null;
                if (record == null)
                {
                    // A new key-only record needs AddRegistry. Its value is empty and its
                    // component is DefaultComponentId.
                    if (DB.IsOptionApplied(TransformUpdate.AddRegistry) == false) return;
                    record = this[regKeyID] = new RegistryRecord(regKeyID, root, new RegPath(key), defaultRegValueName, new Formatted(string.Empty), DefaultComponentId,
                                                                 registryKey, string.Empty, string.Empty, keyComponentAttributes, null, isWow6432Node, isShared);
                    AddNewRecordToTempMap(record);

                    if (isMovedKey)
                    {
                        if (!_movedKeys.ContainsKey(record.Key.ToString()))
                            _movedKeys[record.Key.ToString()] = new List<RegistryRecord>();

                        _movedKeys[record.Key.ToString()].Add(record);
                    }
                }

                #endregion Create Default RegistryRecord & Insert Into Dictionary
            }
        }

        /// <summary>
        /// Adds Is64Bit only when the source is x64 and the key is neither under WOW6432Node nor
        /// shared.
        /// </summary>
        private ComponentAttributes CheckAndSetComponentX64Attribute(string registryKey, bool isWow6432Node, ComponentAttributes compAttr)

        {
            if (DB.IsSourceX64 && !isWow6432Node && !sharedKeysHelper.IsShared(registryKey))
                compAttr = compAttr | ComponentAttributes.Is64Bit;

            return compAttr;
        }

        #endregion SetKey

        #endregion Overridden Methods

        #region RegistryValueSet

        /// <summary>
        /// Maps a capture type code to a registry kind and the Windows Installer value text. In
        /// that text, "#" marks an integer, "#%" an expandable string, "#x" hex binary and "[~]"
        /// multi-string separators. Unknown codes set Unknown and return an empty string.
        /// </summary>
        public string RegistryValueSet(ref string valueName, string valueType, string realKey, ref string realValue, ref RegistryValueKind valKind)
        {
            var val = string.Empty;

            if (valueName.CompareTo("@") == 0)
                valueName = string.Empty;

            switch (valueType)
            {
                case "4":
                case "5":
                    val = "#" + realValue;
                    valKind = RegistryValueKind.DWord;
                    break;

                case "2":
                    valKind = RegistryValueKind.ExpandString;
                    val = "#%" + realValue;
                    break;

                case "1":
                    valKind = RegistryValueKind.String;
                    val = realValue;

                    // A literal leading "#" is doubled so it is not read as a type prefix. For
                    // example, "#1" becomes "##1".
                    if (val.StartsWith("#"))
                        val = "#" + val;

                    break;

                case "7":
                    valKind = RegistryValueKind.MultiString;
                    val = realValue;

                    // Text without separators is wrapped, so "a" becomes "[~]a[~]". Text that
                    // already has separators is kept, apart from doubling a leading "#".
                    if (!val.Contains("[~]"))
                        val = "[~]" + val + "[~]";
                    else if (val.StartsWith("#"))
                        val = "#" + val;

                    break;

                case "3":
                case "11":
                    var bytes = new byte[0];
                    if (valueType == "3"){
                        valKind = RegistryValueKind.Binary;
                        // Binary data arrives as base64 and is turned into bytes here.
                        bytes = Convert.FromBase64String(realValue);
                    }

                    if (valueType == "11")
                    {
                        valKind = RegistryValueKind.QWord;
                        ulong qword;
                        // A value that does not parse leaves qword at 0. The bytes follow
                        // BitConverter's machine byte order, so 1 on a little-endian machine gives
                        // "#x0100000000000000".
                        ulong.TryParse(realValue, out qword);
                        bytes = BitConverter.GetBytes(qword);
                    }

                    var hex = new StringBuilder();
                    for (var i = 0; i < bytes.Length; i++)
                    {
                        hex.Append(bytes[i].ToString("x2"));
                    }

                    val = "#x" + hex;
                    // The caller's value is replaced by the bare hex text.
                    realValue = hex.ToString();
                    break;

                default:
                    valKind = RegistryValueKind.Unknown;
                    break;
            }

            return val ?? string.Empty;
        }
        #endregion RegistryValueSet

        #region MoveKey
        /// <summary>
        /// Resolves redirected paths and reports whether the key moved and whether it sat under
        /// WOW6432Node. For example, HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Classes\CLSID becomes
        /// HKEY_CLASSES_ROOT\CLSID with both flags true.
        /// </summary>
        private static string MoveKey(string key, out bool isMoved, out bool isWow6432Node)
        {
            var wow6432NodeKey = @"\WOW6432NODE";
            isMoved = false;
            isWow6432Node = false;
            var tmpKey = key.ToUpper();
            var wow6432Index = tmpKey.IndexOf(wow6432NodeKey);
            if (wow6432Index >= 0)
            {
                tmpKey = tmpKey.Replace(@"\WOW6432NODE", string.Empty);
                // The upper-case copy and the original lose the same span, so the fixed offsets
                // below line up in both.
                key = key.Remove(wow6432Index, wow6432NodeKey.Length);
                isMoved = true;
                isWow6432Node = true;
            }

            // 36 is the length of HKEY_LOCAL_MACHINE\SOFTWARE\CLASSES\ and 35 the length of the
            // HKEY_CURRENT_USER form, so only the part after Classes is kept.
            if (tmpKey.StartsWith(@"HKEY_LOCAL_MACHINE\SOFTWARE\CLASSES\"))
            {
                key = @"HKEY_CLASSES_ROOT\" + key.Substring(36);
                isMoved = true;
                return key;
            }

            if (tmpKey.StartsWith(@"HKEY_CURRENT_USER\SOFTWARE\CLASSES\"))
            {
                key = @"HKEY_CLASSES_ROOT\" + key.Substring(35);
                isMoved = true;
                return key;
            }

            // The three service-account hives are mapped to HKEY_CURRENT_USER. Substring(19) keeps
            // the backslash that follows the SID.
            if (tmpKey.StartsWith(@"HKEY_USERS\S-1-5-18\") || tmpKey.StartsWith(@"HKEY_USERS\S-1-5-19\") || tmpKey.StartsWith(@"HKEY_USERS\S-1-5-20\"))
            {
                key = @"HKEY_CURRENT_USER" + key.Substring(19);
                isMoved = true;
            }
            return key;
        }
        #endregion MoveKey

        #region TempMap
        /// <summary>
        /// Must run after registryRecords is created, so that existing table records can be matched
        /// by SetKey.
        /// </summary>
        private void PreinitTempMap()
        {
            foreach (var record in Values)
            {
                AddNewRecordToTempMap(record);
            }
        }

        /// <summary>
        /// Groups records by their key text. The list for a key is created on first use.
        /// </summary>
        private void AddNewRecordToTempMap(RegistryRecord newRecord)
        {
            var keyStr = newRecord.Key.ToString();
            if (!registryRecords.ContainsKey(keyStr))
                registryRecords[keyStr] = new List<RegistryRecord>();

            registryRecords[keyStr].Add(newRecord);
        }

        #endregion TempMap
    }
}
