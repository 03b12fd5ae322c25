/*
 * Builds the three hive files of an MSIX package from the registry tree of the diff model.
 * Registry.dat holds the whole tree under REGISTRY\MACHINE and REGISTRY\USER. User.dat holds HKCU
 * without its Software\Classes branch. UserClasses.dat holds only that branch. The constructor
 * seeds three temp files from one empty template. Convert runs the three builders in a fixed
 * order. Each builder mounts its own file at the same temporary HKLM key and unloads it before
 * copying. Because they share that key, the builders must run one after another and never overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BusinessLayer.Common;
using BaseConverter = BusinessLayer.Common.BaseConverter;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.TreeProcessing.ImportExport;
using Microsoft.Win32;

namespace AppXBuilder.RegistryConverters;

internal class MsixRegistryConverter : RegistryConverter
{
	private const string TempNodeName = "TmpKeyForMsixHeap";

	private const string RegistryNodeName = "REGISTRY";

	private const string MachineNodeName = "MACHINE";

	private const string UserNodeName = "USER";

	private const string UserIdNodeName = "[{AppVCurrentUserSID}]";

	private const string UserIdClassesNodeName = "[{AppVCurrentUserSID}]_Classes";

	private const string EmptyHiveName = "EmptyHive.dat";

	private const string RegistryFileName = "Registry.dat";

	private const string UserFileName = "User.dat";

	private const string UserClassesFileName = "UserClasses.dat";

	private const string UserSoftwareNode = "Software";

	private const string UserClassesNode = "Classes";

	/// <summary>
	/// Set once in the constructor and reused by the builders for both the mount and the final
	/// copy.
	/// </summary>
	private readonly string TempRegistryFilePath;

	private readonly string TempUserFilePath;

	private readonly string TempUserClassesFilePath;

	public MsixRegistryConverter(Action<string, BaseConverter.ProgressMessageType> onConversionProgressChanged, DiffFile diffFile)
		: base(onConversionProgressChanged, diffFile)
	{
		string sourceFileName = Path.Combine(GeneralConfiguration.TemplatesPath, "EmptyHive.dat");
		TempRegistryFilePath = Path.Combine(tmpFolderName, "Registry.dat");
		TempUserFilePath = Path.Combine(tmpFolderName, "User.dat");
		TempUserClassesFilePath = Path.Combine(tmpFolderName, "UserClasses.dat");
		File.Copy(sourceFileName, TempRegistryFilePath, overwrite: true);
		File.Copy(sourceFileName, TempUserFilePath, overwrite: true);
		File.Copy(sourceFileName, TempUserClassesFilePath, overwrite: true);
	}

	public override void Convert(string targetFileFullPath)
	{
		// With no root keys at all, no hive file is written, not even an empty one.
		if (!diffFile.Registry.RootKeys.Any())
		{
			return;
		}
		// Each builder first unloads whatever the previous one might have left mounted, so this
		// order is safe to run back to back.
		BuildRegistryFile(targetFileFullPath);
		BuildUserFile(targetFileFullPath);
		BuildUserClassesFile(targetFileFullPath);
	}

	private void BuildRegistryFile(string targetFileFullPath)
	{
		try
		{
			// A hive left mounted by an
			// earlier failed run would make LoadHive fail, so unmount first and ignore the error
			// when nothing is mounted.
			RegistryHives.UnLoadHive(RegistryHives.HKEY_LOCAL_MACHINE, "TmpKeyForMsixHeap");
		}
		catch
		{
		}
		RegistryHives.LoadHive(RegistryHives.HKEY_LOCAL_MACHINE, "TmpKeyForMsixHeap", TempRegistryFilePath);
		using (RegistryKey heapRootKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("TmpKeyForMsixHeap", writable: true))
		{
			if (heapRootKey == null)
			{
				throw new Exception("Unable to find mounted registry heap root key.");
			}
			using RegistryKey registryNodeKey = heapRootKey.CreateSubKey("REGISTRY");
			IEnumerable<TRegKey> includedRootKeys = diffFile.Registry.RootKeys.Where((TRegKey k) => k.IsIncluded);
			foreach (TRegKey rootKey in includedRootKeys)
			{
				if (rootKey.FullPath.Equals("HKEY_LOCAL_MACHINE"))
				{
					using RegistryKey machineNodeKey = registryNodeKey.CreateSubKey("MACHINE");
					// The values stored directly on the HKLM root are copied first. Then each
					// included subkey is copied under MACHINE with its own name.
					CopyMgpToRegistryValues(rootKey, machineNodeKey);
					IEnumerable<TRegKey> includedMachineSubKeys = from k in rootKey.SubKeys
						where k.IsIncluded
						select k;
					foreach (TRegKey machineSubKey in includedMachineSubKeys)
					{
						using RegistryKey subkey = machineNodeKey.CreateSubKey(machineSubKey.Name);
						CopyMgpToRegistryKey(machineSubKey, subkey, string.Empty);
					}
				}
				else
				{
					using RegistryKey userNodeKey = registryNodeKey.CreateSubKey("USER");
					// Every included root other than HKLM creates the USER node first. A root that
					// is neither HKCU nor HKU therefore leaves an empty USER node.
					if (rootKey.FullPath.Equals("HKEY_CURRENT_USER"))
					{
						// Looks two levels down and ignores case. An included HKCU\Software\Foo
						// counts. HKCU\Software\Classes and anything below it does not.
						if (rootKey.SubKeys.SelectMany((TRegKey sk) => sk.SubKeys).Any((TRegKey ssk) => ssk.IsIncluded && !ssk.FullPath.StartsWith("HKEY_CURRENT_USER\\SOFTWARE\\Classes", StringComparison.InvariantCultureIgnoreCase)))
						{
							using RegistryKey userIdNodeKey = userNodeKey.CreateSubKey("[{AppVCurrentUserSID}]");
							IEnumerable<TRegKey> includedUserSubKeys = from k in rootKey.SubKeys
								where k.IsIncluded
								select k;
							foreach (TRegKey userSubKey in includedUserSubKeys)
							{
								// A Software key whose children are all named exactly "Classes" is
								// skipped. That includes a Software key with no children. If
								// Software has Classes and Foo, it is copied, and the Classes path
								// is passed as the branch to leave out.
								if (userSubKey.Name.Equals("Software"))
								{
									IEnumerable<TRegKey> subKeys = userSubKey.SubKeys;
									if (!subKeys.Any((TRegKey ssk) => !ssk.Name.Equals("Classes")))
									{
										continue;
									}
								}
								using RegistryKey subkey = userIdNodeKey.CreateSubKey(userSubKey.Name);
								CopyMgpToRegistryKey(userSubKey, subkey, "HKEY_CURRENT_USER\\SOFTWARE\\Classes");
							}
						}
						// The Classes branch is routed to the separate _Classes node. The same
						// two-level, case-insensitive prefix test chooses the keys.
						if (rootKey.SubKeys.SelectMany((TRegKey sk) => sk.SubKeys).Any((TRegKey ssk) => ssk.IsIncluded && ssk.FullPath.StartsWith("HKEY_CURRENT_USER\\SOFTWARE\\Classes", StringComparison.InvariantCultureIgnoreCase)))
						{
							using RegistryKey userClassesNodeKey = userNodeKey.CreateSubKey("[{AppVCurrentUserSID}]_Classes");
							IEnumerable<TRegKey> userClassesKeys = rootKey.SubKeys.SelectMany((TRegKey sk) => sk.SubKeys).Where((TRegKey ssk) => ssk.IsIncluded && ssk.FullPath.StartsWith("HKEY_CURRENT_USER\\SOFTWARE\\Classes", StringComparison.InvariantCultureIgnoreCase));
							foreach (TRegKey userClassesKey in userClassesKeys)
							{
								// Each key is passed with the _Classes node as its target and an
								// empty exclusion path, so nothing under it is left out.
								CopyMgpToRegistryKey(userClassesKey, userClassesNodeKey, string.Empty);
							}
						}
					}
					else if (rootKey.FullPath.Equals("HKEY_USERS"))
					{
						// HKU is copied as is: root values onto USER, then each included subkey
						// under its own name.
						CopyMgpToRegistryValues(rootKey, userNodeKey);
						IEnumerable<TRegKey> includedUsersSubKeys = from k in rootKey.SubKeys
							where k.IsIncluded
							select k;
						foreach (TRegKey usersSubKey in includedUsersSubKeys)
						{
							using RegistryKey subkey = userNodeKey.CreateSubKey(usersSubKey.Name);
							CopyMgpToRegistryKey(usersSubKey, subkey, string.Empty);
						}
					}
				}
			}
		}
		// Unloaded before the copy, as in the other two builders.
		RegistryHives.UnLoadHive(RegistryHives.HKEY_LOCAL_MACHINE, "TmpKeyForMsixHeap");
		File.Copy(TempRegistryFilePath, Path.Combine(targetFileFullPath, "Registry.dat"), overwrite: true);
	}

	private void BuildUserFile(string targetFileFullPath)
	{
		try
		{
			RegistryHives.UnLoadHive(RegistryHives.HKEY_LOCAL_MACHINE, "TmpKeyForMsixHeap");
		}
		catch
		{
		}
		RegistryHives.LoadHive(RegistryHives.HKEY_LOCAL_MACHINE, "TmpKeyForMsixHeap", TempUserFilePath);
		using (RegistryKey heapRootKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("TmpKeyForMsixHeap", writable: true))
		{
			if (heapRootKey == null)
			{
				throw new Exception("Unable to find mounted registry heap root key.");
			}
			// Matches on Name rather than FullPath and takes only the first included HKCU root.
			TRegKey currentUserRootKey = diffFile.Registry.RootKeys.FirstOrDefault((TRegKey k) => k.IsIncluded && k.Name.Equals("HKEY_CURRENT_USER"));
			// When this test fails, User.dat is still copied out as the empty template.
			if (currentUserRootKey != null && currentUserRootKey.SubKeys.SelectMany((TRegKey sk) => sk.SubKeys).Any((TRegKey ssk) => ssk.IsIncluded && !ssk.FullPath.StartsWith("HKEY_CURRENT_USER\\SOFTWARE\\Classes", StringComparison.InvariantCultureIgnoreCase)))
			{
				// The hive root stands for HKEY_CURRENT_USER, so each subkey is written under its
				// own name (HKCU\Software\X lands at Software\X). Only included subkeys are copied,
				// as for the machine hive, and the Classes subtree is left out through the exclusion path.
				foreach (TRegKey userSubKey in currentUserRootKey.SubKeys.Where((TRegKey sk) => sk.IsIncluded))
				{
					using RegistryKey subkey = heapRootKey.CreateSubKey(userSubKey.Name);
					// The same exclusion path keeps the Classes branch out of User.dat, because
					// that branch goes to UserClasses.dat.
					CopyMgpToRegistryKey(userSubKey, subkey, "HKEY_CURRENT_USER\\SOFTWARE\\Classes");
				}
			}
		}
		RegistryHives.UnLoadHive(RegistryHives.HKEY_LOCAL_MACHINE, "TmpKeyForMsixHeap");
		File.Copy(TempUserFilePath, Path.Combine(targetFileFullPath, "User.dat"), overwrite: true);
	}

	private void BuildUserClassesFile(string targetFileFullPath)
	{
		try
		{
			RegistryHives.UnLoadHive(RegistryHives.HKEY_LOCAL_MACHINE, "TmpKeyForMsixHeap");
		}
		catch
		{
		}
		RegistryHives.LoadHive(RegistryHives.HKEY_LOCAL_MACHINE, "TmpKeyForMsixHeap", TempUserClassesFilePath);
		using (RegistryKey heapRootKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("TmpKeyForMsixHeap", writable: true))
		{
			if (heapRootKey == null)
			{
				throw new Exception("Unable to find mounted registry heap root key.");
			}
			// Unlike BuildUserFile, this takes every included root named HKEY_CURRENT_USER, not
			// just the first.
			IEnumerable<TRegKey> currentUserRootKeys = diffFile.Registry.RootKeys.Where((TRegKey k) => k.IsIncluded && k.Name.Equals("HKEY_CURRENT_USER"));
			foreach (TRegKey currentUserRootKey in currentUserRootKeys)
			{
				IEnumerable<TRegKey> userClassesKeys = currentUserRootKey.SubKeys.SelectMany((TRegKey sk) => sk.SubKeys).Where((TRegKey ssk) => ssk.IsIncluded && ssk.FullPath.StartsWith("HKEY_CURRENT_USER\\SOFTWARE\\Classes", StringComparison.InvariantCultureIgnoreCase));
				foreach (TRegKey userClassesKey in userClassesKeys)
				{
					// The hive root itself is the target, so the Classes keys sit at the top of
					// UserClasses.dat rather than under a wrapper node.
					CopyMgpToRegistryKey(userClassesKey, heapRootKey, string.Empty);
				}
			}
		}
		RegistryHives.UnLoadHive(RegistryHives.HKEY_LOCAL_MACHINE, "TmpKeyForMsixHeap");
		// Written even when no Classes key matched, leaving the empty template in place.
		File.Copy(TempUserClassesFilePath, Path.Combine(targetFileFullPath, "UserClasses.dat"), overwrite: true);
	}
}
