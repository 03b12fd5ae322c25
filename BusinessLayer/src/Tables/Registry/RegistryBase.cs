/*
 * Loads, edits and prunes the in-memory Registry table of an MSI model, keeping the shared DB
 * tables (Component, Feature, FeatureComponent and others) consistent with it. Parse fills the
 * table from a parsed package, takes component attributes from DB.Component or the package's own
 * component list, and swaps in resolved key, name and value text from the package's registry
 * items. Other members create records under generated unique ids, classify values (Darwin
 * descriptors, characters that need binary storage, command lines split into path and arguments),
 * and rewrite or add Active Setup entries with their own component and feature link. Records
 * flagged ToRemove, for example by FontTitlesRemove, are only dropped when RemoveMarkedRegistry
 * runs, which first moves component key paths away from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BusinessLayer.Common;
using BusinessLayer.Common.Events;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser;
using BusinessLayer.MsiParser.Interfaces;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.FileSystem.IniFile;
using BusinessLayer.Tables.FileSystem.RemoveFile;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Services;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;
using System.Text.RegularExpressions;
using System.Text;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// Registry table keyed by Identifier; records live in the inherited table and are
    /// cross-referenced with DB.Component through Component_ and the component's KeyPath.
    /// </summary>
    internal abstract class RegistryBase : IdentifierTable<RegistryRecord>, IParseMsiStrategy
    {
        public static string DefaultComponent = "MSIGenRegistryTemporary";
        /// <summary>
        /// Built once from DefaultComponent when the type is initialised, so assigning
        /// DefaultComponent later does not change this identifier.
        /// </summary>
        public static readonly Identifier DefaultComponentId = new Identifier(DefaultComponent);
        /// <summary>
        /// Prefix for ids generated by the five-argument AddRecord; GetComponent and AddActiveSetup
        /// use it to tell components keyed by a generated registry id from the rest.
        /// </summary>
        public static string DefaultRegistry = "registry_";

        public const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

        public override string TableName { get { return "Registry"; } }

        /// <summary>
        /// Created lazily, so assigning null makes the next read return a new empty set.
        /// </summary>
        public static HashSet<string> Services
        {
            get { return _services ?? (_services = new HashSet<string>()); }
            set { _services = value; }
        }
        
        private static HashSet<string> _services;
        /// <summary>
        /// Set by Parse from the package's registry items and null until Parse has run.
        /// </summary>
        protected List<IMsiRegistryItem> VendorRegKeys { get; private set; }

        /// <summary>
        /// Matches a brace-wrapped 8-4-4-4-12 hex GUID; it is not anchored, so Match succeeds if
        /// such text appears anywhere in the input.
        /// </summary>
        protected static string ValidGuid = @"\{[a-fA-F0-9]{8,8}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{12,12}\}";
        public static Regex TestGuid = new Regex(ValidGuid, RegexOptions.IgnorePatternWhitespace);

        /// <summary>
        /// Adds one record per row of the package's Registry table, with PersistAction reset to
        /// None so each loaded row counts as unchanged.
        /// </summary>
        public void Parse(MsiParsed msi)
        {
            // Assigned before the table check, so VendorRegKeys is set even for packages without a
            // Registry table.
            VendorRegKeys = msi.RegKeys;
            var registryTable = msi.Msi.GetTable("registry");
            // A package without a Registry table leaves this table untouched.
            if (registryTable == null) return;

            foreach (MsiDataModel.MsiRow row in registryTable.Rows)
            {
                string registryId;
                string key;
                int root;
                string name;
                string value;
                string component;
                try
                {
                    registryId = row["Registry"] as string;
                    // Root is unboxed as a short, the column's stored type.
                    root = (short) row["Root"];
                    key = row["Key"] as string;
                    name = row["Name"] as string;
                    value = row["Value"] as string;
                    component = row["Component_"] as string;
                }
                catch (KeyNotFoundException exc)
                {
                    // Any missing column aborts the whole parse, reported with the package file
                    // name.
                    throw new MsiColumnNotFoundException(msi.Msi.FileName, "Registry", string.Empty, "Table Registry does not contains all necessary columns.", exc);
                }
                var registry = new Identifier(registryId);

                var componentKey = new Identifier(component);
                // Stays at the enum default when the component is found neither in DB.Component
                // nor in the package's components.
                ComponentAttributes componentAttributes = default(ComponentAttributes);
                // Components already in DB.Component take precedence; otherwise the package's
                // components are searched by name, ignoring case.
                if ((DB.Component != null) && (DB.Component.Count > 0) && (DB.Component.ContainsKey(componentKey)))
                {
                    componentAttributes = DB.Component[componentKey].Attributes;
                }
                else 
                {
                    var msiComponent = msi.Components.FirstOrDefault(item => item.Name.Equals(component, StringComparison.InvariantCultureIgnoreCase));
                    if (msiComponent != null)
                    {
                        componentAttributes = (ComponentAttributes)msiComponent.Attributes;
                    }
                }

                // Null Name or Value columns become empty strings, and AddRecord cuts the key to
                // 255 characters.
                AddRecord(registry, (RegistryRoots) root, key, name ?? string.Empty, value ?? string.Empty, new Identifier(component), componentAttributes);
                
                // Pairs the row with the package registry item whose first origin key equals the
                // Registry id, compared case-sensitively.
                var regkey = msi.RegKeys.FirstOrDefault(item => item.Origin.Keys.First() == registry.ToString());
                if (regkey != null)
                {
                    // Resolved text replaces the raw key, name and value, and the raw forms are
                    // kept in the Original properties; HashCode was already computed in AddRecord
                    // from the raw row values.
                    this[registry].Key = new RegPath(regkey.ResolvedKey);
                    this[registry].OriginalKey = new RegPath(regkey.Key);

                    this[registry].Name = new Formatted(regkey.ResolvedName);
                    this[registry].OriginalName = new Formatted(regkey.Name);

                    this[registry].Value = new Formatted(regkey.ResolvedValue);
                    this[registry].OriginalValue = new Formatted(regkey.Value);
                }

                // None keeps loaded rows out of the Add/Update filters in ActiveSetup and
                // AddActiveSetup.
                this[registry].PersistAction = RecordAction.None;
            }
        }

        /// <summary>
        /// Marks the record for deletion and then keeps its component consistent: the component
        /// goes away if TryDeleteComponent reports true, otherwise it gets a new key path when this
        /// record held it.
        /// </summary>
        public void DeleteRegistry(RegistryRecord registry)
        {
            // Only records already present under their Registry id are accepted.
            if (!this.Any() || !this.ContainsKey(registry.Registry))
                throw new ArgumentException(@"registry must be in DB.Registry table", "registry");
            
            registry.PersistAction = RecordAction.Delete;

            // When TryDeleteComponent reports true nothing else is done, so the key path check
            // below only runs for components that remain.
            if (DB.Component.TryDeleteComponent(registry.Component_)) return;

            if (DB.Component[registry.Component_].KeyPath == registry.Registry)
            {
                DB.Component.ReplaceKeyPath(registry.Component_);
            }
        }

        /// <summary>
        /// Stores the record under the caller's id, replacing any record with the same id, unlike
        /// the overloads below, which ask NewUniqueKey for a free id.
        /// </summary>
        public Identifier AddRecord(Identifier registryId, RegistryRoots root, string key, string name, string value, Identifier component, ComponentAttributes componentAttributes)
        {
            // Keys over 255 characters keep only their first 255.
            if (key.Length > 255)
                key = key.Substring(0, 255);
            this[registryId] = new RegistryRecord(registryId, root, new RegPath(key), new Formatted(name), new Formatted(value), component, string.Empty, string.Empty, string.Empty, componentAttributes, null);
            // HashCode captures the record's state at creation time.
            this[registryId].HashCode = this[registryId].GetHashCode();
            return registryId;
        }

        /// <summary>
        /// Splits a full registry path into root and relative key. Prefixes are matched
        /// case-sensitively, and anything that is not HKEY_CLASSES_ROOT, HKEY_LOCAL_MACHINE or
        /// HKEY_CURRENT_USER falls to HKEY_USERS. For example "HKEY_LOCAL_MACHINE\SOFTWARE\X" gives
        /// HKEY_LOCAL_MACHINE and "SOFTWARE\X".
        /// </summary>
        public void RegistryRootSet(string value, ref string key, ref RegistryRoots root)
        {
            if (value.StartsWith(@"HKEY_CLASSES_ROOT"))
            {
                root = RegistryRoots.HKEY_CLASSES_ROOT;
                // Replace removes every occurrence of the root prefix, not only the leading one.
                key = value.Replace(@"HKEY_CLASSES_ROOT\", string.Empty);
            }
            else if (value.StartsWith(@"HKEY_LOCAL_MACHINE"))
            {
                root = RegistryRoots.HKEY_LOCAL_MACHINE;
                key = value.Replace(@"HKEY_LOCAL_MACHINE\", string.Empty);
            }
            else if (value.StartsWith(@"HKEY_CURRENT_USER"))
            {
                root = RegistryRoots.HKEY_CURRENT_USER;
                key = value.Replace(@"HKEY_CURRENT_USER\", string.Empty);
            }
            else
            {
                root = RegistryRoots.HKEY_USERS;
                key = value.Replace(@"HKEY_USERS\", string.Empty);
            }
        }
        /// <summary>
        /// Reduces a registry value to a file path. Quotes become spaces and are trimmed, and text
        /// after the last .dll or .exe is cut off. For example "\"C:\Dir\app.exe\" /arg" becomes
        /// "C:\Dir\app.exe", and "C:\Windows\shell32.dll,3" becomes "C:\Windows\shell32.dll".
        /// </summary>
        public string RegistryStringValue(string value)
        {
            string val = string.Empty;
            // Null or empty input returns an empty string.
            if (string.IsNullOrEmpty(value))
            {
                return val;
            }
            // URL prefixes are stripped and doubled or forward slashes become single backslashes
            // before any path checks.
            value = value.Replace(@"file:///", string.Empty);
            value = value.Replace(@"\\", @"\");
            value = value.Replace(@"//", @"\");
            value = value.Replace('"', ' ');
            value = value.Trim();
            try
            {
                val = value;
                // Only one leading backslash is removed.
                if (val.StartsWith(@"\"))
                {
                    val = val.Substring(1);
                }
                int lastPosition = val.LastIndexOf(".dll");
                // Requires characters after the extension and an index above 0. The search is
                // case-sensitive, so ".DLL" is not trimmed.
                if (lastPosition > 0 && lastPosition < val.Length - 4)
                {
                    val = val.Substring(0, lastPosition + 4);
                }
                lastPosition = val.LastIndexOf(".exe");
                if (lastPosition > 0 && lastPosition < val.Length -4)
                {
                    val = val.Substring(0, lastPosition + 4);
                }
                // A comma after the last backslash starts a resource index, as in "C:\x\icon,0",
                // and is cut off together with the rest.
                lastPosition = val.LastIndexOf(",");
                if (lastPosition > val.LastIndexOf(@"\"))
                {
                    val = val.Substring(0, lastPosition);
                }
            }
            catch (Exception exc)
            {
                // On failure the warning is logged and val is returned as it stood, at least the
                // normalised input since val is assigned first.
                Messenger.Default.Send<CreateMsiLogEvent>(new CreateMsiLogEvent(CreateMsiLogEvent.LogType.WARNING, string.Format("{0}\n{1}\n{2}\n", exc.Message, value, exc.StackTrace), ""));
            }
            return val;
        }

        public static bool CheckForUnsupportedSymbols(string value, ref string binary, UnsupportedRegistryBehaviour behaviour, bool isMultiString )
        {
            bool unSupported = value.ToCharArray().Any(symbol => (symbol < 32) || (symbol >= 55296));
            if (unSupported)
            {
                if (behaviour == UnsupportedRegistryBehaviour.AddAsBinary)
                {
                    if (isMultiString)
                    {
                        // For multi-string values the [~] separators become NUL characters and the
                        // escaped brackets are restored before encoding.
                        value = value.Replace("[~]", "\0").Replace(@"[\[]", "[").Replace(@"[\]]", "]");
                    }
                    byte[] bytes = Encoding.Unicode.GetBytes(value);
                    StringBuilder hex = new StringBuilder("#x");
                    foreach (byte b in bytes)
                    {
                        hex.Append(b.ToString("X2"));
                    }
                    hex.Append("0000");
                    if (isMultiString)
                    {
                        // A multi-string ends with a second NUL, which adds one more 0000 pair.
                        hex.Append("0000");
                    }
                    binary = hex.ToString();
                }
            }

            return unSupported;
        }

        /// <summary>
        /// Key patterns for IsDarwinDescriptor, all case-insensitive: CLSID keys ending in a server
        /// subkey, Shell command keys, and the individual key endings.
        /// </summary>
        protected Regex KeyParseClsid = new Regex(@"^CLSID\\.*\\(LocalServer|LocalServer32|InprocServer|InprocServer32)$", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
        protected Regex KeyParseShell = new Regex(@"^.*\\Shell\\.*\\Command$", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
        protected Regex KeyEndLocalServer = new Regex(@"^.*\\LocalServer$", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
        protected Regex KeyEndLocalServer32 = new Regex(@"^.*\\LocalServer32$", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
        protected Regex KeyEndInprocServer = new Regex(@"^.*\\InprocServer$", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
        protected Regex KeyEndInprocServer32 = new Regex(@"^.*\\InprocServer32$", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
        protected Regex KeyEndCommand = new Regex(@"^.*\\Command$", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);

        /// <summary>
        /// Whole-string, case-insensitive matches of the value name against each server or command
        /// key ending.
        /// </summary>
        protected Regex ValueNameLocalServer = new Regex(@"^LocalServer$", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
        protected Regex ValueNameLocalServer32 = new Regex(@"^LocalServer32$", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
        protected Regex ValueNameInprocServer = new Regex(@"^InprocServer$", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
        protected Regex ValueNameInprocServer32 = new Regex(@"^InprocServer32$", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
        protected Regex ValueNameCommand = new Regex(@"^Command$", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
        
        /// <summary>
        /// Finds or creates the component for a registry record. It takes the first component whose
        /// id starts with the given id and whose key path is non-empty. For HKLM the key path must
        /// not begin with the generated registry prefix, and for other roots it must. If none
        /// matches, only non-HKLM requests get a new TARGETDIR component keyed by the registry id;
        /// HKLM requests then return null.
        /// </summary>
        public Identifier GetComponent(Identifier component, bool isHklm, Identifier registry, ComponentAttributes compAttr)
        {
            try
            {
                Identifier ret = null;
                bool found = false;
                // The prefix test means a request for "Comp" also matches "Comp1"; which match
                // wins depends on the table's enumeration order.
                foreach (var cmp in DB.Component.Values.Where(
                    record => (record.Component.ToString().StartsWith(component.ToString()) &&
                        !string.IsNullOrEmpty(record.KeyPath.ToString()) &&
                        ((isHklm && !record.KeyPath.ToString().StartsWith(DefaultRegistry)) ||
                        (!isHklm && record.KeyPath.ToString().StartsWith(DefaultRegistry))))))
                    {
                        ret = cmp.Component;
                        found = true;
                        break;
                    }

                if (!found && !isHklm)
                {
                    ret = DB.Component.AddRecord(component.ToString(), new Identifier("TARGETDIR"), registry, compAttr);
                }


                return ret;
            }
            catch (Exception exc)
            {
                // Errors are logged as warnings and the method then returns null.
                Messenger.Default.Send<CreateMsiLogEvent>(new CreateMsiLogEvent(CreateMsiLogEvent.LogType.WARNING, string.Format("{0}\n {1} {2}\n {3}\n", exc.Message, component, registry, exc.StackTrace), ""));
            }
            return null;
        }


        /// <summary>
        /// Replaces the component argument with the HKLM_component of the first registry record in
        /// DB.Registry that belongs to it and has one set; returns false and leaves the argument
        /// unchanged otherwise.
        /// </summary>
        public bool GetHklmComponent(ref Identifier component)
        {
            bool rval = false;
            // A lambda cannot capture a ref parameter, so the lookup works on this local copy.
            Identifier comp = component;
            try
            {
                foreach (var reg in DB.Registry.Values.Where(
                    record => (record.Component_ == comp) && (record.HKLM_component != null)))
                     {
                         component = reg.HKLM_component;
                         rval = true;
                         break;
                     }
            }
            catch (Exception exc)
            {
                Messenger.Default.Send<CreateMsiLogEvent>(new CreateMsiLogEvent(CreateMsiLogEvent.LogType.WARNING, string.Format("{0}\n{1}\n{2}\n", exc.Message, component, exc.StackTrace), ""));
            }
            return rval;
        }

        /// <summary>
        /// Rewrites added or updated HKLM Active Setup StubPath entries that run msiexec with a
        /// braced code. The key moves to Installed Components\[PackageCode], and the first {…} in
        /// the value becomes [ProductCode]. For example "msiexec /fu {GUID} /qn" becomes "msiexec
        /// /fu [ProductCode] /qn". A new ActiveSetup component then takes over the record and its
        /// sibling values.
        /// </summary>
        public void ActiveSetup()
        {
            // The key must start with the Installed Components path plus "{", end with "}", and
            // hold GUID-shaped text from its first brace on; the value name is compared with
            // STUBPATH ignoring case.
            foreach (var record in this.Values.Where(
                record => ((record.PersistAction == RecordAction.Add) || (record.PersistAction == RecordAction.Update)) &&
                    record.Root == RegistryRoots.HKEY_LOCAL_MACHINE &&
                    record.Key.ToString().ToUpper().StartsWith(@"SOFTWARE\MICROSOFT\ACTIVE SETUP\INSTALLED COMPONENTS\{") &&
                    record.Key.ToString().EndsWith(@"}") &&
                    TestGuid.Match(record.Key.ToString().Substring(record.Key.ToString().IndexOf("{"))).Success &&
                    record.Name.ToString().ToUpper().CompareTo("STUBPATH") == 0))
            {
                if (!string.IsNullOrEmpty(record.Value.ToString()) &&
                    (record.Value.ToString().ToLower().Contains("msiexec")) &&
                    record.Value.ToString().IndexOf("{") >= 0 &&
                    record.Value.ToString().IndexOf("}") > record.Value.ToString().IndexOf("{"))
                {
                    // The original key text is kept because the sibling search below compares
                    // against it after record.Key has been rewritten.
                    var key = record.Key.ToString();
                    record.Key = new RegPath(@"SOFTWARE\Microsoft\Active Setup\Installed Components\[PackageCode]");
                    var stubPath = record.Value.ToString().Substring(0,record.Value.ToString().IndexOf("{")) + "[ProductCode]" + record.Value.ToString().Substring(record.Value.ToString().IndexOf("}") + 1);
                    record.Value = new Formatted(stubPath);
                    // Each matching StubPath gets a component created by this call, with the
                    // StubPath record as key path and RegistryKeyPath attributes.
                    Identifier comp = DB.Component.AddRecord("ActiveSetup", new Identifier("TARGETDIR"), record.Registry);
                    DB.Component[comp].Attributes = ComponentAttributes.RegistryKeyPath;

                    record.Component_ = comp;
                    // Siblings are other HKLM values under the original key, matched
                    // case-sensitively and regardless of PersistAction, so unchanged loaded values
                    // are moved too.
                    foreach (var subrecord in this.Values.Where(
                        sibling => (sibling.Root == RegistryRoots.HKEY_LOCAL_MACHINE) &&
                            sibling.Key.ToString().CompareTo(key) == 0 &&
                            sibling.Name.ToString().ToUpper().CompareTo("STUBPATH") != 0))
                    {
                        // update the subkey for each subrecord
                        subrecord.Key = record.Key;
                        // The key's default (unnamed) value is set to the product name.
                        if (string.IsNullOrEmpty(subrecord.Name.ToString()))
                        {
                            subrecord.Value = new Formatted("[ProductName]");
                        }
                        subrecord.Component_ = comp;
                    }
                }
            }
        }

        /// <summary>
        /// Adds an Active Setup registration, so the package repairs per-user parts for each user,
        /// when the profile asks for it, some per-user change is pending, and the checks below
        /// require it. It creates the ActiveSetup component and its StubPath and default values
        /// under Installed Components\[PackageCode], and links the component to a feature.
        /// </summary>
        public void AddActiveSetup()
        {
            if (!ProfileConfiguration.CurrentProfile.AddActiveSetup) return;

            // Each flag looks only at added or updated records: HKCU values and removals, per-user
            // folders that have a CreateFolder entry or a component, per-user ODBC sources,
            // RemoveFile entries, INI file changes, and environment entries whose name has no "*".
            var containsAddedOrUpdatedHkcu = DB.Registry.Values.Any(reg => (reg.PersistAction == RecordAction.Add || reg.PersistAction == RecordAction.Update) && reg.Root == RegistryRoots.HKEY_CURRENT_USER);
            var containsAddedOrUpdatedPerUserFolders = DB.Directory.Values.Any(dir => ((dir.PersistAction == RecordAction.Add || dir.PersistAction == RecordAction.Update) && DB.Directory.IsPerUser(dir.DirectoryId) && (DB.CreateFolder.ContainsKey(dir.DirectoryId) || DB.Component.Any(component => component.Value.Directory == dir.DirectoryId))));
            var containsAddOrUpdateOdbc = DB.ODBCDataSource.Values.Any(record => ((record.PersistAction == RecordAction.Add || record.PersistAction == RecordAction.Update) && record.Registration == ODBCDataSourceRegistration.perUser));
            var containsAddOrUpdateRemoveRegistryHkcu = DB.RemoveRegistry.Values.Any(record => ((record.PersistAction == RecordAction.Add || record.PersistAction == RecordAction.Update) && record.Root == RegistryRoots.HKEY_CURRENT_USER));
            var containsAddOrUpdateRemoveFilePerUser = DB.RemoveFile.Values.Any(record => ((record.PersistAction == RecordAction.Add || record.PersistAction == RecordAction.Update) && DB.Directory.IsPerUser(record.DirProperty)));
            var containsAddOrUpdateEnvironment = DB.Environment.Values.Any(record => ((record.PersistAction == RecordAction.Add || record.PersistAction == RecordAction.Update) && !record.Name.Contains("*")));
            var containsAddOrUpdateIniFileSystemWindows = DB.IniFile.Values.Any(record => ((record.PersistAction == RecordAction.Add || record.PersistAction == RecordAction.Update) && DB.Directory.IsPerUser(record.DirProperty)));
            var containsAddOrUpdateRemoveIniFileSystemWindows = DB.RemoveIniFile.Values.Any(record => ((record.PersistAction == RecordAction.Add || record.PersistAction == RecordAction.Update) && DB.Directory.IsPerUser(record.DirProperty)));

            if (!containsAddedOrUpdatedHkcu &&
                !containsAddedOrUpdatedPerUserFolders &&
                !containsAddOrUpdateOdbc &&
                !containsAddOrUpdateRemoveRegistryHkcu &&
                !containsAddOrUpdateRemoveFilePerUser &&
                !containsAddOrUpdateEnvironment && 
                !containsAddOrUpdateIniFileSystemWindows && 
                !containsAddOrUpdateRemoveIniFileSystemWindows
                ) 
                    return; //no changes are done to the user, active setup is not needed.

            bool needsActiveSetup = false;
            string defReg = DB.Registry.GetDefaultRegistry();
            // HKCR file extension keys (starting with ".") count when their component has a
            // non-empty key path that is not a generated registry id, the component id does not
            // end in "_files", and the record is not marked for removal.
            if (DB.Registry.Values.Where(record => record.Root == RegistryRoots.HKEY_CLASSES_ROOT && record.Key.ToString().StartsWith(".") && !string.IsNullOrEmpty(DB.Component[record.Component_].KeyPath.ToString()) && !DB.Component[record.Component_].KeyPath.ToString().StartsWith(defReg) && !record.Component_.ToString().ToLower().EndsWith("_files") && !record.ToRemove).Count() > 0)
            {
                needsActiveSetup = true;
            }
            // A package with no shortcuts, or with at least one non-advertised shortcut, also
            // needs Active Setup; when every shortcut is advertised only the extension check above
            // can require it.
            if (!DB.Shortcut.Values.Any())
            {
                needsActiveSetup = true;
            }
            else if (DB.Shortcut.Values.Count(lnk => lnk.IsAdv) < DB.Shortcut.Values.Count())
            {
                needsActiveSetup = true;
            }
            if (!needsActiveSetup) return;

            const string activeSetupComponentName = "ActiveSetup";
            var activeSetupComponent = new Identifier(activeSetupComponentName);
            // An existing ActiveSetup component means the registration was already added, so the
            // method stops before creating duplicates.
            if (DB.Component.ContainsKey(activeSetupComponent)) return;
            
            var componentId = DB.Component.AddRecord(activeSetupComponentName, new Identifier("TARGETDIR"), new Identifier("registry_ActiveSetup1"));
            var stubPathId = AddRecord(RegistryRoots.HKEY_LOCAL_MACHINE, "registry_ActiveSetup1", @"SOFTWARE\Microsoft\Active Setup\Installed Components\[PackageCode]", "StubPath", "msiexec /fups [ProductCode] /qb!", componentId);
            DB.Component[componentId].Attributes = ComponentAttributes.RegistryKeyPath;

            // NewUniqueKey may return a different id when registry_ActiveSetup1 is already taken,
            // so the component's key path is pointed at the id actually used.
            if (new Identifier("registry_ActiveSetup1") != stubPathId)
            {
                DB.Component[componentId].KeyPath = stubPathId;
            }
            // An empty value name writes the key's default value, here the product name.
            var displayNameId = AddRecord(RegistryRoots.HKEY_LOCAL_MACHINE, "registry_ActiveSetup0", @"SOFTWARE\Microsoft\Active Setup\Installed Components\[PackageCode]", string.Empty, "[ProductName]", componentId);
           
            // The component goes to UserPart if that feature exists. Otherwise the first other
            // feature is taken, and a later one replaces it when its number, after stripping
            // "Complete" and braces, is higher. Text that does not convert to Int16 counts as -1.
            // For example Complete1, Complete3 and Main give Complete3.
            var featureId = new Identifier("UserPart");
            var items = DB.Feature.Values.Where(row => row.Feature == featureId);
            if (items.Count() > 0)
            {
                featureId = items.FirstOrDefault().Feature;
            }
            else if (items.Count() == 0)
            {
                // With no features at all this loop does not run and the link below still names
                // UserPart.
                foreach (var item in DB.Feature.Values.Where(row => row.Feature != featureId))
                {
                    if (featureId.ToString()  == "UserPart")
                    {
                        featureId = item.Feature;
                    }
                    else
                    {
                        Int16 wantedNumber = -1;
                        Int16 availableNumber = -1;
                        try
                        {
                            wantedNumber = Convert.ToInt16(featureId.ToString().Replace("Complete", string.Empty).Replace("{", string.Empty).Replace("}", string.Empty));
                        }
                        catch (Exception)
                        {
                            wantedNumber = -1;
                        }
                        try
                        {
                            availableNumber = Convert.ToInt16(item.Feature.ToString().Replace("Complete", string.Empty).Replace("{", string.Empty).Replace("}", string.Empty));
                        }
                        catch (Exception)
                        {
                            availableNumber = -1;
                        }
                        if (wantedNumber < availableNumber)
                        {
                            featureId = item.Feature;
                        }
                    }
                }
            }
            DB.FeatureComponent.AddRecord(featureId, componentId);
        }

        /// <summary>
        /// Removes records flagged ToRemove in two passes. The first pass drops flagged records
        /// that are no component's key path. Flagged key-path records whose component still has
        /// unflagged records then hand the key path to the first of them. The last pass removes the
        /// remaining flagged records together with components that TryRemoveComponent lets go.
        /// </summary>
        public void RemoveMarkedRegistry()
        {
            RemoveMarked();
            // Only flagged records that survived the first pass, are their component's key path
            // and share the component with an unflagged record are moved off.
            foreach (var registry in Values.Where(rec => 
                rec.ToRemove && DB.Component[rec.Component_].KeyPath == rec.Registry && Values.Any(other => (other.Component_ == rec.Component_) && (!other.ToRemove)))
                )
            {
                var cmp = registry.Component_;
                if (DB.Component[cmp].KeyPath == registry.Registry)
                {
                    var regToSet = Values.FirstOrDefault(other => (other.Component_ == cmp) && (!other.ToRemove));
                    if (regToSet != null)
                        DB.Component[cmp].KeyPath = regToSet.Registry;
                }
            }
            RemoveMarked(true);
        }

        /// <summary>
        /// Walks indices downward with ElementAt rather than a foreach, so Remove can run inside
        /// the loop. Without removeComponent, a flagged record is only removed when no component
        /// uses it as key path.
        /// </summary>
        private void RemoveMarked(bool removeComponent = false)
        {
            for (var i = Count - 1; i >= 0; i--)
            {
                var element = this.ElementAt(i);
                if (element.Value.ToRemove)
                {
                    // In component mode a flagged record is also removed when its own component
                    // exists and TryRemoveComponent reports true.
                    if (removeComponent && DB.Component.ContainsKey(element.Value.Component_))
                    {
                        if (DB.Component.TryRemoveComponent(element.Value.Component_))
                        {
                            Remove(element.Key);
                        }
                    }
                    // Looks for a component keyed by this record, which may differ from the
                    // record's own Component_.
                    var comp = DB.Component.Values.FirstOrDefault(record => record.KeyPath == element.Key);
                    if (removeComponent && (comp != null) && DB.Component.ContainsKey(comp.Component))
                    {
                        if (comp != null && DB.Component.TryRemoveComponent(comp.Component))
                        {
                            Remove(element.Key);
                        }
                    }
                    // With no component keyed by this record, it is removed in both modes.
                    if (comp == null)
                    {
                        Remove(element.Key);
                    }
                }

            }
        }

        /// <summary>
        /// Builds the id from the last segment of the key path after trailing backslashes are
        /// stripped, prefixed with DefaultRegistry, cut to 70 characters and made unique. For
        /// example "SOFTWARE\Vendor\App\" gives "registry_App". A key of "\" leaves an empty
        /// segment, so the base id is just "registry_".
        /// </summary>
        public Identifier AddRecord(RegistryRoots root, string regKey, string valueName, string value, Identifier component)
        {
            string key = regKey;
            if (key.Contains(@"\"))
            {
                if(key.EndsWith(@"\"))
                {
                    while(key.EndsWith(@"\"))
                    {
                        key = key.Substring(0, key.Length - 1);
                    }
                }
                key = key.Substring(key.LastIndexOf(@"\") + 1);
            }
            else
            {
                key = regKey;
            }

            // The prefix is what GetComponent and AddActiveSetup use to recognise generated
            // registry ids.
            key = DefaultRegistry + key;

            if (key.Length > 70)
                key = key.Substring(0, 70);

            // NewUniqueKey may return an id other than the truncated candidate, so callers must
            // use the returned id.
            var registry = NewUniqueKey(key);

            this[registry] = new RegistryRecord(registry, root, new RegPath(regKey), new Formatted(valueName), new Formatted(value), component, string.Empty, string.Empty, string.Empty, ComponentAttributes.RegistryKeyPath, null);
            this[registry].HashCode = this[registry].GetHashCode();
            return registry;
        }

        /// <summary>
        /// Same as the overload above, except that the caller gives the id base in key and only the
        /// 70-character cut and NewUniqueKey are applied.
        /// </summary>
        public Identifier AddRecord(RegistryRoots root, string key, string regKey, string valueName, string value, Identifier component)
        {
            if (key.Length > 70)
                key = key.Substring(0, 70);

            var registry = NewUniqueKey(key);

            this[registry] = new RegistryRecord(registry, root, new RegPath(regKey), new Formatted(valueName), new Formatted(value), component, string.Empty, string.Empty, string.Empty, ComponentAttributes.RegistryKeyPath, null);
            this[registry].HashCode = this[registry].GetHashCode();
            return registry;
        }

        public static Identifier GetIdentifier(string text)
        {
            return new Identifier(text);
        }

        /// <summary>
        /// True only for HKEY_CLASSES_ROOT string or multi-string values that contain "&gt;", whose
        /// key is a CLSID server key or a Shell command key, and whose value name repeats the key's
        /// last segment. For example key "CLSID\{…}\InprocServer32" with value name
        /// "InprocServer32" qualifies.
        /// </summary>
        public bool IsDarwinDescriptor(string regKey, RegistryRoots root, string valName, RegistryValueKind valKind, string value)
        {
            bool darwinDescriptorFound = false;
            if (root == RegistryRoots.HKEY_CLASSES_ROOT)
            {
                if ((valKind == RegistryValueKind.MultiString) || (valKind == RegistryValueKind.String))
                {
                    if (value.Contains(">"))
                    {
                        if ((KeyParseClsid.Match(regKey).Success) ||
                            (KeyParseShell.Match(regKey).Success))
                        {
                            // Key ending and value name must name the same segment; LocalServer32
                            // as key ending with LocalServer as value name does not match.
                            if ((KeyEndLocalServer.Match(regKey).Success && ValueNameLocalServer.Match(valName).Success) ||
                                (KeyEndLocalServer32.Match(regKey).Success && ValueNameLocalServer32.Match(valName).Success) ||
                                (KeyEndInprocServer.Match(regKey).Success && ValueNameInprocServer.Match(valName).Success) ||
                                (KeyEndInprocServer32.Match(regKey).Success && ValueNameInprocServer32.Match(valName).Success) ||
                                (KeyEndCommand.Match(regKey).Success && ValueNameCommand.Match(valName).Success)
                                )
                            {
                                darwinDescriptorFound = true;
                            }
                        }
                    }
                }
            }
            return darwinDescriptorFound;
        }

        /// <summary>
        /// Instance access to the static prefix, as used through DB.Registry.
        /// </summary>
        public string GetDefaultRegistry()
        {
            return DefaultRegistry;
        }

        /// <summary>
        /// Splits a command line into path and arguments and returns whether it did; path and
        /// arguments are left unchanged when it returns false. For example "\"C:\a b\x.exe\" -f \"c
        /// d\"" gives path "C:\a b\x.exe" and arguments "-f c d".
        /// </summary>
        public static bool PathSplitter(string value, ref string path, ref string arguments)
        {
            bool splitted = false;
            if (value.Contains('"'))
            {
                if (value.StartsWith('"'.ToString()))
                {
                    // Splitting into at most three parts on quotes yields an empty text before the
                    // opening quote, the quoted path, and everything after it.
                    var splittedPath = value.Split(new char[] { '"' }, 3);
                    path = splittedPath[1];
                    arguments = splittedPath[2].Trim();
                    if (arguments.Contains('"'))
                    {
                        // Arguments that contain quotes are re-tokenised into quoted chunks or
                        // runs of non-spaces, and then joined with single spaces.
                        Regex re = new Regex(@"("".*?"")|(\S+)");
                        MatchCollection matches = re.Matches(arguments);
                        arguments = string.Empty;
                        for (int i = 0; i < matches.Count; i++)
                        {
                            var match = matches[i].Value;
                            if (match.Contains('"'))
                            {
                                // Any token that contains a quote loses its first and last
                                // character, which removes the surrounding quotes from a quoted
                                // chunk.
                                match = match.Substring(1);
                                match = match.Substring(0, match.Length - 1);
                            }
                            arguments = (string.IsNullOrEmpty(arguments)) ? match : arguments + " " + match;
                        }
                    }
                    else
                    {
                        arguments = arguments.Trim();
                    }
                    splitted = true;
                }
            }
            if (!splitted)
            {
                if (value.Contains(' '))
                {
                    // When the first space comes before the first dot, as in "C:\Program
                    // Files\app.exe /s", the split happens at the first space after the dot,
                    // giving "C:\Program Files\app.exe" and "/s". Without a space after the dot
                    // nothing is split.
                    if (value.Contains('.') && value.IndexOf(' ') < value.IndexOf('.'))
                    {
                        var name = value.Substring(0, value.IndexOf('.'));
                        var ext = value.Substring(value.IndexOf('.'));
                        if (ext.Contains(' '))
                        {
                            var splittedPathArgs = ext.Split(new char[] { ' ' }, 2);
                            path = name + splittedPathArgs[0];
                            arguments = splittedPathArgs[1];
                            splitted = true;
                        }
                    }
                    else
                    {
                        // With no dot, or a space only after the first dot, as in "app.exe /s",
                        // the split is at the first space.
                        var splittedPathArgs = value.Split(new char[] { ' ' }, 2);
                        path = splittedPathArgs[0];
                        arguments = splittedPathArgs[1];
                        splitted = true;
                    }
                }
            }
            return splitted;
        }

        /// <summary>
        /// Flags for removal the HKLM values under software\microsoft\…\currentversion\fonts whose
        /// value equals, ignoring case, the file of a Font record with an empty title. The records
        /// stay in place until RemoveMarkedRegistry runs.
        /// </summary>
        public void FontTitlesRemove()
        {
            foreach (var fontsRegRecord in DB.Font.Values
                                .Where(record => string.IsNullOrEmpty(record.FontTitle))
                                .Select(found => DB.Registry.Values
                                .Where(record => record.Root == RegistryRoots.HKEY_LOCAL_MACHINE &&
                                                    record.Key.ToString().ToLower().StartsWith(@"software\microsoft\") &&
                                                    record.Key.ToString().ToLower().EndsWith(@"\currentversion\fonts")  && 
                                                    record.Value.ToString().ToLower().CompareTo(found.File.ToString().ToLower()) == 0))
                                        .SelectMany(values => values)
                    )
                {
                    fontsRegRecord.ToRemove = true;
                }
        }
    }
}
