/*
 * Writes the included parts of a captured registry diff into a Windows registry hive file.
 * Initialize copies an empty template hive into a per-instance temp folder, and MgpToAppX then
 * mounts that copy under HKLM, walks the diff's root keys, and writes only the HKLM\Software
 * branch through the recursive CopyMgpToRegistryKey and CopyMgpToRegistryValues. Values arrive as
 * text, and ConvertValueData turns each one into the object that RegistryKey.SetValue needs for
 * its registry type. After writing, the hive is unmounted and copied to the target path. The temp
 * folder is shared state that Dispose deletes.
 */
using System;
using System.IO;
using BusinessLayer;
using BusinessLayer.Common;
using BusinessLayer.Common.BaseConverter;
using BusinessLayer.Common.Utils;
using BusinessLayer.DiffModel;
using BusinessLayer.TreeProcessing.ImportExport;
using Microsoft.Win32;
using VALVINEX.Common.Logging;
using EnumDataType = VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;

namespace AppXBuilder
{
    /// <summary>
    /// Converts captured registry data to an APPX registry hive
    /// </summary>
    public abstract class RegistryConverter : IDisposable
    {
        #region Public members

        /// <summary>
        /// Creates the converter with a progress callback and a temporary working folder
        /// </summary>
        /// <param name="onConversionProgressChanged"></param>
        public RegistryConverter(Action<String, ProgressMessageType> onConversionProgressChanged)
        {
            // GetTempPath already ends with a separator, and the trailing backslash added here
            // lets later code build file paths by plain concatenation with FilledHiveName. The
            // folder is only named here, not created.
            tmpFolderName = Path.GetTempPath() + Guid.NewGuid() + @"\";
            this.onConversionProgressChanged = onConversionProgressChanged;
        }

        /// <summary>
        /// Creates the converter for the diff file, with its temporary working folder made at once
        /// </summary>
        protected RegistryConverter(Action<String, ProgressMessageType> onConversionProgressChanged, DiffFile diffFile)
            : this(onConversionProgressChanged)
        {
            // Unlike Initialize, this constructor creates the folder but does not copy the
            // template hive into it.
            this.diffFile = diffFile ?? throw new ArgumentNullException("diffFile");
            Directory.CreateDirectory(tmpFolderName);
        }

        /// <summary>
        /// Writes the included registry of the diff file into the hive file(s) of the target folder
        /// </summary>
        public abstract void Convert(string targetFileFullPath);

        /// <summary>
        /// Initializes the converter with the diff file and prepares an empty registry hive
        /// </summary>
        /// <param name="diffFile"></param>
        public void Initialize(DiffFile diffFile )
        {           
            if (diffFile == null)
            {
                throw new ArgumentNullException("diffFile");
            }
            
            this.diffFile = diffFile;

            // CreateDirectory does nothing if the folder already exists, so calling Initialize
            // after the protected constructor is harmless.
            Directory.CreateDirectory(tmpFolderName);
            // Overwrite is true, so calling Initialize again resets the working hive to the empty
            // template.
            File.Copy(Path.Combine(BusinessLayer.Configurations.GeneralConfiguration.TemplatesPath, EmptyHiveName), tmpFolderName + FilledHiveName, true);
        }

        /// <summary>
        /// Writes the included registry keys of the diff file into the registry hive and copies it to the target file
        /// </summary>
        public void MgpToAppX(String targetFileFullPath)
        {
            // Unload hive in case it was not released
            try
            {
                // Unloading fails when nothing is mounted under RootKeyName, and that failure is
                // ignored. The unload clears a mount left behind by an earlier run that stopped
                // before its final unload.
                RegistryHives.UnLoadHive(RegistryHives.HKEY_LOCAL_MACHINE, RootKeyName);
            }
            catch
            {
            }           

            // Mounts the working hive file as HKLM\TmpKeyForAppXHeap, so writes under that key go
            // into the file.
            RegistryHives.LoadHive(RegistryHives.HKEY_LOCAL_MACHINE, RootKeyName, tmpFolderName + FilledHiveName);
            using (RegistryKey mountedRegistryRootKey = Registry.LocalMachine.OpenSubKey(RootKeyName, true))
            {
                if (mountedRegistryRootKey == null)
                {
                    throw new Exception("Unable to find mounted registry heap root key.");
                }

                // Root keys that are not included are skipped. Each included root is matched by an
                // exact, case-sensitive comparison of its FullPath.
                foreach (TRegKey rootKey in diffFile.Registry.RootKeys)
                {
                    if (!rootKey.IsIncluded) continue;
                    if (rootKey.FullPath.Equals(@"HKEY_USERS"))
                    {
                        onConversionProgressChanged("Skipping the HKU registry hive because it could not be included to the APPX package according to the UWP limitations.", ProgressMessageType.Information);
                        continue;
                    }
                    if (rootKey.FullPath.Equals(@"HKEY_CURRENT_USER"))
                    {
                        onConversionProgressChanged("Skipping the HKCU registry hive because it could not be included to the APPX package according to the UWP limitations.", ProgressMessageType.Information);
                        continue;
                    }
                    if (rootKey.FullPath.Equals(@"HKEY_LOCAL_MACHINE"))
                    {
                        // Software's own values and subkeys are written straight into the mounted
                        // root, not under a Software subkey. For example, HKLM\Software\Foo ends
                        // up at TmpKeyForAppXHeap\Foo.
                        foreach (TRegKey regKey in rootKey.SubKeys)
                        {
                            // This name check ignores case, unlike the root checks above. Every
                            // other HKLM subkey is reported as skipped, whether or not it is
                            // included.
                            if (string.Compare(regKey.Name, "Software", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                if (!regKey.IsIncluded) continue;
                                CopyMgpToRegistryKey(regKey, mountedRegistryRootKey);
                            }
                            else
                            {
                                onConversionProgressChanged(string.Format("Skipping the HKLM\\{0} registry key because it it could not be included to the APPX package according to the UWP limitations.", regKey.Name), ProgressMessageType.Information);
                            }
                        }
                        // Ends the HKLM case here so that HKLM does not fall through to the
                        // unknown-root log below.
                        continue;
                    }

                    // Any other included root is logged and not written.
                    Logger.Log(LogLevel.Info, String.Format("Unknown registry root: {0}", rootKey.FullPath));
                }                
            }

            // Unload hive so that the hive file can be copied
            RegistryHives.UnLoadHive(RegistryHives.HKEY_LOCAL_MACHINE, RootKeyName);
            // The hive file can only be copied after the unload above has released it.
            File.Copy(tmpFolderName + FilledHiveName, targetFileFullPath, true);
        }        

        #endregion

        #region Supplementatory methods 
        
        /// <summary>
        /// Depth-first copy that writes a key's values before creating and filling its subkeys.
        /// Each subkey is opened with CreateSubKey, which also opens a key that already exists, and
        /// is disposed once its subtree is done.
        /// </summary>
        protected void CopyMgpToRegistryKey(TRegKey mgpKey, RegistryKey regKey, string excludedKeyPath = null)
        {
            CopyMgpToRegistryValues(mgpKey, regKey);

            foreach (TRegKey subKey in mgpKey.SubKeys)
            {
                // A failure in one subkey loses the rest of that subtree, and the loop then moves
                // on to the next sibling.
                try
                {
                    if (!subKey.IsIncluded) continue;
                    // The subtree named by excludedKeyPath is left out (its hive is written apart).
                    if (!string.IsNullOrEmpty(excludedKeyPath) && subKey.FullPath.StartsWith(excludedKeyPath, StringComparison.InvariantCultureIgnoreCase)) continue;

                    using (RegistryKey newKey = regKey.CreateSubKey(subKey.Name))
                    {
                        CopyMgpToRegistryKey(subKey, newKey, excludedKeyPath);
                    }
                }
                catch (Exception)
                {
                    // The message names the parent key, not the subkey that failed.
                    onConversionProgressChanged(String.Format("Error writing registry Key {0}", mgpKey.FullPath),
                        ProgressMessageType.Error);
                }
            }
        }

        /// <summary>
        /// Values in the Missing state are not written. Every other value is converted and written
        /// with the RegistryValueKind that matches its type.
        /// </summary>
        protected void CopyMgpToRegistryValues(TRegKey mgpKey, RegistryKey regKey)
        {
            foreach (TRegValue regValue in mgpKey.Values)
            {
                if (regValue.State == State.Missing) continue;
                try
                {
                    switch (regValue.RegType)
                    {
                        case EnumDataType.RegistryDataType.REG_BINARY:
                            regKey.SetValue(regValue.Name, ConvertValueData(regValue.RegType, regValue.Text),
                                RegistryValueKind.Binary);
                            break;
                        case EnumDataType.RegistryDataType.REG_DWORD:
                            // ConvertValueData returns a boxed uint, and its bits are
                            // reinterpreted as Int32 before being stored as DWord. For example,
                            // "4294967295" becomes 0xFFFFFFFF, which becomes -1, and the stored
                            // DWORD is still 0xFFFFFFFF.
                            regKey.SetValue(regValue.Name, BitConverter.ToInt32(BitConverter.GetBytes((UInt32)ConvertValueData(regValue.RegType, regValue.Text)), 0),
                                RegistryValueKind.DWord);
                            break;
                        case EnumDataType.RegistryDataType.REG_EXPAND_SZ:
                            regKey.SetValue(regValue.Name, ConvertValueData(regValue.RegType, regValue.Text),
                                RegistryValueKind.ExpandString);
                            break;
                        case EnumDataType.RegistryDataType.REG_MULTI_SZ:
                            regKey.SetValue(regValue.Name, ConvertValueData(regValue.RegType, regValue.Text),
                                RegistryValueKind.MultiString);
                            break;
                        case EnumDataType.RegistryDataType.REG_NONE:
                            regKey.SetValue(regValue.Name, ConvertValueData(regValue.RegType, regValue.Text),
                                RegistryValueKind.None);
                            break;
                        case EnumDataType.RegistryDataType.REG_QWORD:
                            // The boxed ulong from ConvertValueData is passed through unchanged.
                            regKey.SetValue(regValue.Name, ConvertValueData(regValue.RegType, regValue.Text),
                                RegistryValueKind.QWord);
                            break;
                        case EnumDataType.RegistryDataType.REG_SZ:
                            regKey.SetValue(regValue.Name, ConvertValueData(regValue.RegType, regValue.Text),
                                RegistryValueKind.String);
                            break;
                        // Types without their own case, such as the link and resource-list types,
                        // are written as Binary using the decoded bytes.
                        default:
                            regKey.SetValue(regValue.Name, ConvertValueData(regValue.RegType, regValue.Text),
                                RegistryValueKind.Binary);
                            break;

                    }

                }
                catch (Exception e)
                {
                    // A bad value is reported and logged, and the loop continues with the next
                    // value, so one failure does not stop the key.
                    onConversionProgressChanged(String.Format("Error writing registry value. Key: {0} Value: {1}",mgpKey.FullPath,regValue.Name), ProgressMessageType.Error);
                    Logger.Log(LogLevel.Error, e, String.Format("Error writing registry value. Key: {0} Value: {1}", mgpKey.FullPath, regValue.Name));
                }
            }            
        }

        /// <summary>
        /// Text formats expected here: REG_SZ and REG_EXPAND_SZ are returned as they are, and DWORD
        /// and QWORD are decimal text. The binary-like types are Base64, and REG_MULTI_SZ is a list
        /// separated by "[~]". Parse errors throw to the caller, which reports them per value.
        /// </summary>
        private object ConvertValueData(EnumDataType.RegistryDataType regType, string regData)
        {
            switch (regType)
            {
                case EnumDataType.RegistryDataType.REG_SZ:
                case EnumDataType.RegistryDataType.REG_EXPAND_SZ:
                    return regData;
                case EnumDataType.RegistryDataType.REG_DWORD:
                    // Parses decimal text with the current culture. Text such as "-1" or
                    // "4294967296" throws OverflowException.
                    return System.Convert.ToUInt32(regData);
                case EnumDataType.RegistryDataType.REG_QWORD:
                    return System.Convert.ToUInt64(regData);
                case EnumDataType.RegistryDataType.REG_BINARY:
                case EnumDataType.RegistryDataType.REG_NONE:
                case EnumDataType.RegistryDataType.REG_LINK:
                case EnumDataType.RegistryDataType.REG_RESOURCE_LIST:
                case EnumDataType.RegistryDataType.REG_FULL_RESOURCE_DESCRIPTOR:
                case EnumDataType.RegistryDataType.REG_RESOURCE_REQUIREMENTS_LIST:
                    // Decodes the Base64 text into a byte array. Text that is not valid Base64
                    // throws FormatException.
                    return System.Convert.FromBase64String(regData);

                case EnumDataType.RegistryDataType.REG_MULTI_SZ:
                    // Splits on the "[~]" separator, so "a[~]b" becomes {"a","b"}. Because
                    // StringSplitOptions.None keeps empty parts, "" becomes one empty string.
                    return regData.Split(new string[] { "[~]" }, StringSplitOptions.None);
                default:
                    // Unrecognized types are logged and their raw text is returned unchanged.
                    Logger.Log(LogLevel.Warning, String.Format("ConvertValueData failed: {0}, {1}", regType, regData));
                    return regData;
            }
        }

        #endregion

        #region Properties
        /// <summary>
        /// Root key name of a truncated source registry heap
        /// </summary>
        private static readonly string RootKeyName = "TmpKeyForAppXHeap";

        /// <summary>
        /// Path to an empty prepared registry heap
        /// </summary>
        private static readonly string EmptyHiveName = "EmptyHive.dat";

        /// <summary>
        /// Path to an destination prepared registry heap
        /// </summary>
        private static readonly string FilledHiveName = "Registry.dat";

        /// <summary>
        /// Set by the protected constructor or by Initialize. MgpToAppX reads its
        /// Registry.RootKeys.
        /// </summary>
        protected DiffFile diffFile;

        /// <summary>
        /// Converion progress call back
        /// </summary>
        protected Action<String, ProgressMessageType> onConversionProgressChanged;

        /// <summary>
        /// Temporal folder name
        /// </summary>
        protected String tmpFolderName;

        #endregion

        #region IDisposable

        /// <inheritdoc />
        public void Dispose()
        {
            // Deletes the whole temp folder, including the working hive.
            if (Directory.Exists(tmpFolderName))
            {
                Directory.Delete(tmpFolderName, true);
            }
            // With the field empty, Directory.Exists returns false, so a second Dispose does
            // nothing.
            tmpFolderName = string.Empty;
        }
        #endregion
    }
}
