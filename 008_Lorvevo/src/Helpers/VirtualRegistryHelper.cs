using Lorvevo.LibV;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Helpers
{
  /// <summary>
  /// Converts between the package's virtual registry tree and real registry hives, using the Win32
  /// registry API through NativeMethods.
  /// </summary>
  internal static class VirtualRegistryHelper
  {
    /// <summary>
    /// Produces an unmanaged buffer in the on-disk layout of a registry value. The caller owns data
    /// and must release it with Marshal.FreeHGlobal.
    /// </summary>
    private static void MarshalValue(VirtualizedRegistryValue value, out IntPtr data, out int size, out uint kind)
    {
      kind = value.GetRawValueKind();
      size = 0;
      data = IntPtr.Zero;
      string s1 = null;
      byte[] bytes = null;
      switch (value.ValueType)
      {
        case VirtualizedRegistryValueKind.REG_SZ:
        case VirtualizedRegistryValueKind.REG_EXPAND_SZ:
          // A null string is written as an empty one. The terminating NUL is counted in size, so
          // "ab" becomes 6 bytes of UTF-16.
          s1 = (((ParseableString) value.Data).Encoded ?? "") + "\0";
          bytes = Encoding.Unicode.GetBytes(s1);
          size = bytes.Length;
          data = Marshal.AllocHGlobal(size);
          Marshal.Copy(bytes, 0, data, size);
          break;
        case VirtualizedRegistryValueKind.REG_MULTI_SZ:
          List<string> stringList = new List<string>(((ParseableString[]) value.Data).Length);
          foreach (ParseableString parseableString in (ParseableString[]) value.Data)
            stringList.Add(parseableString.Encoded ?? "");
          // Every string ends in NUL and the list ends in an extra NUL. For example, {"a","b"}
          // becomes "a\0b\0\0", which is 10 bytes.
          s1 = string.Join("\0", stringList.ToArray()) + "\0" + "\0";
          bytes = Encoding.Unicode.GetBytes(s1);
          size = bytes.Length;
          data = Marshal.AllocHGlobal(size);
          Marshal.Copy(bytes, 0, data, size);
          break;
        case VirtualizedRegistryValueKind.REG_DWORD:
          bytes = BitConverter.GetBytes((uint) value.Data);
          size = bytes.Length;
          data = Marshal.AllocHGlobal(size);
          Marshal.Copy(bytes, 0, data, size);
          break;
        case VirtualizedRegistryValueKind.REG_DWORD_BIG_ENDIAN:
          bytes = BitConverter.GetBytes((uint) value.Data);
          // BitConverter yields the machine's byte order, so reversing the four bytes gives
          // big-endian. For example, 0x01020304 is stored as 01 02 03 04.
          byte num1 = bytes[0];
          bytes[0] = bytes[3];
          bytes[3] = num1;
          byte num2 = bytes[1];
          bytes[1] = bytes[2];
          bytes[2] = num2;
          size = bytes.Length;
          data = Marshal.AllocHGlobal(size);
          Marshal.Copy(bytes, 0, data, size);
          break;
        case VirtualizedRegistryValueKind.REG_QWORD:
          bytes = BitConverter.GetBytes((ulong) value.Data);
          size = bytes.Length;
          data = Marshal.AllocHGlobal(size);
          Marshal.Copy(bytes, 0, data, size);
          break;
        default:
          // Any other kind is taken to hold its raw bytes already as a byte[].
          size = ((byte[]) value.Data).Length;
          data = Marshal.AllocHGlobal(size);
          Marshal.Copy((byte[]) value.Data, 0, data, size);
          break;
      }
    }

    /// <summary>
    /// Walks the tree depth-first without recursion, so deep trees cannot overflow the call stack.
    /// The four stacks always move together, one entry per open ancestor, holding its flag, handle,
    /// key and child index.
    /// </summary>
    private static bool WriteKeyTree(IntPtr rootHandle, VirtualizedRegistryKey rootKey)
    {
      IntPtr hglobal = IntPtr.Zero;
      VirtualizedRegistryKey registryKey1 = rootKey;
      int num = 0;
      bool flag = false;
      Stack<int> intStack = new Stack<int>();
      Stack<bool> boolStack = new Stack<bool>();
      Stack<IntPtr> ptrStack = new Stack<IntPtr>();
      Stack<VirtualizedRegistryKey> registryKeyStack = new Stack<VirtualizedRegistryKey>();
      int structure = 0;
      NativeMethods.NativeKeyAttributes attributes = new NativeMethods.NativeKeyAttributes() { InheritHandle = 0, SecurityDescriptor = IntPtr.Zero };
      attributes.Length = Marshal.SizeOf((object) attributes);
      try
      {
        NativeMethods.NativeKeyHandle disposition;
        // Every exported tree sits under a subkey named REGISTRY of the given root.
        if ((structure = NativeMethods.RegCreateKeyEx(rootHandle, "REGISTRY", 0, (string) null, NativeMethods.RegistryOptions.NonVolatile, NativeMethods.RegistryAccessRights.AllAccess, IntPtr.Zero, out hglobal, out disposition)) != 0)
          throw new RegistrySaveException(string.Format("Cannot create registry key for virtual registry export, error {0} : {1}", structure, new Win32Exception(Marshal.GetLastWin32Error()).Message));
        while (true)
        {
          // The flag is set only when returning to a parent, so each key's values are written
          // once, on first entry, and not again after each child.
          if (!flag)
          {
            int valueSize = 0;
            IntPtr valueData = IntPtr.Zero;
            uint valueKind = 0;
            if (registryKey1.GetDefaultValueRaw() != null)
            {
              VirtualRegistryHelper.MarshalValue(registryKey1.GetDefaultValueRaw(), out valueData, out valueSize, out valueKind);
              structure = NativeMethods.RegSetValueEx(hglobal, (string) null, 0U, valueKind, valueData, valueSize);
              // The buffer is freed before the result is checked, so a failed write does not leak
              // it.
              Marshal.FreeHGlobal(valueData);
              if (structure != 0)
                throw new RegistrySaveException("Inaccessible virtual registry key");
            }
            if (registryKey1.Values.Count > 0)
            {
              foreach (VirtualizedRegistryValue registryValue in registryKey1.Values)
              {
                VirtualRegistryHelper.MarshalValue(registryValue, out valueData, out valueSize, out valueKind);
                structure = NativeMethods.RegSetValueEx(hglobal, registryValue.Name.Encoded, 0U, valueKind, valueData, valueSize);
                Marshal.FreeHGlobal(valueData);
                if (structure != 0)
                  throw new RegistrySaveException("Inaccessible virtual registry key");
              }
            }
          }
          // num is the index of the next child to visit in the current key.
          if (num < registryKey1.Keys.Count)
          {
            boolStack.Push(true);
            // The parent's handle stays open while its children are written. It is closed when the
            // walk returns past it.
            ptrStack.Push(hglobal);
            registryKeyStack.Push(registryKey1);
            intStack.Push(num);
            registryKey1 = registryKey1.Keys[num];
            IntPtr phkResult = IntPtr.Zero;
            if ((structure = NativeMethods.RegCreateKeyEx(hglobal, registryKey1.Name.Encoded, 0, (string) null, NativeMethods.RegistryOptions.NonVolatile, NativeMethods.RegistryAccessRights.AllAccess, IntPtr.Zero, out phkResult, out disposition)) != 0)
              throw new RegistrySaveException(string.Format("Cannot create registry key for virtual registry export, error {0} : {1}", structure, new Win32Exception(Marshal.GetLastWin32Error()).Message));
            hglobal = phkResult;
            num = 0;
            flag = false;
          }
          else if (registryKeyStack.Count > 0)
          {
            // rootHandle belongs to the caller and is never closed here.
            if (hglobal != rootHandle)
              NativeMethods.RegCloseKey(hglobal);
            flag = boolStack.Pop();
            hglobal = ptrStack.Pop();
            registryKey1 = registryKeyStack.Pop();
            // Go on with the parent's next sibling child.
            num = intStack.Pop() + 1;
          }
          else
            break;
        }
      }
      catch (Exception ex)
      {
        InternalLogStore.Record(ex);
        throw new RegistrySaveException("Failed to traverse virtual or physical registry", ex);
      }
      finally
      {
        // On failure the current handle and every ancestor handle still on the stack are closed.
        // On success these stacks are already empty.
        if (hglobal != rootHandle)
          NativeMethods.RegCloseKey(hglobal);
        if (ptrStack.Count > 0)
        {
          while (ptrStack.Count > 0)
          {
            IntPtr handle = ptrStack.Pop();
            if (handle != rootHandle)
              NativeMethods.RegCloseKey(handle);
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Replaces the file's content with a freshly exported hive. Failures are logged and reported
    /// as false, not thrown. The temp file is deleted in every case.
    /// </summary>
    internal static bool SaveRegistryToVirtualFile(VirtualizedFile file, AppVPackage package)
    {
      string path = LibV.CreateTempFilePath();
      try
      {
        LibV.TrackTempFile(package, path);
        if (!VirtualRegistryHelper.ExportRegistryHive(path, package))
          return false;
        using (Stream stream = file.GetRawStream(FileAccess.ReadWrite))
        {
          // Truncating first keeps leftover bytes from an older, longer hive out of the result.
          stream.SetLength(0L);
          using (FileStream fileStream = File.Open(path, FileMode.Open, FileAccess.Read))
          {
            FileHelper.CopyStream(fileStream, stream);
            fileStream.Close();
          }
          stream.Close();
        }
      }
      catch (Exception ex)
      {
        InternalLogStore.Record(ex);
        return false;
      }
      finally
      {
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
          try
          {
            File.Delete(path);
          }
          catch (Exception ex)
          {
            InternalLogStore.Record(ex);
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Builds the hive by loading a stub hive under a unique temporary name below the root given as
    /// 2147483651, writing the tree into it and saving it to hivePath. Loading and saving hives
    /// requires the backup and restore privileges.
    /// </summary>
    internal static bool ExportRegistryHive(string hivePath, AppVPackage package)
    {
      VirtualizedRegistryKey registryRoot = package.VirtualEnvironment.Registry.RegistryRoot;
      long num1 = 0;
      IntPtr phkResult = IntPtr.Zero;
      System.Guid guid = System.Guid.NewGuid();
      // The random GUID keeps concurrent exports from colliding on the mount name.
      string str1 = "vapp-" + guid.ToString();
      string path = LibV.CreateTempFilePath();
      LibV.TrackTempFile(package, path);
      try
      {
        if (!NativeMethods.EnablePrivilege("SeBackupPrivilege"))
          throw new RegistryLoadException("Cannot adjust token privileges (SE_BACKUP_NAME) to save registry");
        if (!NativeMethods.EnablePrivilege("SeRestorePrivilege"))
          throw new RegistryLoadException("Cannot adjust token privileges (SE_RESTORE_NAME) to save registry");
        NativeMethods.NativeKeyAttributes attributes = new NativeMethods.NativeKeyAttributes() { InheritHandle = 0, SecurityDescriptor = IntPtr.Zero };
        attributes.Length = Marshal.SizeOf((object) attributes);
        using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
        {
          // The stub from ResourceStrings is written out so RegLoadKey has a hive file to mount.
          fileStream.Write(ResourceStrings.GetDataBlob(), 0, ResourceStrings.GetDataBlob().Length);
          fileStream.Close();
        }
        long num2;
        if ((num2 = NativeMethods.RegLoadKey(2147483651U, str1, path)) > 0L)
          throw new RegistrySaveException(string.Format("Virtual registry stub file ({0}) cannot be loaded as hive, error {1} : {2}", path, num2, new Win32Exception(Marshal.GetLastWin32Error()).Message));
        if ((num2 = NativeMethods.RegOpenKeyEx(2147483651U, str1, 0U, NativeMethods.RegistryAccessRights.AllAccess, out phkResult)) > 0L)
          throw new RegistrySaveException(string.Format("Loaded virtual registry stub file cannot be accessed, error {0} : {1}", num2, new Win32Exception(Marshal.GetLastWin32Error()).Message));
        if (!VirtualRegistryHelper.WriteKeyTree(phkResult, registryRoot))
          throw new RegistrySaveException("Virtual registry cannot be saved");
        // The old file is removed first, because RegSaveKeyEx fails when its target already
        // exists.
        if (File.Exists(hivePath))
          File.Delete(hivePath);
        if ((num1 = NativeMethods.RegSaveKeyEx(phkResult, hivePath, IntPtr.Zero, 4U)) > 0L)
          throw new RegistrySaveException(string.Format("Cannot save registry hive for virtual registry export, error {0} : {1}", num1, new Win32Exception(Marshal.GetLastWin32Error()).Message));
      }
      catch (Exception ex)
      {
        InternalLogStore.Record(ex);
        throw new RegistrySaveException("Virtual registry exportation failed", ex);
      }
      finally
      {
        if (phkResult != IntPtr.Zero)
          NativeMethods.RegCloseKey(phkResult);
        // The mount is released and unloaded even after an error, so the temporary hive does not
        // stay loaded.
        num1 = NativeMethods.ReleaseHive(2147483651U, str1);
        num1 = NativeMethods.UnloadHive(2147483651U, str1);
      }
      return true;
    }

    /// <summary>
    /// Lists every subkey by index until ERROR_NO_MORE_ITEMS (259). A result of ERROR_MORE_DATA
    /// (234) retries the same index with bigger buffers.
    /// </summary>
    private static VirtualRegistryHelper.SubKeyInfo[] EnumerateSubKeys(IntPtr keyHandle, uint maxNameLength)
    {
      if (keyHandle == IntPtr.Zero)
        throw new RegistryLoadException("Attempt at enumerate key that is not open");
      StringBuilder stringBuilder1 = null;
      StringBuilder stringBuilder2 = null;
      long num1 = 0;
      uint dwIndex = 0;
      uint num2 = 0;
      uint lpcName1 = 0;
      long num3 = 0;
      List<VirtualRegistryHelper.SubKeyInfo> subKeys = new List<VirtualRegistryHelper.SubKeyInfo>(5);
      uint num4 = 1024;
      while (true)
      {
        stringBuilder1 = new StringBuilder((int) maxNameLength + 1);
        num2 = maxNameLength + 1U;
        stringBuilder2 = new StringBuilder((int) num4);
        lpcName1 = num4;
        num1 = NativeMethods.RegEnumKeyEx(keyHandle, dwIndex, stringBuilder1, ref num2, IntPtr.Zero, stringBuilder2, ref lpcName1, out num3);
        if (num1 != 0L)
        {
          if (num1 == 234L)
          {
            // 255 is raised to 256 once. After that only the class buffer grows, 256 characters
            // per retry, and the loop stops with an error past int.MaxValue.
            if (maxNameLength == 255U)
              maxNameLength = 256U;
            num4 += 256U;
            if (num4 > 2147483647U)
              throw new RegistryLoadException("Inaccessible virtual registry subkeys");
            continue;
          }
          if (num1 == 259L)
            break;
          throw new RegistryLoadException("Inaccessible virtual registry subkeys");
        }
        subKeys.Add(new VirtualRegistryHelper.SubKeyInfo()
        {
          Name = stringBuilder1.ToString(),
          ClassName = stringBuilder2.ToString(),
          LastWriteTime = num3
        });
        ++dwIndex;
      }
      return subKeys.ToArray();
    }

    /// <summary>
    /// Lists every value by index, copying out only the bytes actually returned. On 234 the name
    /// buffer grows by 128 and the data buffer by 1024. A name limit over 16383 ends the loop with
    /// an error.
    /// </summary>
    private static VirtualRegistryHelper.ValueInfo[] EnumerateValues(IntPtr keyHandle, uint maxNameLength, uint maxDataLength)
    {
      if (keyHandle == IntPtr.Zero)
        throw new RegistryLoadException("Attempt at enumerate key that is not open");
      StringBuilder stringBuilder = null;
      long num1 = 0;
      uint dwIndex = 0;
      uint lpcchValue = 0;
      uint lpType = 0;
      List<VirtualRegistryHelper.ValueInfo> values = new List<VirtualRegistryHelper.ValueInfo>(2);
      byte[] bData = null;
      uint pcbData = 0;
      while (true)
      {
        stringBuilder = new StringBuilder((int) maxNameLength + 1);
        lpcchValue = maxNameLength + 1U;
        bData = new byte[(int) maxDataLength];
        pcbData = maxDataLength;
        num1 = NativeMethods.RegEnumValue(keyHandle, dwIndex, stringBuilder, ref lpcchValue, IntPtr.Zero, out lpType, bData, ref pcbData);
        if (num1 != 0L)
        {
          if (num1 == 234L)
          {
            maxNameLength += 128U;
            if (maxNameLength > 16383U)
              throw new RegistryLoadException("Inaccessible virtual registry values");
            maxDataLength += 1024U;
            continue;
          }
          if (num1 == 259L)
            break;
          throw new RegistryLoadException("Inaccessible virtual registry values");
        }
        // pcbData now holds the real data length, so the copy is trimmed to it. A value with no
        // data gets an empty array.
        byte[] numArray = new byte[pcbData];
        if (numArray.Length > 0)
          Buffer.BlockCopy(bData, 0, numArray, 0, numArray.Length);
        values.Add(new VirtualRegistryHelper.ValueInfo()
        {
          Name = stringBuilder.ToString(),
          Kind = lpType,
          Data = numArray
        });
        ++dwIndex;
      }
      return values.ToArray();
    }

    /// <summary>
    /// Reads the hive below rootHandle into a key tree without recursion. It mirrors WriteKeyTree,
    /// with one more stack for each level's subkey list. The first subkey opened becomes the
    /// returned root.
    /// </summary>
    private static VirtualizedRegistryKey ReadKeyTree(IntPtr rootHandle, AppVPackage package)
    {
      VirtualizedRegistryKey virtualizedRegistryKey = null;
      IntPtr intPtr1 = rootHandle;
      VirtualizedRegistryKey registryKey = null;
      int index = 0;
      bool flag = false;
      VirtualRegistryHelper.SubKeyInfo[] subKeys = null;
      Stack<VirtualRegistryHelper.SubKeyInfo[]> subKeysStack = new Stack<VirtualRegistryHelper.SubKeyInfo[]>();
      Stack<int> intStack = new Stack<int>();
      Stack<bool> boolStack = new Stack<bool>();
      Stack<IntPtr> ptrStack = new Stack<IntPtr>();
      Stack<VirtualizedRegistryKey> keyStack = new Stack<VirtualizedRegistryKey>();
      long num1 = 0;
      try
      {
        do
        {
          if (!flag)
          {
            // Only the counts and maximum lengths are used here. The class name is not requested.
            StringBuilder lpClass = new StringBuilder(4096);
            uint lpcClass = (uint) lpClass.Capacity;
            uint subKeyCount = 0;
            uint maxSubKeyLength = 0;
            uint maxClassLength = 0;
            uint valueCount = 0;
            uint maxValueNameLength = 0;
            uint maxValueLength = 0;
            uint securityDescriptorLength = 0;
            long lastWriteTime;
            if ((num1 = NativeMethods.RegQueryInfoKey(intPtr1, (StringBuilder) null, ref lpcClass, IntPtr.Zero, out subKeyCount, out maxSubKeyLength, out maxClassLength, out valueCount, out maxValueNameLength, out maxValueLength, out securityDescriptorLength, out lastWriteTime)) != 0L)
              throw new RegistryLoadException("Inaccessible virtual registry key");
            subKeys = VirtualRegistryHelper.EnumerateSubKeys(intPtr1, maxSubKeyLength);
            VirtualRegistryHelper.ValueInfo[] values = VirtualRegistryHelper.EnumerateValues(intPtr1, maxValueNameLength, maxValueLength);
            // Values set directly on rootHandle are skipped, because there is no key object for
            // that level.
            if (intPtr1 != rootHandle && values.Length > 0)
            {
              foreach (VirtualRegistryHelper.ValueInfo valueInfo in values)
              {
                // An empty name marks the key's default value.
                if (!string.IsNullOrEmpty(valueInfo.Name))
                {
                  VirtualizedRegistryValue virtualRegistryValue = new VirtualizedRegistryValue(valueInfo.Name, valueInfo.Kind, valueInfo.Data, package);
                  registryKey.Add(virtualRegistryValue);
                }
                else
                {
                  VirtualizedRegistryValue registryValue = new VirtualizedRegistryValue((string) null, valueInfo.Kind, valueInfo.Data, package);
                  registryKey.Default = registryValue;
                }
              }
            }
          }
          if (index < subKeys.Length)
          {
            boolStack.Push(true);
            ptrStack.Push(intPtr1);
            keyStack.Push(registryKey);
            intStack.Push(index);
            subKeysStack.Push(subKeys);
            IntPtr lphKey = IntPtr.Zero;
            if ((num1 = NativeMethods.RegOpenKeyEx(intPtr1, subKeys[index].Name, 0U, NativeMethods.RegistryAccessRights.Read, out lphKey)) != 0L)
              throw new RegistryLoadException("Parts of the virtual registry cannot be opened with enough privileges");
            intPtr1 = lphKey;
            VirtualizedRegistryKey registryKey1 = new VirtualizedRegistryKey(package);
            registryKey1.Name.SetEncodedData(subKeys[index].Name);
            registryKey1.LastWriteTime = System.DateTime.FromFileTimeUtc(subKeys[index].LastWriteTime);
            if (!string.IsNullOrEmpty(subKeys[index].ClassName))
              registryKey1.ClassName = subKeys[index].ClassName;
            // Only the first child of rootHandle is returned. Its later siblings are read but
            // never attached to the result.
            if (virtualizedRegistryKey == null)
              virtualizedRegistryKey = registryKey1;
            if (registryKey != null)
              registryKey.Add(registryKey1);
            registryKey = registryKey1;
            index = 0;
            flag = false;
          }
          else if (keyStack.Count > 0)
          {
            if (intPtr1 != rootHandle)
              NativeMethods.RegCloseKey(intPtr1);
            flag = boolStack.Pop();
            intPtr1 = ptrStack.Pop();
            registryKey = keyStack.Pop();
            subKeys = subKeysStack.Pop();
            index = intStack.Pop() + 1;
          }
        }
        while (keyStack.Count > 0 || index < subKeys.Length);
      }
      catch (Exception ex)
      {
        throw new RegistryLoadException("Failed to enumerate virtual registry", ex);
      }
      finally
      {
        if (intPtr1 != rootHandle)
          NativeMethods.RegCloseKey(intPtr1);
        if (ptrStack.Count > 0)
        {
          while (ptrStack.Count > 0)
          {
            IntPtr num2 = ptrStack.Pop();
            if (num2 != rootHandle)
              NativeMethods.RegCloseKey(num2);
          }
        }
      }
      // An empty hive yields a bare REGISTRY key rather than null.
      if (virtualizedRegistryKey == null && subKeys.Length == 0)
      {
        virtualizedRegistryKey = new VirtualizedRegistryKey("REGISTRY", package);
        virtualizedRegistryKey.Name = new ReadOnlyParseableString("REGISTRY", true, package, ParseContext.VirtualRegistry);
      }
      return virtualizedRegistryKey;
    }

    /// <summary>
    /// Copies the packaged hive to a temp file and parses it. Any failure is logged and returns
    /// null.
    /// </summary>
    internal static VirtualizedRegistryKey LoadRegistryFromFile(VirtualizedFile file, AppVPackage package)
    {
      string path = LibV.CreateTempFilePath();
      try
      {
        using (Stream stream = file.GetStream(FileAccess.Read))
        {
          using (FileStream fileStream = File.Open(path, FileMode.OpenOrCreate, FileAccess.Write))
          {
            FileHelper.CopyStream(stream, fileStream);
            fileStream.Close();
          }
          stream.Close();
        }
        LibV.TrackTempFile(package, path);
        return VirtualRegistryHelper.LoadRegistryHive(path, package);
      }
      catch (Exception ex)
      {
        InternalLogStore.Record(ex);
      }
      finally
      {
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
          try
          {
            File.Delete(path);
          }
          catch (Exception ex)
          {
            InternalLogStore.Record(ex);
          }
        }
      }
      return null;
    }

    /// <summary>
    /// RegLoadAppKey is tried first because it needs no privileges. If it fails, or finds nothing,
    /// the hive is mounted under a unique temporary name below the root given as 2147483651, using
    /// the backup and restore privileges.
    /// </summary>
    internal static VirtualizedRegistryKey LoadRegistryHive(string hivePath, AppVPackage package)
    {
      VirtualizedRegistryKey registryKey = null;
      long num;
      IntPtr phkResult = IntPtr.Zero;
      try
      {
        num = NativeMethods.RegLoadAppKey(hivePath, out phkResult, NativeMethods.RegistryAccessRights.Read, 0U, 0U);
        if (num <= 0L)
          registryKey = VirtualRegistryHelper.ReadKeyTree(phkResult, package);
      }
      finally
      {
        if (phkResult != IntPtr.Zero)
          NativeMethods.RegCloseKey(phkResult);
      }
      if (registryKey != null)
        return registryKey;
      System.Guid guid = System.Guid.NewGuid();
      try
      {
        if (!NativeMethods.EnablePrivilege("SeBackupPrivilege"))
          throw new RegistryLoadException("Cannot adjust token privileges (SE_BACKUP_NAME) to load registry");
        if (!NativeMethods.EnablePrivilege("SeRestorePrivilege"))
          throw new RegistryLoadException("Cannot adjust token privileges (SE_RESTORE_NAME) to load registry");
        if ((num = NativeMethods.RegLoadKey(2147483651U, "vapp-" + guid.ToString(), hivePath)) > 0L)
          throw new RegistryLoadException(string.Format("Virtual registry file ({0}) cannot be loaded as hive, error {1} : {2}", hivePath, num, new Win32Exception(Marshal.GetLastWin32Error()).Message));
        if ((num = NativeMethods.RegOpenKeyEx(2147483651U, "vapp-" + guid.ToString(), 0U, NativeMethods.RegistryAccessRights.AllAccess, out phkResult)) > 0L)
          throw new RegistryLoadException(string.Format("Loaded virtual registry file cannot be accessed, error {0} : {1}", num, new Win32Exception(Marshal.GetLastWin32Error()).Message));
        registryKey = VirtualRegistryHelper.ReadKeyTree(phkResult, package);
        if (registryKey == null)
          throw new RegistryLoadException("Virtual registry file cannot be enumerated");
      }
      finally
      {
        if (phkResult != IntPtr.Zero)
          NativeMethods.RegCloseKey(phkResult);
        // The temporary mount is unloaded even when reading fails.
        NativeMethods.UnloadHive(2147483651U, "vapp-" + guid.ToString());
      }
      return registryKey;
    }

    /// <summary>
    /// A subkey name as enumerated, with its class and its last write time in FILETIME ticks.
    /// </summary>
    private sealed class SubKeyInfo
    {
      public string Name;
      public string ClassName;
      public long LastWriteTime;
    }

    /// <summary>
    /// A raw value as enumerated. An empty Name marks the default value.
    /// </summary>
    private sealed class ValueInfo
    {
      public string Name;
      public uint Kind;
      public byte[] Data;
    }
  }
}
