/*
 * Turns the permissions section of the diff file into a security template that the package
 * installs and applies. FillPermissions works in a fixed order. It chooses the .inf path and
 * stores it in GeneralConfiguration, reads the permission rules, and writes the .inf. It then adds
 * Directory records for Windows\security\templates, the database folder and the system folder, a
 * Component and File for the .inf, and a CustomAction that runs secedit. Last, it adds an
 * InstallExecuteSequence entry just before an action looked up in the base MSI. It returns early
 * when the profile applies to no MSI type, when the permissions node is missing or when no rules
 * are included.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using VALVINEX.Common.MsiDllWrapper;
using BusinessLayer.Configurations;
using BusinessLayer.Permissions;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.Tables.Core.Property;
using BusinessLayer.Tables.Misc;
using BusinessLayer.Utils;
using MSILayer.ColumnDataTypes;
using WindowsInstaller;
using ZetaLongPaths;
using BusinessLayer.Tables;

namespace BusinessLayer.Tables.CrossTablesObjects
{
    /// <summary>
    /// Fill database with records type Permissions
    /// </summary>
    public class PermissionsFill
    {
        #region Public methods
        /// <summary>
        /// Method gets the permission from diffFile and creates records in the next tables: Directory, Component, File, CustomAction and InstallExecuteSequence
        /// </summary>
        public void FillPermissions()
        {
            if (ProfileConfiguration.CurrentProfile.ApplyToMsiType == MsiGenerator.Configuration.Enums.ApplyToMsiType.None)
            {
                return;
            }
            var diffFilePath = GeneralConfiguration.DiffFileLocation;
            var fileName = ProfileConfiguration.CurrentProfile.PermissionInfFileName;
            var infPath = ZlpPathHelper.Combine(CABHelper.CreatePackagePath(), fileName);

            #region Clean duplicated inf files
            // When "<name>.inf" already exists, i counts up from 0 while "<name><i>.inf" exists,
            // and the path then becomes "<name>security<i>.inf". For example, if perm.inf and
            // perm0.inf exist, i ends at 1 and the path is "permsecurity1.inf".
            if (ZlpIOHelper.FileExists(infPath + ".inf"))
            {
                uint i = 0;
                while (ZlpIOHelper.FileExists(infPath + i.ToString(CultureInfo.InvariantCulture) + ".inf"))
                {
                    ++i;
                }

                infPath = infPath + "security" + i.ToString(CultureInfo.InvariantCulture) + ".inf";
            }
            else
            {
                infPath = infPath + ".inf";
            }

            // The chosen path is stored before the permissions are read, so it is set even when
            // one of the early returns below follows.
            GeneralConfiguration.InfFileLocation = infPath;
            #endregion

            #region Get permissions from diffFile
            var doc = new XmlDocument();
            doc.Load(diffFilePath);

            XmlNode permNamesNode = doc.SelectSingleNode(@"/diffFile/permissions");

            if (permNamesNode == null)
            {
                return;
            }

            // The permissions node is deserialized into a PermissionDifferenceList, whose
            // InfFile() text is written below.
            var permissions = new TSerializer<PermissionDifferenceList>().GetObjModel(permNamesNode);

            if (permissions.GetIncludedRulesCount() == 0)
            {
                return;
            }
            #endregion

            #region Create Inf file

            // The parent folder is created first, because the native CreateFile call below does
            // not create missing directories.
            var directory = new ZlpDirectoryInfo(infPath).Parent.FullName;
            if (!ZlpIOHelper.DirectoryExists(directory))
            {
                ZlpIOHelper.CreateDirectory(directory);
            }

            // CreateAlways replaces any existing file at infPath. The long-path helper gives the
            // handle that the FileStream wraps.
            using (var file = new FileStream(ZlpIOHelper.CreateFileHandle(infPath, ZetaLongPaths.Native.CreationDisposition.CreateAlways, (ZetaLongPaths.Native.FileAccess.GenericWrite | ZetaLongPaths.Native.FileAccess.GenericRead), ZetaLongPaths.Native.FileShare.Read), FileAccess.ReadWrite))
            {
                // Encoding.Unicode writes UTF-16 little-endian with a byte-order mark.
                using (var sw = new StreamWriter(file, System.Text.Encoding.Unicode))
                {
                    sw.Write(permissions.InfFile());
                    sw.Close();
                }
            }
            #endregion

            #region Create Directory records

            //Create WindowsFolder directory record
            var CA_winFolderKey = new Identifier("WindowsFolder", false);

            // WindowsFolder is added only when absent, with its Path taken from %WINDIR% on the
            // machine that builds the package. The security, templates and database paths below
            // are all built from it.
            if (!DB.Directory.ContainsKey(CA_winFolderKey))
            {
                DB.Directory.Add(CA_winFolderKey, new DirectoryRecord(CA_winFolderKey, Identifier.TARGETDIR,
                                                                        new DefaultDir("Windows", true), Environment.ExpandEnvironmentVariables(@"%WINDIR%"), false, "Windows", true));
            }

            //Create security directory
            var CA_secFolderKey = DB.Directory.NewUniqueKey("security");

            if (!DB.Directory.ContainsKey(CA_secFolderKey))
            {
                DB.Directory.Add(CA_secFolderKey, new DirectoryRecord(CA_secFolderKey, CA_winFolderKey,
                                                                        new DefaultDir("security", true), DB.Directory[CA_winFolderKey].Path + @"\security", false,
                                                                        "security", false));
            }

            //Create template directory
            var CA_tempFolderKey = DB.Directory.NewUniqueKey("templates");
            if (!DB.Directory.ContainsKey(CA_tempFolderKey))
            {
                DB.Directory.Add(CA_tempFolderKey, new DirectoryRecord(CA_tempFolderKey, CA_secFolderKey,
                                                                        new DefaultDir("templa~1|templates", true), DB.Directory[CA_secFolderKey].Path + @"\templates", false,
                                                                        "templates", false));
            }

            //Create Database directory
            var CA_dbFolderKey = DB.Directory.NewUniqueKey("database");

            if (!DB.Directory.ContainsKey(CA_dbFolderKey))
            {
                DB.Directory.Add(CA_dbFolderKey, new DirectoryRecord(CA_dbFolderKey, CA_secFolderKey,
                                                                      new DefaultDir("database", true), DB.Directory[CA_secFolderKey].Path + @"\database", false,
                                                                      "database", false));
            }

            //Create system folder directory
            var CA_sysFolderKey = new Identifier("SystemFolder", false);

            // A 64-bit source uses System64Folder as the key, while its DefaultDir and Path still
            // name System32.
            if (DB.IsSourceX64)
            {
                CA_sysFolderKey = new Identifier("System64Folder", false);
            }

            if (!DB.Directory.ContainsKey(CA_sysFolderKey))
            {
                DB.Directory.Add(CA_sysFolderKey, new DirectoryRecord(CA_sysFolderKey, CA_winFolderKey,
                                                                        new DefaultDir("System32", true), DB.Directory[CA_winFolderKey].Path + @"\System32", false, "System32", true));
            }
            #endregion

            #region Create Component and File records

            // The component lives in the templates directory. The file key is built from the
            // lowercased expanded path %windir%\security\templates\<name>.inf, and the source is
            // the .inf written above. The file then becomes the component's key path.
            var componentKey = DB.Component.AddRecord(ProfileConfiguration.CurrentProfile.PermissionComponentName, CA_tempFolderKey, null);
            var fileKey = DB.File.AddRecord((Environment.ExpandEnvironmentVariables(@"%windir%\security\templates\") + ProfileConfiguration.CurrentProfile.PermissionInfFileName + ".inf").ToLower(), componentKey, CA_tempFolderKey, infPath, null);

            DB.Component[componentKey].KeyPath = fileKey;
            #endregion

            #region Create CustomAction record
            //Seting the CA permission options
            int permissionOptions = 3170;

            // The custom action type starts from 3170 and gains the 64-bit script flag only for a
            // 64-bit source.
            if (DB.IsSourceX64)
            {
                permissionOptions = permissionOptions + (int)CustomActionType.msidbCustomActionType64BitScript;
            }

            // In the command line, "[dir]" and "[#fileKey]" are Windows Installer formatted
            // references that resolve at install time to the database folder and the installed
            // .inf path. The .sdb file is named after ProductName.
            DB.CustomAction.AddRecord(ProfileConfiguration.CurrentProfile.PermissionCAName, permissionOptions, CA_sysFolderKey, "secedit /configure /db \"[" + CA_dbFolderKey + "][ProductName].sdb\" /cfg \"[#" + fileKey + @"]"" /quiet");
            #endregion

            #region Create InstallExecuteSequence record

            // Define the sequence to call the permissions CA
            var CA_Seq = -1;
            // The first six characters of the configured position are dropped to get the action
            // name. A value shorter than six characters makes Substring throw
            // ArgumentOutOfRangeException.
            var permissionCAPosition = ProfileConfiguration.CurrentProfile.PermissionCAPosition.Substring(6);

            #region Get sequence field value from MSI
            // The Windows Installer COM automation object is created from its ProgID so that the
            // base MSI can be queried for the anchor action's sequence.
            WindowsInstaller.Installer inst = Activator.CreateInstance(Type.GetTypeFromProgID("WindowsInstaller.Installer")) as WindowsInstaller.Installer;

            var path = ProfileConfiguration.CurrentProfile.BasicMSIPath;

            // Paths longer than 250 characters are converted to their short form before
            // OpenDatabase is called.
            if (path.Length > 250)
            {
                path = FileSystemHelper.GetShortPathName(path);
            }

            // The base MSI is opened read-only, and the parameterized view fetches the Sequence of
            // the action whose name is bound to parameter 1.
            Database db = inst.OpenDatabase(path, WindowsInstaller.MsiOpenDatabaseMode.msiOpenDatabaseModeReadOnly);
            View view = db.OpenView("SELECT `Sequence` FROM `InstallExecuteSequence` WHERE `Action`=?");
            WindowsInstaller.Record actionParam = inst.CreateRecord(1);
            actionParam.set_StringData(1, permissionCAPosition);
            view.Execute(actionParam);
            WindowsInstaller.Record rec = view.Fetch();
            
            // When the action is not in the base MSI, CA_Seq stays -1. The custom action is then
            // added but no sequence entry is created.
            if (rec != null)
            {
                CA_Seq = rec.get_IntegerData(1);
            }

            // The view is closed before the COM objects are released.
            view.Close();
            Marshal.ReleaseComObject(actionParam);
            Marshal.ReleaseComObject(view);
            Marshal.ReleaseComObject(db);
            Marshal.ReleaseComObject(inst);
            #endregion

            if (CA_Seq != -1)
            {
                #region Calculate the sequence slot where is going to be put the permission CA
                // The search starts one below the anchor and steps down until no record in the
                // InstallExecuteSequence table being built uses that number. For example, with an
                // anchor of 1500 and 1499 and 1498 taken, the slot is 1497.
                var sequenceSlot = CA_Seq - 1;

                var slotAvailable = false;

                do
                {
                    var seq = sequenceSlot;
                    var sameSequence = DB.InstallExecuteSequence.Values.Where(record => record.Sequence == seq);
                    if (sameSequence != null && sameSequence.Count() > 0)
                    {
                        --sequenceSlot;
                    }
                    else
                    {
                        slotAvailable = true;
                    }
                }
                while (slotAvailable == false);
                #endregion

                #region Add record in InstallExecuteSequence
                // The condition limits the action to first installs and to reinstalls of all
                // features.
                DB.InstallExecuteSequence.AddRecord(ProfileConfiguration.CurrentProfile.PermissionCAName, "Not Installed OR REINSTALL~=\"ALL\"", sequenceSlot);
                #endregion

            }
            #endregion
        }

        #endregion
    }
}
