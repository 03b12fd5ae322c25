using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;

using BusinessLayer.Common.Configurations;
using BusinessLayer.DiffModel.AppSettings;
using BusinessLayer.Utils;
using BusinessLayer.Utils.Interfaces;
using Native = ZetaLongPaths.Native;
using ZetaLongPaths;

namespace BusinessLayer.TreeProcessing.ImportExport
{
    /// <summary>
    /// Serializable file node; ParentDirectory is not serialized and is restored by
    /// TDirectory.PostDeserialized.
    /// </summary>
    [XmlRoot("file", IsNullable = false, Namespace = "")]
    public class TFile: TNode, IPostDeserialize
    {
        #region Ctors 
        //-----------------------------------------------------------------------------
        public TFile()
        {
            Type = FileType.File;
            ItemType = NodeType.File;
        }

        /// <summary>
        /// Reads metadata from disk and throws FileLoadException if the file does not exist; new
        /// files start as included and Added.
        /// </summary>
        public TFile(string path, TDirectory parentdir): this()
        {
            var file = new ZlpFileInfo(path);

            if (!file.Exists)
            {
                throw new FileLoadException();
            }
            Included = IncExcl.Include;

            Name = file.Name;
            ID = file.Name.ToLower();
            State = State.Added;
            SourcePath = file.FullName;
            Size = file.Length;
            ParentDirectory = parentdir;
            // Last write time is stored as a compact string, seconds first, e.g. 2024-03-05
            // 14:07:09 gives "09071405032024".
            ModifyDate = file.LastWriteTime.ToString("ssmmHHddMMyyyy");

            // Runs after ParentDirectory is set because parsing relies on FullPath.
            TryParseIniFile(this);
        }

        //-----------------------------------------------------------------------------
        #endregion
        #region Serialized Properties
        //-----------------------------------------------------------------------------

        /// <summary>
        /// Full path to the original file
        /// </summary>
        [XmlAttribute("cp")]
        public string SourcePath { get; set; }

        /// <summary>
        /// Full path to the original file
        /// </summary>
        [XmlAttribute("cp1")]
        public string OldSourcePath { get; set; }

        /// <summary>
        /// SourcePath may hold a drive-relative form; all disk access goes through this expanded
        /// path.
        /// </summary>
        public string SourcePathExpanded => TLocalDrives.ExpandPath(SourcePath);

        /// <summary>
        /// File name without path
        /// </summary>
        [XmlAttribute("name")]
        public override sealed string Name { get; set; }

        /// <summary>
        /// File's short name
        /// </summary>
        [XmlAttribute("shortname")]
        public string ShortName { get; set; }

        /// <summary>
        /// File's size in bytes
        /// </summary>
        [XmlAttribute("size")]
        public long Size { get; set; }

        /// <summary>
        /// File's size in bytes
        /// </summary>
        [XmlAttribute("size1")]
        public long OldSize { get; set; }

        /// <summary>
        /// File's last write time
        /// </summary>
        [XmlAttribute("md")]
        public string ModifyDate { get; set; }

        /// <summary>
        /// File's last write time
        /// </summary>
        [XmlAttribute("md1")]
        public string OldModifyDate { get; set; }

        /// <summary>
        /// The file type
        /// </summary>
        [XmlAttribute("type")]
        public FileType Type { get; set; }

        /// <summary>
        /// Parsed value: -1 - not set, 0 - not parsed, 1 - parsed successfully
        /// </summary>
        [XmlAttribute("parsed")]
        public int Parsed { get; set; }

        /// <summary>
        /// Ini key-values saved
        /// </summary>
        [XmlElement("values")]
        public List<TIniValue> IniValues { get; set; }

        private TShortcut shortcut;

        /// <summary>
        /// Shortcut data of the file
        /// </summary>
        [XmlElement("shortcut")]
        public TShortcut Shortcut
        {
            get { return shortcut; }
            set 
            { 
                shortcut = value;
                // Setting null throws here because the back link is assigned unconditionally.
                shortcut.LnkFile = this;
            }
        }

        /// <summary>
        /// TDirectory which contains the current file
        /// </summary>
        [XmlIgnore]
        public TDirectory ParentDirectory { get; set; }

        //-----------------------------------------------------------------------------
        #endregion
        #region Calculated Properties
        //-----------------------------------------------------------------------------

        /// <summary>
        /// Gets the file's full path on the original system
        /// </summary>
        public override string FullPath
        {
            get
            {
                if (ParentDirectory == null)
                {
                    return (this.Name);
                }

                return (ParentDirectory.FullPath + @"\" + this.Name);
            }
        }

        /// <summary>
        /// Gets the file's full path on the original system
        /// </summary>
        public string ShortPath
        {
            get
            {
                if (ParentDirectory == null)
                {
                    return (ShortName);
                }

                return (this.ParentDirectory.ShortPath + @"\" + this.ShortName);
            }
        }

        [XmlIgnore]
        [Obsolete("IsVisibleIncl", true)]
        public bool IsVisibleIncl
        {
            get { return this.isVisibleIncl; }
            set
            {
                this.isVisibleIncl = value;
                if(value)
                {
                    this.SetVisibleForParent("Incl");
                }
            }
        }
        public static bool PathIsTooLong(string path)
        {
            string fullPath = TLocalDrives.ExpandPath(path);
            return false;
        }
        private bool isVisibleIncl = true;

        [XmlIgnore]
        [Obsolete]
        public bool IsVisibleExcl
        {
            get { return this.isVisibleExcl; }
            set
            {
                this.isVisibleExcl = value;
                if (value)
                {
                    this.SetVisibleForParent("Excl");
                }
            }
        }

        private bool isVisibleExcl = true;
        //-----------------------------------------------------------------------------
        #endregion
        #region Methods
        //-----------------------------------------------------------------------------

        public bool FileExists()
        {
            return ZlpIOHelper.FileExists(SourcePathExpanded);
        }

        /// <summary>
        /// Checks whether the file is locked by another process
        /// using the ZetaLongPaths library
        /// </summary>
        /// <returns>True if the file is locked</returns>
        public bool IsLocked(bool riseCounter = false)
        {
            try
            {
                // Opening for read while allowing only shared reads fails if another process holds
                // the file for writing, which is reported as locked.
                using (FileStream fs = new FileStream(ZlpIOHelper.CreateFileHandle(SourcePathExpanded, Native.CreationDisposition.OpenExisting,
                    Native.FileAccess.GenericRead, Native.FileShare.Read), System.IO.FileAccess.Read))
                {
                    if (!fs.CanRead || !fs.CanSeek)
                    {
                        return (true);
                    }
                }
                return (false);
            }
            catch (IOException)
            {
                return (true);
            }
            catch (System.Security.SecurityException)
            {
                return (true);
            }
            catch (UnauthorizedAccessException)
            {
                return (true);
            }
            catch
            {
                return (true);
            }
            finally
            {
                // The counter rises on every path, success or error, so progress stays in step
                // with files checked.
                if (riseCounter)
                {
                    TLocalDrives.FilesProcessed_Rise();
                }
            }
        }

        //-----------------------------------------------------------------------------

        /// <summary>
        /// Copies the file to the location specified using ZetaLongPaths library
        /// if any error occurs it adds the original tfile and the target path
        /// to the errlist parameter
        /// </summary>
        /// <param name="targetFile">
        /// The path to which the file is needed to be copied
        /// </param>
        /// <param name="overwrite">
        /// Indicates if the file should be overwritten in case of overlapping
        /// </param>
        /// <param name="errlist">
        /// List of KeyValuePairs which contains pairs of tfiles and its
        /// original paths on the system if any error occurs while copying
        /// </param>
        /// <returns> True if the copying was successful </returns>
        public bool CopyTo(string targetFile, bool overwrite, ObservableCollection<KeyValuePair<TFile, string>> errlist = null)
        {
            // Each exit path raises the processed counter exactly once so progress totals match
            // file counts.
            var targetfilepath = TLocalDrives.ExpandPath(targetFile);
            if (!FileExists())
            {
                if (errlist != null)
                {
                    errlist.Add(new KeyValuePair<TFile, string>(this, targetFile));
                }
                TLocalDrives.FilesProcessed_Rise();
                return false;
            }

            // Copying a file onto itself, compared case-insensitively, is treated as success with
            // nothing done.
            if ((SourcePathExpanded).ToLower() == targetfilepath.ToLower())
            {
                TLocalDrives.FilesProcessed_Rise();
                return (true);
            }

            if ((PathIsTooLong(targetfilepath)))
            {
                if(errlist != null)
                {
                    errlist.Add(new KeyValuePair<TFile,string>(this,targetFile));
                }
                TLocalDrives.FilesProcessed_Rise();
                return (false);
            }
            

            string dir;
            try
            {
                dir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(targetfilepath);
            }
            catch (PathTooLongException)
            {
                if (errlist != null)
                {
                    errlist.Add(new KeyValuePair<TFile, string>(this, targetFile));
                }

                TLocalDrives.FilesProcessed_Rise();
                return false;
            }

            try
            {
                if (!ZlpIOHelper.DirectoryExists(dir))
                {
                    ZlpIOHelper.CreateDirectory(dir);
                }

                // Clearing attributes first lets read-only or hidden targets be deleted before the
                // copy.
                if (overwrite && ZlpIOHelper.FileExists(targetfilepath))
                {
                    ZlpIOHelper.SetFileAttributes(targetfilepath, Native.FileAttributes.Normal);
                    ZlpIOHelper.DeleteFile(targetfilepath);
                }

                ZlpIOHelper.CopyFile(SourcePathExpanded, targetfilepath, overwrite);

                TLocalDrives.FilesProcessed_Rise();

                return (true);
            }
            catch
            {
                if (errlist != null)
                {
                    errlist.Add(new KeyValuePair<TFile, string>(this, targetFile));
                }

                TLocalDrives.FilesProcessed_Rise();
                return (false);
            }
        }

        //-----------------------------------------------------------------------------

        /// <summary>
        /// Moves the file to the location specified using ZetaLongPaths library
        /// if any error occurs it adds the original tfile and the target path
        /// to the errlist parameter
        /// </summary>
        /// <param name="targetFile">
        /// The path to which the file is needed to be moved
        /// </param>
        /// <param name="overwrite">
        /// Indicates if the file should be overwritten in case of overlapping
        /// </param>
        /// <param name="errlist">
        /// List of KeyValuePairs which contains pairs of tfiles and its
        /// original paths on the system if any error occurs while copying
        /// </param>
        /// <returns> True if the copying was successful </returns>
        public bool MoveTo(string targetFile, bool overwrite, ObservableCollection<KeyValuePair<TFile, string>> errlist = null, bool removesource = false)
        {
            var targetfilepath = TLocalDrives.ExpandPath(targetFile);
            // Move is copy then delete; SourcePath then points at the target even when the source
            // was kept.
            if (CopyTo(targetFile, overwrite, errlist))
            {
                if (removesource && SourcePathExpanded.ToLower() != targetfilepath.ToLower())
                {
                    // Deletes using the expanded SourcePath, matching the comparison above.
                    ZlpIOHelper.DeleteFile(SourcePathExpanded);
                }
                SourcePath = targetFile;
                return (true);
            }

            return (false);
        }

        /// <summary>
        /// Try to parse ini file, so we can find "configuration points" in it.
        /// Result will be written to TFile.Parsed this and IniValues properties
        /// </summary>
        /// <param name="newFile"></param>
        public static void TryParseIniFile(TFile newFile)
        {
            // Only files whose name matches the configured ini pattern are parsed; others keep
            // their type and null IniValues.
            if (newFile.FullPath == null)
            {
                return;
            }

            var file = new ZlpFileInfo(newFile.FullPath);
            if (!SnapshotConfiguration.CheckFileRegExp("ini", file.Name, file.Extension))
            {
                return;
            }

            newFile.Type = FileType.Ini;
            var appSettings = new List<XElement>();

            var compareResult = Utils.IniFileParser.CompareIniFiles(string.Empty, newFile.SourcePathExpanded, null, "iniFile", null, appSettings);

            newFile.IniValues = new List<TIniValue>();

            bool oneValueIsValid = false;

            // Entries missing any of section, key, value or action are skipped.
            foreach (var appSettingElement in appSettings)
            {
                var newiniValue = new TIniValue();
                newiniValue.File = newFile;

                var section = appSettingElement.Attribute("section");
                if (section == null)
                {
                    continue;
                }

                var key = appSettingElement.Attribute("key");
                if (key == null)
                {
                    continue;
                }

                var value = appSettingElement.Attribute("value");
                if (value == null)
                {
                    continue;
                }

                var action = appSettingElement.Attribute("action");
                if (action == null)
                {
                    continue;
                }

                newiniValue.Section = section.Value;
                newiniValue.Key = key.Value;
                newiniValue.Value = value.Value;
                newiniValue.State = IniValueState.Added;

                oneValueIsValid = true;

                newFile.IniValues.Add(newiniValue);
            }

            // Parsed is 1 only if the comparison succeeded and at least one entry was kept;
            // otherwise 0.
            if (oneValueIsValid && compareResult)
            {
                newFile.Parsed = 1;
            }
            else
            {
                newFile.Parsed = 0;
            }
        }

        /// <summary>
        /// Set all TDirectory parents visible (to be used as UI indication) 
        /// </summary>
        private void SetVisibleForParent(string actionType)
        {
            var dir = this.ParentDirectory;
            while (dir != null)
            {
                if (actionType.Equals("Incl", StringComparison.OrdinalIgnoreCase))
                {
                    if (dir.IsVisibleIncl) { break; }
                    else
                    {
                        dir.IsVisibleIncl = true;
                    }
                }
                else
                {
                    if (dir.IsVisibleExcl) { break; }
                    else
                    {
                        dir.IsVisibleExcl = true;
                    }
                }

                dir = dir.ParentDirectory;
            }
        }

        //-----------------------------------------------------------------------------

        public void PostDeserialized()
        {
            // The Shortcut back link is only restored when IniValues is not null.
            if (IniValues != null)
            {
                foreach (var ini in IniValues)
                {
                    ini.File = this;
                }
                if (Shortcut != null)
                {
                    Shortcut.LnkFile = this;
                    Shortcut.PostDeserialized();
                }
            }
        }

        //-----------------------------------------------------------------------------
        #endregion
    }

    /// <summary>
    /// One tracked ini entry; NewValue is an alias of Value so both XML attributes map to the same
    /// data.
    /// </summary>
    public class TIniValue : ICanHaveAppSettings
    {
        public TIniValue()
        {
            ParamIDs = new HashSet<string>();
        }

        /// <summary>
        /// Ini file section
        /// </summary>
        [XmlAttribute("section")]
        public string Section { get; set; }

        /// <summary>
        /// Ini record key
        /// </summary>
        [XmlAttribute("key")]
        public string Key { get; set; }

        /// <summary>
        /// Ini record value
        /// </summary>
        [XmlAttribute("value")]
        public string Value { get; set; }

        [XmlAttribute("newValue")]
        public string NewValue
        {
            get { return Value; }
            set { Value = value; }
        }

        [XmlAttribute("oldValue")]
        public string OldValue { get; set; }

        /// <summary>
        /// this value added, changed or deleted
        /// </summary>
        [XmlAttribute("action")]
        public IniValueState State { get; set; }

        /// <summary>
        /// Refer to file node to distink Ini points from other files
        /// </summary>
        [XmlIgnore]
        public TFile File { get; set; }

        /// <summary>
        /// Stored as a comma-joined list; null or empty input yields an empty set, and null is
        /// written when the set is empty so the attribute is omitted.
        /// </summary>
        [XmlAttribute("app_param_id")]
        public string ParamIDsString
        {
            get
            {
                if (ParamIDs == null || ParamIDs.Count == 0)
                {
                    return null;
                }
                else
                {
                    return string.Join(",", ParamIDs);
                }
            }
            set
            {
                ParamIDs = string.IsNullOrEmpty(value) ? new HashSet<string>() : new HashSet<string>(value.Split(','));
            }
        }

        [XmlIgnore]
        public HashSet<string> ParamIDs { get; set; }
    }
    //-----------------------------------------------------------------------------
}
