/*
 * Builds rows of the Windows Installer RemoveFile table from parsed directory and file data, given
 * as XElement nodes or DirInfo objects. Each add path first makes sure the target directory is in
 * DB.Directory, adding it when missing, and only then creates the record. Records that get no
 * explicit component share one component, created lazily by
 * SetOneComponentForAllRemoveFilesRecords and guarded by the
 * isOneComponentForAllRemoveFilesRecords flag. A row with an empty file name stands for removing
 * the directory itself, and the directory-adding methods reuse or skip a directory that already
 * has such a row. The DeleteFile overloads work the other way round: they drop a pending shortcut
 * or File-table insert that matches a directory and file path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Linq;

using BusinessLayer.Configurations;
using BusinessLayer.Tables.Core.Directory;
using static BusinessLayer.Tables.FileSystem.File;

using DataLayer;
using static DataLayer.DataHelper;

using MSILayer.ColumnDataTypes;

using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.FileSystem.RemoveFile
{

    /// <inheritdoc />
    /// <summary>
    /// Manager of RemoveFile table
    /// </summary>
    internal abstract class RemoveFileBase : IdentifierTable<RemoveFileRecord>
    {

        /// <summary>
        /// Maps profile paths written with environment variables to standard Windows Installer
        /// folder property names, for example %APPDATA% to AppDataFolder.
        /// </summary>
        private static readonly Dictionary<string, string> _userDirs = new Dictionary<string, string>
        {
            {"%USERPROFILE%\\PrintHood", "PrintHoodFolder"},
            {"%USERPROFILE%\\Local Settings", "LocalAppDataFolder"},
            {"%APPDATA%", "AppDataFolder"},
            {"%TEMP%", "TempFolder"},
            {"%USERPROFILE%\\Desktop", "DesktopFolder"},
            {"%USERPROFILE%\\Favorites", "FavoritesFolder"},
            {"%USERPROFILE%\\My Pictures", "MyPicturesFolder"},
            {"%USERPROFILE%\\NetHood", "NetHoodFolder"},
            {"%USERPROFILE%\\My Documents", "PersonalFolder"},
            {"%USERPROFILE%\\Recent", "RecentFolder"},
            {"%USERPROFILE%\\SendTo", "SendToFolder"}
        };
        /// <summary>
        /// Matches the characters that are not allowed in an 8.3 short name: plus, comma,
        /// semicolon, equals, square brackets, space and dot.
        /// </summary>
        private static readonly Regex ShortNameInvalidCharsRe = new Regex("[+,;=\\[\\] .]");
        /// <summary>
        /// Holds only a base name until SetOneComponentForAllRemoveFilesRecords replaces it with a
        /// unique key, which then becomes the Component_ of every record added without an explicit
        /// component.
        /// </summary>
        private Identifier removeFileComponent = new Identifier("RemoveFile_Component", false);
        private bool isOneComponentForAllRemoveFilesRecords;

        public override string TableName => "RemoveFile";

        /// <summary>
        /// Returns the key of the directory-removal row for directoryId. If that row does not exist
        /// yet, it creates one with an empty file name and the PRF_RMV_DIRECTORY_UNINSTALL mode.
        /// </summary>
        public Identifier AddRecord(
            string fromName,
            Identifier componentId,
            Identifier directoryId)
        {
            // The shared component is needed only when the caller passes none, and it is built at
            // most once per instance.
            if (componentId == null && !isOneComponentForAllRemoveFilesRecords)
                this.SetOneComponentForAllRemoveFilesRecords();
            Identifier uniqueKey = this.NewUniqueKey(fromName);
            // A row for the same directory with an empty FileName already marks that directory for
            // removal, so the first such row is reused instead of adding a duplicate.
            IEnumerable<RemoveFileRecord> existingRecords = this.Values.Where<RemoveFileRecord>(d => d.DirProperty == directoryId && string.IsNullOrEmpty(d.FileName.ToString()));
            if (existingRecords.Any<RemoveFileRecord>())
                uniqueKey = existingRecords.FirstOrDefault<RemoveFileRecord>().FileKey;
            else
                this[uniqueKey] = new RemoveFileRecord(uniqueKey, componentId ?? this.removeFileComponent, new Filename(string.Empty, false), directoryId, RemoveFileInstallMode.PRF_RMV_DIRECTORY_UNINSTALL);
            return uniqueKey;
        }

        /// <summary>
        /// Requires both elements along with the file's name attribute and the directory's FullPath
        /// attribute. The shortcut table is tried first, and because of the short-circuit the File
        /// table is searched only when no shortcut was deleted.
        /// </summary>
        protected bool DeleteFile(XElement dir, XElement file)
        {
            if (file == null)
                throw new ArgumentNullException(nameof(file));
            if (dir == null)
                throw new ArgumentNullException(nameof(dir));
            if (file.Attribute("name") == null)
                throw new ArgumentException("file must have 'name' attribute", nameof(file));
            if (dir.Attribute("FullPath") == null)
                throw new ArgumentException("dir must have 'FullPath' attribute", nameof(dir));
            string fileName = file.Attribute("name").Value;
            string fullDirPath = dir.Attribute("FullPath").Value;
            return DB.Shortcut.TryDeleteShortcut(fullDirPath, fileName) || this.DeleteFile(fullDirPath, fileName);
        }

        protected bool DeleteFile(string dir, string file)
        {
            // For example, dir "C:\App" and file "a.txt" give "C:\App\a.txt". This is compared
            // without regard to case against the SetPath of File records that are pending
            // insertion.
            string destinationPath = dir + "\\" + file;
            KeyValuePair<Identifier, FileRecord> keyValuePair = DB.File.FirstOrDefault<KeyValuePair<Identifier, FileRecord>>(item => item.Value.PersistAction == RecordAction.Insert && item.Value.SetPath.Equals(destinationPath, StringComparison.InvariantCultureIgnoreCase));
            // The default KeyValuePair returned when nothing matches has a null Value, so false
            // means no pending file was found.
            if (keyValuePair.Value == null)
                return false;
            // Without the UpdateFiles option the match is still reported as found, but the File
            // record is left in place.
            if (!DB.IsOptionApplied(TransformUpdate.UpdateFiles))
                return true;
            DB.File.DeleteFile(keyValuePair.Value);
            return true;
        }


        /// <summary>
        /// For each DirInfo, makes sure the directory exists and adds a directory-removal row
        /// unless that directory already has one.
        /// </summary>
        protected void AddPersedDirs(IEnumerable<DirInfo> dirs)
        {
            Filename emptyFileName = new Filename(string.Empty, false);
            foreach (DirInfo dir in dirs)
            {
                string dirId = dir.DirectoryId;
                Identifier directoryId = new Identifier(dirId, false);
                if (!DB.Directory.ContainsKey(directoryId))
                    directoryId = DB.Directory.AddDir(dirId, dir.DirectoryParent, dir.DefDir, dir.Path, dir.PerUser, dir.PropertyName, dir.PropertyValue, dir.Files, dir.DirCustomAction, dir.CompAttr, dir.IsMsiDir);
                if (this.Values.Count<RemoveFileRecord>(d => d.DirProperty == directoryId && string.IsNullOrEmpty(d.FileName.ToString())) <= 0)
                {
                    string keyName = dirId;
                    // Long keys are cut to their first 70 characters, so a 75-character id keeps
                    // 70 while a 72-character id stays whole.
                    if (keyName.Length > 72)
                        keyName = keyName.Substring(0, 70);
                    if (!this.isOneComponentForAllRemoveFilesRecords)
                        this.SetOneComponentForAllRemoveFilesRecords();
                    RemoveFileRecord removeFileRecord = new RemoveFileRecord(this.NewUniqueKey(keyName), this.removeFileComponent, emptyFileName, directoryId, dirId == null ? RemoveFileInstallMode.PRF_RMV_FILE_UNINSTALL : RemoveFileInstallMode.PRF_RMV_DIRECTORY_UNINSTALL);
                    this[removeFileRecord.FileKey] = removeFileRecord;
                }
            }
        }

        /// <summary>
        /// Reads the name and Directory_id attributes without null checks. Directory_Parent,
        /// DefaultDir and FullPath are read only when the directory is not yet in DB.Directory.
        /// </summary>
        protected void AddFile(XElement dir, XElement file)
        {
            string fileName = file.Attribute("name").Value;
            bool perUser = dir.Attribute("PerUser") != null && dir.Attribute("PerUser").Value != "0";
            Identifier directoryId = new Identifier(dir.Attribute("Directory_id").Value, false);
            if (!DB.Directory.ContainsKey(directoryId))
            {
                string propertyName = dir.Attribute("PropertyName") == null ? string.Empty : dir.Attribute("PropertyName").Value;
                string propertyValue = dir.Attribute("PropertyValue") == null ? string.Empty : dir.Attribute("PropertyValue").Value;
                bool isMsiDir = dir.Attribute("msi_dir") != null && dir.Attribute("msi_dir").Value == "1";
                // Convert.ToInt16 throws when CompAttr is not a number or falls outside -32768 to
                // 32767.
                int compAttr = dir.Attribute("CompAttr") != null ? Convert.ToInt16(dir.Attribute("CompAttr").Value) : 0;
                directoryId = DB.Directory.AddDir(dir.Attribute("Directory_id").Value, dir.Attribute("Directory_Parent").Value, dir.Attribute("DefaultDir").Value, dir.Attribute("FullPath").Value, perUser, propertyName, propertyValue, null, new CustomActionStruct(), compAttr, isMsiDir);
            }
            // Builds the Filename value for the FileName column from the file name and the
            // directory id.
            Filename complexFileName = ShortNamesHelper.GetComplexFileName(fileName, (string)directoryId);
            string keyName = fileName;
            if (keyName.Length > 72)
                keyName = keyName.Substring(0, 70);
            if (!this.isOneComponentForAllRemoveFilesRecords)
                this.SetOneComponentForAllRemoveFilesRecords();
            // An si attribute equal to "1" selects PRF_RMV_FILE_UNINSTALL, while any other value
            // or a missing attribute gives PRF_RMV_DIRECTORY_UNINSTALL.
            RemoveFileRecord removeFileRecord = new RemoveFileRecord(this.NewUniqueKey(keyName), this.removeFileComponent, complexFileName, directoryId, file.Attribute("si") != null && file.Attribute("si").Value == "1" ? RemoveFileInstallMode.PRF_RMV_FILE_UNINSTALL : RemoveFileInstallMode.PRF_RMV_DIRECTORY_UNINSTALL);
            this[removeFileRecord.FileKey] = removeFileRecord;
        }

        /// <summary>
        /// Adds a directory-removal row for a directory element. PerUser set to "0" or left out
        /// counts as per-machine, and any other value counts as per-user.
        /// </summary>
        protected void AddEmptyDir(XElement dir)
        {
            Filename emptyFileName = new Filename(string.Empty, false);
            int perUser = dir.Attribute("PerUser") == null ? 0 : (dir.Attribute("PerUser").Value != "0" ? 1 : 0);
            Identifier directoryId = new Identifier(dir.Attribute("Directory_id").Value, false);
            // With the profile setting on, per-user directories are skipped before anything is
            // added, so neither a Directory row nor a RemoveFile row is created for them.
            if (perUser != 0 && ProfileConfiguration.CurrentProfile.ExcludeUserFolderFromRemoveFileTable)
                return;
            if (!DB.Directory.ContainsKey(directoryId))
            {
                string propertyName = dir.Attribute("PropertyName") == null ? string.Empty : dir.Attribute("PropertyName").Value;
                string propertyValue = dir.Attribute("PropertyValue") == null ? string.Empty : dir.Attribute("PropertyValue").Value;
                bool isMsiDir = dir.Attribute("msi_dir") != null && dir.Attribute("msi_dir").Value == "1";
                int compAttr = dir.Attribute("CompAttr") != null ? Convert.ToInt16(dir.Attribute("CompAttr").Value) : 0;
                directoryId = DB.Directory.AddDir(dir.Attribute("Directory_id").Value, dir.Attribute("Directory_Parent").Value, dir.Attribute("DefaultDir").Value, dir.Attribute("FullPath").Value, perUser != 0, propertyName, propertyValue, null, new CustomActionStruct(), compAttr, isMsiDir);
            }
            // The directory is still added above even when a removal row already exists, so only
            // the duplicate RemoveFile row is avoided.
            if (this.Values.Where<RemoveFileRecord>(d => d.DirProperty == directoryId && string.IsNullOrEmpty(d.FileName.ToString())).Count<RemoveFileRecord>() > 0)
                return;
            string perUserDirectoryId = null;
            // The per-user flag is carried in perUserDirectoryId. Per-user folders get directory removal, and
            // per-machine folders get file removal.
            if (perUser != 0)
                perUserDirectoryId = dir.Attribute("Directory_id").Value;
            string keyName = dir.Attribute("Directory_id").Value;
            if (keyName.Length > 72)
                keyName = keyName.Substring(0, 70);
            Identifier uniqueKey = this.NewUniqueKey(keyName);
            if (!this.isOneComponentForAllRemoveFilesRecords)
                this.SetOneComponentForAllRemoveFilesRecords();
            this[uniqueKey] = new RemoveFileRecord(uniqueKey, this.removeFileComponent, emptyFileName, directoryId, perUserDirectoryId == null ? RemoveFileInstallMode.PRF_RMV_FILE_UNINSTALL : RemoveFileInstallMode.PRF_RMV_DIRECTORY_UNINSTALL);
        }

        /// <summary>
        /// Adds a registry value "1" under the local-machine key
        /// Software\[Manufacturer]\[ProductName]\RemoveFile with no component. It then creates a
        /// component at TARGETDIR that uses that registry row as its key path and finally links the
        /// registry row back to the component. The registry row has to exist first so its key can
        /// serve as the key path.
        /// </summary>
        private void SetOneComponentForAllRemoveFilesRecords()
        {
            Identifier emptyComponentId = new Identifier(string.Empty, false);
            // The flag keeps this from running twice, which would derive a new key from an already
            // unique name.
            this.removeFileComponent = this.NewUniqueKey((string)this.removeFileComponent);
            Identifier registryId = DB.Registry.AddRecord(RegistryRoots.msidbRegistryRootLocalMachine, "Software\\[Manufacturer]\\[ProductName]\\RemoveFile", (string)Identifier.TARGETDIR, "1", emptyComponentId);
            Identifier componentId = DB.Component.AddRecord((string)this.removeFileComponent, Identifier.TARGETDIR, registryId, ComponentAttributes.msidbComponentAttributesRegistryKeyPath, true);
            DB.Registry[registryId].Component_ = componentId;
            // The flag is set last, so if any step above throws, the next add call tries again.
            this.isOneComponentForAllRemoveFilesRecords = true;
        }
    }
}
