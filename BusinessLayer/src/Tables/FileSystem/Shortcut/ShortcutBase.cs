/*
 * Builds and updates the Shortcut table of an MSI database model that is held in DB. Parse loads
 * rows from an existing package's Shortcut table as Transform records. Fill walks the captured
 * Shortcuts. A shortcut that already has a record in the same directory is updated only when the
 * UpdateFiles option is applied. Otherwise a new record is created when AddFiles is applied and
 * the profile filters allow it, resolving directory, working directory, icon, component and target
 * along the way. Target resolution looks the executable up in the File table, and the private
 * Resolve helpers turn stored targets and working directories back into paths for comparison.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Constants;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Utils;
using BusinessLayer.Utils.MachineConfiguration;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MSILayer;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;
using ZetaLongPaths;
using Directory = System.IO.Directory;
using File = System.IO.File;

namespace BusinessLayer.Tables.FileSystem.Shortcut
{
    /// <summary>
    /// Shortcut table keyed by Identifier. It is filled both from a parsed package (Parse) and from
    /// captured shortcut data (Fill), and both paths write into the same DB tables.
    /// </summary>
    internal class ShortcutBase : IdentifierTable<ShortcutRecord>, IFillable, IParseMsiStrategy
    {
        #region Implementation of ITable

        /// <summary>
        /// Processes every captured shortcut in one pass and logs start and completion performance
        /// tags around the work.
        /// </summary>
        public void Fill()
        {
            var watch = new Stopwatch();

            Logger.Log(LogLevel.Info, PerfomanceTag.GetStartTag("[FillTable]", "Table: " + TableName));
            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Normal, "Processing data for the " + TableName + " table"));

            watch.Start();

            // When Shortcuts is null, no records are touched and only the log entries are written.
            if (Shortcuts != null)
            {
                foreach (var shortcutInfo in Shortcuts)
                {
                    // A shortcut counts as existing when a record with the same name sits in a
                    // directory whose path matches. Existing shortcuts are never added again,
                    // whether or not they get updated.
                    var foundShortcut = FirstOrDefault(shortcutInfo);
                    if (foundShortcut != null)
                    {
                        if (DB.IsOptionApplied(TransformUpdate.UpdateFiles))
                        {
                            UpdateShortcut(foundShortcut, shortcutInfo);
                        }
                        continue;
                    }

                    // New shortcuts need the AddFiles option and must pass the profile's desktop,
                    // quick launch and uninstall exclusion filters for the full .lnk path.
                    if (!DB.IsOptionApplied(TransformUpdate.AddFiles) || !IsShortcutAllowed(ZlpPathHelper.Combine(shortcutInfo.Directory, shortcutInfo.Name), shortcutInfo.ExeName, shortcutInfo.IsAdv))
                        continue;

                    Identifier dirId = Identifier.NULL;
                    Identifier workDirId = Identifier.NULL;

                    var workingDir = shortcutInfo.WorkingDirectory.ToLower();
                    var shortcutDir = shortcutInfo.Directory.ToLower();
                    if (workingDir.EndsWith("\\"))
                        workingDir = workingDir.Substring(0, workingDir.Length - 1);


                    // SubDir directories must equal the shortcut directory exactly, while other
                    // directories match any shortcut directory that starts with their path. For
                    // example, a non-SubDir "c:\app" matches "c:\app\menu". All comparisons are
                    // made on lowercased paths.
                    List<Tables.Core.Directory.DirectoryRecord> matchingDirs = DB.Directory.Values.Where(
dir => ((dir.SubDir == true && DB.Directory.GetPath(dir.DirectoryId).ToLower().CompareTo(shortcutDir) == 0) 
|| (dir.SubDir == false && shortcutDir.StartsWith(DB.Directory.GetPath(dir.DirectoryId).ToLower())))).ToList();
                    // Fallback: a directory whose AllPaths contains the shortcut directory,
                    // compared case-insensitively.
                    if (matchingDirs == null || !matchingDirs.Any())
                    {
                        matchingDirs = DB.Directory.Values.Where(dir =>
                            dir.AllPaths != null && dir.AllPaths.Any(item =>
                                item.Equals(shortcutDir, StringComparison.InvariantCultureIgnoreCase))).ToList();
                    }

                    if (matchingDirs != null && matchingDirs.Any())
                    {
                        // When several directories match, the first one in DB.Directory.Values
                        // order wins.
                        dirId = matchingDirs.FirstOrDefault().DirectoryId;
                    }
                    else
                    {
                        // When nothing matches, a directory is created. It is built from the
                        // captured DirInfo when that carries an id, otherwise from the plain
                        // directory path.
                        dirId = !string.IsNullOrEmpty(shortcutInfo.DirInfo.DirectoryId)
                            ? DB.Directory.AddDir(shortcutInfo.DirInfo)
                            : DB.Directory.AddRecord(shortcutInfo.Directory);
                    }

                    // An empty working directory leaves workDirId as NULL, and it is replaced by
                    // the shortcut directory further down.
                    if (!string.IsNullOrEmpty(shortcutInfo.WorkingDirectory))
                    {
                        workDirId = GetOrCreateWorkDirId(shortcutInfo.WorkingDirectory, shortcutInfo.Name);
                    }

                    // The key is derived from the shortcut name without its extension and made
                    // unique against existing keys.
                    var id = NewUniqueKey(FileSystemHelper.GetFileNameWithoutExtension(shortcutInfo.Name));
                    var iconIndex = shortcutInfo.IconIndex;
                    Identifier componentId;

                    // A null or empty Arguments value becomes an empty string, so Formatted never
                    // receives null here.
                    var arguments = (shortcutInfo.Arguments != null && !string.IsNullOrEmpty(shortcutInfo.Arguments))
                                        ? shortcutInfo.Arguments
                                        : string.Empty;

                    var showIcon = true;

                    var iconId = Identifier.NULL;

                    // Extracted icons are expected at <snapshot folder>\ico_files\<shortcut
                    // name>.ico. An Icon record already pointing there is found by a
                    // case-insensitive path comparison.
                    var iconDir = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "ico_files");
                    var iconName = FileSystemHelper.GetFileNameWithoutExtension(shortcutInfo.Name) + ".ico";
                    var iconPath = ZlpPathHelper.Combine(iconDir, iconName);
                    var icon = DB.Icon.Values.FirstOrDefault(ico => ico.IconPath.ToLower().CompareTo(iconPath.ToLower()) == 0);
                    // Without an Icon value in the captured data, the record's Icon_ column is
                    // written as null.
                    if (string.IsNullOrEmpty(shortcutInfo.Icon))
                    {
                        showIcon = false;
                    }
                    else
                    {
                        if (icon == null)
                        {
                            // A pre-extracted icon file is preferred when it exists. Because the
                            // record then points at that icon file, the index is reset to 0.
                            if (!string.IsNullOrEmpty(shortcutInfo.ExtraxtedIconPath) && System.IO.File.Exists(shortcutInfo.ExtraxtedIconPath))
                            {
                                iconId = DB.Icon.AddRecord(shortcutInfo.ExtraxtedIconPath);
                                iconIndex = 0;
                            }
                            else
                            {
                                // The ico_files folder must exist before extraction writes the
                                // .ico file into it.
                                if(!ZlpIOHelper.DirectoryExists(iconDir))
                                    ZlpIOHelper.CreateDirectory(iconDir);

                                // Extracts the icon from the .lnk file itself. When the call
                                // returns false, iconId stays NULL and the record's icon stays
                                // NULL.
                                if (Win32Api.ShortcutIconGet(ZlpPathHelper.Combine(shortcutInfo.Directory, shortcutInfo.Name), iconPath))
                                {
                                    iconId = DB.Icon.AddRecord(iconPath);
                                    iconIndex = 0;
                                }
                            }

                            // The first icon created this way also becomes ARPPRODUCTICON, but
                            // only while that property is still unset.
                            if (iconId != Identifier.NULL && !DB.Property.TryGetValue(new Identifier("ARPPRODUCTICON", false), out _))
                                DB.Property.AddRecord(new Identifier("ARPPRODUCTICON", false), iconId.ToString());
                        }
                        else
                        {
                            // An existing Icon record is reused. Its stored index is kept unless
                            // the icon path is an .ico file, in which case it becomes 0.
                            iconId = icon.Name;
                            if (icon.IconPath.ToLower().EndsWith(".ico"))
                                iconIndex = 0;
                        }
                    }

                    var name = ShortNamesHelper.GetComplexFileName(FileSystemHelper.GetFileNameWithoutExtension(shortcutInfo.Name), shortcutInfo.Directory);
                    // This call must come before the record is built. For advertised targets on
                    // registry-keypath components it sets shortcutInfo.IsAdv to false, and the
                    // record constructor reads that flag.
                    var target = GetOrCreateShortcutTarget(shortcutInfo, out componentId);

                    // With no working directory, the shortcut's own directory is used; an
                    // empty-string directory id becomes null.
                    if (workDirId == Identifier.NULL)
                    {
                        workDirId = dirId == new Identifier(string.Empty, false) ? null : dirId;
                    }

                    // Argument order matches the constructor call in Parse. The executable name
                    // fills the Description column and Hotkey is left null.
                    var shortcutRecord = new ShortcutRecord(
                        id,
                        dirId,
                        name,
                        componentId,
                        new MSILayer.ColumnDataTypes.Shortcut(target),
                        new Formatted(arguments),
                        shortcutInfo.ExeName,
                        null,
                        showIcon ? iconId : null,
                        iconIndex,
                        shortcutInfo.ShowCmd,
                        workDirId,
                        shortcutInfo.IsAdv);

                    DB.Shortcut.Add(id, shortcutRecord);
                }
            }

            watch.Stop();

            Logger.Log(LogLevel.Info, PerfomanceTag.GetCompletedTag("[FillTable]", watch.Elapsed, "Table: " + TableName));
        }

        #endregion

        public override string TableName
        {
            get
            {
                return "Shortcut";
            }
        }

        /// <summary>
        /// Captured shortcut data consumed by Fill; it is not assigned anywhere in this class.
        /// </summary>
        protected IEnumerable<ShortCutInfo> Shortcuts;

        /// <summary>
        /// Loads every row of the package's "shortcut" table into this table and marks each one as
        /// a Transform record. A package without that table leaves the table unchanged.
        /// </summary>
        public void Parse(MsiParsed msi)
        {
            var table = msi.Msi.GetTable("shortcut");
            if (table == null) return;

            foreach (MsiDataModel.MsiRow row in table.Rows)
            {
                string tmpShortcut;
                string directory;
                string name;
                string component;
                string target;
                string arguments;
                string description;
                int? hotkey;
                string icon;
                int? iconIndex;
                int? showCmd;
                string workingDirectory;

                // A missing column surfaces as KeyNotFoundException and is rethrown as
                // MsiColumnNotFoundException naming the package file and table.
                try
                {
                    tmpShortcut = row["Shortcut"] as string;
                    directory = row["Directory_"] as string;
                    name = row["Name"] as string;
                    component = row["Component_"] as string;
                    target = row["Target"] as string;
                    arguments = row["Arguments"] as string;
                    description = row["Description"] as string;
                    hotkey = row.GetNullableInteger(table.Columns["Hotkey"]);
                    icon = row["Icon_"] as string;
                    iconIndex = row.GetNullableInteger(table.Columns["IconIndex"]);
                    showCmd = row.GetNullableInteger(table.Columns["ShowCmd"]);
                    workingDirectory = row["WkDir"] as string;
                }
                catch (KeyNotFoundException ke)
                {
                    throw new MsiColumnNotFoundException(
                        msi.Msi.FileName,
                        TableName,
                        string.Empty,
                        "Table Shortcut does not contains all necessary columns.", ke);
                }

                var shortcut = new Identifier(tmpShortcut, true);
                // A shortcut is treated as advertised when its Target is a key of the Feature
                // table. DB.Feature must therefore be populated before Parse runs, otherwise every
                // row is read as non-advertised.
                var isAdv = DB.Feature.ContainsKey(target ?? string.Empty);

                // Assigning through the indexer means a repeated Shortcut key overwrites the
                // earlier row.
                this[shortcut] = new ShortcutRecord(
                    shortcut,
                    directory,
                    new Filename(name, true),
                    component,
                    new MSILayer.ColumnDataTypes.Shortcut(target),
                    new Formatted(arguments),
                    description,
                    hotkey,
                    icon,
                    iconIndex,
                    showCmd.HasValue ? (ShortCutShowCmd?)showCmd.Value : null,
                    workingDirectory,
                    isAdv) { PersistAction = RecordAction.Transform };
            }
        }

        /// <summary>
        /// Returns true whenever a matching record exists. The record is marked Remove only when
        /// UpdateFiles is applied; otherwise it stays untouched and true is still returned. An
        /// empty directory or name throws.
        /// </summary>
        public bool TryDeleteShortcut(string directory, string name)
        {
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentException("Can't be null or empty", "directory");
            }

            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            var shortcut = FirstOrDefault(directory, name);
            if (shortcut == null)
            {
                return false;
            }

            if (!DB.IsOptionApplied(TransformUpdate.UpdateFiles))
            {
                return true;
            }

            shortcut.PersistAction = RecordAction.Remove;
            return true;
        }

        public ShortcutRecord FirstOrDefault(ShortCutInfo shortcutInfo)
        {
            return FirstOrDefault(shortcutInfo.Directory, shortcutInfo.Name);
        }

        /// <summary>
        /// Finds a record by directory path and .lnk file name. A name with any extension other
        /// than .lnk returns null. The extension is then stripped, so "App.lnk" is compared as
        /// "App".
        /// </summary>
        public ShortcutRecord FirstOrDefault(string directory, string name)
        {
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentException("Can't be null or empty", "directory");
            }

            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            var extension = ZlpPathHelper.GetExtension(name);
            if (!string.IsNullOrEmpty(extension) && !extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            name = FileSystemHelper.GetFileNameWithoutExtension(name);

            // Directory records without AllPaths are matched on Path, others on any of their
            // AllPaths, case-insensitively. Only the first matching directory is searched for the
            // shortcut.
            var existedDirectory = DB.Directory.Values.FirstOrDefault(item => item.AllPaths == null
                ? item.Path.Equals(directory, StringComparison.OrdinalIgnoreCase)
                : item.AllPaths.Any(path => path.Equals(directory, StringComparison.OrdinalIgnoreCase)));

            if (existedDirectory == null)
            {
                return null;
            }

            // Names are compared case-sensitively against the long name when one exists, otherwise
            // against the short name.
            return Values.FirstOrDefault(
                item => item.Directory == existedDirectory.DirectoryId &&
                        (!string.IsNullOrEmpty(item.Name.Long)
                             ? item.Name.Long.Equals(name)
                             : item.Name.Short.Equals(name)));
        }

        /// <summary>
        /// Applies the captured values to an existing record. Each helper sets PersistAction to
        /// Update only when it actually changes a column.
        /// </summary>
        public void UpdateShortcut(ShortcutRecord existedShotcut, ShortCutInfo newInfo)
        {
            UpdateShortcutArgument(existedShotcut, newInfo.Arguments);
            UpdateShortcutDescription(existedShotcut, string.Empty);
            UpdateShortcutShowCmd(existedShotcut, newInfo.ShowCmd);
            UpdateShortcutWkDir(existedShotcut, newInfo.WorkingDirectory);

            UpdateShortcutTarget(existedShotcut, newInfo);
        }

        private void UpdateShortcutArgument(ShortcutRecord existedShotcut, string newArgs) {
            // Arguments change only when the record already has non-empty arguments that differ
            // case-insensitively. A record with empty arguments keeps them empty.
            if (!string.IsNullOrEmpty(existedShotcut.Arguments.ToString()) && !existedShotcut.Arguments.ToString().Equals(newArgs, StringComparison.OrdinalIgnoreCase)) {
                existedShotcut.Arguments = new Formatted(newArgs);
                existedShotcut.PersistAction = RecordAction.Update;
            }
        }

        private void UpdateShortcutShowCmd(ShortcutRecord existedShotcut, ShortCutShowCmd newShowCmd) {
            // A null ShowCmd is treated as equal to MsiShowNormal, so that pair causes no update.
            if (!existedShotcut.ShowCmd.HasValue && newShowCmd == ShortCutShowCmd.MsiShowNormal) {
                return;
            }

            if (existedShotcut.ShowCmd != newShowCmd) {
                existedShotcut.ShowCmd = newShowCmd;
                existedShotcut.PersistAction = RecordAction.Update;
            }
        }

        private void UpdateShortcutDescription(ShortcutRecord existedShotcut, string newDescription)
        {
         
        }

        private void UpdateShortcutWkDir(ShortcutRecord existedShotcut, string newWkDir)
        {
            // ResolveShortcutWorkDir throws when WkDir is null. No update happens if any resolved
            // path equals the new working directory case-insensitively.
            if (ResolveShortcutWorkDir(existedShotcut.WkDir).Any(item => item.Equals(newWkDir, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // Either reuses a property or directory that already resolves to this path, or creates
            // one.
            var workDirId = GetOrCreateWorkDirId(newWkDir, existedShotcut.Name.PathName);
            existedShotcut.WkDir = workDirId;
            existedShotcut.PersistAction = RecordAction.Update;
        }

        private void UpdateShortcutTarget(ShortcutRecord existedShotcut, ShortCutInfo newInfo)
        {
            // The new target is ExePath and ExeName joined with a backslash, which matches how
            // GetOrCreateShortcutTarget builds its lookup path.
            var newTarget = newInfo.ExePath + "\\" + newInfo.ExeName;
            var existedShortcutPaths = ResolveShortcutTarget(existedShotcut);

            // An unresolvable stored target, such as a registry keypath component or an unknown
            // formatted value, leaves the record unchanged.
            if (existedShortcutPaths == null)
            {
                return;
            }

            if (existedShortcutPaths.Any(item => item.Equals(newTarget, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            Identifier componentId;
            // Rebuilding the target can also change the component, so both columns are replaced
            // together.
            var target = GetOrCreateShortcutTarget(newInfo, out componentId);

            existedShotcut.Target = new MSILayer.ColumnDataTypes.Shortcut(target);
            existedShotcut.Component = componentId;
            existedShotcut.PersistAction = RecordAction.Update;
        }

        /// <summary>
        /// Returns the Target column text and sets the owning component. Found files yield a
        /// feature name (advertised) or a "[#file]" reference (non-advertised). Unknown files yield
        /// the raw path or a property reference.
        /// </summary>
        private string GetOrCreateShortcutTarget(ShortCutInfo shortcut, out Identifier componentId)
        {
            var targetPath = shortcut.ExePath + "\\" + shortcut.ExeName;
            // The File table is searched by SetPath case-insensitively. With no match, the default
            // pair's Value is null.
            var file = DB.File.FirstOrDefault(item => targetPath.Equals(item.Value.SetPath, StringComparison.OrdinalIgnoreCase)).Value;
            if (file != null)
            {
                componentId = file.Component_;
                if (shortcut.IsAdv)
                {
                    // An advertised shortcut's target must be the key file of its component. When
                    // a "_Files" component has a different file keypath, the file is moved into a
                    // new component of its own, keyed by itself, in the old component's feature.
                    if (componentId.ToString().EndsWith("_Files") &&
                        !DB.Component[componentId].Attributes.IsAttributeSet(ComponentAttributes.RegistryKeyPath) &&
                        !DB.Component[componentId].KeyPath.Equals(file.File))
                    {
                        var oldComponent = DB.Component[componentId];
                        var oldFeatureComponent = DB.FeatureComponent[componentId];

                        componentId = DB.Component.AddRecord(file.File.ToString(), oldComponent.Directory, file.File);
                        file.Component_ = componentId;

                        DB.FeatureComponent.AddRecord(oldFeatureComponent.Feature, componentId);
                    }

                    // Registry keypath components cannot serve an advertised target. The path is
                    // rewritten with environment variables using the first targetconfig of the
                    // diff file, and the shortcut becomes non-advertised with a property target.
                    if (DB.Component[componentId].Attributes.IsAttributeSet(ComponentAttributes.RegistryKeyPath))
                    {
                        var isTargetChanged = false;
                        var diffFilePath = GeneralConfiguration.DiffFileLocation;
                        var doc = XDocument.Load(diffFilePath);
                        var serializer = new TSerializer<MachineConfiguration>();
                        var machineConfiguration = serializer.GetObjModel(doc.Descendants("targetconfig").First());
                        var newTargetPath = PathParser.SetEnvToPath(targetPath, ref isTargetChanged, true, false, machineConfiguration);
                        shortcut.IsAdv = false;

                        return GetOrCreateProperty(shortcut, newTargetPath);
                    }

                    // Advertised targets store the feature name of the component.
                    return DB.FeatureComponent[componentId].Feature.ToString();
                }

                // Non-advertised shortcuts are moved to the current-user component with the same
                // 64-bit attribute as the file's component.
                componentId = DB.Component.GetCurentUserComponent(DB.Component[componentId].Attributes.IsAttributeSet(ComponentAttributes.SixtyFourBit));

                return PathParser.CorrectsKeys("[#" + file.File + "]", componentId);
            }
            else
            {
                Logger.Log(LogLevel.Warning, "'{3}': {0}: '{1}\\{2}'", Messages.GetText("NON_SOURCE_FILE"), shortcut.ExePath, shortcut.ExeName, shortcut.Name);

                // Targets not found in the File table get the current-user component under
                // AddFiles, otherwise the first component key, which is null when the table is
                // empty.
                componentId = DB.IsOptionApplied(TransformUpdate.AddFiles)
                                  ? DB.Component.GetCurentUserComponent(false)
                                  : DB.Component.Keys.FirstOrDefault();

                // Without the Properties option the literal path is written as the target.
                if (!DB.IsOptionApplied(TransformUpdate.Properties))
                {
                    return targetPath;
                }

                return GetOrCreateProperty(shortcut, targetPath);
            }
        }

        /// <summary>
        /// Reuses the first property whose value equals the path case-sensitively, otherwise
        /// creates one with suffix TRG. Returns the formatted reference "[ID]".
        /// </summary>
        private string GetOrCreateProperty(ShortCutInfo shortcut, string targetPath)
        {
            Identifier propertyId;
            var existProperty = DB.Property.ToList().Find(
    item => item.Value.Value.Equals(targetPath));
            // List.Find returns a default pair when nothing matches, so a null Key means not
            // found.
            if (existProperty.Key == null)
            {
                propertyId = AddPropertyWithPath(shortcut.Name, targetPath, "TRG");
            }
            else
            {
                propertyId = existProperty.Key;
            }

            return "[" + propertyId + "]";
        }

        /// <summary>
        /// Builds an uppercase property id from the profile prefix, ProductName, a unique key from
        /// the file name and the suffix. For example, prefix "P", product "X", key "Tool" and
        /// suffix "TRG" give "PX_TOOL_TRG".
        /// </summary>
        private Identifier AddPropertyWithPath(string fileName, string targetPath, string suffix)
        {
            const int MAX_PROPERTY_ID_LENGTH = 72;

            var name = string.Format("{0}{1}_{2}_{3}",
                                     ProfileConfiguration.CurrentProfile.AppSettingsPrefix,
                                     DB.Property["ProductName"].Value,
                                     NewUniqueKey(FileSystemHelper.GetFileNameWithoutExtension(fileName)),
                                     suffix).ToUpper();
            // Ids longer than 72 characters are cut to 70 before being made unique. An
            // 80-character name becomes 70, and the suffix may be lost in the cut.
            if (name.Length > MAX_PROPERTY_ID_LENGTH)
            {
                name = name.Substring(0, MAX_PROPERTY_ID_LENGTH - 2);
            }

            var propertyId = DB.Property.GetUniqueIdentifier(name);
            DB.Property.AddRecord(propertyId, targetPath);

            return propertyId;
        }

        /// <summary>
        /// Returns candidate full paths of a record's target, or null when it cannot be resolved.
        /// Records marked Remove are ignored throughout.
        /// </summary>
        private IEnumerable<string> ResolveShortcutTarget(ShortcutRecord shortcut)
        {
            if (shortcut.IsAdv)
            {
                return ResolveAdvertisedShortcutTarget(shortcut);
            }

            return ResolveNonAdvertisedShortcutTarget(shortcut);
        }

        private IEnumerable<string> ResolveNonAdvertisedShortcutTarget(ShortcutRecord shortcut)
        {
            var target = shortcut.Target.ToString();
            if (target.StartsWith("[#"))
            {

                // Trim strips any of '[', '#' and ']' from both ends, so "[#File1]" gives "File1".
                var fileId = target.Trim("[#]".ToCharArray());
                var file = DB.File.Values.FirstOrDefault(
                    item => item.PersistAction != RecordAction.Remove && item.File == fileId);
                if (file == null)
                {
                    return null;
                }

                var component =
                    DB.Component.Values.FirstOrDefault(
                        item => item.PersistAction != RecordAction.Remove && item.Component == file.Component_);
                if (component == null)
                {
                    return null;
                }

                var directory =
                    DB.Directory.Values.FirstOrDefault(
                        item => item.PersistAction != RecordAction.Remove && item.DirectoryId == component.Directory);
                if (directory == null)
                {
                    return null;
                }

                var fileName = string.IsNullOrEmpty(file.FileName.Long) ? file.FileName.Short : file.FileName.Long;
                // One candidate is produced per directory path, because a directory record can map
                // to several paths.
                return directory.AllPaths.Select(dir => dir + "\\" + fileName).ToList();
            }

            // Any other bracketed target is taken as a property reference, and its value is the
            // only candidate path.
            if (target.StartsWith("["))
            {
                var propertyId = target.Trim("[]".ToCharArray());
                var property =
                    DB.Property.Values.FirstOrDefault(
                        item => item.PersistAction != RecordAction.Remove && item.Property == propertyId);

                if (property == null)
                {
                    return null;
                }

                return new List<string> { property.Value };
            }

            // Plain text targets are not resolved, so callers skip updating them.
            return null;
        }

        /// <summary>
        /// Resolves an advertised shortcut through its component's key file and directory.
        /// </summary>
        private IEnumerable<string> ResolveAdvertisedShortcutTarget(ShortcutRecord shortcut)
        {
            var component =
                DB.Component.Values.FirstOrDefault(
                    item => item.PersistAction != RecordAction.Remove && item.Component == shortcut.Component);
            if (component == null)
            {
                return null;
            }

            // Registry and ODBC keypaths do not name a file, so these components resolve to null.
            if ((component.Attributes & ComponentAttributes.RegistryKeyPath) == ComponentAttributes.RegistryKeyPath ||
                (component.Attributes & ComponentAttributes.OdbcDataSource) == ComponentAttributes.OdbcDataSource)
            {
                return null;
            }

            var file = DB.File.Values.FirstOrDefault(
                item => item.PersistAction != RecordAction.Remove && item.File == component.KeyPath);
            if (file == null)
            {
                return null;
            }

            var directory =
                DB.Directory.Values.FirstOrDefault(
                    item => item.PersistAction != RecordAction.Remove && item.DirectoryId == component.Directory);
            if (directory == null)
            {
                return null;
            }

            var fileName = string.IsNullOrEmpty(file.FileName.Long) ? file.FileName.Short : file.FileName.Long;
            return directory.AllPaths.Select(dir => dir + "\\" + fileName).ToList();
        }

        /// <summary>
        /// Returns the id to store in WkDir. The lookup order is a property holding the path, a new
        /// WKD property for UNC paths, a matching directory, and finally a new virtual directory.
        /// </summary>
        private Identifier GetOrCreateWorkDirId(string newWkDir, string shortcutName)
        {
            var workDirProperty = DB.Property.Values.FirstOrDefault(
                item => item.Value.Equals(newWkDir, StringComparison.OrdinalIgnoreCase) &&
                    !(item.PersistAction == RecordAction.Remove));

            if (workDirProperty != null)
            {
                return workDirProperty.Property;
            }

            // UNC paths starting with two backslashes are always stored as properties, never as
            // directories.
            if (newWkDir.StartsWith("\\\\"))
            {
                return AddPropertyWithPath(shortcutName, newWkDir, "WKD");
            }

            var workingDir = DB.Directory.Values.FirstOrDefault(
                dir =>
                {
                    // Uses the same matching rule as Fill: exact path for SubDir directories,
                    // prefix for the others, here case-insensitive across AllPaths.
                    if ((dir.SubDir && dir.AllPaths.Any(item => item.Equals(newWkDir, StringComparison.OrdinalIgnoreCase)))
                        || (!dir.SubDir && dir.AllPaths.Any(item => newWkDir.StartsWith(item, StringComparison.OrdinalIgnoreCase))
                        && dir.PersistAction != RecordAction.Remove))
                    {
                        return true;
                    }
                    return false;
                });

            if (workingDir != null)
            {
                return workingDir.DirectoryId;
            }

            return DB.Directory.AddVirtDir(newWkDir);
        }

        /// <summary>
        /// Returns the paths a WkDir id stands for, checking properties before directories. An id
        /// found in neither, or marked Remove, yields an empty list, while a null id throws.
        /// </summary>
        private IEnumerable<string> ResolveShortcutWorkDir(Identifier workDirId)
        {
            if (workDirId == null)
            {
                throw new ArgumentNullException("workDirId");
            }

            if (DB.Property.ContainsKey(workDirId) && DB.Property[workDirId].PersistAction != RecordAction.Remove)
            {
                return new List<string> { DB.Property[workDirId].Value };
            }

            if (DB.Directory.ContainsKey(workDirId) && DB.Directory[workDirId].PersistAction != RecordAction.Remove)
            {
                return DB.Directory[workDirId].AllPaths;
            }

            return new List<string>();
        }

        /// <summary>
        /// Each enabled exclusion flag rejects the shortcut when CheckShortcutRegExp returns false
        /// for the .lnk path. With no flags enabled, every shortcut is allowed.
        /// </summary>
        private static bool IsShortcutAllowed(string lnkPath, string exePath, bool isAdv)
        {
            if (ProfileConfiguration.CurrentProfile.IsExcludeDesktopShortcuts &&
                !ProfileConfiguration.CurrentProfile.CheckShortcutRegExp(AppliedToTypeForShotcuts.Desktop, lnkPath))
            {
                return false;
            }

            if (ProfileConfiguration.CurrentProfile.IsExcludeQuickLaunchShortcuts &&
                !ProfileConfiguration.CurrentProfile.CheckShortcutRegExp(AppliedToTypeForShotcuts.QuickLaunch, lnkPath))
            {
                return false;
            }

            if (ProfileConfiguration.CurrentProfile.IsExcludeUninstallShortcuts &&
                !ProfileConfiguration.CurrentProfile.CheckShortcutRegExp(AppliedToTypeForShotcuts.Uninstall, lnkPath))
            {
                return false;
            }

            return true;
        }
    }
}
