/*
 * Builds the TypeLib table of an MSI package from registry rows under HKEY_CLASSES_ROOT and from
 * the package's own TypeLib table. With the UpdateRegistry option, Fill first updates existing
 * TypeLib rows from newly added TypeLib registry keys. With AddRegistry, it scans added
 * CLSID\{..}\TypeLib and TypeLib\{GUID}[\version] keys and passes each library GUID to AddRecord.
 * AddRecord collects the version, description, help directory and component from the library's
 * subkeys, and flags the consumed registry rows with ToRemove. It adds a row only when the
 * component belongs to a feature. Versions are stored as decimal strings of major*256+minor, with
 * each part read as hexadecimal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using BusinessLayer.Common;
using BusinessLayer.Common.Events;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Tables.Factories;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Utils;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MsiDataModel;
using MSILayer.ColumnDataTypes;
using static DataLayer.DataHelper;
using LogLevel = VALVINEX.Common.Logging.LogLevel;
using Logger = VALVINEX.Common.Logging.Logger;
using RegistryRoots = VALVINEX.Common.MsiDllWrapper.RegistryRoots;

namespace BusinessLayer.Tables.Registry
{
    internal class TypeLib : TableBase<TypeLibKey, TypeLibRecord, TypeLibIdentifierFactory>, IFillable, IParseMsiStrategy
    {
        /// <summary>
        /// Matches a braced GUID such as {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}. The pattern is not
        /// anchored, so it also matches inside a longer string.
        /// </summary>
        private const string ValidGUID = @"\{[a-fA-F0-9]{8,8}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{12,12}\}";

        /// <summary>
        /// Created in Fill before the scan. The CLSID branch and the library-id check both depend
        /// on it.
        /// </summary>
        private Regex _testGUID;

        public override string TableName => "TypeLib";

        public void Fill()
        {
            var stopWatch = new Stopwatch();

            Logger.Log(LogLevel.Performance, BusinessLayer.Common.Constants.PerfomanceTag.GetStartTag("[FillTable]", "Table: " + TableName));
            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Info, "Processing data for the " + TableName + " table"));

            stopWatch.Start();

            // The profile switch and the two transform options decide what Fill does.
            // UpdateRegistry updates existing rows, AddRegistry creates new ones, and they are
            // checked independently.
            if (!ProfileConfiguration.CurrentProfile.IsFillTypeLib)
                return;

            if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
                UpdateTypeLibs();

            if (!DB.IsOptionApplied(TransformUpdate.AddRegistry))
                return;


            _testGUID = new Regex(ValidGUID, RegexOptions.IgnorePatternWhitespace);
            // Registry rows whose component's key path starts with the default registry prefix are
            // left out of the scan.
            string defReg = DB.Registry.GetDefaultRegistry();
            // Selects added HKCR rows not yet consumed whose key is either CLSID\{..}\TypeLib,
            // TypeLib\{GUID} with no backslash after the GUID, or TypeLib\{GUID}\version with
            // exactly one backslash after "TypeLib\". Substring(8) strips "TypeLib\". Rows of
            // components ending in "_files" are skipped.
            foreach (var record in DB.Registry.Values.Where(record => record.PersistAction == RecordAction.Add && !record.ToRemove && record.Root == RegistryRoots.MsidbRegistryRootClassesRoot
                                                                      && ((record.Key.ToString().ToLower().StartsWith(@"clsid\{") && record.Key.ToString().ToLower().EndsWith(@"}\typelib"))
                                                                          || (record.Key.ToString().ToLower().StartsWith(@"typelib\{") && (!record.Key.ToString().Substring(8).Contains(@"\") && record.Key.ToString().Substring(8).EndsWith("}")
                                                                                || (record.Key.ToString().Substring(8).Contains(@"\") &&
                                                                                    (record.Key.ToString().Substring(8).IndexOf(@"\", StringComparison.CurrentCulture) == record.Key.ToString().Substring(8).LastIndexOf(@"\", StringComparison.CurrentCulture))
                                                                                   ))))
                                                                      && !DB.Component[record.Component_].KeyPath.ToString().StartsWith(defReg) &&
                                                                      !record.Component_.ToString().ToLower().EndsWith("_files")))
            {
                // Under CLSID\{..}\TypeLib, the default value holds the library GUID. It is used
                // only when the value name is empty and the value contains a GUID. The version
                // passed on is that empty name, so AddRecord must find the version in the TypeLib
                // subkeys.
                if (record.Key.ToString().ToLower().StartsWith(@"clsid\{"))
                {
                    var name = record.Name.ToString();
                    var realValue = record.Value.ToString();
                    if (string.IsNullOrEmpty(name) && _testGUID.Match(realValue).Success)
                    {
                        AddRecord(realValue, name);
                    }
                    continue;
                }
                // Splits "{GUID}\1.0" into libID "{GUID}" and version "1.0". With no backslash,
                // IndexOf is -1, so version becomes the whole "{GUID}" string and libID is kept as
                // is.
                var libID = record.Key.ToString().Substring(8);
                var version = libID.Substring(libID.IndexOf(@"\", StringComparison.CurrentCulture) + 1);
                if (libID.IndexOf(@"\", StringComparison.CurrentCulture) > 0)
                    libID = libID.Substring(0, libID.IndexOf(@"\", StringComparison.CurrentCulture));
                if (_testGUID.Match(libID).Success)
                    AddRecord(libID, version);
            }

            stopWatch.Stop();
            Logger.Log(LogLevel.Performance, BusinessLayer.Common.Constants.PerfomanceTag.GetCompletedTag("[FillTable]", stopWatch.Elapsed, "Table: " + TableName));
        }

        /// <summary>
        /// Returns at once when a row with this library id already exists, ignoring case. Each GUID
        /// is therefore processed only once per table. Any exception is caught and logged with the
        /// library id, and no row is added.
        /// </summary>
        public void AddRecord(string libId, string version)
        {
            try
            {
                new Identifier(libId.ToUpper(), false);
                // Keeps the version as passed in. It is later replaced by a dotted registry
                // version, and keyFlag and keyHelp are built from it.
                var libVersion = version;

                if (this.Any(item => item.Key.LibId.Equals(libId, StringComparison.InvariantCultureIgnoreCase)))
                    return;


                var description = string.Empty;
                var filepath = string.Empty;
                var language = string.Empty;
                var cost = string.Empty;
                // An empty identifier means no component was found. Only in that case is no row
                // added.
                var componentId = new Identifier(string.Empty, false);
                Identifier directoryId = null;

                foreach (var found in DB.Registry.Values.Where(record => record.Root == RegistryRoots.MsidbRegistryRootClassesRoot
                                                                         && record.Key.ToString().ToLower().StartsWith(("TypeLib\\" + libId + "\\").ToLower())))
                {
                    // regkey is the path below TypeLib\{GUID}\. For example "1.0\0\win32",
                    // "1.0\HELPDIR" or just "1.0".
                    var regkey = found.Key.ToString().Substring(("TypeLib\\" + libId + "\\").Length);
                    var value = found.Value.ToString();


                    //Get the directory and ComponentID
                    if (regkey.LastIndexOf("\\", StringComparison.Ordinal) != -1)
                    {
                        //it's a subkey "win32, win64, etc"

                        //Check for directory "HELPDIR"
                        if (regkey.EndsWith(@"\HELPDIR"))
                        {
                            // The version is taken from the HELPDIR key path. For "1.0\HELPDIR" it
                            // is "1.0". It replaces the version passed in when that one is empty
                            // or differs.
                            if (string.IsNullOrEmpty(version) || version.CompareTo(regkey.Substring(0, regkey.LastIndexOf(@"\HELPDIR", StringComparison.OrdinalIgnoreCase))) != 0)
                            {
                                version = regkey.Substring(0, regkey.LastIndexOf(@"\HELPDIR", StringComparison.Ordinal));
                            }

                            regkey = found.Name.ToString();
                            value = found.Value.ToString();
                            if (string.IsNullOrEmpty(regkey) && !string.IsNullOrEmpty(value))
                            {
                                // A value like "[INSTALLDIR]" names a directory property directly.
                                // "[#file]" values and values with a path are resolved through the
                                // Directory table instead.
                                if (value.StartsWith("[", StringComparison.Ordinal) && !value.StartsWith("[#", StringComparison.Ordinal) && !value.Contains(@"\") && value.EndsWith("]", StringComparison.Ordinal))
                                {
                                    var directory = value.Substring(1);
                                    directory = directory.Substring(0, directory.IndexOf("]", StringComparison.Ordinal));
                                    directoryId = new Identifier(directory, false);
                                    found.ToRemove = true;
                                }
                                else
                                {
                                    // Looks for a Directory row whose full path equals the cut
                                    // value without its trailing backslash, ignoring case.
                                    var dirRec = DB.Directory.Values.FirstOrDefault(record => record.Path.Equals(found.RealValueCut.TrimEnd('\\'), StringComparison.InvariantCultureIgnoreCase));
                                    if (dirRec != null)
                                    {
                                        directoryId = dirRec.DirectoryId;
                                        found.ToRemove = true;
                                    }
                                    else
                                    {
                                        // Tries to create a custom directory for that path. If
                                        // this fails, the loop moves to the next registry row, and
                                        // this row stays unflagged.
                                        dirRec = DB.Directory.TryAddCustomDirByPath(found.RealValueCut.TrimEnd('\\'));
                                        if (dirRec == null)
                                            continue;
                                        else
                                        {
                                            directoryId = dirRec.DirectoryId;
                                            found.ToRemove = true;
                                        }
                                    }
                                }
                            }
                        }

                        //ComponentId
                        if (regkey.EndsWith(@"\0\win32"))
                        {
                            regkey = found.Name.ToString();
                            value = found.Value.ToString();
                            if (string.IsNullOrEmpty(regkey) && !string.IsNullOrEmpty(value))
                            {
                                filepath = value.ToLower();
                                if (value.StartsWith("[#"))
                                {
                                    // "[#Key]" is cut down to "Key". Other values are only
                                    // lowercased, so FileAttr can compare them with lowercased
                                    // file names.
                                    filepath = value.Substring(2, value.Length - 3);
                                }


                                // HKLM_component, when set, takes precedence over the row's own
                                // component.
                                componentId = found.HKLM_component != null
                                    ? found.HKLM_component
                                    : found.Component_;
                                found.ToRemove = true;
                            }
                        }

                        // Subkey rows are handled only by the two checks above. Rows that match
                        // neither are not flagged for removal.
                        continue; //Skip the next checks
                    }

                    // A first-level key containing a dot is the version key, such as "1.0". Its
                    // default value is the library description.
                    if (regkey.Contains("."))
                    {
                        //version must contain '.', if not then it's maybe wrong reference
                        if (string.IsNullOrEmpty(version) || version.CompareTo(regkey) != 0)
                        {
                            version = regkey;
                        }
                    }

                    if (regkey.Contains(".") && !string.IsNullOrEmpty(value))
                    {
                        description = value;
                    }

                    // Every direct child key row of the library is consumed here, whether or not
                    // it gave a version or description.
                    found.ToRemove = true;
                }

                if (componentId != new Identifier(string.Empty, false))
                {
                    // No row is added when the component belongs to no feature.
                    var featureId = FeatureIdentifier(componentId);
                    if (featureId != new Identifier(string.Empty, false))
                    {
                        string readVersion = string.Empty;
                        // FileAttr assigns only the version ref. So cost stays empty here, and
                        // language becomes "0" below.
                        FileAttr(componentId, filepath, ref readVersion, ref cost, ref language);
                        if (string.IsNullOrEmpty(language))
                            language = "0";


                        //In case the version from the registry is incorrect - it is supposed to be 5.0 but we got just 5, then we try to fetch it from the file.
                        if (!(version.Contains(".")) && readVersion.Contains("."))
                        {
                            version = readVersion;
                        }

                        // libVersion keeps the dotted form, such as "1.0", because the registry
                        // key paths below are written that way.
                        if (libVersion.CompareTo(version) != 0 && version.Contains("."))
                        {
                            libVersion = version;
                        }
                        // From here on, version is the decimal string stored in the row.
                        version = GetVersionHex(version);



                        //Remove the "FLAGS" entries with value "0" and the empty "HELPDIR" entries of this typelib.
                        string keyFlag = ("TypeLib\\" + libId + "\\" + libVersion + "\\FLAGS").ToLower();
                        string keyHelp = ("TypeLib\\" + libId + "\\" + libVersion + "\\HELPDIR").ToLower();
                        foreach (var found in DB.Registry.Values.Where(record => record.Root == RegistryRoots.MsidbRegistryRootClassesRoot
                                                                                 && ((record.Key.ToString().ToLower().StartsWith(keyFlag) && string.IsNullOrEmpty(record.Name.ToString()) && record.Value.ToString().CompareTo("0") == 0)    //Flags == "0"
                                                                                     || (
                                                                                         record.Key.ToString().ToLower().StartsWith(keyHelp) && string.IsNullOrEmpty(record.Name.ToString()) && string.IsNullOrEmpty(record.Value.ToString()))    //HelpDir values are empty or blank
                                                                                    )
                                                                                 && !record.ToRemove))
                        {
                            found.ToRemove = true;
                        }


                        AddRecord(libId, language, componentId, version, description, directoryId, featureId, cost);

                    }
                }
            }
            catch (Exception exception)
            {
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, string.Format("{0}\n{1}\n{2}\n", exception.Message, libId, exception.StackTrace)));
            }
        }

        /// <summary>
        /// Returns the feature of the first FeatureComponent row for the component, in enumeration
        /// order. If there is none, it returns an empty identifier, and callers compare against
        /// that.
        /// </summary>
        public Identifier FeatureIdentifier(Identifier component)
        {
            Identifier featureId = new Identifier("", false);
            foreach (var found in DB.FeatureComponent.Values.Where(record => record.Component == component))
            {
                featureId = found.Feature;
                break;
            }

            return featureId;
        }

        /// <summary>
        /// Reads the version of the component's file with the given name.
        /// </summary>
        /// <returns>True if such a file was found.</returns>
        public bool FileAttr(Identifier component, string filename, ref string version, ref string cost, ref string language)
        {
            bool found = false;
            // Only the stored file names are lowercased, so filename must already be lowercase to
            // match. The first matching file in enumeration order gives the version.
            foreach (var record in DB.File.Values.Where(record => record.Component_ == component
                              && ((record.FileName.Short != null && record.FileName.Short.ToLower().CompareTo(filename) == 0)
                              || (record.FileName.Long != null && record.FileName.Long.ToLower().CompareTo(filename) == 0))))
            {
                version = record.Version.ToString();
                found = true;
                break;
            }
            return found;
        }

        /// <summary>
        /// Loads the package's existing TypeLib rows. It does nothing when the package has no such
        /// table.
        /// </summary>
        public void Parse(MsiParsed msi)
        {
            MsiTable table = msi.Msi.GetTable("typelib");

            if (table == null)           
                return;

            foreach (var row in table.Rows)
            {
                string libId;
                int language;
                string componentId;
                int? version;
                string description;
                string directoryId;
                string featureId;
                int? cost;

                try
                {
                    libId = row["LibID"] as string;
                    language = ParseMsiHelper.GetInteger(row, table.Columns["Language"]);
                    componentId = row["Component_"] as string;
                    version = row["Version"] as int?;
                    description = row["Description"] as string;
                    directoryId = row["Directory_"] as string;
                    featureId = row["Feature_"] as string;
                    cost = row["Cost"] as int?;
                }
                catch (KeyNotFoundException exception)
                {
                    // A missing column stops the whole parse with MsiColumnNotFoundException,
                    // naming the package file.
                    throw new MsiColumnNotFoundException(msi.Msi.FileName, nameof(TypeLib), string.Empty, "Table TypeLib does not contains all necessary columns.", exception);
                }

                // Null Version and Cost cells are passed on as null. The other identifiers are
                // wrapped as they are.
                var record = AddRecord(libId, language.ToString(CultureInfo.InvariantCulture), new Identifier(componentId, false), (version != null) ? version.Value.ToString(CultureInfo.InvariantCulture) : null, description, new Identifier(directoryId, false), new Identifier(featureId, false), (cost != null) ? cost.Value.ToString(CultureInfo.InvariantCulture) : null);
                // FromMsiDb marks the row as already in the package, not as newly added.
                record.PersistAction = RecordAction.FromMsiDb;
            }
        }

        /// <summary>
        /// The library id is uppercased both in the pseudo key and in the LibID column. A row with
        /// an equal TypeLibKey replaces the earlier one through the indexer.
        /// </summary>
        private TypeLibRecord AddRecord(string libId, string language, Identifier componentId, string version, string description, Identifier directoryId, Identifier featureId, string cost)
        {
            var record = new TypeLibRecord(new Identifier(libId.ToUpper(), false), libId.ToUpper(), language, componentId, version, description, directoryId, featureId, cost);
            var key = new TypeLibKey(record);
            this[key] = record;
            return record;
        }

        private void UpdateTypeLibs()
        {
            // Takes added HKCR rows under "typelib\" where a GUID appears in the remaining key
            // text.
            var typeLibRecords = DB.Registry.Values.Where(record => record.PersistAction == RecordAction.Add && record.Root == RegistryRoots.MsidbRegistryRootClassesRoot && record.Key.ToString().ToLower().StartsWith(@"typelib\") && RegistryBase.TestGuid.Match(record.Key.ToString().ToLower().Replace(@"typelib\", string.Empty)).Success);
            foreach (var registryRecord in typeLibRecords)
            {
                // "typelib\" is 8 characters and a braced GUID is 38 characters, so a key of
                // length 46 is just the library key with no version. Those keys are skipped.
                var libId = registryRecord.Key.ToString().Substring(8, 38);

                if (registryRecord.Key.ToString().Length != 46)
                {
                    // Text after "typelib\{GUID}\" up to the next backslash is the version. For
                    // example "typelib\{GUID}\1.a\0\win32" gives "1.a", which becomes 1*256+10 =
                    // 266.
                    var version = registryRecord.Key.ToString().Substring(47);
                    var separator = version.IndexOf('\\');
                    if (separator != -1)
                        version = version.Substring(0, separator);

                    version = GetVersionHex(version);

                    // Only a row that is not being removed and has the same library id and decimal
                    // version is updated. If there is none, the registry row is kept.
                    var typeLibRecord = DB.TypeLib.Values.FirstOrDefault(item => item.PersistAction != RecordAction.Remove && string.Equals(item.LibID, libId, StringComparison.InvariantCultureIgnoreCase) && string.Equals(item.Version, version, StringComparison.InvariantCultureIgnoreCase));
                    if (typeLibRecord != null)
                    {
                        // The registry row is flagged for removal only when one of the updaters
                        // has handled its key.
                        if (UpdateTypeLibRecord(typeLibRecord, registryRecord))
                            DB.Registry[registryRecord.Registry].ToRemove = true;
                    }
                }
            }
        }

        private bool UpdateTypeLibRecord(TypeLibRecord typeLibRecord, RegistryRecord registryRecord)
        {
            // The first updater whose key shape matches wins, because || stops evaluating. Each
            // updater checks its own key form: the win32/win64 key, the version key itself, or the
            // HELPDIR key.
            return UpdateTypeLibComponent(typeLibRecord, registryRecord) || UpdateTypeLibDescription(typeLibRecord, registryRecord) || UpdateTypeLibHelpDir(typeLibRecord, registryRecord);
        }

        private bool UpdateTypeLibComponent(TypeLibRecord typeLibRecord, RegistryRecord registryRecord)
        {
            var versionString = this.GetVersionString(typeLibRecord.Version);

            // Matches "typelib\{GUID}\<version>\...\win32" or "...\win64" with an empty value
            // name. GetVersionString rebuilds the version text of the key from the stored decimal.
            if (registryRecord.Key.ToString().StartsWith(@"typelib\" + typeLibRecord.LibID + "\\" + versionString + @"\", StringComparison.InvariantCultureIgnoreCase) &&
            (registryRecord.Key.ToString().EndsWith(@"\win32", StringComparison.InvariantCultureIgnoreCase) || registryRecord.Key.ToString().EndsWith(@"\win64", StringComparison.InvariantCultureIgnoreCase)) &&
            string.IsNullOrEmpty(registryRecord.Name.ToString()))
            {
                // Strips the characters '[', '#', '%' and ']' from both ends. "[#foo.dll]" becomes
                // "foo.dll".
                var val = registryRecord.Value.ToString().Trim("[#%]".ToCharArray());
                var fileRecord = DB.File.Values.FirstOrDefault(item => item.PersistAction == RecordAction.NoAction && (item.SetPath.Equals(val, StringComparison.InvariantCultureIgnoreCase) || item.File.ToString().Equals(val, StringComparison.InvariantCultureIgnoreCase)));
                // With no matching unchanged File row, the key is reported as unhandled, so the
                // registry row stays.
                if (fileRecord == null)
                    return false;

                var componentId = fileRecord.Component_;
                // Component_ is part of the row key. A component change therefore marks the old
                // row Remove and adds a copy with the new component, instead of editing it in
                // place.
                if (!componentId.Equals(typeLibRecord.Component_))
                {
                    typeLibRecord.PersistAction = RecordAction.Remove;
                    this.AddRecord(typeLibRecord.LibID, typeLibRecord.Language, componentId, typeLibRecord.Version, typeLibRecord.Description, typeLibRecord.Directory_, typeLibRecord.Feature_, typeLibRecord.Cost);
                }

                // Returns true even when the component is unchanged, so the registry row counts as
                // handled.
                return true;
            }

            return false;
        }

        private bool UpdateTypeLibDescription(TypeLibRecord typeLibRecord, RegistryRecord registryRecord)
        {
            var versionString = this.GetVersionString(typeLibRecord.Version);

            if (registryRecord.Key.ToString().Equals(@"typelib\" + typeLibRecord.LibID + "\\" + versionString, StringComparison.InvariantCultureIgnoreCase) && string.IsNullOrEmpty(registryRecord.Name.ToString()))
            {
                // The description is compared with case, and the row is marked UpSert only when
                // the value differs.
                if (!registryRecord.Value.ToString().Equals(typeLibRecord.Description))
                {
                    typeLibRecord.PersistAction = RecordAction.UpSert;
                    typeLibRecord.Description = registryRecord.Value.ToString();
                }

                return true;
            }

            return false;
        }

        private bool UpdateTypeLibHelpDir(TypeLibRecord typeLibRecord, RegistryRecord registryRecord)
        {
            var versionString = this.GetVersionString(typeLibRecord.Version);

            if (registryRecord.Key.ToString().StartsWith(@"typelib\" + typeLibRecord.LibID + "\\" + versionString + @"\", StringComparison.InvariantCultureIgnoreCase) && registryRecord.Key.ToString().EndsWith(@"\HELPDIR", StringComparison.InvariantCultureIgnoreCase) && string.IsNullOrEmpty(registryRecord.Name.ToString()))
            {
                var directory = string.Empty;
                // Greedy matching takes the text between the last '[' and the last ']' after it.
                // "[INSTALLDIR]" gives "INSTALLDIR". A value without brackets gives an empty
                // directory.
                var regex = new Regex(@"^.*\[(.*)\].*$");
                var match = regex.Match(registryRecord.Value.ToString());

                if (match.Success)
                    directory = match.Groups[1].Value;

                if (!directory.Equals(typeLibRecord.Directory_.ToString()))
                {
                    typeLibRecord.PersistAction = RecordAction.UpSert;
                    typeLibRecord.Directory_ = new Identifier(directory, false);
                }

                return true;
            }
            return false;
        }

        #region TypeLib Helpers

        /// <summary>
        /// Each part is read as hexadecimal, and anything after a second dot is dropped. For
        /// example "1.2.3" gives 1*256+2 = "258", and "1.10" gives 1*256+16 = "272". A version with
        /// no dot is returned unchanged.
        /// </summary>
        private string GetVersionHex(string version)
        {
            if (version.Contains('.'))
            {
                var major = version.Substring(0, version.IndexOf('.'));
                var minor = version.Substring(version.IndexOf('.') + 1);

                if (minor.Contains('.'))
                {
                    minor = minor.Substring(0, minor.IndexOf('.'));
                }

                return ((Convert.ToInt32(major, 16)) * 256 + Convert.ToInt32(minor, 16)).ToString(CultureInfo.InvariantCulture);
            }

            return version;
        }

        /// <summary>
        /// Reverse of GetVersionHex, with hexadecimal parts as registry typelib keys are written:
        /// 272 gives "1.10" and 266 gives "1.a".
        /// </summary>
        private string GetVersionString(string hex)
        {
            // The input is the decimal string stored in TypeLib rows by GetVersionHex, not a
            // hexadecimal string.
            var dec = Convert.ToInt32(hex);
            var major = (dec) / 256;
            var minor = (dec) - (major * 256);

            return major.ToString("x") + "." + minor.ToString("x");
        }
        #endregion
    }
}
