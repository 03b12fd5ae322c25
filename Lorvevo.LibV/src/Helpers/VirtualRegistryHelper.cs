/*
 * Moves a package's virtual registry between its in-memory key tree and a registry hive file,
 * using native Win32 registry calls. Saving writes a stub blob to a temp file and mounts it under
 * a fresh "vapp-" name. WriteKeyTree copies the tree into a "REGISTRY" subkey there, the hive is
 * saved, and that file's bytes replace the package's virtual file. Loading copies the virtual file
 * to a temp path and opens it as an application hive, or failing that mounts it with backup and
 * restore privileges; ReadKeyTree then rebuilds the tree from the first subkey found. Both tree
 * walks are iterative, keeping parallel stacks of handles, keys and child indexes instead of
 * recursing, and close the handles they opened in finally blocks.
 */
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
  internal static class VirtualRegistryHelper
  {
    /// <summary>
    /// Converts a value into an AllocHGlobal buffer plus its byte size and raw kind, as
    /// RegSetValueEx takes them. The caller owns the buffer and frees it with FreeHGlobal after
    /// each write. The kind comes from GetRawValueKind, while the byte layout is chosen by
    /// ValueType.
    /// </summary>
    private static void MarshalValue(VirtualizedRegistryValue value, out IntPtr data, out int size, out uint kind)
    {
      kind = value.GetRawValueKind();
      size = 0;
      data = IntPtr.Zero;
      string text = null;
      byte[] bytes = null;
      switch (value.ValueType)
      {
        case VirtualizedRegistryValueKind.REG_SZ:
        case VirtualizedRegistryValueKind.REG_EXPAND_SZ:
          // Strings are UTF-16 with one terminating null, and a null Encoded becomes an empty
          // string, so "ab" gives 6 bytes and null gives 2.
          text = (((ParseableString) value.Data).Encoded ?? "") + "\0";
          bytes = Encoding.Unicode.GetBytes(text);
          size = bytes.Length;
          data = Marshal.AllocHGlobal(size);
          Marshal.Copy(bytes, 0, data, size);
          break;
        case VirtualizedRegistryValueKind.REG_MULTI_SZ:
          List<string> stringList = new List<string>(((ParseableString[]) value.Data).Length);
          foreach (ParseableString parseableString in (ParseableString[]) value.Data)
            stringList.Add(parseableString.Encoded ?? "");
          // Each string ends in a null and the list ends in one more: ["a","b"] becomes
          // "a\0b\0\0", 10 bytes, and an empty array gives "\0\0", 4 bytes.
          text = string.Join("\0", stringList.ToArray()) + "\0" + "\0";
          bytes = Encoding.Unicode.GetBytes(text);
          size = bytes.Length;
          data = Marshal.AllocHGlobal(size);
          Marshal.Copy(bytes, 0, data, size);
          break;
        case VirtualizedRegistryValueKind.REG_DWORD:
          // BitConverter uses machine byte order, so on a little-endian machine the low byte is
          // stored first.
          bytes = BitConverter.GetBytes((uint) value.Data);
          size = bytes.Length;
          data = Marshal.AllocHGlobal(size);
          Marshal.Copy(bytes, 0, data, size);
          break;
        case VirtualizedRegistryValueKind.REG_DWORD_BIG_ENDIAN:
          bytes = BitConverter.GetBytes((uint) value.Data);
          // Swapping bytes 0 and 3 and bytes 1 and 2 reverses the order: on a little-endian
          // machine 0x01020304 comes out as 01 02 03 04.
          byte firstByte = bytes[0];
          bytes[0] = bytes[3];
          bytes[3] = firstByte;
          byte secondByte = bytes[1];
          bytes[1] = bytes[2];
          bytes[2] = secondByte;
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
          // Any other kind must hold a byte[] that is copied unchanged; any other data type makes
          // the cast throw InvalidCastException.
          size = ((byte[]) value.Data).Length;
          data = Marshal.AllocHGlobal(size);
          Marshal.Copy((byte[]) value.Data, 0, data, size);
          break;
      }
    }

    /// <summary>
    /// Writes rootKey and all its descendants beneath rootHandle depth-first, storing rootKey's own
    /// values in a subkey named "REGISTRY" rather than under rootKey's name. Failure is reported
    /// only by throwing RegistrySaveException; a finished walk returns true.
    /// </summary>
    private static bool WriteKeyTree(IntPtr rootHandle, VirtualizedRegistryKey rootKey)
    {
      IntPtr keyHandle = IntPtr.Zero;
      VirtualizedRegistryKey currentKey = rootKey;
      int childIndex = 0;
      bool valuesWritten = false;
      // The four stacks move in step: each descent pushes the parent's handle, key, child index
      // and a values-written flag, and each return pops all four.
      Stack<int> childIndexStack = new Stack<int>();
      Stack<bool> valuesWrittenStack = new Stack<bool>();
      Stack<IntPtr> handleStack = new Stack<IntPtr>();
      Stack<VirtualizedRegistryKey> keyStack = new Stack<VirtualizedRegistryKey>();
      int result = 0;
      NativeMethods.NativeKeyAttributes attributes = new NativeMethods.NativeKeyAttributes() { InheritHandle = 0, SecurityDescriptor = IntPtr.Zero };
      attributes.Length = Marshal.SizeOf((object) attributes);
      try
      {
        NativeMethods.NativeKeyHandle disposition;
        // The "REGISTRY" handle becomes the first current handle; since it is not rootHandle, the
        // finally block closes it.
        if ((result = NativeMethods.RegCreateKeyEx(rootHandle, "REGISTRY", 0, null, NativeMethods.RegistryOptions.NonVolatile, NativeMethods.RegistryAccessRights.AllAccess, IntPtr.Zero, out keyHandle, out disposition)) != 0)
          throw new RegistrySaveException(string.Format("Cannot create registry key for virtual registry export, error {0} : {1}", result, new Win32Exception(Marshal.GetLastWin32Error()).Message));
        while (true)
        {
          // False only on the first visit to a key; returning from a child restores true, so a
          // parent's values are not written twice.
          if (!valuesWritten)
          {
            int valueSize = 0;
            IntPtr valueData = IntPtr.Zero;
            uint valueKind = 0;
            // The default value is written with a null name, the key's unnamed value, and its
            // buffer is freed before the result is checked so a failed write still releases it.
            if (currentKey.GetDefaultValueRaw() != null)
            {
              VirtualRegistryHelper.MarshalValue(currentKey.GetDefaultValueRaw(), out valueData, out valueSize, out valueKind);
              result = NativeMethods.RegSetValueEx(keyHandle, null, 0U, valueKind, valueData, valueSize);
              Marshal.FreeHGlobal(valueData);
              if (result != 0)
                throw new RegistrySaveException("Inaccessible virtual registry key");
            }
            if (currentKey.Values.Count > 0)
            {
              foreach (VirtualizedRegistryValue registryValue in currentKey.Values)
              {
                VirtualRegistryHelper.MarshalValue(registryValue, out valueData, out valueSize, out valueKind);
                // Named values use their encoded name; as with the default, each native buffer is
                // released right after its own write.
                result = NativeMethods.RegSetValueEx(keyHandle, registryValue.Name.Encoded, 0U, valueKind, valueData, valueSize);
                Marshal.FreeHGlobal(valueData);
                if (result != 0)
                  throw new RegistrySaveException("Inaccessible virtual registry key");
              }
            }
          }
          // childIndex is the index of the next child to visit in the current key.
          if (childIndex < currentKey.Keys.Count)
          {
            // The flag pushed is true because the parent's values were already written before this
            // descent.
            valuesWrittenStack.Push(true);
            handleStack.Push(keyHandle);
            keyStack.Push(currentKey);
            childIndexStack.Push(childIndex);
            currentKey = currentKey.Keys[childIndex];
            IntPtr phkResult = IntPtr.Zero;
            // The current handle is replaced only after creation succeeds; if this throws, the
            // parent's handle is still on the stack for the finally block to close.
            if ((result = NativeMethods.RegCreateKeyEx(keyHandle, currentKey.Name.Encoded, 0, null, NativeMethods.RegistryOptions.NonVolatile, NativeMethods.RegistryAccessRights.AllAccess, IntPtr.Zero, out phkResult, out disposition)) != 0)
              throw new RegistrySaveException(string.Format("Cannot create registry key for virtual registry export, error {0} : {1}", result, new Win32Exception(Marshal.GetLastWin32Error()).Message));
            keyHandle = phkResult;
            // The child starts at index 0 with values unwritten, so the next pass writes its
            // values before visiting its own children.
            childIndex = 0;
            valuesWritten = false;
          }
          else if (keyStack.Count > 0)
          {
            // Closes the finished child's handle before restoring the parent; rootHandle belongs
            // to the caller and is never closed here.
            if (keyHandle != rootHandle)
              NativeMethods.RegCloseKey(keyHandle);
            valuesWritten = valuesWrittenStack.Pop();
            keyHandle = handleStack.Pop();
            currentKey = keyStack.Pop();
            // Adding 1 moves to the parent's next child: for a key with two children, the index
            // goes 0, then 1, then 2, which ends that key.
            childIndex = childIndexStack.Pop() + 1;
          }
          else
            break;
        }
      }
      catch (Exception ex)
      {
        // Every failure, including the first key creation, is logged and wrapped, so callers see
        // RegistrySaveException with the original as inner exception.
        InternalLogStore.Record(ex);
        throw new RegistrySaveException("Failed to traverse virtual or physical registry", ex);
      }
      finally
      {
        // Runs on success and failure: the current handle and any still stacked after an exception
        // are closed, skipping rootHandle.
        if (keyHandle != rootHandle)
          NativeMethods.RegCloseKey(keyHandle);
        if (handleStack.Count > 0)
        {
          while (handleStack.Count > 0)
          {
            IntPtr handle = handleStack.Pop();
            if (handle != rootHandle)
              NativeMethods.RegCloseKey(handle);
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Exports the package's registry to a temporary hive file and replaces the virtual file's
    /// content with it. Any exception, including one from ExportRegistryHive, is logged and turns
    /// into false, and the temp file is deleted in finally either way.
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
          // Truncating first leaves no trailing bytes of older, longer content after the new hive
          // is copied in.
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
        // Deletion errors are logged and swallowed so they cannot turn a completed save into a
        // failure.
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
    /// Builds a hive file at hivePath from the package's registry root. A stub hive is written to a
    /// second temp file, mounted under "vapp-" plus a new GUID below the key 2147483651U, filled by
    /// WriteKeyTree, and saved to hivePath. Any failure is logged and rethrown as
    /// RegistrySaveException; true is returned only on success.
    /// </summary>
    internal static bool ExportRegistryHive(string hivePath, AppVPackage package)
    {
      VirtualizedRegistryKey registryRoot = package.VirtualEnvironment.Registry.RegistryRoot;
      long hiveResult = 0;
      IntPtr phkResult = IntPtr.Zero;
      // A new GUID per call keeps the mount name distinct from any other hive mounted at the same
      // time.
      System.Guid guid = System.Guid.NewGuid();
      string mountName = "vapp-" + guid.ToString();
      string path = LibV.CreateTempFilePath();
      LibV.TrackTempFile(package, path);
      try
      {
        // Mounting with RegLoadKey and saving with RegSaveKeyEx require these privileges to be
        // enabled in the process token.
        if (!NativeMethods.EnablePrivilege("SeBackupPrivilege"))
          throw new RegistryLoadException("Cannot adjust token privileges (SE_BACKUP_NAME) to save registry");
        if (!NativeMethods.EnablePrivilege("SeRestorePrivilege"))
          throw new RegistryLoadException("Cannot adjust token privileges (SE_RESTORE_NAME) to save registry");
        NativeMethods.NativeKeyAttributes attributes = new NativeMethods.NativeKeyAttributes() { InheritHandle = 0, SecurityDescriptor = IntPtr.Zero };
        attributes.Length = Marshal.SizeOf((object) attributes);
        using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
        {
          // The stub bytes are written to the temp file; this file, not hivePath, is what gets
          // mounted and edited.
          fileStream.Write(ResourceStrings.GetDataBlob(), 0, ResourceStrings.GetDataBlob().Length);
          fileStream.Close();
        }
        long mountResult;
        // Results above zero abort the export, and the message adds the text for the thread's last
        // Win32 error.
        if ((mountResult = NativeMethods.RegLoadKey(2147483651U, mountName, path)) > 0L)
          throw new RegistrySaveException(string.Format("Virtual registry stub file ({0}) cannot be loaded as hive, error {1} : {2}", path, mountResult, new Win32Exception(Marshal.GetLastWin32Error()).Message));
        if ((mountResult = NativeMethods.RegOpenKeyEx(2147483651U, mountName, 0U, NativeMethods.RegistryAccessRights.AllAccess, out phkResult)) > 0L)
          throw new RegistrySaveException(string.Format("Loaded virtual registry stub file cannot be accessed, error {0} : {1}", mountResult, new Win32Exception(Marshal.GetLastWin32Error()).Message));
        if (!VirtualRegistryHelper.WriteKeyTree(phkResult, registryRoot))
          throw new RegistrySaveException("Virtual registry cannot be saved");
        // An existing file at hivePath is removed first because the save call creates the file and
        // does not overwrite one.
        if (File.Exists(hivePath))
          File.Delete(hivePath);
        if ((hiveResult = NativeMethods.RegSaveKeyEx(phkResult, hivePath, IntPtr.Zero, 4U)) > 0L)
          throw new RegistrySaveException(string.Format("Cannot save registry hive for virtual registry export, error {0} : {1}", hiveResult, new Win32Exception(Marshal.GetLastWin32Error()).Message));
      }
      catch (Exception ex)
      {
        InternalLogStore.Record(ex);
        throw new RegistrySaveException("Virtual registry exportation failed", ex);
      }
      finally
      {
        // The handle is closed before ReleaseHive and UnloadHive receive the mount name; both run
        // on success and failure, and neither result is checked.
        if (phkResult != IntPtr.Zero)
          NativeMethods.RegCloseKey(phkResult);
        hiveResult = NativeMethods.ReleaseHive(2147483651U, mountName);
        hiveResult = NativeMethods.UnloadHive(2147483651U, mountName);
      }
      return true;
    }

    /// <summary>
    /// Lists each subkey of an open key with its name, class name and last write time by calling
    /// RegEnumKeyEx at rising indexes until the result is 259. maxNameLength comes from
    /// RegQueryInfoKey, which excludes the terminating null, so one is added.
    /// </summary>
    private static VirtualRegistryHelper.SubKeyInfo[] EnumerateSubKeys(IntPtr keyHandle, uint maxNameLength)
    {
      if (keyHandle == IntPtr.Zero)
        throw new RegistryLoadException("Attempt at enumerate key that is not open");
      StringBuilder nameBuilder = null;
      StringBuilder classBuilder = null;
      long result = 0;
      uint dwIndex = 0;
      uint nameLength = 0;
      uint classLength = 0;
      long lastWriteTime = 0;
      List<VirtualRegistryHelper.SubKeyInfo> subKeys = new List<VirtualRegistryHelper.SubKeyInfo>(5);
      uint classCapacity = 1024;
      while (true)
      {
        // Buffers and length arguments are reset each pass because RegEnumKeyEx overwrites the
        // lengths with what it actually returned.
        nameBuilder = new StringBuilder((int) maxNameLength + 1);
        nameLength = maxNameLength + 1U;
        classBuilder = new StringBuilder((int) classCapacity);
        classLength = classCapacity;
        result = NativeMethods.RegEnumKeyEx(keyHandle, dwIndex, nameBuilder, ref nameLength, IntPtr.Zero, classBuilder, ref classLength, out lastWriteTime);
        if (result != 0L)
        {
          // On result 234 the name buffer grows once from 255 to 256 characters and the class
          // buffer by 256 (1024, 1280, 1536...). The same index is then retried, and growth past
          // int.MaxValue throws.
          if (result == 234L)
          {
            if (maxNameLength == 255U)
              maxNameLength = 256U;
            classCapacity += 256U;
            if (classCapacity > 2147483647U)
              throw new RegistryLoadException("Inaccessible virtual registry subkeys");
            continue;
          }
          // Result 259 ends the enumeration normally; any other non-zero result throws.
          if (result == 259L)
            break;
          throw new RegistryLoadException("Inaccessible virtual registry subkeys");
        }
        subKeys.Add(new VirtualRegistryHelper.SubKeyInfo()
        {
          Name = nameBuilder.ToString(),
          ClassName = classBuilder.ToString(),
          LastWriteTime = lastWriteTime
        });
        // Only a successful call moves to the next index, so a retried entry is not skipped.
        ++dwIndex;
      }
      return subKeys.ToArray();
    }

    /// <summary>
    /// Collects each value of an open key as name, raw type and data bytes. Buffers are sized from
    /// the maxima RegQueryInfoKey reported, and the same index is retried with larger buffers when
    /// the call asks for more room.
    /// </summary>
    private static VirtualRegistryHelper.ValueInfo[] EnumerateValues(IntPtr keyHandle, uint maxNameLength, uint maxDataLength)
    {
      if (keyHandle == IntPtr.Zero)
        throw new RegistryLoadException("Attempt at enumerate key that is not open");
      StringBuilder nameBuilder = null;
      long result = 0;
      uint dwIndex = 0;
      uint lpcchValue = 0;
      uint lpType = 0;
      List<VirtualRegistryHelper.ValueInfo> values = new List<VirtualRegistryHelper.ValueInfo>(2);
      byte[] bData = null;
      uint pcbData = 0;
      while (true)
      {
        nameBuilder = new StringBuilder((int) maxNameLength + 1);
        lpcchValue = maxNameLength + 1U;
        bData = new byte[(int) maxDataLength];
        pcbData = maxDataLength;
        result = NativeMethods.RegEnumValue(keyHandle, dwIndex, nameBuilder, ref lpcchValue, IntPtr.Zero, out lpType, bData, ref pcbData);
        if (result != 0L)
        {
          if (result == 234L)
          {
            // On result 234 the name buffer grows by 128 characters up to 16383, and the data
            // buffer by 1024 bytes; starting from a name length of 16300, the first retry reaches
            // 16428 and throws.
            maxNameLength += 128U;
            if (maxNameLength > 16383U)
              throw new RegistryLoadException("Inaccessible virtual registry values");
            maxDataLength += 1024U;
            continue;
          }
          if (result == 259L)
            break;
          throw new RegistryLoadException("Inaccessible virtual registry values");
        }
        // pcbData holds the bytes actually returned, so only that prefix is kept: a 4-byte value
        // read into a 64-byte buffer yields a 4-byte array.
        byte[] valueData = new byte[pcbData];
        if (valueData.Length > 0)
          Buffer.BlockCopy(bData, 0, valueData, 0, valueData.Length);
        values.Add(new VirtualRegistryHelper.ValueInfo()
        {
          Name = nameBuilder.ToString(),
          Kind = lpType,
          Data = valueData
        });
        ++dwIndex;
      }
      return values.ToArray();
    }

    /// <summary>
    /// Rebuilds a VirtualizedRegistryKey tree from the keys below rootHandle with a depth-first
    /// walk that mirrors WriteKeyTree. Values directly under rootHandle are ignored, and the first
    /// subkey enumerated there becomes the returned root, matching the "REGISTRY" key WriteKeyTree
    /// creates. If rootHandle has no subkeys, a new empty key named "REGISTRY" is returned.
    /// </summary>
    private static VirtualizedRegistryKey ReadKeyTree(IntPtr rootHandle, AppVPackage package)
    {
      VirtualizedRegistryKey rootKey = null;
      IntPtr keyHandle = rootHandle;
      VirtualizedRegistryKey currentKey = null;
      int childIndex = 0;
      bool valuesRead = false;
      VirtualRegistryHelper.SubKeyInfo[] subKeys = null;
      // Besides handle, key, index and flag, each descent pushes the parent's subkey array, so a
      // parent is not enumerated again on return.
      Stack<VirtualRegistryHelper.SubKeyInfo[]> subKeysStack = new Stack<VirtualRegistryHelper.SubKeyInfo[]>();
      Stack<int> childIndexStack = new Stack<int>();
      Stack<bool> valuesReadStack = new Stack<bool>();
      Stack<IntPtr> handleStack = new Stack<IntPtr>();
      Stack<VirtualizedRegistryKey> keyStack = new Stack<VirtualizedRegistryKey>();
      long result = 0;
      try
      {
        // The loop ends when no parent is stacked and the current key has no unvisited subkeys.
        // For a root holding REGISTRY, which holds A: pass 1 reads the root, pass 2 fills
        // REGISTRY, and pass 3 fills A and returns to REGISTRY. Pass 4 returns to the root with
        // index 1 of 1 and an empty stack, so the loop stops.
        do
        {
          if (!valuesRead)
          {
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
            // RegQueryInfoKey supplies the longest subkey name, value name and value data lengths
            // that size the two enumerations below.
            if ((result = NativeMethods.RegQueryInfoKey(keyHandle, null, ref lpcClass, IntPtr.Zero, out subKeyCount, out maxSubKeyLength, out maxClassLength, out valueCount, out maxValueNameLength, out maxValueLength, out securityDescriptorLength, out lastWriteTime)) != 0L)
              throw new RegistryLoadException("Inaccessible virtual registry key");
            subKeys = VirtualRegistryHelper.EnumerateSubKeys(keyHandle, maxSubKeyLength);
            VirtualRegistryHelper.ValueInfo[] values = VirtualRegistryHelper.EnumerateValues(keyHandle, maxValueNameLength, maxValueLength);
            // Root-level values are skipped because currentKey is still null there; below it, a
            // value with an empty name becomes the key's Default and the rest are added by name.
            if (keyHandle != rootHandle && values.Length > 0)
            {
              foreach (VirtualRegistryHelper.ValueInfo valueInfo in values)
              {
                if (!string.IsNullOrEmpty(valueInfo.Name))
                {
                  VirtualizedRegistryValue virtualRegistryValue = new VirtualizedRegistryValue(valueInfo.Name, valueInfo.Kind, valueInfo.Data, package);
                  currentKey.Add(virtualRegistryValue);
                }
                else
                {
                  VirtualizedRegistryValue registryValue = new VirtualizedRegistryValue(null, valueInfo.Kind, valueInfo.Data, package);
                  currentKey.Default = registryValue;
                }
              }
            }
          }
          if (childIndex < subKeys.Length)
          {
            // The parent's full state is pushed before the child is opened read-only, so if
            // opening fails the finally block still closes the parent handle.
            valuesReadStack.Push(true);
            handleStack.Push(keyHandle);
            keyStack.Push(currentKey);
            childIndexStack.Push(childIndex);
            subKeysStack.Push(subKeys);
            IntPtr lphKey = IntPtr.Zero;
            if ((result = NativeMethods.RegOpenKeyEx(keyHandle, subKeys[childIndex].Name, 0U, NativeMethods.RegistryAccessRights.Read, out lphKey)) != 0L)
              throw new RegistryLoadException("Parts of the virtual registry cannot be opened with enough privileges");
            keyHandle = lphKey;
            VirtualizedRegistryKey childKey = new VirtualizedRegistryKey(package);
            // The child takes the enumerated name, converts the file-time last write value with
            // DateTime.FromFileTimeUtc, and keeps a class name only when it is non-empty.
            childKey.Name.SetEncodedData(subKeys[childIndex].Name);
            childKey.LastWriteTime = System.DateTime.FromFileTimeUtc(subKeys[childIndex].LastWriteTime);
            if (!string.IsNullOrEmpty(subKeys[childIndex].ClassName))
              childKey.ClassName = subKeys[childIndex].ClassName;
            // currentKey is null only at the top level, so the first child opened there becomes
            // the result and is added to no parent.
            if (rootKey == null)
              rootKey = childKey;
            if (currentKey != null)
              currentKey.Add(childKey);
            currentKey = childKey;
            childIndex = 0;
            valuesRead = false;
          }
          else if (keyStack.Count > 0)
          {
            // A finished child's handle is closed and the parent's state is restored, with the
            // index moved to its next subkey.
            if (keyHandle != rootHandle)
              NativeMethods.RegCloseKey(keyHandle);
            valuesRead = valuesReadStack.Pop();
            keyHandle = handleStack.Pop();
            currentKey = keyStack.Pop();
            subKeys = subKeysStack.Pop();
            childIndex = childIndexStack.Pop() + 1;
          }
        }
        while (keyStack.Count > 0 || childIndex < subKeys.Length);
      }
      catch (Exception ex)
      {
        // Errors are wrapped as RegistryLoadException without being logged here.
        throw new RegistryLoadException("Failed to enumerate virtual registry", ex);
      }
      finally
      {
        // Closes the current handle and any left on the stack after an exception, but never
        // rootHandle, which the caller closes.
        if (keyHandle != rootHandle)
          NativeMethods.RegCloseKey(keyHandle);
        if (handleStack.Count > 0)
        {
          while (handleStack.Count > 0)
          {
            IntPtr handle = handleStack.Pop();
            if (handle != rootHandle)
              NativeMethods.RegCloseKey(handle);
          }
        }
      }
      // Reached with a null root only when rootHandle had no subkeys; the empty "REGISTRY" key
      // keeps the result non-null.
      if (rootKey == null && subKeys.Length == 0)
      {
        rootKey = new VirtualizedRegistryKey("REGISTRY", package);
        rootKey.Name = new ReadOnlyParseableString("REGISTRY", true, package, ParseContext.VirtualRegistry);
      }
      return rootKey;
    }

    /// <summary>
    /// Copies the virtual file's content to a temp path and loads it with LoadRegistryHive. Any
    /// exception is logged and null is returned. The temp file is deleted in finally, which runs
    /// after LoadRegistryHive has finished with it.
    /// </summary>
    internal static VirtualizedRegistryKey LoadRegistryFromFile(VirtualizedFile file, AppVPackage package)
    {
      string path = LibV.CreateTempFilePath();
      try
      {
        using (Stream stream = file.GetStream(FileAccess.Read))
        {
          // OpenOrCreate does not truncate, so the temp path is expected to be new or empty, or
          // older bytes past the copied length would remain.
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
    /// Reads a hive file into a key tree, first opening it read-only with RegLoadAppKey. If that
    /// returns a code above zero, the file is instead mounted with RegLoadKey under "vapp-" plus a
    /// new GUID, read with ReadKeyTree and unmounted. An exception from ReadKeyTree in the first
    /// attempt propagates without trying the second.
    /// </summary>
    internal static VirtualizedRegistryKey LoadRegistryHive(string hivePath, AppVPackage package)
    {
      VirtualizedRegistryKey registryKey = null;
      long result;
      IntPtr phkResult = IntPtr.Zero;
      try
      {
        result = NativeMethods.RegLoadAppKey(hivePath, out phkResult, NativeMethods.RegistryAccessRights.Read, 0U, 0U);
        if (result <= 0L)
          registryKey = VirtualRegistryHelper.ReadKeyTree(phkResult, package);
      }
      finally
      {
        if (phkResult != IntPtr.Zero)
          NativeMethods.RegCloseKey(phkResult);
      }
      // A tree from the application-hive attempt ends the method; the privileged mount below runs
      // only when that attempt produced none.
      if (registryKey != null)
        return registryKey;
      System.Guid guid = System.Guid.NewGuid();
      try
      {
        if (!NativeMethods.EnablePrivilege("SeBackupPrivilege"))
          throw new RegistryLoadException("Cannot adjust token privileges (SE_BACKUP_NAME) to load registry");
        if (!NativeMethods.EnablePrivilege("SeRestorePrivilege"))
          throw new RegistryLoadException("Cannot adjust token privileges (SE_RESTORE_NAME) to load registry");
        // The mount name is rebuilt from the same GUID for the load, the open and the final
        // UnloadHive, so all three refer to one hive.
        if ((result = NativeMethods.RegLoadKey(2147483651U, "vapp-" + guid.ToString(), hivePath)) > 0L)
          throw new RegistryLoadException(string.Format("Virtual registry file ({0}) cannot be loaded as hive, error {1} : {2}", hivePath, result, new Win32Exception(Marshal.GetLastWin32Error()).Message));
        if ((result = NativeMethods.RegOpenKeyEx(2147483651U, "vapp-" + guid.ToString(), 0U, NativeMethods.RegistryAccessRights.AllAccess, out phkResult)) > 0L)
          throw new RegistryLoadException(string.Format("Loaded virtual registry file cannot be accessed, error {0} : {1}", result, new Win32Exception(Marshal.GetLastWin32Error()).Message));
        registryKey = VirtualRegistryHelper.ReadKeyTree(phkResult, package);
        // ReadKeyTree returns the "REGISTRY" placeholder for an empty hive, so null here means no
        // tree could be built.
        if (registryKey == null)
          throw new RegistryLoadException("Virtual registry file cannot be enumerated");
      }
      finally
      {
        if (phkResult != IntPtr.Zero)
          NativeMethods.RegCloseKey(phkResult);
        // UnloadHive runs whether loading succeeded or failed, and its result is not checked.
        NativeMethods.UnloadHive(2147483651U, "vapp-" + guid.ToString());
      }
      return registryKey;
    }

    /// <summary>
    /// Holds one RegEnumKeyEx result; LastWriteTime is the raw file-time value later passed to
    /// DateTime.FromFileTimeUtc.
    /// </summary>
    private sealed class SubKeyInfo
    {
      public string Name;
      public string ClassName;
      public long LastWriteTime;
    }

    /// <summary>
    /// Holds one RegEnumValue result: the name, empty for the default value, the raw registry type,
    /// and exactly the returned data bytes.
    /// </summary>
    private sealed class ValueInfo
    {
      public string Name;
      public uint Kind;
      public byte[] Data;
    }
  }
}
