/*
 * Builds the registry hive file for an APPX package from the registry tree of the diff model. The
 * constructor copies an empty template hive into the temp folder. Convert then walks the included
 * root keys. It warns on HKU and HKCU and skips them. For HKLM it mounts the temp hive under a
 * temporary HKLM key, writes only the Software branch into it, unloads it and copies the file to
 * the target folder. No Registry.dat is produced unless an HKLM root is included.
 */
using System;
using System.IO;
using System.Linq;
using BusinessLayer.Common;
using BaseConverter = BusinessLayer.Common.BaseConverter;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.TreeProcessing.ImportExport;
using Microsoft.Win32;
using VALVINEX.Common.Logging;

namespace AppXBuilder.RegistryConverters;

internal class AppxRegistryConverter : RegistryConverter
{
	/// <summary>
	/// Key name under HKLM where the working hive is mounted; load, open and unload must all use
	/// this same name.
	/// </summary>
	private static readonly string TempRootKeyName = "TmpKeyForAppXHeap";

	private static readonly string EmptyHiveName = "EmptyHive.dat";

	private static readonly string FilledHiveName = "Registry.dat";

	public AppxRegistryConverter(Action<string, BaseConverter.ProgressMessageType> onConversionProgressChanged, DiffFile diffFile)
		: base(onConversionProgressChanged, diffFile)
	{
		string sourceFileName = Path.Combine(GeneralConfiguration.TemplatesPath, EmptyHiveName);
		// Overwrites any earlier working copy, so each converter starts from the empty template.
		// tmpFolderName is concatenated directly, so it has to end with a path separator for the
		// file to land inside that folder.
		File.Copy(sourceFileName, tmpFolderName + FilledHiveName, overwrite: true);
	}

	public override void Convert(string targetFileFullPath)
	{
		// Root keys that are not included are dropped here, so they never reach the warnings or
		// the copy.
		TRegKey[] includedRootKeys = diffFile.Registry.RootKeys.Where((TRegKey k) => k.IsIncluded).ToArray();
		foreach (TRegKey rootKey in includedRootKeys)
		{
			if (rootKey.FullPath.Equals("HKEY_USERS"))
			{
				onConversionProgressChanged("Skipping the HKU registry hive because it could not be included to the APPX package according to the UWP limitations.", BaseConverter.ProgressMessageType.Warning);
			}
			else if (rootKey.FullPath.Equals("HKEY_CURRENT_USER"))
			{
				onConversionProgressChanged("Skipping the HKCU registry hive because it could not be included to the APPX package according to the UWP limitations.", BaseConverter.ProgressMessageType.Warning);
			}
			else if (rootKey.FullPath.Equals("HKEY_LOCAL_MACHINE"))
			{
				CopyLocalMachineNode(targetFileFullPath, rootKey);
			}
			else
			{
				Logger.Log(LogLevel.Diagnostic, $"Unknown registry root: {rootKey.FullPath}");
			}
		}
	}

	private void CopyLocalMachineNode(string targetFileFullPath, TRegKey mgpRootKey)
	{
		try
		{
			// Clears a mount left behind by an earlier run, so that LoadHive does not fail; the
			// error when nothing is mounted is ignored.
			RegistryHives.UnLoadHive(RegistryHives.HKEY_LOCAL_MACHINE, TempRootKeyName);
		}
		catch
		{
		}
		RegistryHives.LoadHive(RegistryHives.HKEY_LOCAL_MACHINE, TempRootKeyName, tmpFolderName + FilledHiveName);
		using (RegistryKey heapRootKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(TempRootKeyName, writable: true))
		{
			TRegKey[] machineSubKeys = mgpRootKey.SubKeys.ToArray();
			foreach (TRegKey machineSubKey in machineSubKeys)
			{
				if (string.Equals(machineSubKey.Name, "Software", StringComparison.OrdinalIgnoreCase))
				{
					if (!machineSubKey.IsIncluded) continue;
					// The null check on the opened key runs only when a Software subkey is met, so
					// with no Software key a missing mount goes unnoticed.
					CopyMgpToRegistryKey(machineSubKey, heapRootKey ?? throw new Exception("Unable to find mounted registry heap root key."), string.Empty);
				}
				else
				{
					onConversionProgressChanged("Skipping the HKLM\\" + machineSubKey.Name + " registry key because it it could not be included to the APPX package according to the UWP limitations.", BaseConverter.ProgressMessageType.Warning);
				}
			}
		}
		// The copy comes after the unload, so the file is copied once the hive is no longer
		// mounted.
		RegistryHives.UnLoadHive(RegistryHives.HKEY_LOCAL_MACHINE, TempRootKeyName);
		File.Copy(tmpFolderName + FilledHiveName, Path.Combine(targetFileFullPath, FilledHiveName), overwrite: true);
	}
}
