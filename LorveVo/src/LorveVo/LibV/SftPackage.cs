/*
 * Imports registry keys and files from the local machine into an in-memory package, and carries
 * the package's format, properties, security, history and stream handle. Registry import walks a
 * RegistryKey tree depth-first using explicit stacks, creating VirtualRegistryKey and
 * VirtualRegistryValue nodes under VirtualEnvironment.VirtualRegistry. Filesystem import first
 * collects a directory tree and then builds VirtualDirectory chains under a mount point: one
 * variant mirrors the physical path, and the VFS variant builds mapping targets from an encoded
 * form of the path. Progress and failures are reported through events whose handler exceptions are
 * swallowed. The virtualizeInaccessible and skipInaccessible flags choose between throwing and
 * reporting a failure. Close releases the package stream and the environment configuration, then
 * disposes the filesystem tree.
 */
using App.SftEncoding;
using LorveVo.LibV.Structures;
using LorveVo.LibV.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using Microsoft.Win32;

namespace LorveVo.LibV
{
    /// <summary>
    /// Instances come from the internal constructor, which takes an open package stream, or from
    /// CreateClone. The other parts are assigned through internal setters, so outside code can only
    /// read them. Call Close when done: it closes the stream, disposes the environment
    /// configuration and disposes the filesystem tree.
    /// </summary>
    public class SftPackage : IDisposable
    {
        #region Types
        /// <summary>
        /// Event data for registry import events. KeyName is usually a full physical key name. When
        /// a virtual subkey cannot be built from an opened physical subkey, it carries only the
        /// subkey's name.
        /// </summary>
        public class RegistryVirtualizationEventArgs : EventArgs
        {
            protected readonly string _path;

            public string KeyName
            {
                get { return _path; }
            }

            internal RegistryVirtualizationEventArgs(string path)
            {
                _path = path;
            }
        }

        /// <summary>
        /// Event data for filesystem import events. FileName is a full physical path for imported
        /// and failed entries, but skip events carry only the file's name. IsDirectory tells
        /// directory events apart from file events.
        /// </summary>
        public class FilesystemVirtualizationEventArgs : EventArgs
        {
            protected readonly string _fileName;
            protected readonly bool _isDirectory;

            public string FileName
            {
                get { return _fileName; }
            }

            public bool IsDirectory
            {
                get { return _isDirectory; }
            }

            internal FilesystemVirtualizationEventArgs(string fileName, bool isDirectory)
            {
                _fileName = fileName;
                _isDirectory = isDirectory;
            }
        }
        #endregion

        #region Private data
        // EVENTS
        private EventHandler<RegistryVirtualizationEventArgs> _registryKeyImportedEvent;
        /// <summary>
        /// Each backing field holds the combined delegate for its event. The custom add and remove
        /// accessors below update it with compare-and-swap loops, and the On* methods read it.
        /// </summary>
        private EventHandler<RegistryVirtualizationEventArgs> _registryKeyImportFailedEvent;
        private EventHandler _registryImportBeginEvent;
        private EventHandler _registryImportEndEvent;
        private EventHandler<FilesystemVirtualizationEventArgs> _fileImportedEvent;
        private EventHandler<FilesystemVirtualizationEventArgs> _fileImportFailedEvent;
        private EventHandler<FilesystemVirtualizationEventArgs> _fileImportSkippedEvent;
        /// <summary>
        /// Backing fields for FilesystemImportBegin and FilesystemImportEnd. The begin event is
        /// raised by the public VirtualizeFromFilesystem overloads, and the end event by the
        /// private worker.
        /// </summary>
        private EventHandler _oldFilesystemImportBeginEvent;
        private EventHandler _oldFilesystemImportEndEvent;

        // FIELDS
        private LockedStream _packageHandle;
        /// <summary>
        /// Held only as a reference: Close forgets it without closing its stream, unlike
        /// _packageHandle.
        /// </summary>
        private LockedStream _backupHandle;
        private SftFileformatType _fileformatType;
        /// <summary>
        /// Also selects the string encoder used when building VFS paths. Its value is copied into
        /// the environment configuration when VirtualEnvironment is assigned.
        /// </summary>
        private SftFileformatVersion _fileformatVersion;
        private SftPackageProperties _packageProperties;
        /// <summary>
        /// Root of the virtual file tree that filesystem imports add to. Dispose sets it to null,
        /// so Filesystem returns null after Close.
        /// </summary>
        private SftPackageFilesystem _packageFilesystem;
        private SftPackageSecurity _packageSecurity;
        private IList<HistoryEntry> _versionHistory;
        /// <summary>
        /// Holds the virtual registry that registry imports write into, and the object exclusion
        /// rules that VFS imports append to.
        /// </summary>
        private VirtualEnvironmentConfiguration _virtualEnvConfiguration;
        /// <summary>
        /// Guards Dispose so the directory tree is disposed at most once.
        /// </summary>
        private bool _disposed;
        private object _tag;
        private string _scratchRoot;
        private bool _isDecoded;
        #endregion

        #region Event manipulators
        /// <summary>
        /// Any exception thrown by a handler is swallowed, so a failing subscriber cannot stop an
        /// import part-way. Every On* method in this class follows the same pattern.
        /// </summary>
        protected virtual void OnRegistryKeyImported(RegistryVirtualizationEventArgs e)
        {
            if (_registryKeyImportedEvent != null)
            {
                try
                {
                    _registryKeyImportedEvent(this, e);
                }
                catch
                {
                }
            }
        }

        protected virtual void OnRegistryKeyImportFailed(RegistryVirtualizationEventArgs e)
        {
            if (_registryKeyImportFailedEvent != null)
            {
                try
                {
                    _registryKeyImportFailedEvent(this, e);
                }
                catch
                {
                }
            }
        }

        protected virtual void OnRegistryImportBegin()
        {
            if (_registryImportBeginEvent != null)
            {
                try
                {
                    _registryImportBeginEvent(this, new EventArgs());
                }
                catch
                {
                }
            }
        }

        protected virtual void OnRegistryImportEnd()
        {
            if (_registryImportEndEvent != null)
            {
                try
                {
                    _registryImportEndEvent(this, new EventArgs());
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Lock-free add. It reads the current delegate, combines the new handler into a fresh
        /// delegate, and stores it with CompareExchange only if the field still holds what was
        /// read. If another thread changed the field in between, CompareExchange returns that newer
        /// value, the comparison fails and the loop retries. Remove works the same way with
        /// Delegate.Remove, and every event below repeats this pattern.
        /// </summary>
        public event EventHandler<RegistryVirtualizationEventArgs> RegistryKeyImported
        {
            add
            {
                EventHandler<RegistryVirtualizationEventArgs> temp, newTemp;
                do
                {
                    temp = _registryKeyImportedEvent;
                    newTemp = (EventHandler<RegistryVirtualizationEventArgs>)System.Delegate.Combine(temp, value);
                }
                while (temp != System.Threading.Interlocked.CompareExchange<EventHandler<RegistryVirtualizationEventArgs>>(ref _registryKeyImportedEvent, newTemp, temp));
            }
            remove
            {
                EventHandler<RegistryVirtualizationEventArgs> temp, newTemp;
                do
                {
                    temp = _registryKeyImportedEvent;
                    newTemp = (EventHandler<RegistryVirtualizationEventArgs>)System.Delegate.Remove(temp, value);
                }
                while (temp != System.Threading.Interlocked.CompareExchange<EventHandler<RegistryVirtualizationEventArgs>>(ref _registryKeyImportedEvent, newTemp, temp));
            }
        }

        public event EventHandler<RegistryVirtualizationEventArgs> RegistryKeyImportFailed
        {
            add
            {
                EventHandler<RegistryVirtualizationEventArgs> temp, newTemp;
                do
                {
                    temp = _registryKeyImportFailedEvent;
                    newTemp = (EventHandler<RegistryVirtualizationEventArgs>)System.Delegate.Combine(temp, value);
                }
                while (temp != System.Threading.Interlocked.CompareExchange<EventHandler<RegistryVirtualizationEventArgs>>(ref _registryKeyImportFailedEvent, newTemp, temp));
            }
            remove
            {
                EventHandler<RegistryVirtualizationEventArgs> temp, newTemp;
                do
                {
                    temp = _registryKeyImportFailedEvent;
                    newTemp = (EventHandler<RegistryVirtualizationEventArgs>)System.Delegate.Remove(temp, value);
                }
                while (temp != System.Threading.Interlocked.CompareExchange<EventHandler<RegistryVirtualizationEventArgs>>(ref _registryKeyImportFailedEvent, newTemp, temp));
            }
        }

        public event EventHandler RegistryImportBegin
        {
            add
            {
                EventHandler temp, newTemp;
                do
                {
                    temp = _registryImportBeginEvent;
                    newTemp = (EventHandler)System.Delegate.Combine(temp, value);
                }
                while (temp != System.Threading.Interlocked.CompareExchange<EventHandler>(ref _registryImportBeginEvent, newTemp, temp));
            }
            remove
            {
                EventHandler temp, newTemp;
                do
                {
                    temp = _registryImportBeginEvent;
                    newTemp = (EventHandler)System.Delegate.Remove(temp, value);
                }
                while (temp != System.Threading.Interlocked.CompareExchange<EventHandler>(ref _registryImportBeginEvent, newTemp, temp));
            }
        }

        public event EventHandler RegistryImportEnd
        {
            add
            {
                EventHandler temp, newTemp;
                do
                {
                    temp = _registryImportEndEvent;
                    newTemp = (EventHandler)System.Delegate.Combine(temp, value);
                }
                while (temp != System.Threading.Interlocked.CompareExchange<EventHandler>(ref _registryImportEndEvent, newTemp, temp));
            }
            remove
            {
                EventHandler temp, newTemp;
                do
                {
                    temp = _registryImportEndEvent;
                    newTemp = (EventHandler)System.Delegate.Remove(temp, value);
                }
                while (temp != System.Threading.Interlocked.CompareExchange<EventHandler>(ref _registryImportEndEvent, newTemp, temp));
            }
        }

        /// <summary>
        /// Raised for directories as well as files; IsDirectory in the arguments tells them apart.
        /// </summary>
        protected virtual void OnFileImported(FilesystemVirtualizationEventArgs e)
        {
            if (_fileImportedEvent != null)
            {
                try
                {
                    _fileImportedEvent(this, e);
                }
                catch
                {
                }
            }
        }

        protected virtual void OnFileImportFailed(FilesystemVirtualizationEventArgs e)
        {
            if (_fileImportFailedEvent != null)
            {
                try
                {
                    _fileImportFailedEvent(this, e);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Raised when a file of the same name already exists in the target directory and
        /// overrideExisting is false.
        /// </summary>
        protected virtual void OnFileImportSkipped(FilesystemVirtualizationEventArgs e)
        {
            if (_fileImportSkippedEvent != null)
            {
                try
                {
                    _fileImportSkippedEvent(this, e);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Raised at the start of each public VirtualizeFromFilesystem call. The matching end event
        /// comes from the private worker on its normal returns.
        /// </summary>
        protected virtual void OnFilesystemImportBegin()
        {
            if (_oldFilesystemImportBeginEvent != null)
            {
                try
                {
                    _oldFilesystemImportBeginEvent(this, new EventArgs());
                }
                catch
                {
                }
            }
        }

        protected virtual void OnFilesystemImportEnd()
        {
            if (_oldFilesystemImportEndEvent != null)
            {
                try
                {
                    _oldFilesystemImportEndEvent(this, new EventArgs());
                }
                catch
                {
                }
            }
        }

        public event EventHandler<FilesystemVirtualizationEventArgs> FileImported
        {
            add
            {
                EventHandler<FilesystemVirtualizationEventArgs> temp, newTemp;
                do
                {
                    temp = _fileImportedEvent;
                    newTemp = (EventHandler<FilesystemVirtualizationEventArgs>)System.Delegate.Combine(temp, value);
                }
                while (temp != System.Threading.Interlocked.CompareExchange<EventHandler<FilesystemVirtualizationEventArgs>>(ref _fileImportedEvent, newTemp, temp));
            }
            remove
            {
                EventHandler<FilesystemVirtualizationEventArgs> temp, newTemp;
                do
                {
                    temp = _fileImportedEvent;
                    newTemp = (EventHandler<FilesystemVirtualizationEventArgs>)System.Delegate.Remove(temp, value);
                }
                while (temp != System.Threading.Interlocked.CompareExchange<EventHandler<FilesystemVirtualizationEventArgs>>(ref _fileImportedEvent, newTemp, temp));
            }
        }

        public event EventHandler<FilesystemVirtualizationEventArgs> FileImportFailed
        {
            add
            {
                EventHandler<FilesystemVirtualizationEventArgs> temp, newTemp;
                do
                {
                    temp = _fileImportFailedEvent;
                    newTemp = (EventHandler<FilesystemVirtualizationEventArgs>)System.Delegate.Combine(temp, value);
                }
                while (temp != System.Threading.Interlocked.CompareExchange<EventHandler<FilesystemVirtualizationEventArgs>>(ref _fileImportFailedEvent, newTemp, temp));
            }
            remove
            {
                EventHandler<FilesystemVirtualizationEventArgs> temp, newTemp;
                do
                {
                    temp = _fileImportFailedEvent;
                    newTemp = (EventHandler<FilesystemVirtualizationEventArgs>)System.Delegate.Remove(temp, value);
                }
                while (temp != System.Threading.Interlocked.CompareExchange<EventHandler<FilesystemVirtualizationEventArgs>>(ref _fileImportFailedEvent, newTemp, temp));
            }
        }

        public event EventHandler<FilesystemVirtualizationEventArgs> FileImportSkipped
        {
            add
            {
                EventHandler<FilesystemVirtualizationEventArgs> temp, newTemp;
                do
                {
                    temp = _fileImportSkippedEvent;
                    newTemp = (EventHandler<FilesystemVirtualizationEventArgs>)System.Delegate.Combine(temp, value);
                }
                while (temp != System.Threading.Interlocked.CompareExchange<EventHandler<FilesystemVirtualizationEventArgs>>(ref _fileImportSkippedEvent, newTemp, temp));
            }
            remove
            {
                EventHandler<FilesystemVirtualizationEventArgs> temp, newTemp;
                do
                {
                    temp = _fileImportSkippedEvent;
                    newTemp = (EventHandler<FilesystemVirtualizationEventArgs>)System.Delegate.Remove(temp, value);
                }
                while (temp != System.Threading.Interlocked.CompareExchange<EventHandler<FilesystemVirtualizationEventArgs>>(ref _fileImportSkippedEvent, newTemp, temp));
            }
        }

        public event EventHandler FilesystemImportBegin
        {
            add
            {
                EventHandler temp, newTemp;
                do
                {
                    temp = _oldFilesystemImportBeginEvent;
                    newTemp = (EventHandler)System.Delegate.Combine(temp, value);
                }
                while (temp != System.Threading.Interlocked.CompareExchange<EventHandler>(ref _oldFilesystemImportBeginEvent, newTemp, temp));
            }
            remove
            {
                EventHandler temp, newTemp;
                do
                {
                    temp = _oldFilesystemImportBeginEvent;
                    newTemp = (EventHandler)System.Delegate.Remove(temp, value);
                }
                while (temp != System.Threading.Interlocked.CompareExchange<EventHandler>(ref _oldFilesystemImportBeginEvent, newTemp, temp));
            }
        }

        public event EventHandler FilesystemImportEnd
        {
            add
            {
                EventHandler temp, newTemp;
                do
                {
                    temp = _oldFilesystemImportEndEvent;
                    newTemp = (EventHandler)System.Delegate.Combine(temp, value);
                }
                while (temp != System.Threading.Interlocked.CompareExchange<EventHandler>(ref _oldFilesystemImportEndEvent, newTemp, temp));
            }
            remove
            {
                EventHandler temp, newTemp;
                do
                {
                    temp = _oldFilesystemImportEndEvent;
                    newTemp = (EventHandler)System.Delegate.Remove(temp, value);
                }
                while (temp != System.Threading.Interlocked.CompareExchange<EventHandler>(ref _oldFilesystemImportEndEvent, newTemp, temp));
            }
        }
        #endregion

        #region Utility methods
        /// <summary>
        /// Rewrites a hive name into its native \REGISTRY form. HKEY_LOCAL_MACHINE\SOFTWARE becomes
        /// \REGISTRY\MACHINE\SOFTWARE, and HKEY_USERS\X becomes \REGISTRY\USER\X. Other hives, such
        /// as HKEY_CLASSES_ROOT, pass through unchanged.
        /// </summary>
        private string RedirectRegPath(string path)
        {
            if (path.StartsWith("HKEY_LOCAL_MACHINE"))
            {
                path = path.Replace("HKEY_LOCAL_MACHINE", @"\REGISTRY\MACHINE");
            }
            else if (path.StartsWith("HKEY_CURRENT_USER"))
            {
                // HKEY_CURRENT_USER maps to \REGISTRY\USER\ followed by
                // IntermediateValueManager.CurrentSid. When no SID is known, the path is returned
                // unchanged.
                if (IntermediateValueManager.CurrentSid != null)
                    path = path.Replace("HKEY_CURRENT_USER",
                        String.Format(@"\REGISTRY\USER\{0}", IntermediateValueManager.CurrentSid));
            }
            else if (path.StartsWith("HKEY_USERS"))
            {
                path = path.Replace("HKEY_USERS",
                        String.Format(@"\REGISTRY\USER"));
            }
            return path;
        }
        #endregion

        #region Registry import methods
        /// <summary>
        /// Imports the key with all subkeys reachable from it, because recursive is passed as true.
        /// </summary>
        public void VirtualizeFromRegistry(RegistryKey keyToVirtualize, bool virtualizeInaccessible, bool overrideExisting)
        {
            VirtualizeFromRegistry(keyToVirtualize, virtualizeInaccessible, overrideExisting, true);
        }

        /// <summary>
        /// Finds or creates the virtual parent chain for the key's path. It then hands the last
        /// path segment and its parent to the private worker, which creates that last key and
        /// imports values and subkeys. A null key throws ArgumentNullException.
        /// </summary>
        public void VirtualizeFromRegistry(RegistryKey keyToVirtualize, bool virtualizeInaccessible, bool overrideExisting, bool recursive)
        {
            if (keyToVirtualize == null)
                throw new ArgumentNullException("keyToVirtualize", "Cannot virtualize registry key that is set to null");

            // Converts the hive name to its native form and strips the leading "\REGISTRY\". For
            // example, "HKEY_LOCAL_MACHINE\SOFTWARE\X" becomes "\REGISTRY\MACHINE\SOFTWARE\X" and
            // then "MACHINE\SOFTWARE\X". A name that was not converted keeps its hive name as is.
            string keyName = RedirectRegPath(keyToVirtualize.Name);
            if (keyName.StartsWith(@"\REGISTRY\"))
                keyName = keyName.Substring(@"\REGISTRY\".Length);
            // Ends up holding the last path segment, which the worker looks up or creates under
            // parentKey.
            string currentPathPart = null;

            VirtualRegistryKey parentKey, currentKey;
            int nextSeparatorIdx;

            // Lookups start at the root of the package's virtual registry, so VirtualEnvironment
            // must already be set.
            parentKey = _virtualEnvConfiguration.VirtualRegistry;

            // Setup current key
            currentKey = parentKey.GetKey(keyName);
            // If the whole path already exists, the worker receives that key's parent and its own
            // name, so the existing key is reused rather than rebuilt.
            if (currentKey != null)
            {
                parentKey = currentKey;
                currentPathPart = parentKey.Name;
                parentKey = parentKey.Parent;
            }
            else
            {
                // Walks the path one segment at a time and creates each missing intermediate key.
                // For MACHINE\SOFTWARE\X it finds or adds MACHINE, then SOFTWARE under it. It
                // stops with X in currentPathPart and parentKey pointing at SOFTWARE. The last
                // segment is never created here.
                while (true)
                {
                    nextSeparatorIdx = keyName.IndexOf('\\');
                    if (nextSeparatorIdx < 0)
                    {
                        currentPathPart = keyName;
                        break;
                    }

                    currentPathPart = keyName.Substring(0, nextSeparatorIdx);

                    currentKey = parentKey.GetKey(currentPathPart);
                    if (currentKey == null)
                    {
                        currentKey = new VirtualRegistryKey(currentPathPart);
                        parentKey.Add(currentKey);
                        // The new key is read back from the parent by name, so later steps use the
                        // instance the parent holds.
                        parentKey = parentKey.GetKey(currentPathPart);
                    }
                    else
                    {
                        parentKey = currentKey;
                    }

                    // Drops the consumed segment and its separator: MACHINE\SOFTWARE\X becomes
                    // SOFTWARE\X.
                    keyName = keyName.Substring(nextSeparatorIdx + 1);
                }
            }

            VirtualizeFromRegistry(keyToVirtualize, parentKey, virtualizeInaccessible, currentPathPart, overrideExisting, recursive);
        }

        /// <summary>
        /// Depth-first import without recursion. Five stacks are pushed and popped together; for
        /// each ancestor they hold its opened subkey array, the subkey names, its virtual key, the
        /// index of the child being visited and the enumerated flag. The physical key passed in is
        /// only read and is never closed here; only subkeys opened by this method are closed. With
        /// virtualizeInaccessible false, any access failure throws SftException. Otherwise the
        /// failure is reported through RegistryKeyImportFailed and the walk continues.
        /// </summary>
        private void VirtualizeFromRegistry(RegistryKey key, VirtualRegistryKey virtRegKey, bool virtualizeInaccessible, string key_name, bool overrideExisting, bool recursive)
        {
            // A null key or null parent returns at once, without raising the begin or end event.
            if (key == null)
                return;

            if (virtRegKey == null)
                return;

            OnRegistryImportBegin();

            Stack<VirtualRegistryKey> vkeyStack = new Stack<VirtualRegistryKey>();
            Stack<RegistryKey[]> keyStack = new Stack<RegistryKey[]>();
            Stack<string[]> subKeyNameStack = new Stack<string[]>();
            Stack<int> p_iStack = new Stack<int>();
            Stack<bool> enumeratedStack = new Stack<bool>();

            RegistryKey[] subKeys = null;
            string[] subKeyNames = null;

            RegistryKey physKey = key;
            VirtualRegistryKey virtKey = virtRegKey;

            int i = 0;
            bool enumerated = false;

            try
            {
                // An existing virtual key of that name is reused, so importing into a populated
                // tree merges into it. Otherwise a new key is built from the physical key.
                if (virtRegKey.ContainsKey(key_name))
                {
                    virtKey = virtRegKey.GetKey(key_name);
                }
                else
                {
                    virtKey = new VirtualRegistryKey(physKey);
                    virtRegKey.Add(virtKey);
                }
                OnRegistryKeyImported(new RegistryVirtualizationEventArgs(physKey.Name));
            }
            catch (Exception e)
            {
                if (!virtualizeInaccessible)
                    throw new SftException(String.Format("Cannot virtualize inaccessible registry key '{0}'", physKey.Name), e);
                else
                {
                    OnRegistryKeyImportFailed(new RegistryVirtualizationEventArgs(physKey.Name));
                    return;
                }
            }

            // Each pass does one of four things: enumerate the current key, descend into its next
            // openable child, record an unopenable child, or return to the parent. For a root R
            // with children A and B, where A has a child C: R is enumerated, then A is entered,
            // then C. C has no children, so the walk returns to A with i=1 and closes C. It
            // returns to R with i=1 and closes A, enters and leaves B, and then exits.
            while (virtKey != null)
            {
                // Done once per key, on first arrival: copy its values, then list and open its
                // subkeys. The flag is set afterwards, so returning here from a child goes
                // straight to the next child.
                if (!enumerated)
                {
                    string[] valueNames = physKey.GetValueNames();
                    bool allValuesSucceeded = true;
                    foreach (string valueName in valueNames)
                    {
                        try
                        {
                            // 'Default' key might be notated as empty string
                            if (String.IsNullOrEmpty(valueName))
                                continue;

                            VirtualRegistryValue vRegValue = new VirtualRegistryValue(physKey, valueName);
                            // An existing value of the same name is replaced only when
                            // overrideExisting is set; otherwise the value already present stays.
                            if (virtKey.ContainsValue(vRegValue.Name))
                            {
                                if (overrideExisting)
                                {
                                    virtKey.RemoveValue(vRegValue.Name);
                                    virtKey.Add(vRegValue);
                                }
                            }
                            else
                                virtKey.Add(vRegValue);
                        }
                        catch (Exception e)
                        {
                            if (!virtualizeInaccessible)
                                throw new SftException(String.Format("Cannot virtualize inaccessible registry value '{0}'", valueName), e);
                            else
                                allValuesSucceeded = false;
                            new VirtualRegistryValue(valueName, RegistryValueKind.Unknown);
                        }
                    }

                    // With recursive false the key is treated as having no subkeys, so the walk
                    // ends after the starting key's values.
                    if (recursive)
                    {
                        try
                        {
                            subKeyNames = physKey.GetSubKeyNames();
                        }
                        catch (Exception e)
                        {
                            if (!virtualizeInaccessible)
                                throw new SftException(String.Format("Cannot virtualize inaccessible registry key '{0}'", physKey),
                                    e);
                            else
                            {
                                // A key whose subkeys cannot be listed is reported as failed and
                                // then handled as a leaf.
                                allValuesSucceeded = false;
                                subKeyNames = new string[0];
                            }
                        }
                    }
                    else
                    {
                        subKeyNames = new string[0];
                    }

                    // Valid only if the VirtualKey and VirtualValues succeeded (meaning: all existed)
                    if (allValuesSucceeded)
                        OnRegistryKeyImported(new RegistryVirtualizationEventArgs(physKey.Name));
                    else
                        OnRegistryKeyImportFailed(new RegistryVirtualizationEventArgs(physKey.Name));

                    // Subkeys are opened read-only before any descent. A subkey that fails to open
                    // stays null in the array and is later recorded as an empty virtual key by
                    // name.
                    subKeys = new RegistryKey[subKeyNames.Length];

                    for (int k = 0; k < subKeyNames.Length; k++)
                    {
                        try
                        {
                            subKeys[k] = physKey.OpenSubKey(subKeyNames[k], false);
                        }
                        catch (Exception e)
                        {
                            if (!virtualizeInaccessible)
                                throw new SftException(String.Format("Cannot virtualize inaccessible registry key '{0}'", subKeyNames[k]),
                                    e);
                            else
                                OnRegistryKeyImportFailed(new RegistryVirtualizationEventArgs(physKey.Name + @"\" + subKeyNames[k]));
                        }
                    }

                    enumerated = true;
                }

                // i indexes the next child of the current key still to visit.
                if (i < subKeys.Length)
                {
                    if (subKeys[i] != null)
                    {
                        // Saves the current level so the walk can resume with the next sibling
                        // once the child's subtree is done.
                        keyStack.Push(subKeys);
                        subKeyNameStack.Push(subKeyNames);
                        vkeyStack.Push(virtKey);
                        p_iStack.Push(i);
                        enumeratedStack.Push(enumerated);

                        key_name = subKeyNames[i];

                        // If building the child from the physical key fails and failures are
                        // allowed, a bare key carrying only the name is added instead. GetKey
                        // below therefore still finds a child.
                        if (virtKey.ContainsKey(key_name) == false)
                        {
                            try
                            {
                                virtKey.Add(new VirtualRegistryKey(subKeys[i]));
                            }
                            catch (Exception e)
                            {
                                if (!virtualizeInaccessible)
                                    throw new SftException(String.Format("Cannot virtualize inaccessible registry key '{0}'", subKeyNames[i]),
                                        e);
                                else
                                    OnRegistryKeyImportFailed(new RegistryVirtualizationEventArgs(subKeyNames[i]));
                                virtKey.Add(new VirtualRegistryKey(subKeyNames[i]));
                            }
                        }

                        // Descends: the child becomes the current key, its index is reset to zero,
                        // and its values are not yet read.
                        virtKey = virtKey.GetKey(key_name);
                        physKey = subKeys[i];

                        i = 0;
                        enumerated = false;
                    }
                    else
                    {
                        // A child that could not be opened still gets an empty virtual key, so its
                        // name appears in the tree.
                        if (!virtKey.ContainsKey(subKeyNames[i]))
                            virtKey.Add(new VirtualRegistryKey(subKeyNames[i]));
                        i++;
                    }

                    continue;
                }

                // The child is finished, so the parent's state is restored and the walk moves on
                // to the next sibling. The child's handle, at the saved index, is closed here.
                if (keyStack.Count != 0)
                {
                    virtKey = vkeyStack.Pop();
                    subKeys = keyStack.Pop();
                    subKeyNames = subKeyNameStack.Pop();
                    i = p_iStack.Pop() + 1;
                    subKeys[i - 1].Close();
                    enumerated = enumeratedStack.Pop();
                    continue;
                }

                // Back at the starting key with every child done: close the handles still held for
                // this level and leave the loop.
                if (subKeys != null)
                {
                    for (int k = 0; k < subKeys.Length; k++)
                    {
                        if (subKeys[k] != null)
                            subKeys[k].Close();
                    }
                }

                break;
            }

            OnRegistryImportEnd();
        }
        #endregion

        #region Filesystem import methods
        /// <summary>
        /// Imports into the given mount point, mirroring the physical path and including the top
        /// directory itself.
        /// </summary>
        public void VirtualizeFromFilesystem(string pathToDirectoryOrFile, VirtualDirectory packageFilesystemMountPoint, bool getSecurity, bool skipInaccessible, bool createCopy, bool overrideExisting)
        {
            OnFilesystemImportBegin();
            VirtualizeFromFilesystem(pathToDirectoryOrFile, packageFilesystemMountPoint, getSecurity, false, skipInaccessible, createCopy, overrideExisting, true);
        }

        /// <summary>
        /// With importTopDirectory false, the top directory's own files go directly into the mount
        /// point, and its subdirectories are built without the top directory's name.
        /// </summary>
        public void VirtualizeFromFilesystem(string pathToDirectoryOrFile, VirtualDirectory packageFilesystemMountPoint, bool getSecurity, bool skipInaccessible, bool createCopy, bool overrideExisting, bool importTopDirectory)
        {
            OnFilesystemImportBegin();
            VirtualizeFromFilesystem(pathToDirectoryOrFile, packageFilesystemMountPoint, getSecurity, false, skipInaccessible, createCopy, overrideExisting, importTopDirectory);
        }

        /// <summary>
        /// Imports into the VFS directory under the package root, creating that directory if it is
        /// missing. Paths there are built from the encoded form of the physical path and carry
        /// mapping targets.
        /// </summary>
        public void VirtualizeFromFilesystem(string pathToDirectoryOrFile, bool getSecurity, bool skipInaccessible, bool createCopy, bool overrideExisting)
        {
            OnFilesystemImportBegin();
            VirtualDirectory vfsRoot = null;
            if (Filesystem.DirectoryRoot.HasDirectory("VFS"))
                vfsRoot = (VirtualDirectory)Filesystem.DirectoryRoot["VFS"];
            else
            {
                vfsRoot = new VirtualDirectory(@"VFS", "VFS", this);
                Filesystem.DirectoryRoot.PlaceEntry(vfsRoot, true, false);
            }

            VirtualizeFromFilesystem(pathToDirectoryOrFile, vfsRoot, getSecurity, true, skipInaccessible, createCopy, overrideExisting, true);
        }

        /// <summary>
        /// A directory argument is handled in two phases: first every reachable directory is
        /// collected in pre-order, then a virtual directory is created for each and its files are
        /// imported. A file argument imports just that file. importToVfs selects the VFS builders
        /// over the mirrored-path builders. FilesystemImportEnd is raised on each normal return,
        /// but not when an exception propagates.
        /// </summary>
        private void VirtualizeFromFilesystem(string filePathOrDirectory, VirtualDirectory vfsRoot, bool getSecurity, bool importToVfs, bool skipInaccessible, bool createCopy, bool overrideExisting, bool importTopDirectory)
        {
            FileInfo fileInfo = new FileInfo(filePathOrDirectory);
            if ((fileInfo.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                // Trailing separators are removed so that relative paths computed later by prefix
                // removal start with a separator. C:\App\ becomes C:\App.
                while (filePathOrDirectory.EndsWith(@"\"))
                    filePathOrDirectory = filePathOrDirectory.TrimEnd(new char[] { '\\' });

                Stack<DirectoryInfo[]> dirStack = new Stack<DirectoryInfo[]>();
                Stack<int> p_iStack = new Stack<int>();
                Stack<bool> enumeratedStack = new Stack<bool>();

                DirectoryInfo[] dirs = null;
                DirectoryInfo dir = null;

                try
                {
                    dir = new DirectoryInfo(filePathOrDirectory);
                }
                catch (Exception e)
                {
                    if (!skipInaccessible)
                        throw new SftException(String.Format("Could not access directory '{0}'", filePathOrDirectory), e);

                    OnFileImportFailed(new FilesystemVirtualizationEventArgs(filePathOrDirectory, true));
                    OnFilesystemImportEnd();
                    return;
                }

                DirectoryInfo baseDirectory = dir;
                int i = 0;
                bool enumerated = false;
                // Set when the directory being traversed could not be enumerated
                bool skipped;
                // Iterative pre-order walk: each directory is added to dirList when first reached,
                // then its children are visited in order, with the three stacks used to resume the
                // parent. For C:\App containing Bin (which holds X) and Data, dirList becomes
                // C:\App, C:\App\Bin, C:\App\Bin\X, C:\App\Data.
                List<DirectoryInfo> dirList = new List<DirectoryInfo>();

                // Collect all directories in pre-order
                while (true)
                {
                    // skipped is reset on every pass, so only the directory that failed to
                    // enumerate stops descending; its siblings are still visited after returning
                    // to the parent.
                    skipped = false;

                    if (!enumerated)
                    {
                        try
                        {
                            dirs = dir.GetDirectories();
                        }
                        catch (Exception e)
                        {
                            if (!skipInaccessible)
                                throw new SftException(String.Format("Could not enumerate directories under '{0}'", dir.FullName),
                                    e);
                            OnFileImportFailed(new FilesystemVirtualizationEventArgs(dir.FullName, true));
                            skipped = true;
                        }

                        // A directory whose children could not be listed is still added, so its
                        // own files are attempted later.
                        dirList.Add(dir);
                        enumerated = true;
                    }

                    // After a failed enumeration, dirs still holds null or another directory's
                    // children, so skipped keeps the walk from descending into them.
                    if (!skipped && i < dirs.Length)
                    {
                        dirStack.Push(dirs);
                        p_iStack.Push(i);
                        enumeratedStack.Push(enumerated);

                        dir = dirs[i];
                        i = 0;
                        enumerated = false;
                        continue;
                    }

                    if (dirStack.Count == 0)
                        break;

                    // Returns to the parent's array and moves to the next sibling, at the saved
                    // index plus one. The restored flag is always true, because it was pushed only
                    // after enumeration.
                    dirs = dirStack.Pop();
                    i = p_iStack.Pop() + 1;
                    enumerated = enumeratedStack.Pop();
                }

                if (dirList.Count == 0)
                {
                    OnFilesystemImportEnd();
                    return;
                }

                // Without the top directory, its files land directly in the mount point and it is
                // removed from the list, so only its subdirectories get virtual directories.
                if (!importTopDirectory)
                {
                    FileInfo[] files = null;
                    try
                    {
                        files = dirList[0].GetFiles();
                    }
                    catch (Exception e)
                    {
                        if (!skipInaccessible)
                            throw new SftException(String.Format("Could not enumerate files under '{0}'", dirList[0].FullName),
                                e);
                        else
                            OnFileImportFailed(new FilesystemVirtualizationEventArgs(dirList[0].FullName, true));
                    }

                    if (files != null)
                    {
                        foreach (FileInfo file in files)
                        {
                            if (importToVfs)
                                Import_CreateFileVirtualized(file, vfsRoot, getSecurity, skipInaccessible, createCopy, overrideExisting);
                            else
                                Import_CreateFile(file, vfsRoot, getSecurity, skipInaccessible, createCopy, overrideExisting);
                        }
                    }

                    dirList.RemoveAt(0);
                }

                DirectoryInfo baseInfo = new DirectoryInfo(baseDirectory.FullName);

                foreach (DirectoryInfo subDirectory in dirList)
                {
                    VirtualDirectory newVfsDir = null;

                    // baseDirectory is set to the first-level subdirectory that contains
                    // subDirectory, so Import_CreateDirectory starts names there and the top
                    // directory never appears. With base C:\App, C:\App\Bin\X gives the relative
                    // path \Bin\X; its first and last separators differ, so baseDirectory becomes
                    // C:\App\Bin. C:\App\Bin gives \Bin and becomes its own base. When
                    // importTopDirectory is set, baseDirectory stays C:\App and names begin with
                    // App.
                    if (!importTopDirectory)
                    {
                        string basePath = baseInfo.FullName;
                        string relativePath = subDirectory.FullName.Remove(0, basePath.Length);

                        if (relativePath.IndexOf('\\') != relativePath.LastIndexOf('\\'))
                        {
                            basePath += relativePath.Substring(0, relativePath.IndexOf('\\', 1));
                            baseDirectory = new DirectoryInfo(basePath);
                        }
                        else
                            baseDirectory = new DirectoryInfo(subDirectory.FullName);
                    }

                    if (importToVfs)
                        newVfsDir = Import_CreateVfsDirectory(subDirectory, vfsRoot, getSecurity, skipInaccessible);
                    else
                        newVfsDir = Import_CreateDirectory(subDirectory, baseDirectory, vfsRoot, getSecurity, skipInaccessible);

                    // A null result means the directory could not be created and was already
                    // reported as failed, so it and its files are skipped.
                    if (newVfsDir == null)
                        continue;

                    FileInfo[] files = null;
                    try
                    {
                        files = subDirectory.GetFiles();
                    }
                    catch (Exception e)
                    {
                        if (!skipInaccessible)
                            throw new SftException(String.Format("Could not enumerate files under '{0}'", subDirectory.FullName),
                                e);
                        else
                            OnFileImportFailed(new FilesystemVirtualizationEventArgs(subDirectory.FullName, true));
                    }

                    if (files == null)
                        continue;

                    foreach (FileInfo file in files)
                    {
                        if (importToVfs)
                            Import_CreateFileVirtualized(file, newVfsDir, getSecurity, skipInaccessible, createCopy, overrideExisting);
                        else
                            Import_CreateFile(file, newVfsDir, getSecurity, skipInaccessible, createCopy, overrideExisting);
                    }
                }

                // Paths of the whole tree are recomputed once, after all entries are added.
                Filesystem.DirectoryRoot.UpdatePaths(null, null, null);
            }
            else
            {
                // A single file goes either into the VFS chain for its parent directory or
                // straight into the given directory. Only the directory that received it refreshes
                // its paths.
                VirtualDirectory target = vfsRoot;

                if (importToVfs)
                {
                    target = Import_CreateVfsDirectory(fileInfo.Directory, vfsRoot, getSecurity, skipInaccessible);
                    if (target != null)
                        Import_CreateFileVirtualized(fileInfo, target, getSecurity, skipInaccessible, createCopy, overrideExisting);
                }
                else
                    Import_CreateFile(fileInfo, target, getSecurity, skipInaccessible, createCopy, overrideExisting);

                if (target != null)
                    target.RefreshPaths();
            }

            OnFilesystemImportEnd();
        }

        /// <summary>
        /// Finds or creates the chain of virtual directories for directory under parentDirectory,
        /// named from baseDirectory's name followed by the path below it. Each missing level is
        /// built from its physical path, rebuilt upward from baseDirectory's parent. With base
        /// C:\App\Bin and directory C:\App\Bin\X, the chain is Bin then X, built from C:\App\Bin
        /// and C:\App\Bin\X. Returns the deepest directory. When creation fails and
        /// skipInaccessible is set, it reports the failure and returns null.
        /// </summary>
        private VirtualDirectory Import_CreateDirectory(DirectoryInfo directory, DirectoryInfo baseDirectory, VirtualDirectory parentDirectory, bool getSecurity, bool skipInaccessible)
        {
            string relativePath = directory.FullName.Substring(baseDirectory.FullName.Length);
            string parentDirectoryName = baseDirectory.Name + (!String.IsNullOrEmpty(relativePath) ? relativePath : "");

            string parentDirectoryPath = (baseDirectory.Parent != null) ? baseDirectory.Parent.FullName : "";
            char[] separators = new char[] { '\\', '/' };

            // Windows paths
            string[] pathTree = parentDirectoryName.Split(separators, StringSplitOptions.RemoveEmptyEntries);

            VirtualDirectory current = parentDirectory;
            // Importing top-level dir, i.e. 'parentDirectory'
            if (pathTree.Length == 1)
            {
                // An existing single-level directory is returned as it is, without raising
                // FileImported.
                if (current.HasDirectory(pathTree[0]))
                {
                    return (VirtualDirectory)(current[pathTree[0]]);
                }
                else
                {
                    try
                    {
                        current = new VirtualDirectory(directory.FullName, this, getSecurity);
                        parentDirectory.Add(current);
                        OnFileImported(new FilesystemVirtualizationEventArgs(directory.FullName, true));
                        return current;
                    }
                    catch (System.Exception e)
                    {
                        if (skipInaccessible == false)
                            throw new System.IO.IOException("Cannot access directory '" + directory.FullName +
                                                            "' in order to virtualize it", e);

                        OnFileImportFailed(new FilesystemVirtualizationEventArgs(directory.FullName, true));
                        return null;
                    }
                }
            }

            // Existing levels are reused and only missing ones are created, so sibling directories
            // share their common virtual parents.
            for (int i = 0; i < pathTree.Length; i++)
            {
                parentDirectoryPath += @"\" + pathTree[i];

                if (current.HasDirectory(pathTree[i]))
                {
                    current = (VirtualDirectory)(current[pathTree[i]]);
                }
                else
                {
                    VirtualDirectory newDirectory;
                    try
                    {
                        newDirectory = new VirtualDirectory(parentDirectoryPath, this, getSecurity);
                    }
                    catch (System.Exception e)
                    {
                        if (skipInaccessible == false)
                            throw new System.IO.IOException("Cannot access directory '" + directory.FullName +
                                                            "' in order to virtualize it", e);

                        OnFileImportFailed(new FilesystemVirtualizationEventArgs(directory.FullName, true));
                        return null;
                    }

                    current.Add(newDirectory);
                    current = newDirectory;
                }
            }

            OnFileImported(new FilesystemVirtualizationEventArgs(directory.FullName, true));
            return current;
        }

        /// <summary>
        /// Builds the VFS chain for a physical directory from an encoded form of its path. When the
        /// encoder reports nothing in ns, the chain starts at the first segment after the drive.
        /// Otherwise it starts at a directory named after the encoded first segment, and the
        /// encoded and physical paths are compared from the end to find the physical prefix. Each
        /// directory created gets one active mapping target whose raw virtual path has the \??\
        /// prefix. Returns the deepest directory, or null after reporting a failure.
        /// </summary>
        private VirtualDirectory Import_CreateVfsDirectory(DirectoryInfo directory, VirtualDirectory parentDirectory, bool getSecurity, bool skipInaccessible)
        {
            // UNC paths throw NotSupportedException, whatever the value of skipInaccessible.
            if (directory.FullName.StartsWith(@"\\"))
                throw new NotSupportedException("Virtualizing UNC paths into VFS is not supported");

            IList<int> ns = null;
            string split = IntermediateValueManager.Version(FileformatVersion).EncodeString(
                directory.FullName, true, false, false, out ns);

            char[] separators = new char[] { '\\', '/' };

            // Windows paths
            string[] pathTree = split.Split(separators, StringSplitOptions.RemoveEmptyEntries);

            VirtualDirectory current = null;
            string partialVirtualPath = null;
            string partialPhysicalPath = null;
            // Index of the first segment the final loop still has to handle. The value 1 skips the
            // first segment, which the intermediate-value branch has already placed.
            int commonPathTreeIdx = 1;

            if (ns == null || ns.Count == 0)
            {
                int topIdx = 0;
                // A drive segment such as C: is itself added as an exclusion rule and skipped, so
                // the chain starts at the next segment.
                if (pathTree[0].EndsWith(":"))
                {
                    TreeNode driveNode = new TreeNode();
                    driveNode.Name = pathTree[0];
                    driveNode.Path = pathTree[0];
                    VirtualEnvironment.ObjectExclusionRules.Add(driveNode);
                    topIdx = 1;
                }

                // For C:\Program Files\App with segments C:, Program Files and App: topIdx is 1
                // and position is 3, so both partial paths become C:\Program Files, and the loop
                // below starts at App. If the segment cannot be found in the physical path, the
                // directory is reported as failed.
                int position = directory.FullName.IndexOf(pathTree[topIdx]);
                if (position < 0)
                {
                    OnFileImportFailed(new FilesystemVirtualizationEventArgs(directory.FullName, true));
                    return null;
                }

                partialVirtualPath = directory.FullName.Substring(0, position + pathTree[topIdx].Length);
                partialPhysicalPath = partialVirtualPath;
                commonPathTreeIdx = topIdx + 1;

                if (parentDirectory.HasDirectory(pathTree[topIdx]))
                {
                    current = (VirtualDirectory)(parentDirectory[pathTree[topIdx]]);
                }
                else
                {
                    // The top directory maps to its own physical path, for example \??\C:\Program
                    // Files. It is marked Override and IsNew, and is recorded as an exclusion rule
                    // by name and short name.
                    VfsMappingTarget target = new VfsMappingTarget();
                    target.Attributes = VirtualFilesystemAttributes.ExistingEntry |
                                        VirtualFilesystemAttributes.ExistingDirectory;
                    target.MappingAttributes = VirtualFilesystemMappingAttributes.Active;
                    if (partialVirtualPath != null)
                        target.RawVirtualPath = partialVirtualPath.StartsWith(@"\??\") ? partialVirtualPath : @"\??\" + partialVirtualPath;

                    try
                    {
                        current = new VirtualDirectory(partialVirtualPath, this, getSecurity);
                    }
                    catch (System.Exception e)
                    {
                        if (skipInaccessible == false)
                            throw new System.IO.IOException("Cannot access directory '" + partialVirtualPath +
                                                            "' in order to virtualize it", e);
                        OnFileImportFailed(new FilesystemVirtualizationEventArgs(partialVirtualPath, true));
                        return null;
                    }

                    current.VfsMode = VirtualFilesystemMode.Override;
                    current.IsNew = true;
                    current.MapsTo = new List<VfsMappingTarget>();
                    current.MapsTo.Add(target);

                    parentDirectory.Add(current);

                    TreeNode node = new TreeNode();
                    node.Name = current.Name;
                    node.Path = current.ShortName;
                    VirtualEnvironment.ObjectExclusionRules.Add(node);
                }
            }
            else
            {
                // The first segment with its % signs removed, so %ABC% becomes a directory named
                // ABC.
                string folderName = pathTree[0].Replace("%", "");

                if (!parentDirectory.HasDirectory(folderName))
                {
                    // Need a new directory with mapping for the intermediate value
                    for (int j = split.Length - 1, k = directory.FullName.Length - 1; k >= 0 || j >= 0; j--, k--)
                    {
                        if (split[j] != directory.FullName[k])
                        {
                            partialVirtualPath = split.Substring(0, j + 1);
                            partialPhysicalPath = directory.FullName.Substring(0, k + 1);
                            break;
                        }
                    }

                    VfsMappingTarget target = new VfsMappingTarget();
                    target.Attributes = VirtualFilesystemAttributes.ExistingEntry |
                                        VirtualFilesystemAttributes.ExistingDirectory;
                    // This mapping is flagged as holding an intermediate value, and the directory
                    // uses Merge mode. It is created by name only, without reading physical
                    // security, and adds no exclusion rule.
                    target.MappingAttributes = VirtualFilesystemMappingAttributes.TargetHasIntermediateValue |
                                               VirtualFilesystemMappingAttributes.Active;
                    if (partialVirtualPath != null)
                        target.RawVirtualPath = partialVirtualPath.StartsWith(@"\??\") ? partialVirtualPath : @"\??\" + partialVirtualPath;

                    current = new VirtualDirectory(folderName, this);
                    current.VfsMode = VirtualFilesystemMode.Merge;
                    current.IsNew = true;
                    current.MapsTo = new List<VfsMappingTarget>();
                    current.MapsTo.Add(target);

                    parentDirectory.Add(current);
                }

                // Reached whether or not the directory was just created. The backward comparison
                // below sets partialPhysicalPath either way, so the final loop can join segments
                // onto it, for example D:\Data plus \App.
                current = (VirtualDirectory)(parentDirectory[folderName]);
                // Virtual paths below continue from the encoded first segment, giving for example
                // %ABC%\App.
                partialVirtualPath = pathTree[0];

                for (int j = split.Length - 1, k = directory.FullName.Length - 1; j >= 0 && k >= 0; j--, k--)
                {
                    if (split[j] != directory.FullName[k])
                    {
                        partialPhysicalPath = directory.FullName.Substring(0, k + 1);
                        break;
                    }
                }
            }

            // Each remaining segment extends both paths. A missing level is built from the
            // physical path, mapped to the virtual path, set to Override and recorded as an
            // exclusion rule. Existing levels are reused unchanged.
            for (int m = commonPathTreeIdx; m < pathTree.Length; m++)
            {
                partialVirtualPath = partialVirtualPath + @"\" + pathTree[m];
                partialPhysicalPath = partialPhysicalPath + @"\" + pathTree[m];

                if (current.HasDirectory(pathTree[m]))
                {
                    current = (VirtualDirectory)(current[pathTree[m]]);
                    continue;
                }

                VirtualDirectory newDirectory = null;
                try
                {
                    newDirectory = new VirtualDirectory(partialPhysicalPath, this, getSecurity);
                }
                catch (System.Exception e)
                {
                    if (skipInaccessible == false)
                        throw new System.IO.IOException("Cannot access directory '" + directory.FullName +
                                                        "' in order to virtualize it", e);
                    OnFileImportFailed(new FilesystemVirtualizationEventArgs(directory.FullName, true));
                    return null;
                }

                VfsMappingTarget target = new VfsMappingTarget();
                target.Attributes = VirtualFilesystemAttributes.ExistingEntry |
                                    VirtualFilesystemAttributes.ExistingDirectory;
                target.MappingAttributes = VirtualFilesystemMappingAttributes.Active;
                if (partialVirtualPath != null)
                    target.RawVirtualPath = partialVirtualPath.StartsWith(@"\??\") ? partialVirtualPath : @"\??\" + partialVirtualPath;

                newDirectory.VfsMode = VirtualFilesystemMode.Override;
                newDirectory.MapsTo = new List<VfsMappingTarget>();
                newDirectory.MapsTo.Add(target);

                current.Add(newDirectory);
                current = newDirectory;

                TreeNode node = new TreeNode();
                node.Name = newDirectory.Name;
                node.Path = newDirectory.ShortName;
                VirtualEnvironment.ObjectExclusionRules.Add(node);
            }

            OnFileImported(new FilesystemVirtualizationEventArgs(directory.FullName, true));
            return current;
        }

        /// <summary>
        /// Adds one physical file to a VFS directory. Files whose path starts with
        /// IntermediateValueManager.ProfilesDirectory, compared case-insensitively, are marked
        /// UserData; all others are AppData. If a file of the same name already exists, it is
        /// either left alone and reported skipped or, with overrideExisting, has its content
        /// overwritten in place.
        /// </summary>
        private VirtualFile Import_CreateFileVirtualized(FileInfo file, VirtualDirectory current, bool getSecurity, bool skipInaccessible, bool createCopy, bool overrideExisting)
        {
            VirtualFile newFile = null;
            SoftricityFileAttributes attributes = SoftricityFileAttributes.AppData;
            string profilesDirectory = IntermediateValueManager.ProfilesDirectory;

            if (profilesDirectory != null)
            {
                // Any failure during the profile comparison leaves the attributes at AppData.
                try
                {
                    profilesDirectory = profilesDirectory.ToLowerInvariant();

                    string test = file.FullName.ToLowerInvariant();

                    if (test.StartsWith(profilesDirectory))
                        attributes = SoftricityFileAttributes.UserData;
                }
                catch { }
            }

            string file8dot3 = null;
            try
            {
                file8dot3 = System.IO.Path.GetFileName(file.FullName);

                if (current.HasFile(file8dot3))
                {
                    VirtualFile existing = current.GetFile(file8dot3);

                    if (!overrideExisting)
                    {
                        OnFileImportSkipped(new FilesystemVirtualizationEventArgs(file8dot3, false));
                        return existing;
                    }

                    // Only the content is replaced; the UserData or AppData choice made above is
                    // not applied to the existing entry. A failed copy surfaces as an IOException
                    // and goes through the catch below.
                    CopyFileContents(existing, file);
                    OnFileImported(new FilesystemVirtualizationEventArgs(file.FullName, false));
                    return existing;
                }

                newFile = new VirtualFile(file.FullName, this, getSecurity, true, createCopy);
                newFile.SoftricityAttributes = attributes;
            }
            catch (System.Exception e)
            {
                if (skipInaccessible == false)
                    throw new System.IO.IOException(@"Cannot access file '" + file.FullName + @"' in order to virtualize it", e);

                OnFileImportFailed(new FilesystemVirtualizationEventArgs(file.FullName, false));
                return null;
            }

            if (current.HasFile(newFile.Name) == false)
            {
                current.PlaceEntry(newFile, false, true);
            }

            OnFileImported(new FilesystemVirtualizationEventArgs(file.FullName, false));
            return newFile;
        }

        /// <summary>
        /// Overwrites a virtual file's content with the physical file's bytes. The target is
        /// truncated to zero first, so a shorter source leaves no old bytes behind. Data is then
        /// copied in 1 MiB blocks until Read returns 0. Any failure is rethrown as IOException
        /// naming both paths, and the finally block closes whichever streams were opened. The
        /// source is opened with FileShare.Read, so a file another process holds open for writing
        /// fails to open.
        /// </summary>
        private void CopyFileContents(VirtualFile virtualFile, FileSystemInfo physicalFile)
        {
            Stream source = null;
            Stream target = null;

            try
            {
                try
                {
                    source = File.Open(physicalFile.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
                    target = virtualFile.GetStream(false);
                    target.SetLength(0L);

                    int read = 0;
                    byte[] buffer = new byte[1048576];
                    do
                    {
                        read = source.Read(buffer, 0, buffer.Length);
                        if (read > 0)
                            target.Write(buffer, 0, read);
                    }
                    while (read > 0);
                }
                catch (Exception e)
                {
                    throw new IOException("Could not copy contents from physical file " + physicalFile.FullName +
                                          " to virtual file " + virtualFile.Path, e);
                }
            }
            finally
            {
                if (source != null)
                {
                    source.Close();
                    source.Dispose();
                }

                if (target != null)
                    target.Close();
            }
        }

        /// <summary>
        /// Works like Import_CreateFileVirtualized but for mirrored directories. New files are
        /// always AppData, and PlaceEntry receives true as its first flag.
        /// </summary>
        private VirtualFile Import_CreateFile(FileInfo file, VirtualDirectory current, bool getSecurity, bool skipInaccessible, bool createCopy, bool overrideExisting)
        {
            VirtualFile ret = null;
            string file8dot3 = null;
            try
            {
                file8dot3 = System.IO.Path.GetFileName(file.FullName);

                if (current.HasFile(file8dot3))
                {
                    VirtualFile vn = current.GetFile(file8dot3);

                    if (!overrideExisting)
                    {
                        OnFileImportSkipped(new FilesystemVirtualizationEventArgs(file8dot3, false));
                        return vn;
                    }

                    CopyFileContents(vn, file);
                    OnFileImported(new FilesystemVirtualizationEventArgs(file.FullName, false));
                    return vn;
                }

                ret = new VirtualFile(file.FullName, this, getSecurity, true, createCopy);
                ret.SoftricityAttributes = SoftricityFileAttributes.AppData;
            }
            catch (System.Exception e)
            {
                if (skipInaccessible == false)
                    throw new System.IO.IOException(@"Cannot access file '" + file.FullName + @"' in order to virtualize it", e);

                OnFileImportFailed(new FilesystemVirtualizationEventArgs(file.FullName, false));
                return null;
            }

            if (current.HasFile(ret.Name) == false)
            {
                current.PlaceEntry(ret, true, true);
            }

            OnFileImported(new FilesystemVirtualizationEventArgs(file.FullName, false));
            return ret;
        }
        #endregion

        #region Cloning and Security
        /// <summary>
        /// Copies the package into a new instance whose filesystem and environment configuration
        /// are cloned against the new package. The handle is a new LockedStream over the same
        /// Stream object, so closing either package closes the stream for both. For security, only
        /// the two ACL flags are copied. Tag, backup handle, scratch root and decoded flag are not
        /// copied.
        /// </summary>
        public SftPackage CreateClone()
        {
            SftPackage ret = new SftPackage();

            ret._fileformatType = _fileformatType;
            ret._fileformatVersion = _fileformatVersion;

            if (_packageHandle != null)
                ret._packageHandle = new LockedStream(_packageHandle.Stream);

            if (_packageProperties != null)
                ret._packageProperties = _packageProperties.Clone();

            if (_packageSecurity != null)
            {
                ret._packageSecurity = new SftPackageSecurity();
                ret._packageSecurity.IsAclsEnforced = _packageSecurity.IsAclsEnforced;
                ret._packageSecurity.IsAclsPresent = _packageSecurity.IsAclsPresent;
            }

            if (_packageFilesystem != null)
                ret._packageFilesystem = _packageFilesystem.CloneForPackage(ret);

            if (_virtualEnvConfiguration != null)
                ret._virtualEnvConfiguration = _virtualEnvConfiguration.CloneForPackage(ret);

            if (_versionHistory != null)
            {
                ret._versionHistory = new List<HistoryEntry>(_versionHistory.Count);
                foreach (HistoryEntry e in _versionHistory)
                {
                    // History entries of type HistoryEntry45 are copied through CreateCopy, and
                    // all other entries through Duplicate.
                    if (e is HistoryEntry45)
                        ret._versionHistory.Add((HistoryEntry)((HistoryEntry45)e).CreateCopy());
                    else
                        ret._versionHistory.Add(e.Duplicate());
                }

            }

            return ret;
        }

        /// <summary>
        /// Assigns fixed security descriptors from BinaryAssets to the root directory, to the user
        /// settings and VFS directories when they exist, and then to osguard.cp. Filesystem must be
        /// set, because the lookups before the try are unguarded. Exceptions inside the try are
        /// swallowed, so a failure part-way leaves earlier assignments in place and the call still
        /// returns normally.
        /// </summary>
        public void SetDefaultDirectorySecurity()
        {
            VirtualDirectory dir = null, dir2 = null;

            if (_packageFilesystem.DirectoryRoot.HasDirectory(@"SoftGridUserSettings"))
                dir = _packageFilesystem.DirectoryRoot[@"SoftGridUserSettings"] as VirtualDirectory;

            if (_packageFilesystem.DirectoryRoot.HasDirectory(@"VFS"))
                dir2 = _packageFilesystem.DirectoryRoot[@"VFS"] as VirtualDirectory;

            try
            {
                _packageFilesystem.DirectoryRoot.Security = new RawSecurityDescriptor(BinaryAssets.SecondText);

                if (dir != null)
                    dir.Security = new RawSecurityDescriptor(BinaryAssets.ThirdText);

                if (dir2 != null)
                    dir2.Security = new RawSecurityDescriptor(BinaryAssets.FourthText);

                ApplyOsGuardSecurity();
            }
            catch {}
        }

        /// <summary>
        /// Gives osguard.cp in the root a fixed descriptor only when the file exists and has no
        /// security yet, then marks the package as having ACLs. The descriptor is built before the
        /// try, so a failure there reaches the caller.
        /// </summary>
        internal void ApplyOsGuardSecurity()
        {
            RawSecurityDescriptor sd =
                new RawSecurityDescriptor(BinaryAssets.FirstText);

            VirtualFile osgf = null;
            try
            {
                if (_packageFilesystem.DirectoryRoot.HasFile(@"osguard.cp"))
                    osgf = _packageFilesystem.DirectoryRoot[@"osguard.cp"] as VirtualFile;

                if (osgf != null && osgf.Security == null)
                {
                    osgf.Security = sd;

                    if (Security != null)
                        Security.IsAclsPresent = true;
                }
            }
            catch {}
        }

        #endregion

        #region Internal Use
        /// <summary>
        /// A caller-owned value that this class never reads and CreateClone does not copy.
        /// </summary>
        public object Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        internal LockedStream PackageHandle
        {
            get { return _packageHandle; }
            set { _packageHandle = value; }
        }

        internal LockedStream BackupHandle
        {
            get { return _backupHandle; }
            set { _backupHandle = value; }
        }

        public SftFileformatType FileformatType
        {
            get { return _fileformatType; }
            internal set { _fileformatType = value; }
        }

        /// <summary>
        /// Set this before assigning VirtualEnvironment. That setter copies the version into the
        /// configuration once, and later changes here are not passed on.
        /// </summary>
        public SftFileformatVersion FileformatVersion
        {
            get { return _fileformatVersion; }
            internal set { _fileformatVersion = value; }
        }

        public SftPackageProperties Properties
        {
            get { return _packageProperties; }
            internal set { _packageProperties = value; }
        }

        public SftPackageFilesystem Filesystem
        {
            get { return _packageFilesystem; }
            internal set { _packageFilesystem = value; }
        }

        public SftPackageSecurity Security
        {
            get { return _packageSecurity; }
            internal set { _packageSecurity = value; }
        }

        public IList<HistoryEntry> VersionHistory
        {
            get { return _versionHistory; }
            internal set { _versionHistory = value; }
        }

        public VirtualEnvironmentConfiguration VirtualEnvironment
        {
            get { return _virtualEnvConfiguration; }
            // The value must not be null, because the format version is written into it
            // immediately.
            internal set 
            { 
                _virtualEnvConfiguration = value; 
                _virtualEnvConfiguration.FileformatVersion = FileformatVersion;
            }
        }

        /// <summary>
        /// Stored here only; no method in this class reads it, and CreateClone leaves it unset.
        /// </summary>
        public string ScratchRoot
        {
            get { return _scratchRoot; }
            internal set { _scratchRoot = value; }
        }

        public bool IsDecodedToFilesystem
        {
            get { return _isDecoded; }
            internal set { _isDecoded = value; }
        }
        #endregion

        #region Disposer
        /// <summary>
        /// Disposes the filesystem tree and sets Filesystem to null. It does not close the package
        /// stream or dispose the environment configuration; Close does both.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// how is true when called from Dispose(); with false, only the flag is set. The _disposed
        /// check makes repeated calls do nothing.
        /// </summary>
        private void Dispose(bool how)
        {
            if (!_disposed)
            {
                if (how)
                {
                    if (_packageFilesystem != null)
                    {
                        if (_packageFilesystem.DirectoryRoot != null)
                        {
                            _packageFilesystem.DirectoryRoot.Dispose();
                        }

                        _packageFilesystem = null;
                    }
                }

                _disposed = true;
            }

        }
        #endregion

        #region Filesystem Handling
        /// <summary>
        /// Releases resources in order. It forgets the backup handle without closing it, then
        /// closes and disposes the package stream while holding the handle's SyncRoot lock, so
        /// other code locking on it cannot use the stream mid-close. It then disposes the
        /// environment configuration and finally the filesystem tree. Because CreateClone shares
        /// the stream, closing a clone also closes the original's stream.
        /// </summary>
        public void Close()
        {
            if (_backupHandle != null)
            {
                _backupHandle = null;
            }

            if (_packageHandle != null)
            {
                lock (_packageHandle.SyncRoot)
                {
                    _packageHandle.Stream.Close();
                    _packageHandle.Stream.Dispose();
                }

                _packageHandle = null;
            }

            if (_virtualEnvConfiguration != null)
            {
                _virtualEnvConfiguration.Dispose();
            }

            if (_disposed == false)
            {
                Dispose();
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Used by CreateClone, which fills in every field it copies itself.
        /// </summary>
        private SftPackage()
        {

        }

        /// <summary>
        /// The package takes the given handle as its package stream; Close later closes and
        /// disposes that stream.
        /// </summary>
        internal SftPackage(LockedStream h)
        {
            _packageHandle = h;
        }
        #endregion
    }
}
