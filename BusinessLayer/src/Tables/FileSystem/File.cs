/*
 * Keeps the File table of an MSI that is being generated or updated. Rows come either from parsing
 * an existing package or from captured files, grouped by target directory. AddFiles and
 * AddFilesNoSubs pass a directory's files through a chain of steps: Win32 assemblies, executables
 * and COM candidates, help files, type libraries, then everything left. Each step takes the files
 * it handles and returns the rest. The steps match files to existing records by target path; they
 * refresh those records through UpdateFile when UpdateFiles is applied and create components and
 * records when AddFiles is applied. AddRecord can run in parallel and shares the static Counter
 * and FilesSize under one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.Common.Configurations;
using FileInfo = BusinessLayer.Tables.Core.Directory.FileInfo;
using MSILayer.ColumnDataTypes;
using Version = MSILayer.ColumnDataTypes.Version;
using MsiDataModel;
using DataLayer;
using BusinessLayer.Common;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Utils;
using BusinessLayer.Utils.MachineConfiguration;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.NET;
using MSILayer;
using MsiGenerator.Configuration.Enums;
using GalaSoft.MvvmLight.Messaging;
using VALVINEX.Common.Logging;
using ZetaLongPaths;

namespace BusinessLayer.Tables.FileSystem
{
	class File : IdentifierTable<FileRecord>, IParseMsiStrategy
	{
		/// <summary>
		/// Next File Sequence value, shared by every instance. AddRecord takes it under the lock,
		/// and UpdateFile takes a fresh one for each changed record. If nothing else takes a number
		/// first, three added files get 1, 2 and 3.
		/// </summary>
		public static int Counter = 1;
		/// <summary>
		/// Running total in bytes of the FileSize of every record added through AddRecord. Records
		/// changed by UpdateFile are not added to it.
		/// </summary>
		public static ulong FilesSize = 0;

		/// <summary>
		/// Component attribute bit that marks components as 64-bit. Parse also tests it to set the
		/// flag passed as the last FileRecord argument.
		/// </summary>
		private const VALVINEX.Common.MsiDllWrapper.ComponentAttributes SixtyFourBitAttribute = VALVINEX.Common.MsiDllWrapper.ComponentAttributes.SixtyFourBit;

		/// <summary>
		/// Guards key reservation, the Counter increment in AddRecord, and the final store plus
		/// FilesSize update. The Parallel.ForEach in AddFilesNoSubs reaches all three concurrently.
		/// </summary>
		private object lockObj = new object();

		public File(IEqualityComparer<Identifier> comparer) : base(comparer) { }

        public override string TableName { get { return "File"; } }
		
		/// <summary>
		/// Creates a record and returns its new key. The key base is the file name of path, or of
		/// the capture path cp when path is null, and the sequence comes from Counter. Two short
		/// locked sections surround the FileRecord constructor, so the constructor itself runs
		/// unlocked.
		/// </summary>
		public Identifier AddRecord(string path, Identifier component, Identifier dirId, string cp, Filename complexName = null)
		{
            string fileName = path == null ? ZlpPathHelper.GetFileNameFromFilePath(cp) : ZlpPathHelper.GetFileNameFromFilePath(path);
            // Only the key base is shortened: a name longer than 72 characters is cut to its first
            // 70, so an 80-character name yields a 70-character base. The record still receives
            // the full path.
            if (fileName.Length>72) fileName = fileName.Substring(0, 70);
            // When GeneralConfiguration.MSITemplate reports the name as contained, "1" is appended
            // to the key base, so "a.dll" becomes "a.dll1".
            if (GeneralConfiguration.MSITemplate.Contains(fileName, false)) fileName += "1";

			Identifier key;
            int sequence;
            FileRecord record;

			lock (lockObj)
			{
                key = NewUniqueKey(fileName);
                // The null placeholder puts the key into the table before the lock is released, so
                // the key is held while the record is built unlocked. The second locked section
                // replaces the placeholder with the real record.
                Add(key, null); //резервируем ключ

                // Post-increment: this record gets the current Counter value and the next caller
                // gets one more.
                sequence = Counter++;
            }

            // Built outside the lock so parallel callers do not wait on each other here. Its
            // FileSize is added to FilesSize in the next locked section.
            record = new FileRecord(key, component, dirId, path, sequence , cp, complexName);

            lock (lockObj)
			{
                this[key] = record;
                FilesSize += (ulong)record.FileSize;
            }

			return key;
		}

		#region File extention methods

        /// <summary>
        /// These extension checks ignore case. IsCom also accepts .exe, so an .exe passes both
        /// IsExec and IsCom.
        /// </summary>
        public static bool IsExec(string name) { return ZlpPathHelper.GetExtension(name).Equals(".exe", StringComparison.OrdinalIgnoreCase); }

        public static bool IsJar(string name) { return ZlpPathHelper.GetExtension(name).Equals(".jar", StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Built once, when the type is first used, from the first inclusion rule in
        /// SnapshotConfiguration.IniFileRegExps whose AppliedTo is "FileExtention". Matching
        /// ignores case.
        /// </summary>
        static readonly Regex IniRegexp = new Regex(SnapshotConfiguration.IniFileRegExps.Where(reg => reg.AppliedTo.CompareTo("FileExtention") == 0 && reg.IsInclusion).FirstOrDefault().Value, RegexOptions.IgnoreCase);

		public static bool IsIni(string name)
		{
			// The pattern is matched against the lowercased extension with its dot, so "Setup.INI"
			// is tested as ".ini".
			string ext= ZlpPathHelper.GetExtension(name).ToLowerInvariant();
			Match match = IniRegexp.Match(ext);
			return match.Success;
		}
		
		public static bool IsLnk(string name) {    return ZlpPathHelper.GetExtension(name).Equals(".lnk", StringComparison.OrdinalIgnoreCase); }

		public static bool IsCom(string name)
		{
			string extension = ZlpPathHelper.GetExtension(name);
			return  extension.Equals(".exe", StringComparison.OrdinalIgnoreCase)
				 || extension.Equals(".ocx", StringComparison.OrdinalIgnoreCase)
				 || extension.Equals(".dll", StringComparison.OrdinalIgnoreCase);
		}

		public static bool IsHelp(string name)
		{
			string extension = ZlpPathHelper.GetExtension(name);
			return extension.Equals(".hlp", StringComparison.OrdinalIgnoreCase)
				 || extension.Equals(".cnt", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Accepts .chm and .chi, so the .chm pass of AddHelpFiles keeps a .chi together with the
		/// .chm of the same base name.
		/// </summary>
		public static bool IsCompiledHelp(string name)
		{
			string extension = ZlpPathHelper.GetExtension(name).ToLowerInvariant();
			return extension.Equals(".chm", StringComparison.OrdinalIgnoreCase)
				|| extension.Equals(".chi", StringComparison.OrdinalIgnoreCase);
		}

        /// <summary>
        /// Both .manifest and .policy count, so AddWin32Assemblies treats policy files as manifests
        /// too.
        /// </summary>
        public static bool IsManifest(string name)
        {
            string extension = ZlpPathHelper.GetExtension(name);
            return extension.Equals(".manifest", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".policy", StringComparison.OrdinalIgnoreCase);
        }

		#endregion

		/// <summary>
		/// Добавляет файлы в дирректории и компненты. 
		/// </summary>
		/// <param name="files">Файлы подлежащие обработке.</param>
		/// <param name="dirId">ID директории в которую добвляем файлы.</param>
		public void AddFiles(IEnumerable<FileInfo> files, Identifier dirId)
		{
			// Looks up the directory's MSI path and hands over. Callers that already know the path
			// can call AddFilesNoSubs directly.
			string path = DB.Directory.GetPath(dirId);
			AddFilesNoSubs(files, dirId, path);
		}

        /// <summary>
        /// Добавляет файлы в дирректории и компненты. 
        /// </summary>
        /// <param name="files">Файлы подлежащие обработке.</param>
        /// <param name="dirId">ID директории в которую добвляем файлы.</param>
        ///  <param name="path">Полный путь к папке в MSI</param>
        public void AddFilesNoSubs(IEnumerable<FileInfo> files, Identifier dirId, string path)
        {
            // Files move through the steps in a fixed order, and each step returns only what it
            // did not take. A file claimed as an assembly member is therefore not handled again as
            // a plain executable. Each step decides separately, from the UpdateFiles and AddFiles
            // options, whether to refresh existing records and whether to create new ones.
            Logger.Log(LogLevel.Debug, "--->>> Process dir {0} files ------->>>>>>", path);

            string parentFolder = path;
            // An empty path only produces a warning and processing goes on. Destination paths
            // built below then start with a backslash, such as "\a.txt".
            if (String.IsNullOrEmpty(parentFolder)) Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.WARNING, String.Format("{0} '{1}'",Messages.GetText("PATH_EMPTY"), dirId) ));

            IEnumerable<FileInfo> theRestOfFiles = files;
            // Assemblies are searched first, and only when the profile asks for it, so their
            // member files are claimed before the executable step sees them.
            if (ProfileConfiguration.CurrentProfile.IsCheckForAssemblies) theRestOfFiles = AddWin32Assemblies(dirId, theRestOfFiles, parentFolder);
            theRestOfFiles = AddExecsOrCOMs(dirId, theRestOfFiles, parentFolder);

            // .hlp groups are taken before .chm groups. Each call handles only groups that contain
            // a file named base name plus the given extension.
            theRestOfFiles = AddHelpFiles(dirId, parentFolder, theRestOfFiles, ".hlp", IsHelp);
            theRestOfFiles = AddHelpFiles(dirId, parentFolder, theRestOfFiles, ".chm", IsCompiledHelp);
            theRestOfFiles = AddTlbFiles(dirId, theRestOfFiles, parentFolder);

            // Per-user directories get no key path on the catch-all component created below.
            bool isNotUnderUser = !DB.Directory.IsPerUser(dirId);
            List<FileInfo> theRest = theRestOfFiles.ToList();
            if (theRest.Count > 0)
            {
                List<FileInfo> filesAlreadyInMsi = new List<FileInfo>();
                bool updateFiles = DB.IsOptionApplied(TransformUpdate.UpdateFiles);
                //Добавляем остальные файлы, если группа не пуста
                List<KeyValuePair<Identifier, FileRecord>> filesList = DB.File.Where(item => item.Value.PersistAction == RecordAction.None).ToList();

                // Each remaining file is matched to a record with PersistAction None by target
                // path, ignoring case. With parentFolder "C:\App", the file "a.txt" is looked up
                // as SetPath "C:\App\a.txt". Matched files are updated if UpdateFiles allows, and
                // then they are kept out of adding.
                foreach (FileInfo file in theRest)
                {
                    string destinationPath = parentFolder + "\\" + file.Name;
                    KeyValuePair<Identifier, FileRecord> fileRecord = filesList.FirstOrDefault(item => item.Value.SetPath.Equals(destinationPath, StringComparison.OrdinalIgnoreCase));
                    if (fileRecord.Value != null)
                    {
                        if (updateFiles)
                        {
                            //Обновляем информацию о файле.
                            UpdateFile(file, fileRecord.Value);
                        }
                        filesAlreadyInMsi.Add(file);
                    }
                }

                if (filesAlreadyInMsi.Count > 0)
                {
                    // Except relies on FileInfo equality and, as a set operation, also drops
                    // duplicate entries from theRest.
                    theRest = theRest.Except(filesAlreadyInMsi).ToList();
                }

                //Нужно ли добавлять файлы в MSI
                if (!DB.IsOptionApplied(TransformUpdate.AddFiles)) return;
                // These returns come after the update loop, so existing records are still
                // refreshed when AddFiles is off or every file was already present.
                if (theRest.Count == 0) return;

                //Выбираем первый файл длина которых больше нуля
                FileInfo nonZeroFile = theRest.FirstOrDefault(file =>
                    {
                        // Existence and length are read from the capture path Cp, or from
                        // parentFolder joined with the name when Cp is null.
                        string cp = file.Cp ?? ZlpPathHelper.Combine(parentFolder ?? string.Empty, file.Name);
                        ZlpFileInfo info = new ZlpFileInfo(cp);
                        return info.Exists && info.Length != 0;
                    });

                // FileInfo is a value type, so FirstOrDefault yields a default value, not null,
                // when no file exists with non-zero length. Comparing with new FileInfo() detects
                // that case, and the code falls back to the first file with a warning.
                if (nonZeroFile.Equals(new FileInfo())) //Если все файлы нулевой длины, выбираем первый и выдаем предупреждение
                {
                    nonZeroFile = theRest.First();
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.WARNING, String.Format(Messages.GetText("NONZERO_FILE_ABSENT"), nonZeroFile.Cp, nonZeroFile.Name)));
                }

                //Добавляем запись о компоненте куда будут включены остальные файлы
                Identifier restComponentId = DB.Component.AddRecord((string)dirId + "_Files", dirId, new Identifier(nonZeroFile.Name));
                // One component, named from the directory identifier plus "_Files" (for example
                // "INSTALLDIR_Files"), holds every remaining file. AddedRecord is read right after
                // AddRecord so it refers to that component.
                ComponentRecord addedComponent = DB.Component.AddedRecord;

                TimeSpan ts = new TimeSpan();
                Stopwatch sw = new Stopwatch();
                sw.Start();
                //получаем данные о файлах и добавляем их в MSI
                ICollection<FileInfo> restFileInfos = theRest.Select(f => FileInfo.GetFileInfo(parentFolder, f, dirId)).ToList();
                Parallel.ForEach(restFileInfos.ToList(), file =>
                {
                    // Shortcut files are skipped, so a .lnk that reaches this step gets no File
                    // record.
                    if (IsLnk(file.Cp ?? file.FilePath)) return;

                    //Добавляем запись о файле
                    Identifier key = DB.File.AddRecord(file.FilePath, restComponentId, dirId, file.Cp, file.ComplexName);

                    // Only the file whose name matches the chosen non-empty file becomes the key
                    // path, and only outside per-user directories. The assignment happens on
                    // whichever worker handles that file.
                    if (file.Name == nonZeroFile.Name && isNotUnderUser)
                        addedComponent.KeyPath = key;
                });

                sw.Stop();
                ts += sw.Elapsed;
            }
            return;
        }

        #region Methods

        /// <summary>
        /// Deletes specified file record and tries to delete it's parent component.
        /// </summary>
        /// <param name="file">File record to delete</param>
        public void DeleteFile(FileRecord file)
        {
            // Both checks must pass: an empty table, or a record whose key is absent, raises
            // ArgumentException before anything is marked.
            if (!this.Any() || !ContainsKey(file.File))
                throw new ArgumentException("file must be in DB.File table", "file");

            // Records are only marked for deletion. A hash record under the same key, if one
            // exists, is marked as well.
            file.PersistAction = RecordAction.Delete;
            if (DB.MsiFileHash.ContainsKey(file.File))
              DB.MsiFileHash[file.File].PersistAction = RecordAction.Delete;

            // If the component itself is deleted, there is no key path to repair. Otherwise, when
            // this file was the key path, ReplaceKeyPath chooses another one.
            if (DB.Component.TryDeleteComponent(file.Component_)) return;
            if (DB.Component[file.Component_].KeyPath == file.File)
                DB.Component.ReplaceKeyPath(file.Component_);
        }

		/// <summary>
		/// Parses the MSI file and extracts the contents of File table.
		/// </summary>
		/// <param name="msi">MSI to parse.</param>
		public void Parse(MsiParser.MsiParsed msi)
		{
			// Only the "file" table is read. A package without it adds nothing.
			MsiDataModel.MsiTable table = msi.Msi.GetTable("file");
			if (table != null)
			{
				foreach (MsiRow row in table.Rows)
				{
					string fileID;
					string component;
					string name;
					int length;
					string version;
					string language;
					short? attr;
					int sequence;

					// A missing column surfaces as KeyNotFoundException from the row or column
					// lookup. It is rethrown as MsiColumnNotFoundException carrying the package
					// file name.
					try
					{
						fileID = row["File"] as string;
						component = row["Component_"] as string;
						name = row["FileName"] as string;
						length = row.GetInteger(table.Columns["FileSize"]);
						version = row["Version"] as string;
						language = row["Language"] as string;
						attr = row["Attributes"] as short?;
						sequence = row.GetInteger(table.Columns["Sequence"]);
					}
					catch (KeyNotFoundException ex)
					{
						throw new MsiColumnNotFoundException(msi.Msi.FileName, "File", String.Empty, "Table File does not contains all necessary columns.", ex);
					}

					// The key comes from NewUniqueKey applied to the stored File value, the same
					// route AddRecord uses for new records.
					Identifier key = NewUniqueKey(fileID);
					Identifier comp = new Identifier(component);
					Filename fileName = new Filename(name);

					// Components are matched by exact, case-sensitive name. With no match, the
					// target path stays empty and the flag stays false.
					MsiComponentItem msiComponent = msi.Components.FirstOrDefault(item => item.Name.Equals(component));
					string targetPath = string.Empty;
					bool componentInGAC = false;
					if (msiComponent != null)
					{
						// The target path is the parsed directory's TargetPath plus a backslash
						// and the file's PathName. First throws if no parsed directory has the
						// component's DirId.
						targetPath = msi.ParsedDirectories.First(item => item.Id.Equals(msiComponent.DirId)).TargetPath + "\\" + fileName.PathName;
						// The flag is true only when the component's Attributes contain the whole
						// 64-bit attribute value.
						componentInGAC = ((msiComponent.Attributes & (uint)SixtyFourBitAttribute) == (uint)SixtyFourBitAttribute);
					}

                    // A null Attributes column becomes 0. Records are created with PersistAction
                    // None, which is the state the add steps match against when they look for
                    // files already in the package.
                    var record = new FileRecord(key, comp, name, length, version, language, attr != null ? (short)attr : (short)0, sequence, targetPath, RecordAction.None, componentInGAC);

                    // An empty or missing Language is filled from
                    // FileInfoWinAPI.GetFileLanguageLCIDString, called with a null path.
                    if (String.IsNullOrEmpty(language))
                    {
                        record.Language = FileInfoWinAPI.GetFileLanguageLCIDString(null);
                    }

					Add(key, record);
				}
			}
		}

		#endregion

		#region Private methods for Add files

		/// <summary>
		/// Searches ".exe" or ".com" files in the files list and
		/// creates component with registry and file entry for it.
		/// </summary>
		/// <param name="uniqueKey">Unique target directory key</param>
		/// <param name="files">List of the files</param>
		/// <param name="parentFolder">Target path</param>
		private static IEnumerable<FileInfo> AddExecsOrCOMs(Identifier uniqueKey, IEnumerable<FileInfo> files, string parentFolder)
		{
			// In Extract mode, ini files that parsed without failure are dropped from the list
			// before anything else, so neither this step nor the later ones add them. In other
			// modes they stay in the list.
			List<FileInfo> iniFiles = files.Where(file => IsIni(file.Name) && !file.ParsFail).ToList();

            if (iniFiles.Count > 0)
			{
				if (ProfileConfiguration.CurrentProfile.IniFileMode == IniFileMode.Extract)
				{
					files = files.Except(iniFiles).ToList();
				}
			}

            // Executables, .ocx and .dll COM candidates, and .jar files each get their own
            // component. Manifests are collected so that an .exe or .jar can take its matching
            // manifest along.
            List<FileInfo> execs = files.Where(f =>  IsExec(f.Name) || IsCom(f.Name) || IsJar(f.Name)).ToList();
            List<FileInfo> manifestFiles = files.Where(f => ZlpPathHelper.GetExtension(f.Name).Equals(".manifest", StringComparison.OrdinalIgnoreCase)).ToList();

            List<FileInfo> movedFilesUnderSystem = new List<FileInfo>();
            // This flag is true for per-user directories. In that case the
            // component gets no key path from this method.
            bool isPerUser = DB.Directory.IsPerUser(uniqueKey);
            if (execs.Count > 0)
			{
                // Snapshot of records with PersistAction None, taken once. Records created during
                // this loop are not in it.
                List<KeyValuePair<Identifier, FileRecord>> filesList = DB.File.Where(item => item.Value.PersistAction == RecordAction.None).ToList();
				foreach (FileInfo exec in execs)
				{
                    string destinationPath = parentFolder + "\\" + exec.Name;
                    KeyValuePair<Identifier, FileRecord> fileRecord = filesList.FirstOrDefault(item => item.Value.SetPath.Equals(destinationPath, StringComparison.OrdinalIgnoreCase)); 
                    // A found record is refreshed only with UpdateFiles; a missing one is created
                    // only with AddFiles. Either way, the file leaves the list at the end.
                    if (fileRecord.Key != null)
                    {
                        if (DB.IsOptionApplied(TransformUpdate.UpdateFiles))
                        {
                            //Обновляем информацию о файле.
                            UpdateFile(exec, fileRecord.Value);
                        }
                    }
                    else if (DB.IsOptionApplied(TransformUpdate.AddFiles)) //Нужно ли добавлять файлы в MSI
					{
						// The component is created with the file name as its first argument and no
						// key path yet.
						Identifier comp = DB.Component.AddRecord(exec.Name, uniqueKey, null);
						Identifier keyPath = null;

						if (manifestFiles.Count > 0)
						{
							// A manifest matches when its name without extension equals either the
							// file name or the file's base name. Both "app.exe.manifest" and
							// "app.manifest" therefore go with "app.exe".
							FileInfo? fileInfo = manifestFiles.FirstOrDefault(info =>
							                                            {
							                                            	string manifestBaseName = FileSystemHelper.GetFileNameWithoutExtension(info.Name);
							                                            	return manifestBaseName == exec.Name || manifestBaseName == (FileSystemHelper.GetFileNameWithoutExtension(exec.Name));
							                                            });

							string fileExtention = ZlpPathHelper.GetExtension(exec.Name);
							if (fileExtention.Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
                                fileExtention.Equals(".jar", StringComparison.OrdinalIgnoreCase))
							{
                                // fileInfo always has a value here, because FirstOrDefault over a
                                // list of values returns a value. Only the name test can turn a
                                // match down. A matched manifest joins the same component and is
                                // removed from the list at the end.
                                if (fileInfo != null)
								{
                                    if (!string.IsNullOrEmpty(fileInfo.Value.Name))
                                    {
                                        keyPath = DB.File.AddRecord(ZlpPathHelper.Combine(parentFolder, fileInfo.Value.Name), comp, uniqueKey, fileInfo.Value.Cp);
                                        movedFilesUnderSystem.Add(fileInfo.Value);
                                    }
								}
							}
						}
						
						//Добавляем запись о файле
						Identifier file = DB.File.AddRecord(ZlpPathHelper.Combine(parentFolder, exec.Name), comp, uniqueKey, exec.Cp);

						// The executable is the component's key path unless the directory is
						// per-user. The manifest id kept in keyPath is used only for the assembly
						// record below.
						if (!isPerUser) DB.Component[comp].KeyPath = file;

						//если файл был добавлен как file && 64, то добавляем к аттрибутам компоненты 256, а в Condition ставим "(VersionNT64)"
                        if (DB.File[file].IsBinary && IsX64Folder(parentFolder))
						{
							// A binary in a folder that IsX64Folder accepts gets the 64-bit bit
							// and the (VersionNT64) condition.
							DB.Component[comp].Attributes |= SixtyFourBitAttribute;
							DB.Component[comp].Condition = new Condition("(VersionNT64)");
						}
                        else if (DB.File[file].IsBinary && !DB.File[file].IsX64 && ((int)DB.Component[comp].Attributes & (int)SixtyFourBitAttribute) == (int)SixtyFourBitAttribute)
						{
							 // A binary that is not x64, in a component already carrying the bit,
							 // has it removed. XOR clears the bit because the test above confirmed
							 // it is set.
							 DB.Component[comp].Attributes ^= SixtyFourBitAttribute;
						}

                        // An assembly record is added when the profile checks for assemblies and
                        // MsiAssembly.IsAssembly accepts the capture file.
                        if (ProfileConfiguration.CurrentProfile.IsCheckForAssemblies && MsiAssembly.IsAssembly(exec.Cp))
                        {
                            var winsxs = new Identifier("GAC");
                            bool isMsiFolder = true;
                            if (DB.Directory.ContainsKey(winsxs))
                            {
                                // isMsiFolder becomes false only when a "GAC" directory exists, is
                                // an MSI directory, and parentFolder starts with its path. In that
                                // case null is passed instead of the file id.
                                isMsiFolder = !DB.Directory[winsxs].IsMsiDir || !parentFolder.StartsWith(DB.Directory[winsxs].Path, StringComparison.OrdinalIgnoreCase);
                            }

                            DB.MsiAssembly.AddRecord(comp, keyPath, isMsiFolder ? file : null);
                        }
                    }
				}
				// Every executable, COM candidate and jar is removed, including ones already
				// present and ones not added because AddFiles is off.
				files = files.Except(execs).ToList();
			}
            if (movedFilesUnderSystem.Count > 0)
            {
                // Manifests attached to an executable are removed so later steps do not add them
                // again. Unmatched manifests stay in the list.
                files = files.Except(movedFilesUnderSystem);
            }
			return files;
		}

		/// <summary>
		/// Update file's version, language and size info.
		/// </summary>
		/// <param name="fileInDiff">File from snapshot diff file</param>
		/// <param name="fileInMsi">File to be changed</param>
		/// <returns></returns>
		private static bool UpdateFile(FileInfo fileInDiff, FileRecord fileInMsi)
		{
			if (fileInMsi == null)
			{
				throw new ArgumentNullException("fileInMsi");
			}

			// Leading backslashes are stripped from the capture path before it is checked on disk.
			// A null Cp is treated as a missing file.
			string path = (fileInDiff.Cp ?? string.Empty).TrimStart('\\');

			// A missing file only logs a warning and returns false, leaving the record as it was.
			if (!ZlpIOHelper.FileExists(path))
			{
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.WARNING, string.Format("File \"{0}\" doesn't exists", fileInDiff.Cp)));
				return false;
			}

			var fileInDiskinfo = new ZlpFileInfo(path);

            // Records with a version or language are compared by version, and by language when the
            // profile asks; other records are compared by size. An unversioned file whose size
            // went from 100 to 120 bytes gets FileSize 120 and is marked Update.
            if (!String.IsNullOrEmpty(fileInMsi.Version.ToString()) || !String.IsNullOrEmpty(fileInMsi.Language))
			{
                var versionfromDisk = new Version(FileInfoWinAPI.GetFileVersion(path));
                if (fileInMsi.Version.ToString() != null && !fileInMsi.Version.Equals(versionfromDisk))
                {
                    fileInMsi.Version = versionfromDisk;
                    fileInMsi.PersistAction = RecordAction.Update;
                }

                // Language is compared only when the profile enables it and the record already has
                // a language.
                if (ProfileConfiguration.CurrentProfile.CheckFileLanguageForUpdate)
                {
                    string languageFromDisk = FileInfoWinAPI.GetFileLanguageLCIDString(path);
                    if (fileInMsi.Language != null && !fileInMsi.Language.Equals(languageFromDisk))
                    {
                        fileInMsi.Language = languageFromDisk;
                        fileInMsi.PersistAction = RecordAction.Update;
                    }
                }
            }
            else
                if (fileInDiskinfo.Length != fileInMsi.FileSize)
                {
                    fileInMsi.FileSize = fileInDiskinfo.Length;
                    fileInMsi.PersistAction = RecordAction.Update;
                }

			// Any record marked Update, whether by this call or earlier, gets the current capture
			// path, the next Counter value as Sequence, and IsExists set.
			if (fileInMsi.PersistAction == RecordAction.Update)
			{
				fileInMsi.CpPath = fileInDiff.Cp;
                fileInMsi.Sequence = Counter++;
                fileInMsi.IsExists = true;
				return true;
			}
			return false;
		}

        /// <summary>
        /// Searches Win32 assembly manifests in the files list and
        /// creates components with the assembly files for them.
        /// </summary>
        /// <param name="uniqueKey">Unique target directory key</param>
        /// <param name="filesInput">List of the files</param>
        /// <param name="parentFolder">Target path</param>
        private static IEnumerable<FileInfo> AddWin32Assemblies(Identifier uniqueKey, IEnumerable<FileInfo> filesInput, string parentFolder)
        {
            // Works on a list copy that shrinks as each assembly is added, so later manifests only
            // search files that are not already claimed.
            List<FileInfo> files = filesInput.ToList();

            //Получаем манифесты win32 assemblies
            List<FileInfo> win32AssembliesManifests = files.Where(f => IsManifest(f.Name)).ToList();
            if (win32AssembliesManifests.Count > 0)
            {
                // Snapshot of records with PersistAction None, used to decide between updating and
                // adding each manifest.
                List<KeyValuePair<Identifier, FileRecord>> filesList = DB.File.Where(item => item.Value.PersistAction == RecordAction.None).ToList();
                foreach (FileInfo manifest in win32AssembliesManifests)
                {
                    string destinationPath = parentFolder + "\\" + manifest.Name;
                    KeyValuePair<Identifier, FileRecord> fileRecord = filesList.FirstOrDefault(item => item.Value.SetPath.Equals(destinationPath, StringComparison.OrdinalIgnoreCase)); 
                    if (fileRecord.Key != null)
                    {
                        if (DB.IsOptionApplied(TransformUpdate.UpdateFiles))
                        {
                            //Обновляем информацию о файле.
                            UpdateFile(manifest, fileRecord.Value);
                        }
                    }
                    else if (DB.IsOptionApplied(TransformUpdate.AddFiles))
                    {
                        //Путь где лежит манифест
                        string manifestPath = manifest.Cp != null ? ZlpPathHelper.GetDirectoryPathNameFromFilePath(manifest.Cp) : DB.Directory[uniqueKey].Path;

                        // The manifest is read from its capture directory, or from the directory's
                        // MSI path when Cp is null. If Parse returns null or a manifest that is
                        // not a Win32 assembly, its files are left in the list.
                        Win32AssemblyInfo manInfo = Win32AssemblyInfo.Parse(ZlpPathHelper.Combine(manifestPath, manifest.Name));
                        if (manInfo != null && manInfo.IsWin32Assembly)
                        {
                            //Проверяем где лежит манифест и если не в msi директории, то нужно проверить и добавить в msi пару cat файл 
                            var winsxs = new Identifier("WinSxS");
                            bool isMsiFolder = true;
                            if (DB.Directory.ContainsKey(winsxs))
                            {
                                // isMsiFolder becomes false only when a "WinSxS" directory exists,
                                // is an MSI directory, and the manifest path starts with its path.
                                // Such manifests continue only with a public key token and a
                                // matching catalog file.
                                isMsiFolder = !DB.Directory[winsxs].IsMsiDir || !manifestPath.StartsWith(DB.Directory[winsxs].Path, StringComparison.OrdinalIgnoreCase);
                            }

                            //Если в манифесте имя компании неопределено, то не обрабатываем данный манифест
                            //это для таких случаев как муви файлы IImagingComp2.Manifest, IImagingUIComp.Manifest
                            if (isMsiFolder || manInfo.PublicKeyToken != null)
                            {
                                //Получаем пару файла
                                FileInfo catFile = new FileInfo();
                                if (!isMsiFolder)
                                {
                                    // The catalog must be named ManifestName plus ".cat", so
                                    // ManifestName "x" needs "x.cat". Without it the manifest is
                                    // skipped and its files stay in the list.
                                    catFile = files.FirstOrDefault(file => file.Name.Equals(manInfo.ManifestName + ".cat", StringComparison.OrdinalIgnoreCase));
                                    //Нет пары cat файлу, поэтмоу такой манифест не может быть добавлен в msi
                                    if (catFile.Equals(new FileInfo())) continue;
                                }

                                List<FileInfo> assemblyFiles = null;

                                //Получаем remote файлы если есть
                                if (manInfo.FileNamesLowercase != null)
                                {
                                    foreach (String fileNameLocal in manInfo.FileNamesLowercase)
                                    {
                                        if (assemblyFiles == null)
                                            assemblyFiles = files.Where(f => f.Name.Equals(fileNameLocal, StringComparison.OrdinalIgnoreCase)).ToList();
                                        else
                                            assemblyFiles = assemblyFiles.Concat(files.Where(f => f.Name.Equals(fileNameLocal, StringComparison.OrdinalIgnoreCase))).ToList();
                                    }

                                    // Every name listed in the manifest must be found. If the
                                    // number of matches differs from the number of names, the
                                    // manifest is skipped and nothing is added.
                                    if (assemblyFiles == null || assemblyFiles.Count != manInfo.FileNamesLowercase.Count)
                                        continue;
                                }

                                //Добавляем в винсекс треку компонент и файлы
                                string compName = String.Format("{0}_{1}_{2}", manInfo.Name, manInfo.Version, manInfo.ProcessorArchitecture);
                                Identifier comp = DB.Component.AddRecord(compName, uniqueKey, null);

                                //Добавляем манифест
                                Identifier keyPathFile = DB.File.AddRecord(destinationPath, comp, uniqueKey, manifest.Cp);
                                // catFile still holds the default value when isMsiFolder is true,
                                // so a catalog is added only in the WinSxS case.
                                if (!catFile.Equals(new FileInfo()))
                                {
                                    //Добавляем cat файл
                                    string catPath = catFile.RealPath != null ? catFile.RealPath : manifestPath;
                                    DB.File.AddRecord(ZlpPathHelper.Combine(catPath, catFile.Name), comp, uniqueKey, catFile.Cp);
                                }

                                Identifier assemblyKeyPath = null;

                                //Добавляем remote файлы
                                if (assemblyFiles != null)
                                {
                                    Identifier lastRecord = Identifier.NULL;

                                    foreach (FileInfo assemblyFile in assemblyFiles)
                                    {
                                        string realPath = assemblyFile.RealPath != null ? assemblyFile.RealPath : manifestPath;
                                        lastRecord = DB.File.AddRecord(ZlpPathHelper.Combine(realPath, assemblyFile.Name), comp, uniqueKey, assemblyFile.Cp);
                                        // The first member that IsCom or IsExec accepts becomes
                                        // the key path candidate. If none does, the last added
                                        // member is used.
                                        if (assemblyKeyPath == null)
                                        {
                                            //Корректировка по выборке простого сервера из файлов расширения .Com или Exe
                                            if (IsCom(assemblyFile.Name) || IsExec(assemblyFile.Name))
                                                assemblyKeyPath = lastRecord;
                                        }
                                    }

                                    if (assemblyKeyPath == null) assemblyKeyPath = lastRecord;
                                }

                                // Directories under the user get no key path. Otherwise the key
                                // path is the manifest when the manifest lists no files, and the
                                // chosen member otherwise.
                                if (!DB.Directory[uniqueKey].UnderUser)
                                {
                                    DB.Component[comp].KeyPath = assemblyFiles == null ? keyPathFile : assemblyKeyPath;
                                }

                                // Registered after all of the assembly's files are added, with the
                                // manifest's file id and the isMsiFolder result.
                                DB.MsiAssembly.AddWin32Assmbly(manInfo, keyPathFile, comp , isMsiFolder);

                                //Теперь выбрасыаем из списка обработанные файлы
                                if (assemblyFiles != null) files = files.Except(assemblyFiles).ToList();

                                //Выбрасываем манифесты
                                files = files.Where(f => !f.Name.Equals(manInfo.ManifestName + ".manifest", StringComparison.OrdinalIgnoreCase)
                                                  && !f.Name.Equals(manInfo.ManifestName + ".policy",   StringComparison.OrdinalIgnoreCase)
                                                  && !f.Name.Equals((manInfo.ManifestName + ".cat").ToLower(), StringComparison.OrdinalIgnoreCase)).ToList();
                            }
                        }
                    }
                }
            }

            // The returned list lacks the members, manifest, policy and catalog of each added
            // assembly. Manifests that were updated or skipped remain in it.
            return files;
        }

        #endregion

        #region Private methods for AddHelpFiles

        private static IEnumerable<FileInfo> AddTlbFiles(Identifier dirId, IEnumerable<FileInfo> theRest, string parentFolder)
        {
            // Each .tlb gets its own component, named from the file, with that file as key path
            // unless the directory is per-user.
            bool isPerUser = DB.Directory.IsPerUser(dirId);

            List<FileInfo> tlbFiles = theRest.Where(f => ZlpPathHelper.GetExtension(f.Name).Equals(".tlb", StringComparison.OrdinalIgnoreCase)).ToList();

            if (tlbFiles.Count > 0)
            {
                List<KeyValuePair<Identifier, FileRecord>> filesList = DB.File.Where(item => item.Value.PersistAction == RecordAction.None).ToList();
                foreach (FileInfo file in tlbFiles)
                {
                    string destinationPath = parentFolder + "\\" + file.Name;
                    KeyValuePair<Identifier, FileRecord> fileRecord = filesList.FirstOrDefault(item => item.Value.SetPath.Equals(destinationPath, StringComparison.OrdinalIgnoreCase)); 
                    if (fileRecord.Key != null)
                    {
                        if (DB.IsOptionApplied(TransformUpdate.UpdateFiles))
                        {
                            //Обновляем информацию о файле.
                            UpdateFile(file, fileRecord.Value);
                        }
                    }
                    else if (DB.IsOptionApplied(TransformUpdate.AddFiles))
                    {
                        Identifier comp = DB.Component.AddRecord(file.Name, dirId, null); //добавляем группу файлов
                        Identifier key = DB.File.AddRecord(ZlpPathHelper.Combine(parentFolder, file.Name), comp, dirId, file.Cp); //добавляем записи о файле.
                        if (!isPerUser) DB.Component.AddedRecord.KeyPath = key;
                    }
                }
                // Every .tlb leaves the list, whether it was updated, added or skipped.
                return theRest.Except(tlbFiles);
            }
            return theRest;
        }

        /// <summary>
        /// Searches ".hlp" and ".chm" files in files list and returns those files
        /// that left in list after help files extraction.
        /// </summary>
        /// <param name="dirId"></param>
        /// <param name="parentFolder">Target folder</param>
        /// <param name="theRest">List of all files</param>
        /// <param name="ext">Extension to search for (".hlp" or ".chm")</param>
        /// <param name="predicate">Delegate to help files searcher</param>
        private static IEnumerable<FileInfo> AddHelpFiles(Identifier dirId, string parentFolder, IEnumerable<FileInfo> theRest, string ext, Predicate<string> predicate)
        {
            // Groups matching files by lowercased base name, so "Guide.HLP" and "guide.cnt" share
            // the key "guide". A group is handled only when it holds exactly one file named key
            // plus ext, here "guide.hlp"; a .cnt with no .hlp stays in the list.
            bool isPerUser = DB.Directory.IsPerUser(dirId);

            //Ищем файлы помощи
            var helpGroup = theRest.Where(helpFile => predicate(helpFile.Name)).GroupBy(helpFile => FileSystemHelper.GetFileNameWithoutExtension(helpFile.Name).ToLowerInvariant()).ToList();

            if (helpGroup.Count > 0)
            {
                foreach (var group in helpGroup)
                {
                    string help = group.Key + ext;

                    //Если существует hlp или chm файл для .cnt или .gid файла
                    List<String> filesNames = group.Where(info => info.Name.Equals(help, StringComparison.OrdinalIgnoreCase)).Select(f => f.Name).ToList();
                    // Because grouping folds case, two names that differ only in case give a count
                    // of 2, and that group is skipped.
                    if (filesNames.Count == 1)
                    {
                        string name = filesNames.First();

                        List<FileInfo> filesAlreadyInMsi = new List<FileInfo>();

                        if (group.Count() > 0)
                        {
                            // Group members already recorded at the same target path are updated
                            // if allowed, then excluded from both the group and the returned list.
                            List<KeyValuePair<Identifier, FileRecord>> filesList = DB.File.Where(item => item.Value.PersistAction == RecordAction.None).ToList();
                            foreach (FileInfo helpFile in group)
                            {
                                string destinationPath = parentFolder + "\\" + helpFile.Name;
                                KeyValuePair<Identifier, FileRecord> fileRecord = filesList.FirstOrDefault(item => item.Value.SetPath.Equals(destinationPath, StringComparison.OrdinalIgnoreCase)); 
                                if (fileRecord.Value != null)
                                {
                                    if (DB.IsOptionApplied(TransformUpdate.UpdateFiles))
                                    {
                                        //Обновляем информацию о файле.
                                        UpdateFile(helpFile, fileRecord.Value);
                                    }
                                    filesAlreadyInMsi.Add(helpFile);
                                }
                            }
                        }
                        IEnumerable<FileInfo> filesInfo = group.AsEnumerable();
                        if (filesAlreadyInMsi.Count > 0)
                        {
                            theRest = theRest.Except(filesAlreadyInMsi);
                            filesInfo = group.Except(filesAlreadyInMsi).ToList();
                        }

                        // Returning here skips every remaining group, not just this one, once
                        // AddFiles is off.
                        if (!DB.IsOptionApplied(TransformUpdate.AddFiles)) return theRest;

                        if (filesInfo.Any())
                        {
                            // One component, named after the help file, holds the whole group, for
                            // example "guide.hlp" with "guide.cnt". The help file is the key path
                            // unless the directory is per-user.
                            Identifier comp = DB.Component.AddRecord(name, dirId, null);
                            foreach (FileInfo info in filesInfo)
                            {
                                Identifier key = DB.File.AddRecord(ZlpPathHelper.Combine(parentFolder, info.Name), comp, dirId, info.Cp);

                                //Кей-файл получает имя файла помощи (файла с расширением)
                                if (name == info.Name && !isPerUser) DB.Component.AddedRecord.KeyPath = key;
                            }

                            theRest = theRest.Except(filesInfo);
                        }

                    }
                }
            }
            return theRest;
        }

        #endregion

        /// <summary>
        /// Decides from the first two and first three path segments. For "C:\Program Files\App\bin"
        /// these are "C:\Program Files" and "C:\Program Files\App". The result is true when the
        /// first equals the Program Files folder reported to this process or a custom directory
        /// with DirId ProgramFiles64Folder. It is also true when the second equals the System
        /// folder or a custom directory with DirId System64Folder.
        /// </summary>
        private static bool IsX64Folder(string folder)
        {
            // Without a 64-bit diff, every folder is treated as non-64-bit, even before the
            // empty-name check.
            if (!GeneralConfiguration.IsDiff64Bit)
                return  false;

            // An empty folder is logged as an error and then thrown as ArgumentNullException.
            if (string.IsNullOrEmpty(folder))
            {
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.ERROR, String.Format("Folder name is null or empty")));
                throw new ArgumentNullException("folder", "Folder name is null or empty");
            }

            var arr = folder.Split(System.IO.Path.DirectorySeparatorChar);
            // Paths with too few segments give an empty string here, which then finds no custom
            // directory unless one has an empty FullPath.
            string parent2 = arr.Length > 1 ? String.Join(System.IO.Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture), arr, 0, 2) : string.Empty;
            MachineDirectory dir2 = GeneralConfiguration.DiffFileModel.MachineConfig.CustomDirectories.FirstOrDefault(d => d.FullPath.Equals(parent2, StringComparison.OrdinalIgnoreCase));

            string parent3 = arr.Length > 2 ? String.Join(System.IO.Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture), arr, 0, 3) : string.Empty;
            MachineDirectory dir3 = GeneralConfiguration.DiffFileModel.MachineConfig.CustomDirectories.FirstOrDefault(d => d.FullPath.Equals(parent3, StringComparison.OrdinalIgnoreCase));

            if (parent2.Equals(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringComparison.OrdinalIgnoreCase))
                return true;

            if (dir2 != null && dir2.DirId.Equals("ProgramFiles64Folder", StringComparison.OrdinalIgnoreCase))
                return true;

            if (parent3.Equals(Environment.GetFolderPath(Environment.SpecialFolder.System), StringComparison.OrdinalIgnoreCase))
                return true;

            if (dir3 != null && dir3.DirId.Equals("System64Folder", StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }
	}
}
