/*
 * Turns the permission and registry differences recorded in the diff file into installer-database
 * rows that apply those permissions at install time with secedit. FillPermissions reads the
 * current profile and picks the standard action that the command must precede. The helper chain
 * then loads the diff model and makes sure the Windows\security\templates and \database folders
 * exist in the Directory table. It adds one component and feature to own the output and writes an
 * .inf template as IniFile rows. Two sequenced custom actions follow: one sets the secedit command
 * line as data for the other, which runs it hidden. All steps share the static DB tables, and each
 * later step uses the identifiers and file name produced by earlier ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.Tables.FileSystem.IniFile;
using BusinessLayer.Tables.Misc;
using BusinessLayer.Permissions;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;
using MsiGenerator.Configuration.Enums;
using BusinessLayer.Tables.FileSystem;
using MSILayer.ColumnDataTypes;
using ZetaLongPaths;

namespace BusinessLayer.Tables.CrossTablesObjects
{
	// This class will implement generating .inf files
	// this should be done for realizing the user's rights. 
	internal class PermissionIniFileFill
	{
	    /// <summary>
	    /// The Unicode constants give the first line of every generated template, [Unicode]
	    /// Unicode=yes; with the Version constants below they make up its three header lines.
	    /// </summary>
	    public static string SectionUnicode = "Unicode";
		public static readonly string KeyUnicode = "Unicode";
		public static readonly string YesValue = "yes";
		private const string SectionVersion = "Version";
		private const string KeySignature = "signature";
		private const string KeyRevision = "Revision";
		/// <summary>
		/// Base name passed to NewUniqueKey for every IniFile row added here, header and rule lines
		/// alike.
		/// </summary>
		private const string IniFileIdentifierBase = "Permissions_0";
        /// <summary>
        /// Section names under which file/directory rules and registry rules are written in the
        /// template.
        /// </summary>
        public static string SectionFileSecurity = "File Security";
        public static string SectionRegistrySecurity = "Registry Keys";
        public PermissionIniFileFill()
		{
		}

		public void FillPermissions()
		{
            Logger.Log(LogLevel.Debug, "--->>> before calling PermissionIniFileFill.FillPermissions() method ------->>>>>>");

            // ApplyToMsiType.None turns the feature off, and the method returns before any table
            // is touched.
            ApplyToMsiType saveOptions = ProfileConfiguration.CurrentProfile.ApplyToMsiType;
            if (saveOptions == ApplyToMsiType.None)
            {
                Logger.Log(LogLevel.Debug, "--->>> after calling PermissionIniFileFill.FillPermissions() method, saving permissions is disabled in profile ------->>>>>>");
                return;
            }
            string customActionToInsertRunAction = null;
            string position = ProfileConfiguration.CurrentProfile.PermissionCAPosition;
            bool useIniFileGeneration = ProfileConfiguration.CurrentProfile.UseIniFileGeneration;
			// Maps the configured position to the action the run step is placed directly before;
			// for example BeforePublishProduct yields PublishProduct. Any other value, null
			// included, throws before anything is written.
			if (position == "BeforeInstallFinalize")
			{
				customActionToInsertRunAction = "InstallFinalize";
			}
			else if (position == "BeforePublishProduct")
			{
				customActionToInsertRunAction = "PublishProduct";
			}
			else if (position == "BeforePublishFeatures")
			{
				customActionToInsertRunAction = "PublishFeatures";
			}
			else if (position == "BeforePublishComponents")
			{
				customActionToInsertRunAction = "PublishComponents";
			}
			else
			{
                throw new InvalidOperationException("Can't find CustomAction name to insert VALVINEX_RunCommandSilently action!");
			}
            string infFileNameFromSettings = ProfileConfiguration.CurrentProfile.PermissionInfFileName;
            ProccedPermissionsFill(customActionToInsertRunAction, useIniFileGeneration, infFileNameFromSettings);
            Logger.Log(LogLevel.Debug, "--->>> after calling PermissionIniFileFill.FillPermissions() method ------->>>>>>");
		}

        private void ProccedPermissionsFill(string customActionToInsertRunAction, bool useIniFileGeneration, string infFileNameFromSettings)
        {
            // The sequencing step looks this action up by name, so an empty value is rejected
            // before any work is done.
            if (string.IsNullOrEmpty(customActionToInsertRunAction))
            {
                throw new ArgumentException("customActionToInsertRunAction");
            }
            PermissionDifferenceList permissionModel;
            TRegistry registry;
            LoadPermissionsModel(out permissionModel, out registry);
            // With no permissions section, no included rule or no registry section in the diff
            // file, the method returns and the database is left unchanged.
            if (permissionModel == null || permissionModel.GetIncludedRulesCount() == 0 || registry == null)
            {
                return;
            }
            Identifier templatesDirectoryId;
            Identifier databaseDirectoryId;
            // Order matters: the directory IDs feed the component and the secedit command, the
            // component owns every IniFile row, and the file name chosen here is used by both the
            // command line and the rule rows.
            CreateDirectories(out templatesDirectoryId, out databaseDirectoryId);
            Identifier componentId = CreateComponentsAndFeatures(templatesDirectoryId);
            Filename fileName = CreateIniFileRecord(templatesDirectoryId, componentId, useIniFileGeneration, infFileNameFromSettings);
            Identifier customActionSetId;
            Identifier customActionRunSilentlyCommand;
            CreateCustomActions(fileName, databaseDirectoryId, templatesDirectoryId, out customActionSetId, out customActionRunSilentlyCommand);
            CreateInstallExecuteSequenceRecords(customActionSetId, customActionRunSilentlyCommand, customActionToInsertRunAction);
            CreateFileAndDirectoryPermissionsIniFileRecords(fileName, permissionModel, templatesDirectoryId, componentId);
            CreateRegistryPermissionsIniFileRecords(fileName, permissionModel, templatesDirectoryId, componentId, registry);
        }

        #region Helper methods

        private void LoadPermissionsModel(out PermissionDifferenceList permissionModel, out TRegistry registry)
        {
            string diffFile = GeneralConfiguration.DiffFileLocation;
            XmlDocument doc = new XmlDocument();
            // XmlDocument.Load throws for a missing or malformed diff file, and that exception
            // leaves this method unhandled. A missing section only yields a null model.
            doc.Load(diffFile);

            XmlNode xmlNode = doc.SelectSingleNode("/diffFile/permissions");
            if (xmlNode == null)
            {
                permissionModel = null;
            }
            else
            {
                TSerializer<PermissionDifferenceList> serializer = new TSerializer<PermissionDifferenceList>();
                permissionModel = serializer.GetObjModel(xmlNode);
            }
            
            xmlNode = doc.SelectSingleNode("/diffFile/registry");
            if (xmlNode == null)
            {
                registry = null;
                return;
            }
            TSerializer<TRegistry> registrySerializer = new TSerializer<TRegistry>();
            registry = registrySerializer.GetObjModel(xmlNode);
        }

	    private void CreateDirectories(out Identifier templatesDirectoryId, out Identifier databaseDirectoryId)
	    {
            // ---- create directory records -----
            Identifier targetDirectoryId = new Identifier("TARGETDIR");
            // TARGETDIR is the root every folder below hangs from, so it is added if the package
            // lacks it.
            if (!DB.Directory.ContainsKey(targetDirectoryId))
            {
                DB.Directory.Add(targetDirectoryId, new DirectoryRecord(targetDirectoryId, Identifier.NULL, new DefaultDir("SourceDir"), "TARGETDIR", false, "TARGETDIR", true));
            }
            // WINDOWS folder
            string windDirPath = Environment.ExpandEnvironmentVariables("%WINDIR%");
            // The Windows folder is found by comparing each directory's Path with %WINDIR% as
            // expanded on the machine running this code, ignoring case, so C:\Windows matches
            // c:\WINDOWS. A WindowsFolder row under TARGETDIR is added only when nothing matches.
            Identifier windowsDirectoryId = (DB.Directory.Values.FirstOrDefault(record => record.Path.Equals(windDirPath, StringComparison.InvariantCultureIgnoreCase)))?.DirectoryId;
            if (windowsDirectoryId == null)
            {
                windowsDirectoryId = DB.Directory.NewUniqueKey("WindowsFolder");
                DB.Directory.Add(windowsDirectoryId, new DirectoryRecord(windowsDirectoryId, Identifier.TARGETDIR, new DefaultDir("Windows"), windDirPath, false, "Windows", true));
            }
            // SECURITY folder
            string securityFolderPath = DB.Directory[windowsDirectoryId].Path + "\\security";
            // Each subfolder path extends its parent's recorded Path. With C:\Windows that gives
            // C:\Windows\security, then …\security\templates and …\security\database. An existing
            // row with that path is reused; otherwise a row is added under the parent.
            Identifier securityFolderId = (DB.Directory.Values.FirstOrDefault(record => record.Path.Equals(securityFolderPath, StringComparison.InvariantCultureIgnoreCase)))?.DirectoryId;
            if (securityFolderId == null)
            {
                securityFolderId = DB.Directory.NewUniqueKey("security_0");
                DB.Directory.Add(securityFolderId, new DirectoryRecord(securityFolderId, windowsDirectoryId, new DefaultDir("security"), securityFolderPath, false, "security", false));
            }
            // TEMPLATES folder
            string templatesDirectoryPath = DB.Directory[securityFolderId].Path + "\\templates";
            DirectoryRecord templatesDirectory = DB.Directory.Values.FirstOrDefault(record => record.Path.Equals(templatesDirectoryPath, StringComparison.InvariantCultureIgnoreCase));
            templatesDirectoryId = templatesDirectory?.DirectoryId;
            if (templatesDirectoryId == null)
            {
                templatesDirectoryId = DB.Directory.NewUniqueKey("templates");
                // DefaultDir carries a short and a long name separated by a bar, the form the
                // Directory table uses for names that don't fit 8.3.
                DB.Directory.Add(templatesDirectoryId, new DirectoryRecord(templatesDirectoryId, securityFolderId, new DefaultDir("TEMPLA~1|templates"), templatesDirectoryPath, false, "templates", false));
            }
            // DATABASE folder
            string databaseDirectoryPath = DB.Directory[securityFolderId].Path + "\\database";
            DirectoryRecord databaseDirectory = DB.Directory.Values.FirstOrDefault(record => record.Path.Equals(databaseDirectoryPath, StringComparison.InvariantCultureIgnoreCase));
            databaseDirectoryId = databaseDirectory?.DirectoryId;
            if (databaseDirectoryId == null)
            {
                databaseDirectoryId = DB.Directory.NewUniqueKey("database_0");
                DB.Directory.Add(databaseDirectoryId, new DirectoryRecord(databaseDirectoryId, securityFolderId, new DefaultDir("database"), databaseDirectoryPath, false, "database", false));
            }
        }

        private Identifier CreateComponentsAndFeatures(Identifier templatesDirectoryId)
        {
            // ---- create components records -----
            Identifier componentId = DB.Component.NewUniqueKey("VALVINEX_Permissions");
            // A fresh component in the templates folder owns every IniFile row written later, so
            // the template is installed with it.
            DB.Component.Add(componentId, new ComponentRecord(componentId, new MSILayer.ColumnDataTypes.Guid(), templatesDirectoryId, ComponentAttributes.LocalOnly));

            // ---- create features record ----
            Identifier featureId = DB.Feature.NewUniqueKey("VALVINEX_Complete");
            DB.Feature.Add(featureId, new FeatureRecord(featureId, Identifier.NULL, "VALVINEX_Complete"));
            DB.Feature[featureId].Feature_Parent = null;

            // ---- create fection components record ----
            var featurecomponentKey = new FeatureComponentKey(featureId, componentId);
            // Linking the new feature and component makes the component, and with it the template,
            // part of what the feature installs.
            DB.FeatureComponent.Add(featurecomponentKey, new FeatureComponentRecord(featureId, componentId));
            return componentId;
        }

        private Filename CreateIniFileRecord(Identifier templatesDirectoryId, Identifier componentId, 
            bool useIniFileGeneration, string infFileNameFromSettings)
        {
            // ---- create inf_file records -----
            Filename fileName = GetUniqueIniFileName(useIniFileGeneration, infFileNameFromSettings);
            
            Identifier iniFileId = DB.IniFile.NewUniqueKey(IniFileIdentifierBase);
            // The three header rows are written in this order: [Unicode] Unicode=yes, then
            // [Version] signature="$CHICAGO$" and Revision=1. All of them go into the chosen file
            // in the templates folder.
            DB.IniFile.Add(iniFileId, new IniFileRecord(iniFileId, fileName, templatesDirectoryId, new Formatted(SectionUnicode), new Formatted(KeyUnicode), new Formatted(YesValue), IniFileActions.AddLine, componentId));
            // ---- keyId - signature ------
            Identifier signatureId = DB.IniFile.NewUniqueKey(IniFileIdentifierBase);
            DB.IniFile.Add(signatureId, new IniFileRecord(signatureId, fileName, templatesDirectoryId, new Formatted(SectionVersion), new Formatted(KeySignature), new Formatted("\"$CHICAGO$\""), IniFileActions.AddLine, componentId));
            // ---- keyId - Revision ----
            Identifier revisionId = DB.IniFile.NewUniqueKey(IniFileIdentifierBase);
            DB.IniFile.Add(revisionId, new IniFileRecord(revisionId, fileName, templatesDirectoryId, new Formatted(SectionVersion), new Formatted(KeyRevision), new Formatted("1"), IniFileActions.AddLine, componentId));
            return fileName;
        }
	    private void CreateCustomActions(Filename fileName, Identifier databaseDirectoryId, Identifier templatesDirectoryId, out Identifier customActionSetId, out Identifier customActionRunSilentlyCommand)
	    {
            // filename goes out without the extension
            var infFileName = System.IO.Path.GetFileNameWithoutExtension(fileName.Long);
            // runs the command passed in CustomActionData with a hidden window
            string runSilentlyCommand = "Option Explicit\n" +
                "Dim sPath, WshShell\n" +
                "sPath = Session.Property(\"CustomActionData\")\n" +
                "If Len(sPath) > 0 Then\n" +
                "    Set WshShell = CreateObject(\"WScript.Shell\")\n" +
                "    WshShell.Run sPath, 0, True\n" +
                "End If";
            // create custom action to run silently
            // type 3174: deferred, no impersonation, continue on error, VBScript text in Target
            customActionRunSilentlyCommand = DB.CustomAction.NewUniqueKey("VALVINEX_RunCommandSilently");
            // The script waits for the command to finish, because Run is called with True. It does
            // nothing when CustomActionData is empty.
            DB.CustomAction.Add(customActionRunSilentlyCommand, new CustomActionRecord(customActionRunSilentlyCommand, 3174, null, new Formatted(runSilentlyCommand)));

            // ---- customActionSetId ----
            // type 51: sets the property named in Source to the formatted Target
            customActionSetId = DB.CustomAction.NewUniqueKey("VALVINEX_SetCommand");
            // If the directory keys are database_0 and templates and the file is abcd1234.inf, the
            // command reads secedit.exe /configure /DB "[database_0]abcd1234.sdb" /cfg
            // "[templates]abcd1234.inf" …. The bracketed keys resolve to those folders' paths at
            // install time.
            string setText = string.Format("secedit.exe /configure /DB \"[{0}]{1}.sdb\" /cfg \"[{2}]{3}.inf\" /overwrite /areas FILESTORE REGKEYS SERVICES /quiet", databaseDirectoryId, infFileName, templatesDirectoryId, infFileName);
            // Source names the run action's own identifier. Setting the property of that name is
            // how a deferred action receives its CustomActionData, so the run action gets this
            // command.
            DB.CustomAction.Add(customActionSetId, new CustomActionRecord(customActionSetId, 51, new CustomSource((string)customActionRunSilentlyCommand), new Formatted(setText)));
        }

        private void CreateInstallExecuteSequenceRecords(Identifier customActionSetId, Identifier customActionRunSilentlyCommand, string customActionToInsertRunAction)
        {
            // ---- create install execute sequence records ----
            // ---- setCustomActionToInstallExecuteSequence -----
            Identifier installInitializeAction = new Identifier("InstallInitialize");
            InstallExecuteSequenceRecord installInitializeSequenceRecord = DB.InstallExecuteSequence[installInitializeAction];
            if (installInitializeSequenceRecord == null)
            {
                throw new InvalidOperationException("Can't find InstallInitialize row!");
            }
            // the sequence should not be null!
            if (!installInitializeSequenceRecord.Sequence.HasValue)
            {
                throw new InvalidOperationException("InstallInitialize row has no Sequence value!");
            }
            // The set action takes the slot just before InstallInitialize, so the property exists
            // before the deferred script is built. With InstallInitialize at 1500 it lands at
            // 1499.
            int newItemPosition = installInitializeSequenceRecord.Sequence.Value - 1;

            // free position that will be used
            FreeInstallExecuteSequencePosition(newItemPosition);
            // "Not Installed" limits both actions to a first install; repair and removal skip
            // them.
            DB.InstallExecuteSequence.Add(customActionSetId, new InstallExecuteSequenceRecord(customActionSetId, new Condition("Not Installed"), newItemPosition));
            // at custom position after the one read from settings - goes custom action that will run silently permissions command
            Identifier customActionToInsertRunActionId = new Identifier(customActionToInsertRunAction);
            InstallExecuteSequenceRecord customActionToInsertSeqRec = DB.InstallExecuteSequence[customActionToInsertRunActionId];
            if (customActionToInsertSeqRec == null)
            {
                throw new InvalidOperationException("Can't find " + customActionToInsertRunAction + " row in InstallExecuteSequence table!");
            }
            // the sequence should not be null!
            if (!customActionToInsertSeqRec.Sequence.HasValue)
            {
                throw new InvalidOperationException(customActionToInsertRunAction + " row has no Sequence value!");
            }
            // With InstallFinalize at 6600, for example, the run action takes 6599, directly
            // before it.
            int runCommandPosition = customActionToInsertSeqRec.Sequence.Value - 1;

            // free position that will be used
            FreeInstallExecuteSequencePosition(runCommandPosition);
            DB.InstallExecuteSequence.Add(customActionRunSilentlyCommand, new InstallExecuteSequenceRecord(customActionRunSilentlyCommand, new Condition("Not Installed"), runCommandPosition));
        }

        /// <summary>
        /// Frees a position in the InstallExecuteSequence table:
        /// rows that hold the position are shifted one step down,
        /// cascading until a free position is reached.
        /// </summary>
        /// <param name="newItemPosition">New item position.</param>
        private static void FreeInstallExecuteSequencePosition(int newItemPosition)
        {
            // Occupants move to lower numbers. If 1499 holds A, 1498 holds B and 1497 is free,
            // then A moves to 1498, B moves to 1497, and the loop stops at the empty slot.
            int incrementOffset = -1;
            int currentIterationPosition = newItemPosition;
            // ToList snapshots the matching rows. A deferred query would re-read the captured
            // position after it changes and would miss or mix up rows.
            IEnumerable<InstallExecuteSequenceRecord> rowsWithCurrentPosition = DB.InstallExecuteSequence.Values.Where(row => row.Sequence == currentIterationPosition).ToList();

            while (rowsWithCurrentPosition.Any())
            {
                currentIterationPosition += incrementOffset;
                IEnumerable<InstallExecuteSequenceRecord> rowsWithPreviousPosition = rowsWithCurrentPosition;
                rowsWithCurrentPosition = DB.InstallExecuteSequence.Values.Where(row => row.Sequence == currentIterationPosition).ToList();

                // Every row that held the previous slot moves down by one, which keeps the order
                // relative to its neighbours. Moving rows this way can free a slot without
                // touching anything above it.
                rowsWithPreviousPosition.ToList().ForEach((InstallExecuteSequenceRecord sequenceItem) =>
                {
                    sequenceItem.Sequence = currentIterationPosition;
                    // A row read from the package is marked changed, or its new position is not written.
                    if (sequenceItem.PersistAction == DataLayer.RecordAction.NoChange)
                        sequenceItem.PersistAction = DataLayer.RecordAction.Change;
                });
            }
        }

        private void CreateFileAndDirectoryPermissionsIniFileRecords(Filename fileName, PermissionDifferenceList permissionModel, Identifier templatesDirectoryId, Identifier componentId)
        {
            // ---- create file and directory inf_file records -----
            if (permissionModel.GetIncludedFileSystemRulesCount() > 0)
            {
                // Rules with no included entries are skipped. For the rest, the rule's expanded
                // path is swapped for an installer reference so the template follows the install
                // location.
                foreach (PermissionDifferenceObjectFile fileOrDirPermission in permissionModel.FilePermissionsDiff)
                {
                    if (fileOrDirPermission.GetIncludedRulesCount() > 0)
                    {
                        string infFileString = null;

                        if (fileOrDirPermission.Type == PermissonType.Directory)
                        {
                            // seeking the directory DirectoryId for this permission
                            // comparing by path!
                            DirectoryRecord recordDir = DB.Directory.Values.FirstOrDefault(row => string.Equals(row.Path, fileOrDirPermission.Path, StringComparison.InvariantCultureIgnoreCase));
                            if (recordDir != null)
                            {
                                // The [DirectoryId] form resolves at install time to that folder's
                                // path. For example, C:\App\data in the rule string becomes [DATA]
                                // when a row with that path and key DATA exists.
                                string infPath = string.Format("[{0}]", recordDir.DirectoryId.ToString());
                                // String.Replace is ordinal and case-sensitive, so only text
                                // exactly equal to Expanded is replaced.
                                infFileString = fileOrDirPermission.InfFileString.Replace(fileOrDirPermission.Expanded, infPath);
                            }
                            else
                            {
                                Logger.Log(LogLevel.Debug, "File record form permission rule was not found. Permission inf file string:" + fileOrDirPermission.InfFileString);
                            }
                        }
                        else if (fileOrDirPermission.Type == PermissonType.File)
                        {
                            // seeking the file record for this permission
                            // comparing by path!
                            FileRecord recordFile = DB.File.Values.FirstOrDefault(row => string.Equals(fileOrDirPermission.Path, row.SetPath, StringComparison.InvariantCultureIgnoreCase));
                            if (recordFile != null)
                            {
                                // The [#FileKey] form resolves at install time to the full path of
                                // that installed file.
                                string infPath = string.Format("[#{0}]", recordFile.File.ToString());
                                infFileString = fileOrDirPermission.InfFileString.Replace(fileOrDirPermission.Expanded, infPath);
                            }
                            else
                            {
                                // comparing by path and name
                                string directoryPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(fileOrDirPermission.Path);
                                // When no File row matches, a file is still accepted if an IniFile
                                // row with the same name (ignoring case) sits in a directory whose
                                // Path is the file's folder. It is then written as
                                // [DirectoryId]name.
                                string iniFileName = ZlpPathHelper.GetFileNameFromFilePath(fileOrDirPermission.Path);

                                DirectoryRecord directoryRecord = DB.Directory.Values.FirstOrDefault(row => string.Equals(row.Path, directoryPath, StringComparison.InvariantCultureIgnoreCase));

                                if (directoryRecord != null
                                    && DB.IniFile.Values.Any(row => directoryRecord.DirectoryId.Equals(row.DirProperty) 
                                                                    && string.Equals(row.FileName.Long, iniFileName, StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    string infPath = string.Format("[{0}]{1}", directoryRecord.DirectoryId, iniFileName);
                                    infFileString = fileOrDirPermission.InfFileString.Replace(fileOrDirPermission.Expanded, infPath);
                                }
                                else
                                {
                                    Logger.Log(LogLevel.Debug, "File record form permission rule was not found. Permission inf file string:" + fileOrDirPermission.InfFileString);
                                }
                            }
                        }
                        else
                        {
                            // Any type other than File or Directory stops generation with an
                            // exception.
                            throw new InvalidOperationException("Only file and directory permissions should be here!");
                        }
                        
                        // The rewritten rule string becomes the key of a line in [File Security],
                        // with value 0. Unmatched rules were only logged and produce no line.
                        if (infFileString != null)
                        {
                            Identifier fileSecurityId = DB.IniFile.NewUniqueKey(IniFileIdentifierBase);
                            DB.IniFile.Add(fileSecurityId, new IniFileRecord(fileSecurityId, fileName, templatesDirectoryId, new Formatted(SectionFileSecurity), new Formatted(infFileString), new Formatted("0"), IniFileActions.AddLine, componentId));
                        }
                    }
                }
            }
        }

        private void CreateRegistryPermissionsIniFileRecords(Filename fileName, PermissionDifferenceList permissionModel, Identifier templatesDirectoryId, Identifier componentId, TRegistry registry)
        {
            // ---- create registry inf_file records -----
            if (permissionModel.RegistryPermissionsDiff.Count > 0)
            {
                foreach (PermissionDifferenceObjectRegistry regPermission in permissionModel.RegistryPermissionsDiff)
                {
                    if (regPermission.GetIncludedRulesCount() > 0)
                    {
                        // Any non-registry entry in this list stops generation with an exception.
                        if (regPermission.Type != PermissonType.RegKey)
                        {
                            throw new InvalidOperationException("Only registry premissions should be handled here!");
                        }
                        // is included check here, because of delete operation
                        TRegKey filteredKey;
                        // A rule is written only if its key is in the diff's registry model and
                        // marked included; keys that are absent, or whose inclusion flag is not
                        // true, are skipped.
                        if (!registry.TryGetKey(regPermission.Path, out filteredKey) || filteredKey?.IsIncluded != true)
                        {
                            continue;
                        }
                        var inffileId = DB.IniFile.NewUniqueKey(IniFileIdentifierBase);
                        // Registry rule strings are written unchanged into [Registry Keys],
                        // because no path rewriting is done for them.
                        DB.IniFile.Add(inffileId,
                            new IniFileRecord(inffileId, fileName, templatesDirectoryId, new Formatted(SectionRegistrySecurity), new Formatted(regPermission.InfFileString), new Formatted("0"), IniFileActions.AddLine,
                                componentId));
                    }
                }
            }
        }

        private static Filename GetUniqueIniFileName(bool useIniFileGeneration, string infFileNameFromSettings)
        {
            // One GUID string is already longer than 8 characters, so the loop appends a single
            // GUID and keeps its first 8 hex digits, for example 3f2a9c1b.inf.
            if (useIniFileGeneration)
            {
                StringBuilder sb = new StringBuilder();
                while (sb.Length < 8)
                {
                    sb.Append(System.Guid.NewGuid());
                }
                return ShortNamesHelper.GetComplexFileName(sb.ToString(0, 8) + ".inf", String.Empty);
            }
            
            {
                // Default file name
                infFileNameFromSettings = infFileNameFromSettings?.Trim() ?? string.Empty;
                // The configured name is trimmed, and null becomes an empty name.
                Filename targetFileName = ShortNamesHelper.GetComplexFileName(infFileNameFromSettings + ".inf", String.Empty);

                // Verification for multiple profiles having identical file name specified
                // -> counter variable! -> will be appended to the file name always, if the file name is found already
                int counter = 1;
                // The name is extended while it is empty or while some IniFile row's path contains
                // it, ignoring case. The match is by containment, so an existing xperm.inf also
                // clashes with perm.inf. The counter is added to the name already built: perm
                // becomes perm1, then perm12, and an empty name becomes 1.
                while (string.IsNullOrEmpty(infFileNameFromSettings) || DB.IniFile.Any(row => row.Value.FileName.PathName.IndexOf(targetFileName.ToString(), StringComparison.InvariantCultureIgnoreCase) >= 0))
                {
                    infFileNameFromSettings = $"{infFileNameFromSettings}{counter++}";
                    targetFileName = ShortNamesHelper.GetComplexFileName(infFileNameFromSettings + ".inf", String.Empty);
                }

                return targetFileName;
            }
        }
        #endregion
    }
}
