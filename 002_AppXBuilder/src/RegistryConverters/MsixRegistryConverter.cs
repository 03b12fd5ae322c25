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

/// <summary>
/// Writes the captured registry into three hive files: machine and HKU data into Registry.dat,
/// current-user data except SOFTWARE\Classes into User.dat, and current-user SOFTWARE\Classes into
/// UserClasses.dat.
/// </summary>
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

	private readonly string TempRegistryFilePath;

	private readonly string TempUserFilePath;

	private readonly string TempUserClassesFilePath;

	public MsixRegistryConverter(Action<string, BaseConverter.ProgressMessageType> onConversionProgressChanged, DiffFile diffFile)
		: base(onConversionProgressChanged, diffFile)
	{
		// Each hive starts as a copy of the empty template, so a build never inherits keys from an
		// earlier run in the same temp folder.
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
		// With no root keys no hive file is copied to the target at all, not even an empty one.
		if (!diffFile.Registry.RootKeys.Any())
		{
			return;
		}
		BuildRegistryFile(targetFileFullPath);
		BuildUserFile(targetFileFullPath);
		BuildUserClassesFile(targetFileFullPath);
	}

	private void BuildRegistryFile(string targetFileFullPath)
	{
		try
		{
			// 2147483650u is the HKEY_LOCAL_MACHINE handle value; a hive left mounted by an
			// earlier failed run would make LoadHive fail, so unmount first and ignore the error
			// when nothing is mounted.
			RegistryHives.UnLoadHive(2147483650u, "TmpKeyForMsixHeap");
		}
		catch
		{
		}
		RegistryHives.LoadHive(2147483650u, "TmpKeyForMsixHeap", TempRegistryFilePath);
		using (RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("TmpKeyForMsixHeap", writable: true))
		{
			if (registryKey == null)
			{
				throw new Exception("Unable to find mounted registry heap root key.");
			}
			using RegistryKey registryKey2 = registryKey.CreateSubKey("REGISTRY");
			IEnumerable<TRegKey> enumerable = diffFile.Registry.RootKeys.Where((TRegKey k) => k.IsIncluded);
			foreach (TRegKey item in enumerable)
			{
				// Any included root other than HKEY_LOCAL_MACHINE goes under REGISTRY\USER, so an
				// unknown root still creates an empty USER key.
				if (item.FullPath.Equals("HKEY_LOCAL_MACHINE"))
				{
					using RegistryKey parentKey = registryKey2.CreateSubKey("MACHINE");
					CopyMgpToRegistryValues(item, parentKey);
					IEnumerable<TRegKey> enumerable2 = from k in item.SubKeys
						where k.IsIncluded
						select k;
					foreach (TRegKey item2 in enumerable2)
					{
						using RegistryKey subkey = parentKey.CreateSubKey(item2.Name);
						CopyMgpToRegistryKey(item2, subkey, string.Empty);
					}
				}
				else
				{
					using RegistryKey registryKey3 = registryKey2.CreateSubKey("USER");
					if (item.FullPath.Equals("HKEY_CURRENT_USER"))
					{
						// The SID key is created only when some included grandchild lies outside
						// SOFTWARE\Classes; a capture holding only classes would otherwise leave
						// an empty user node.
						if (item.SubKeys.SelectMany((TRegKey sk) => sk.SubKeys).Any((TRegKey ssk) => ssk.IsIncluded && !ssk.FullPath.StartsWith("HKEY_CURRENT_USER\\SOFTWARE\\Classes", StringComparison.InvariantCultureIgnoreCase)))
						{
							using RegistryKey parentKey2 = registryKey3.CreateSubKey("[{AppVCurrentUserSID}]");
							IEnumerable<TRegKey> enumerable3 = from k in item.SubKeys
								where k.IsIncluded
								select k;
							foreach (TRegKey item3 in enumerable3)
							{
								if (item3.Name.Equals("Software"))
								{
									IEnumerable<TRegKey> subKeys = item3.SubKeys;
									// A Software key whose only children are Classes has nothing
									// left once Classes is excluded, so it is skipped rather than
									// written empty.
									if (!subKeys.Any((TRegKey ssk) => !ssk.Name.Equals("Classes")))
									{
										continue;
									}
								}
								using RegistryKey subkey2 = parentKey2.CreateSubKey(item3.Name);
								// The third argument names the subtree to leave out here, since
								// classes are written separately under the _Classes node below.
								CopyMgpToRegistryKey(item3, subkey2, "HKEY_CURRENT_USER\\SOFTWARE\\Classes");
							}
						}
						if (item.SubKeys.SelectMany((TRegKey sk) => sk.SubKeys).Any((TRegKey ssk) => ssk.IsIncluded && ssk.FullPath.StartsWith("HKEY_CURRENT_USER\\SOFTWARE\\Classes", StringComparison.InvariantCultureIgnoreCase)))
						{
							using RegistryKey registryKey4 = registryKey3.CreateSubKey("[{AppVCurrentUserSID}]_Classes");
							IEnumerable<TRegKey> enumerable4 = item.SubKeys.SelectMany((TRegKey sk) => sk.SubKeys).Where((TRegKey ssk) => ssk.IsIncluded && ssk.FullPath.StartsWith("HKEY_CURRENT_USER\\SOFTWARE\\Classes", StringComparison.InvariantCultureIgnoreCase));
							foreach (TRegKey item4 in enumerable4)
							{
								// Classes keys are copied straight under the _Classes node, so
								// HKCU\SOFTWARE\Classes\Foo lands at _Classes\Foo.
								CopyMgpToRegistryKey(item4, registryKey4, string.Empty);
							}
						}
					}
					else if (item.FullPath.Equals("HKEY_USERS"))
					{
						CopyMgpToRegistryValues(item, registryKey3);
						IEnumerable<TRegKey> enumerable5 = from k in item.SubKeys
							where k.IsIncluded
							select k;
						foreach (TRegKey item5 in enumerable5)
						{
							using RegistryKey subkey3 = registryKey3.CreateSubKey(item5.Name);
							CopyMgpToRegistryKey(item5, subkey3, string.Empty);
						}
					}
				}
			}
		}
		// The hive must be unmounted before copying, or the file is still held open and may not
		// hold all writes yet.
		RegistryHives.UnLoadHive(2147483650u, "TmpKeyForMsixHeap");
		File.Copy(TempRegistryFilePath, Path.Combine(targetFileFullPath, "Registry.dat"), overwrite: true);
	}

	private void BuildUserFile(string targetFileFullPath)
	{
		try
		{
			RegistryHives.UnLoadHive(2147483650u, "TmpKeyForMsixHeap");
		}
		catch
		{
		}
		RegistryHives.LoadHive(2147483650u, "TmpKeyForMsixHeap", TempUserFilePath);
		using (RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("TmpKeyForMsixHeap", writable: true))
		{
			if (registryKey == null)
			{
				throw new Exception("Unable to find mounted registry heap root key.");
			}
			// Only the first included HKEY_CURRENT_USER root is used here, while the classes hive
			// takes every match.
			TRegKey tRegKey = diffFile.Registry.RootKeys.FirstOrDefault((TRegKey k) => k.IsIncluded && k.Name.Equals("HKEY_CURRENT_USER"));
			if (tRegKey != null && tRegKey.SubKeys.SelectMany((TRegKey sk) => sk.SubKeys).Any((TRegKey ssk) => ssk.IsIncluded && !ssk.FullPath.StartsWith("HKEY_CURRENT_USER\\SOFTWARE\\Classes", StringComparison.InvariantCultureIgnoreCase)))
			{
				// The hive root stands for HKEY_CURRENT_USER, so each subkey is written under its
				// own name (HKCU\Software\X lands at Software\X). Only included subkeys are copied,
				// as for the machine hive, and the Classes subtree is left out through the exclusion path.
				foreach (TRegKey subKey in tRegKey.SubKeys.Where((TRegKey sk) => sk.IsIncluded))
				{
					using RegistryKey subkey = registryKey.CreateSubKey(subKey.Name);
					CopyMgpToRegistryKey(subKey, subkey, "HKEY_CURRENT_USER\\SOFTWARE\\Classes");
				}
			}
		}
		RegistryHives.UnLoadHive(2147483650u, "TmpKeyForMsixHeap");
		File.Copy(TempUserFilePath, Path.Combine(targetFileFullPath, "User.dat"), overwrite: true);
	}

	private void BuildUserClassesFile(string targetFileFullPath)
	{
		try
		{
			RegistryHives.UnLoadHive(2147483650u, "TmpKeyForMsixHeap");
		}
		catch
		{
		}
		RegistryHives.LoadHive(2147483650u, "TmpKeyForMsixHeap", TempUserClassesFilePath);
		using (RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("TmpKeyForMsixHeap", writable: true))
		{
			if (registryKey == null)
			{
				throw new Exception("Unable to find mounted registry heap root key.");
			}
			IEnumerable<TRegKey> enumerable = diffFile.Registry.RootKeys.Where((TRegKey k) => k.IsIncluded && k.Name.Equals("HKEY_CURRENT_USER"));
			foreach (TRegKey item in enumerable)
			{
				// Classes keys sit at the root of this hive, matching how a user classes hive is
				// laid out.
				IEnumerable<TRegKey> enumerable2 = item.SubKeys.SelectMany((TRegKey sk) => sk.SubKeys).Where((TRegKey ssk) => ssk.IsIncluded && ssk.FullPath.StartsWith("HKEY_CURRENT_USER\\SOFTWARE\\Classes", StringComparison.InvariantCultureIgnoreCase));
				foreach (TRegKey item2 in enumerable2)
				{
					CopyMgpToRegistryKey(item2, registryKey, string.Empty);
				}
			}
		}
		RegistryHives.UnLoadHive(2147483650u, "TmpKeyForMsixHeap");
		File.Copy(TempUserClassesFilePath, Path.Combine(targetFileFullPath, "UserClasses.dat"), overwrite: true);
	}
}
